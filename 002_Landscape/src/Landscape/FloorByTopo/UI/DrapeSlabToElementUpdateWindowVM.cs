/*
 * View model for a dialog that chooses which floors and footprint roofs carrying
 * DrapeSlabToElementXData storage to update, and with which options. Each option property reads
 * and writes straight into a persisted settings object, converting lengths between internal and
 * display units. The settings are saved before any command closes the window, and again in
 * Dispose. Two commands fill Slabs. One takes every element in the document that holds an entity
 * of the drape schema, and the other takes an interactive pick restricted to such elements. Both
 * keep only elements that pass IsValidSlab.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

using DA.Common;
using DA.Common.SavedSettings;

using ExtensibleStorageExtension.SimpleXData;

using Landscape.Common;

using Shared_Revit;

namespace Landscape.FloorByTopo.UI
{
    public class DrapeSlabToElementUpdateWindowVM : BaseViewModel, IDisposable
    {
        #region Fields
        private ExternalCommandData _commandData;
        private Document _doc;
        private readonly UnitConverter uConvert;
        private UIDocument _uidoc;
        /// <summary>
        /// Null until a selection command assigns it; neither command reassigns it when nothing is
        /// found or the collection or pick throws.
        /// </summary>
        private List<Element> _Slabs;

        /// <summary>
        /// Backing store for every option property; edits made through the properties are only
        /// persisted when Save runs afterwards.
        /// </summary>
        private SavedSettingsFile<DrapeSlabToElementUpdateSettings> settings = new SavedSettingsFile<DrapeSlabToElementUpdateSettings>("Site Modeller Pro", null, null);

        public string LengthUnitSymbol
        {
            get
            {
                return uConvert.LengthUnitSymbol;
            }
        }

        /// <summary>
        /// Every SlabDrapeMethodEnum value, in declaration order, offered as choices for
        /// ElevationMethod.
        /// </summary>
        private List<SlabDrapeMethodEnum> _AllMethods =
            Enum.GetValues(typeof(SlabDrapeMethodEnum)).Cast<SlabDrapeMethodEnum>().ToList();

        public List<Element> Slabs { get => _Slabs; set { _Slabs = value; OnPropertyChanged(nameof(Slabs)); } }

        public bool IsUpdateElevationMethod
        {
            get
            {
                return settings.Instance.IsUpdateElevationMethod;
            }

            set
            {
                settings.Instance.IsUpdateElevationMethod = value;

                OnPropertyChanged(nameof(IsUpdateElevationMethod));
            }
        }

        public List<SlabDrapeMethodEnum> AllMethods { get => _AllMethods; set { _AllMethods = value; OnPropertyChanged(nameof(AllMethods)); } }

        public SlabDrapeMethodEnum ElevationMethod
        {
            get
            {
                return settings.Instance.ElevationMethod;
            }
            set
            {
                settings.Instance.ElevationMethod = value;

                OnPropertyChanged(nameof(ElevationMethod));
            }
        }

        public bool IsUpdateOffset
        {
            get
            {
                return settings.Instance.IsUpdateOffset;
            }

            set
            {
                settings.Instance.IsUpdateOffset = value;

                OnPropertyChanged(nameof(IsUpdateOffset));
            }
        }

        /// <summary>
        /// Settings keep Offset in internal units, and this property converts both ways so the
        /// binding only sees display units; PointSpacingOnCurve and PointSpacingOnLine use the same
        /// conversion and apply no clamping.
        /// </summary>
        public double Offset
        {
            get
            {
                return uConvert.LengthFromInternal(settings.Instance.Offset);
            }
            set
            {
                settings.Instance.Offset = uConvert.LengthToInternal(value);

                OnPropertyChanged(nameof(Offset));
            }
        }

        public bool IsChangeCurvePointSpacing
        {
            get
            {
                return settings.Instance.IsChangeCurvePointSpacing;
            }
            set
            {
                settings.Instance.IsChangeCurvePointSpacing = value;

                OnPropertyChanged(nameof(IsChangeCurvePointSpacing));
            }
        }

        public double PointSpacingOnCurve
        {
            get
            {
                return uConvert.LengthFromInternal(settings.Instance.PointSpacingOnCurve);
            }
            set
            {
                settings.Instance.PointSpacingOnCurve = uConvert.LengthToInternal(value);

                OnPropertyChanged(nameof(PointSpacingOnCurve));
            }
        }

        public bool IsChangeLinePointSpacing
        {
            get
            {
                return settings.Instance.IsChangeLinePointSpacing;
            }
            set
            {
                settings.Instance.IsChangeLinePointSpacing = value;

                OnPropertyChanged(nameof(IsChangeLinePointSpacing));
            }
        }

        public double PointSpacingOnLine
        {
            get
            {
                return uConvert.LengthFromInternal(settings.Instance.PointSpacingOnLine);
            }
            set
            {
                settings.Instance.PointSpacingOnLine = uConvert.LengthToInternal(value);

                OnPropertyChanged(nameof(PointSpacingOnLine));
            }
        }

        public bool IsResetSlabShape
        {
            get
            {
                return settings.Instance.IsResetShape;
            }
            set
            {
                settings.Instance.IsResetShape = value;

                OnPropertyChanged(nameof(IsResetSlabShape));
            }
        }

        #endregion
        #region Commands
        public System.Windows.Input.ICommand CMD_SelectFloors { get; set; }
        public System.Windows.Input.ICommand CMD_SelectAllFloors { get; set; }
        public System.Windows.Input.ICommand CMD_Cancel { get; set; }
        #endregion

        [Obsolete("Do not use")]
        public DrapeSlabToElementUpdateWindowVM() { }
        public DrapeSlabToElementUpdateWindowVM(ExternalCommandData commandData)
        {
            this._commandData = commandData;
            _uidoc = _commandData.Application.ActiveUIDocument;
            _doc = _uidoc.Document;

            // One converter serves every length property and LengthUnitSymbol.
            uConvert = new UnitConverter(_commandData.Application);

            this.CMD_SelectFloors =
               new RelayCommand<System.Windows.Window>(p => p != null, SelectFloors);

            this.CMD_SelectAllFloors =
               new RelayCommand<System.Windows.Window>(p => p != null, p =>
               {
                   // Saving first persists the chosen options even though every branch below
                   // closes the dialog.
                   settings.Save();

                   // Without the schema there is nothing to collect, so the dialog closes with
                   // false and Slabs stays untouched.
                   Schema schema = SimpleXDataExtension.LookupSchema(typeof(DrapeSlabToElementXData));

                   if (schema == null)
                   {
                       System.Windows.MessageBox.Show(p, "No valid slabs in this project.",
                           p.Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                       p.DialogResult = false;

                       p.Close();

                       return;
                   }

                   // The filter passes only elements that hold an entity of this schema.
                   ExtensibleStorageFilter schemaFilter = new ExtensibleStorageFilter(schema.GUID);

                   // Any exception from collecting or from IsValidSlab is swallowed, and the
                   // dialog still closes with true, leaving Slabs as it was.
                   try
                   {
                       FilteredElementCollector collector = new FilteredElementCollector(_doc)
                       .WherePasses(schemaFilter);

                       // With zero matches Slabs is not reassigned, so it keeps its previous
                       // value, which is null on a fresh view model.
                       if (collector != null && collector.GetElementCount() > 0)
                       {
                           Slabs = collector.ToElements()
                               .Where(e => IsValidSlab(e))
                               .ToList();
                       }
                   }
                   catch { }

                   p.DialogResult = true;

                   p.Close();

               });

            this.CMD_Cancel =
                new RelayCommand<System.Windows.Window>(p => p != null, p =>
                {
                    settings.Save();

                    p.DialogResult = false;

                    p.Close();

                });
        }

        /// <summary>
        /// Accepts a Floor that has a slab shape editor, otherwise a FootPrintRoof that has one;
        /// any other element type yields false. Example: a wall casts to neither type, both checks
        /// produce null, and the result is false.
        /// </summary>
        private static bool IsValidSlab(Element e)
        {
            if ((e as Floor)?.GetSlabShapeEditor() == null)
            {
                return (e as FootPrintRoof)?.GetSlabShapeEditor() != null;
            }

            return true;
        }

        /// <summary>
        /// This save also covers closes that bypass the commands, such as the title-bar button,
        /// when the window disposes its DataContext on Closed.
        /// </summary>
        public void Dispose()
        {
            settings?.Save();
        }

        private void SelectFloors(System.Windows.Window p)
        {
            settings.Save();

            Schema schema = SimpleXDataExtension.LookupSchema(typeof(DrapeSlabToElementXData));

            if (schema == null)
            {
                System.Windows.MessageBox.Show(p, "No slabs which was drapped previously in this project.",
                    p.Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                p.DialogResult = false;

                p.Close();

                return;
            }

            // Assigning DialogResult to a modal WPF window closes it, so the dialog is gone before
            // the pick prompt starts, and the result stays true even if the pick is cancelled.
            p.DialogResult = true;

            ExtensibleStorageFilter schemaFilter = new ExtensibleStorageFilter(schema.GUID);

            // The prompt is disposed once the pick ends, whether it succeeds or throws.
            using (RvtPrompt prompt = new RvtPrompt("", false))
            {
                // Cancelling PickObjects makes Revit throw; the empty catch then leaves Slabs
                // unchanged.
                try
                {
                    Selection sel = _uidoc.Selection;

                    string pickInstr = "Select Floors/Roofs to update (re-drape)";

                    prompt.Show(pickInstr);

                    // The selection filter allows only elements that carry the drape schema and
                    // also pass IsValidSlab, and the returned references are resolved back to
                    // elements.
                    Slabs = sel.PickObjects(ObjectType.Element,
                                new CustomSelectionFilter(e =>
                                {
                                    return schemaFilter.PassesFilter(e) && IsValidSlab(e);
                                }, null, null, false), pickInstr)
                        .Select(_uidoc.Document.GetElement)
                        .ToList();
                }
                catch { }
            }

            p.Close();
        }
    }
}
