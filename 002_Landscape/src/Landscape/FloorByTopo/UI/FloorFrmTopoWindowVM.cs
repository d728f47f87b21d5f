/*
 * A view model for a dialog that gathers options for making floors from topography surfaces: a
 * drape method, an offset, a level name, a floor type and the surfaces themselves, which may come
 * from linked models. The constructor reads the active document's current selection, levels and
 * floor types, then restores the last floor type by name from a saved-settings object. Method,
 * offset and level read and write that object directly. The window binds to three commands: one
 * hides the dialog while the user picks surfaces, and the other two save the settings and close
 * the dialog with a result. Dispose saves again and runs from the window's Closed handler.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DA.Common.SavedSettings;
using DA.WPF;
using Landscape.Common;
using Shared_Revit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Landscape.FloorByTopo.UI
{
    public class FloorFrmTopoWindowVM : BaseViewModel, IDisposable
    {
        ExternalCommandData _commandData = null;
        Document _doc = null;
        UIDocument _uidoc = null;
        /// <summary>
        /// Holds the drape method, offset, level name and floor type name and id; several
        /// properties below have no backing field and read or write this object.
        /// </summary>
        readonly SavedSettingsFile<FloorFrmTopoSettings> settings;
        private readonly UnitConverter unitConverter;

        private List<SlabDrapeMethodEnum> _AllMethods = new List<SlabDrapeMethodEnum>()
        {
            SlabDrapeMethodEnum.TopToTop,
            SlabDrapeMethodEnum.BottomToTop
        };
        public List<SlabDrapeMethodEnum> AllMethods
        {
            get { return _AllMethods; }
            set
            {
                _AllMethods = value;
                OnPropertyChanged(nameof(AllMethods));
            }
        }

        public SlabDrapeMethodEnum ElevationMethod
        {
            get { return settings.Instance.ElevationMethod; }
            set
            {
                settings.Instance.ElevationMethod = value;
                OnPropertyChanged(nameof(ElevationMethod));
            }
        }

        public double Offset
        {
            // The stored offset is in Revit internal length units, and the bound value is in the
            // user's display units, so both directions convert through unitConverter.
            get { return unitConverter.LengthFromInternal(settings.Instance.Offset); }
            set
            {
                settings.Instance.Offset = unitConverter.LengthToInternal(value);
                OnPropertyChanged(nameof(Offset));
            }
        }

        private List<string> _AllLevels = null;
        public List<string> AllLevels
        {
            get { return _AllLevels; }
            set
            {
                _AllLevels = value;
                OnPropertyChanged(nameof(AllLevels));
            }
        }

        public string SelectedLevel
        {
            get { return settings.Instance.SelectedLevel; }
            set
            {
                settings.Instance.SelectedLevel = value;
                OnPropertyChanged(nameof(SelectedLevel));
            }
        }
        /// <summary>
        /// Each tuple pairs a surface with the link instance it was picked through; the second item
        /// is null for surfaces in the host document.
        /// </summary>
        private List<Tuple<TopographySurface, RevitLinkInstance>> _SelectedElements = null;
        public List<Tuple<TopographySurface, RevitLinkInstance>> SelectedElements
        {
            get { return _SelectedElements; }
            set
            {
                _SelectedElements = value;
                OnPropertyChanged(nameof(SelectedElements));
            }
        }

        private List<FloorType> _AllFloorTypes = null;
        public List<FloorType> AllFloorTypes
        {
            get { return _AllFloorTypes; }
            set
            {
                _AllFloorTypes = value;
                OnPropertyChanged(nameof(AllFloorTypes));
                if (AllFloorTypes != null)
                {
                    // The filter is set on the list's default view, the same view that the
                    // FilterString setter refreshes, so any control bound to AllFloorTypes shows
                    // only the matching names.
                    CollectionView itemSourceList = (CollectionView)CollectionViewSource.GetDefaultView(AllFloorTypes);
                    if (itemSourceList.CanFilter)
                    {
                        itemSourceList.Filter = new Predicate<object>(UserFilter);
                    }
                }
            }
        }

        private bool UserFilter(object item)
        {
            // An empty or whitespace filter shows every type; otherwise the match is a
            // case-insensitive substring, so "slab" keeps "Concrete Slab 200".
            if (string.IsNullOrWhiteSpace(FilterString))
            {
                return true;
            }
            else
            {
                return (item as FloorType).Name.IndexOf(FilterString, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        private FloorType _SelectedFloorType = null;
        public FloorType SelectedFloorType
        {
            get { return _SelectedFloorType; }
            set
            {
                _SelectedFloorType = value;
                // Only a non-null choice is written back, so clearing the selection keeps the last
                // stored name and id.
                if (value != null)
                {
                    settings.Instance.FloorTypeName = value.Name;
                    settings.Instance.FloorTypeUniqueId = value.UniqueId;
                }
                OnPropertyChanged(nameof(SelectedFloorType));
            }
        }

        private string _FilterString = null;
        public string FilterString
        {
            get { return _FilterString; }
            set
            {
                _FilterString = value;
                OnPropertyChanged(nameof(FilterString));
                CollectionViewSource.GetDefaultView(AllFloorTypes).Refresh();
            }
        }

        /// <summary>
        /// Select Toposurface elements
        /// </summary>
        public ICommand CMD_Select { get; set; }

        /// <summary>
        /// OK to execute command
        /// </summary>
        public ICommand CMD_OK { get; set; }

        /// <summary>
        /// Cancel - close window
        /// </summary>
        public ICommand CMD_Cancel { get; set; }

        public FloorFrmTopoWindowVM(ExternalCommandData commandData)
        {
            settings = new SavedSettingsFile<FloorFrmTopoSettings>("Site Modeller Pro");
            _commandData = commandData;
            _uidoc = _commandData.Application.ActiveUIDocument;
            _doc = _uidoc.Document;
            unitConverter = new UnitConverter(_commandData.Application);

            // Only TopographySurface elements in the current selection are kept, each paired with
            // a null link because these ids belong to the host document.
            SelectedElements = _uidoc.Selection.GetElementIds()?.Select(_doc.GetElement).OfType<TopographySurface>()?.Select(x => new Tuple<TopographySurface, RevitLinkInstance>(x, null)).ToList() ?? new List<Tuple<TopographySurface, RevitLinkInstance>>();

            // Level names are ordered by elevation, lowest first.
            AllLevels = new List<string>(new FilteredElementCollector(_doc).OfClass(typeof(Level))?.Cast<Level>()?.Where(x => x.IsValidObject)?.OrderBy(x => x.Elevation)?.Select(x => x.Name));

            // Foundation slab types are left out, and the rest are sorted by name.
            AllFloorTypes = new List<FloorType>(new FilteredElementCollector(_doc).OfClass(typeof(FloorType))?.Cast<FloorType>()?.Where(x => x.IsValidObject && !x.IsFoundationSlab)?.OrderBy(x => x.Name));

            // The type is restored by case-insensitive name, not by the stored unique id; if no
            // type has that name, it stays null and OK stays disabled.
            SelectedFloorType = string.IsNullOrWhiteSpace(settings.Instance.FloorTypeName)
                ? null
                : AllFloorTypes?.FirstOrDefault(ft => settings.Instance.FloorTypeName.Equals(ft.Name, StringComparison.OrdinalIgnoreCase));

            CMD_Select = new RelayCommand<Window>((p) => p != null, (p) =>
            {
                try
                {
                    // The dialog is hidden so the user can pick in the model, and the finally
                    // block reopens it as modal whether picking completes or throws.
                    p.Hide();
                    using (RvtPrompt prompt = new RvtPrompt(""))
                    {
                        prompt.Show("Select Toposurface (ESC to finished)");
                        var refs = new ExtendedSelection(_uidoc).PickObjects("Select Toposurface", (e) => e is TopographySurface, _doc, true);
                        // A completed pick replaces the whole previous list, and an exception
                        // before this point leaves it unchanged.
                        SelectedElements = refs
                             .Select(x =>
                             {
                                 var elem = _doc.GetElement(x.ElementId);
                                 RevitLinkInstance link = elem as RevitLinkInstance;
                                 // For a reference through a link, the surface is looked up in the
                                 // link's document by LinkedElementId, and the link instance is
                                 // kept alongside it.
                                 if (link is not null)
                                 {
                                     return new Tuple<TopographySurface, RevitLinkInstance>(link.GetLinkDocument().GetElement(x.LinkedElementId) as TopographySurface, link);
                                 }
                                 return new Tuple<TopographySurface, RevitLinkInstance>(elem as TopographySurface, null);
                             }).ToList();
                    }
                }
                catch (Exception) { }
                finally
                {
                    p.ShowDialog();
                }
            });

            // OK is enabled only once a floor type is chosen.
            CMD_OK = new RelayCommand<Window>((p) => p != null && SelectedFloorType != null, OnWindowClose);

            CMD_Cancel = new RelayCommand<Window>((p) => p != null, (p) =>
            {
                // Cancel also saves, so values changed in the dialog persist even without OK.
                settings.Save();
                p.DialogResult = false;
                p.Close();
            });
        }

        public void Dispose()
        {
            // Runs when the window's Closed handler fires, so settings are saved again after OK or
            // Cancel.
            settings?.Save();
        }

        private void OnWindowClose(Window p)
        {
            settings.Save();
            // A non-negative VariableLayerIndex means the compound structure has a
            // variable-thickness layer. This only warns, and the dialog still closes with a true
            // result.
            if (SelectedFloorType?.GetCompoundStructure()?.VariableLayerIndex >= 0)
            {
                MessageBox.Show("The selected floor type's structure contains variable thickness layer.\nIn certain scenarios, the generated floor may fail to follow the underlying toposurface", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            p.DialogResult = true;
            p.Close();
        }
    }
}
