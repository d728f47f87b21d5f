/*
 * Backs the slope display window: every option property reads and writes a persisted settings
 * instance, and three commands act on the window passed as their parameter. Create and Clean both
 * save the settings, hide the window, let the user pick floors or footprint roofs, and then
 * process all picks inside one transaction. Create first deletes each host's earlier slope text
 * notes and then runs the slope solver on it; Clean deletes the notes and removes the host's
 * stored slope data. The notes are found through unique ids kept in SlopeDisplayXData on the host.
 * Failures for one host are swallowed so the rest are still processed, and the window is closed
 * whether the command body succeeds or throws.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ExtensibleStorageExtension.SimpleXData;
using Shared_Revit;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Landscape.SubElement.SlopeDisplay
{
    /// <summary>
    /// Viewmodel of <see cref="SlopeDisplayWindow"/>
    /// </summary>
    class SlopeDisplayWindowVM : BaseViewModel
    {
        /// <summary>
        /// Single store behind all option properties; both commands save it before picking, so
        /// chosen values persist whatever happens next.
        /// </summary>
        private DA.Common.SavedSettings.SavedSettingsFile<SlopeDisplaySettings> settings = new("Site Modeller Pro");

        Document doc;
        /// <summary>
        /// Built once from the SlopeDisplayXData schema; Clean uses it so only hosts carrying that
        /// storage can be picked.
        /// </summary>
        readonly ExtensibleStorageFilter xdataFilter;
        UIDocument uidoc;

        /// <summary>
        /// Edge-only, face-only and both are three views of the same two flags; when both flags are
        /// false, all three read false.
        /// </summary>
        public bool IsOnEdgeOnly
        {
            get => settings.Instance.IsSlopeOnEdge && !settings.Instance.IsSlopeOnFace;
            set
            {
                // Assigning false leaves the flags unchanged, and only this property raises
                // PropertyChanged, so the other two bindings are not notified here.
                if (value)
                {
                    settings.Instance.IsSlopeOnEdge = true;
                    settings.Instance.IsSlopeOnFace = false;
                }

                OnPropertyChanged(nameof(IsOnEdgeOnly));
            }
        }
        public bool IsOnFaceOnly
        {
            get => !settings.Instance.IsSlopeOnEdge && settings.Instance.IsSlopeOnFace;
            set
            {
                if (value)
                {
                    settings.Instance.IsSlopeOnEdge = false;
                    settings.Instance.IsSlopeOnFace = true;
                }

                OnPropertyChanged(nameof(IsOnFaceOnly));
            }
        }
        public bool IsBoth
        {
            get => settings.Instance.IsSlopeOnEdge && settings.Instance.IsSlopeOnFace;
            set
            {
                if (value)
                {
                    settings.Instance.IsSlopeOnEdge = true;
                    settings.Instance.IsSlopeOnFace = true;
                }
                OnPropertyChanged(nameof(IsBoth));
            }
        }

        public bool IsMinSlope
        {
            get => settings.Instance.IsMinSlope;
            set
            {
                settings.Instance.IsMinSlope = value;
                OnPropertyChanged(nameof(IsMinSlope));
            }
        }

        /// <summary>
        /// Zero or negative input is ignored, but PropertyChanged is still raised so the binding
        /// re-reads and shows the kept value; e.g. entering -2 redisplays the previous minimum.
        /// </summary>
        public double MinSlope
        {
            get => settings.Instance.MinSlope;
            set
            {
                if (value > 0)
                {
                    settings.Instance.MinSlope = value;
                }

                OnPropertyChanged(nameof(MinSlope));
            }
        }

        public bool IsMaxSlope
        {
            get => settings.Instance.IsMaxSlope;
            set
            {
                settings.Instance.IsMaxSlope = value;
                OnPropertyChanged(nameof(IsMaxSlope));
            }
        }

        /// <summary>
        /// Same rule as MinSlope: values that are not positive are dropped and the old value is
        /// redisplayed.
        /// </summary>
        public double MaxSlope
        {
            get => settings.Instance.MaxSlope;
            set
            {
                if (value > 0)
                {
                    settings.Instance.MaxSlope = value;
                }

                OnPropertyChanged(nameof(MaxSlope));
            }
        }

        /// <summary>
        /// Every SlopeStyleEnum value, in declaration order, as choices for the style selector.
        /// </summary>
        private List<SlopeStyleEnum> _AllSlopeStyles = Enum.GetValues(typeof(SlopeStyleEnum)).Cast<SlopeStyleEnum>().ToList();
        public List<SlopeStyleEnum> AllSlopeStyles
        {
            get => _AllSlopeStyles;
            set
            {
                _AllSlopeStyles = value;
                OnPropertyChanged(nameof(AllSlopeStyles));
            }
        }

        /// <summary>
        /// Switching style re-expresses both thresholds in the new style instead of reinterpreting
        /// the same number.
        /// </summary>
        public SlopeStyleEnum SlopeStyle
        {
            get => settings.Instance.SlopeStyle;
            set
            {
                // PercentageFromValue must read the old style from settings, so the new style is
                // stored only after both conversions; storing it first would convert from the
                // wrong unit.
                var per = settings.Instance.PercentageFromValue(MaxSlope, settings.Instance.SlopeStyle);
                MaxSlope = settings.Instance.PercentageToValue(per, value);

                per = settings.Instance.PercentageFromValue(MinSlope, settings.Instance.SlopeStyle);
                // The result goes through the MinSlope setter, so a converted value that is not
                // positive is dropped.
                MinSlope = settings.Instance.PercentageToValue(per, value);

                settings.Instance.SlopeStyle = value;
                OnPropertyChanged(nameof(SlopeStyle));
                // SlopeUnit is computed from SlopeStyle, so its binding needs an explicit
                // notification.
                OnPropertyChanged(nameof(SlopeUnit));
            }
        }

        /// <summary>
        /// Unit suffix shown beside the slope inputs, with two leading spaces; an unlisted style
        /// gives an empty string.
        /// </summary>
        public string SlopeUnit
        {
            get => SlopeStyle switch
            {
                SlopeStyleEnum.Percentage => "  (%)",
                SlopeStyleEnum.Permille => "  (‰)",
                SlopeStyleEnum._1_Over_X => "  (1/X)",
                SlopeStyleEnum.X_Over_1 => "  (X/1)",
                SlopeStyleEnum.Degrees => "  (°)",
                _ => "",
            };
        }

        public double RoundingIncrement
        {
            get => settings.Instance.RoundingIncrement;
            set
            {
                // Increments at or below 1e-10 are rejected with a warning box; the notification
                // below then restores the stored value in the field.
                if (value > 0.0000000001)
                {
                    settings.Instance.RoundingIncrement = value;
                }
                else
                {
                    MessageBox.Show("Rounding increment should be >0.0000000001", nameof(RoundingIncrement), MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                OnPropertyChanged(nameof(RoundingIncrement));
            }
        }

        /// <summary>
        /// Inverted view of the stored hide flag, so the checkbox reads as "show".
        /// </summary>
        public bool IsShowNoSlope
        {
            get => !settings.Instance.IsHideNoSlope;
            set
            {
                settings.Instance.IsHideNoSlope = !value;
                OnPropertyChanged(nameof(IsShowNoSlope));
            }
        }

        ObservableCollection<TextNoteType> _TextStyles;
        public ObservableCollection<TextNoteType> TextStyles
        {
            get => _TextStyles;
            // When a style name was saved earlier, the matching type is reselected by exact name;
            // if none matches, FirstOrDefault yields null and the TextStyle setter clears the
            // saved name.
            set
            {
                _TextStyles = value;

                if (value?.Count > 0 && !string.IsNullOrEmpty(settings.Instance.TextStyleName))
                {
                    TextStyle = value.FirstOrDefault(x => x.Name.Equals(settings.Instance.TextStyleName));
                }

                OnPropertyChanged(nameof(TextStyles));
            }
        }

        /// <summary>
        /// Stores the type and its name together; the name is what the TextStyles setter matches
        /// against. No PropertyChanged is raised here.
        /// </summary>
        public TextNoteType TextStyle
        {
            get => settings.Instance.TextStyle;
            set
            {
                settings.Instance.TextStyle = value;
                settings.Instance.TextStyleName = value == null ? "" : value.Name;
            }
        }

        public ICommand CMD_Clean { get; set; }
        public ICommand CMD_Create { get; set; }
        public ICommand CMD_Close { get; set; }

        /// <summary>
        /// Text note types are collected and sorted by name; if collection throws, TextStyles stays
        /// null. Commands are created last.
        /// </summary>
        public SlopeDisplayWindowVM(ExternalCommandData commandData)
        {
            uidoc = commandData.Application.ActiveUIDocument;
            doc = uidoc.Document;
            xdataFilter = SimpleXDataExtension.GetExtensibleStorageFilter(typeof(SlopeDisplayXData));

            try
            {
                TextStyles = new ObservableCollection<TextNoteType>(new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Where(x => x.IsValidObject)
                .Cast<TextNoteType>()
                .OrderBy(x => x.Name));
            }
            catch (Exception)
            {
                //Do nothing
            }

            InitCommands();
        }

        private void InitCommands()
        {
            // Enabled only when a window is passed as the parameter.
            CMD_Clean = new RelayCommand<Window>(p => p != null, p =>
            {
                try
                {
                    settings.Save();
                    p.Hide();

                    //Promt user to pick floors/roofs
                    IList<Reference> picks = null;
                    using (new RvtPrompt("Select floors/roofs to delete associated slope texts:"))
                    {
                        // Pickable elements must carry slope storage and be a Floor or
                        // FootPrintRoof; the pattern `Floor or FootPrintRoof` binds to `e is`, not
                        // to the whole condition.
                        picks = uidoc.Selection.PickObjects(
                            ObjectType.Element,
                            new CustomSelectionFilter(e => xdataFilter.PassesFilter(e) && e is Floor or FootPrintRoof),
                            "Select floors/roofs to delete associated slope texts:");
                    }

                    if (picks != null && picks.Count > 0)
                    {
                        using Transaction t = new(doc, $"Clean slopes");
                        // A single transaction wraps deletion of all hosts' labels and storage.
                        t.Start();
                        foreach (Reference pick in picks)
                        {
                            try
                            {
                                Element host = doc.GetElement(pick.ElementId);

                                try
                                {
                                    // A non-null result means the host had slope storage; only
                                    // then is that storage removed after its notes are deleted.
                                    if (DeleteSlopeLabels(host) is SlopeDisplayXData sourceXdata)
                                    {
                                        try
                                        {
                                            host.DeleteXData<SlopeDisplayXData>();
                                        }
                                        catch (Exception)
                                        {

                                        }
                                    }
                                }
                                catch (Exception)
                                {

                                }
                            }
                            catch (Exception)
                            {

                            }
                        }

                        // Committed once after the loop; failures for individual hosts were
                        // swallowed, so the remaining hosts still count.
                        t.Commit();
                    }

                    p.Close();
                }
                catch (Exception)
                {
                    p.Close();
                }
            });

            // Creates slope labels for any picked floor or footprint roof; existing storage is not
            // required.
            CMD_Create = new RelayCommand<Window>(p => p != null, p =>
            {
                try
                {
                    settings.Save();
                    p.Hide();

                    //Promt user to pick floors/roofs
                    IList<Reference> picks = null;
                    using (new RvtPrompt("Select floors/roofs:"))
                    {
                        picks = uidoc.Selection.PickObjects(
                            ObjectType.Element,
                            new CustomSelectionFilter(e => e is Floor or FootPrintRoof),
                            "Select floors/roofs:");
                    }

                    // One solver is built for all hosts, using the saved settings and the active
                    // view.
                    if (picks != null && picks.Count > 0)
                    {
                        //Prepare solver
                        SlopeDisplaySolver solver = new(settings.Instance, doc.ActiveView);

                        using Transaction t = new(doc, $"Create slopes");
                        t.Start();
                        foreach (Reference pick in picks)
                        {
                            try
                            {
                                Element host = doc.GetElement(pick.ElementId);

                                try
                                {
                                    // Earlier labels are removed first so re-running Create does
                                    // not stack duplicate notes; if removal fails, the solver
                                    // still runs.
                                    DeleteSlopeLabels(host);
                                }
                                catch (Exception)
                                {
                                    //Do nothing
                                }
                                // Runs inside the open transaction; an exception here only skips
                                // this host.
                                solver.Execute(host);
                            }
                            catch (Exception)
                            {
                                //Do nothing
                            }
                        }

                        t.Commit();
                    }

                    p.Close();
                }
                catch (Exception)
                {
                    p.Close();
                }
            });
            CMD_Close = new RelayCommand<Window>(p => p != null, p => p.Close());
        }

        /// <summary>
        /// Deletes the text notes recorded on a host and returns its slope data, or null when the
        /// host has none. It changes the document, so callers must hold an open transaction.
        /// </summary>
        private SlopeDisplayXData DeleteSlopeLabels(Element element)
        {
            // Uses the element's own document rather than the doc field.
            Document doc = element.Document;

            SlopeDisplayXData xdata = element.GetXData<SlopeDisplayXData>();
            if (xdata is not null)
            {
                if (xdata.TextNoteUniqueIds is not null)
                {
                    foreach (var uniqueId in xdata.TextNoteUniqueIds)
                    {
                        try
                        {
                            // Notes already deleted resolve to null and are skipped; a failing
                            // delete is ignored so the other notes are still removed.
                            Element textElement = doc.GetElement(uniqueId);
                            if (textElement is not null)
                            {
                                doc.Delete(textElement.Id);
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }

                    // Empties only the in-memory list returned to the caller.
                    xdata.TextNoteUniqueIds.Clear();
                }
            }

            return xdata;
        }
    }

    /// <summary>
    /// The GUID identifies the storage schema; data already stored under it is read back through
    /// this class.
    /// </summary>
    [Schema("EFA3AFD9-1460-435B-9641-DD9A34ADFDB9", "SlopeDisplayXData")]
    class SlopeDisplayXData : ISimpleXData
    {
        /// <summary>
        /// Unique ids are kept instead of ElementIds because they stay stable between sessions.
        /// </summary>
        public List<string> TextNoteUniqueIds { get; set; }
        public SlopeDisplaySettings DisplaySettings { get; set; }
    }

}
