/*
 * Backs the dialog that turns CAD curves into floors or toposolids. Nearly every bindable property
 * reads and writes straight through to the loaded FloorFrmCADSettings instance, so that object is
 * the state the view edits. The constructor normalizes the loaded values, seeds a default
 * layer/type row and reapplies the saved mode and type so the type list matches the mode. It then
 * wires the commands. The reference-layer command lets the user pick an import instance and
 * rebuilds AllLayers from its curve layers, and OK saves the settings file only after validation
 * passes.
 */
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using DA.Common.Extensions;
using DA.Common.SavedSettings;
using DA.WPF.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Landscape.CAD.FloorFrmCAD.Models;

using DaRvtExtensions = ZENBERA.Revit.Extensions;
using Landscape.CAD.FloorFrmCAD.CADReader;

namespace Landscape.CAD.FloorFrmCAD.ViewModels
{
    internal class FloorFrmCADViewModel : ObservableObject
    {
        private readonly RevitContext rvtState;
        private SavedSettingsFile<FloorFrmCADSettings> _savedSettings;
        /// <summary>
        /// Every settings-backed property goes through this, so edits land in the saved file's
        /// instance and reach disk only when CMD_OK calls Save.
        /// </summary>
        private FloorFrmCADSettings settings => _savedSettings.Instance;

        private Document doc;
        private readonly UnitConverter unitConverter;


        private List<string> _allFloorTypes;
        private List<string> _allToposolidTypes;
        public Visibility ToposolidVisibility => Visibility.Visible;

        /// <summary>
        /// Lazily collects non-foundation floor type names once, sorted alphabetically; the cached
        /// list is reused afterwards, so types added to the document later are not seen.
        /// </summary>
        private List<string> allFloorTypes
        {
            get
            {
                if (_allFloorTypes is null)
                {
                    _allFloorTypes = new FilteredElementCollector(doc)
                        .OfClass(typeof(FloorType))
                        .OfType<FloorType>()
                        .Where(x => x.IsValidObject)
                        .Where(x => x.IsFoundationSlab is false)
                        .Select(x => x.Name)
                        .OrderBy(x => x).ToList();
                }
                return _allFloorTypes;
            }
        }
        /// <summary>
        /// Same once-only cache as allFloorTypes but for toposolid element types, with no
        /// foundation filter.
        /// </summary>
        private List<string> allToposolidTypes
        {
            get
            {
                if (_allToposolidTypes is null)
                {
                    _allToposolidTypes = new FilteredElementCollector(doc)
                        .WhereElementIsElementType()
                        .OfClass(typeof(ToposolidType))
                        .OfType<ToposolidType>()
                        .Where(x => x.IsValidObject)
                        .Select(x => x.Name)
                        .OrderBy(x => x).ToList();
                }
                return _allToposolidTypes;
            }
        }


        /// <summary>
        /// Switching mode swaps the type list and restores the type last chosen in that mode;
        /// ObjectTypeName is raised too because it is derived from this flag.
        /// </summary>
        public bool IsCreateToposolid
        {
            get => settings.IsCreateToposolid;
            set
            {
                settings.IsCreateToposolid = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ObjectTypeName));

                // AllSlabTypes is replaced before SelectedSlabType so the remembered name is
                // applied against the new list rather than the previous mode's list.
                AllSlabTypes = IsCreateToposolid ? allToposolidTypes : allFloorTypes;
                SelectedSlabType = IsCreateToposolid ? _selectedToposolidType : _selectedFloorType;
            }
        }
        public string ObjectTypeName => IsCreateToposolid ? "Toposolid" : "Floor";
        
        /// <summary>
        /// Per-mode memory of the last non-empty selection, read by IsCreateToposolid when the mode
        /// toggles.
        /// </summary>
        private string _selectedFloorType;
        private string _selectedToposolidType;
        /// <summary>
        /// Writes the one shared settings value whatever the mode, but also records non-empty
        /// choices for the current mode; null or empty values leave the remembered name untouched.
        /// </summary>
        public string SelectedSlabType
        {
            get => settings.SelectedSlabType;
            set
            {
                settings.SelectedSlabType = value;
                OnPropertyChanged();
                if (!string.IsNullOrEmpty(value))
                {
                    if (IsCreateToposolid)
                    {
                        _selectedToposolidType = value;
                    }
                    else
                    {
                        _selectedFloorType = value;
                    }
                }
            }
        }

        public bool IsJoinUnconnectedCurves
        {
            get => settings.IsJoinUnconnectedCurves;
            set
            {
                settings.IsJoinUnconnectedCurves = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Stored in internal units and shown in display units; the absolute value is stored, so
        /// entering -5 saves the same tolerance as 5.
        /// </summary>
        public double Tolerance
        {
            get => unitConverter.LengthFromInternal(settings.Tolerance);
            set
            {
                settings.Tolerance = unitConverter.LengthToInternal(Math.Abs(value));
                OnPropertyChanged();
            } 
        }

        public bool IsCreateOpenningForInnerLoop
        {
            get => settings.IsCreateOpenningForInnerLoop;
            set
            {
                settings.IsCreateOpenningForInnerLoop = value;
                OnPropertyChanged();
            }
        }

        public bool IsCreateSlabForInnerLoop
        {
            get => settings.IsCreateSlabForInnerLoop;
            set
            {
                settings.IsCreateSlabForInnerLoop = value;
                OnPropertyChanged();
            }
        }

        public List<string> AllLevels
        {
            get => settings.AllLevels;
            set
            {
                settings.AllLevels = value;
                OnPropertyChanged();
            }
        }

        public string SelectedLevel
        {
            get => settings.SelectedLevel;
            set
            {
                settings.SelectedLevel = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Unlike Tolerance the sign is kept, so a negative offset is stored as entered after unit
        /// conversion.
        /// </summary>
        public double Offset
        {
            get => unitConverter.LengthFromInternal(settings.Offset);
            set
            {
                settings.Offset = unitConverter.LengthToInternal(value);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// These four flags act as a radio group over SlabCreationBehaviour: setting one true
        /// switches the enum, setting it false changes nothing, so at most one reads true at a
        /// time.
        /// </summary>
        public bool Creation_OuterLoopOnly
        {
            get => settings.SlabCreationBehaviour == SlabCreationBehaviourEnum.OuterLoopOnly;
            set
            {
                if (value)
                {
                    this.settings.SlabCreationBehaviour = SlabCreationBehaviourEnum.OuterLoopOnly;
                }

                OnPropertyChanged();
            }
        }

        public bool Creation_AllLoops
        {
            get => settings.SlabCreationBehaviour == SlabCreationBehaviourEnum.AllLoops;
            set
            {
                if (value)
                {
                    this.settings.SlabCreationBehaviour = SlabCreationBehaviourEnum.AllLoops;
                }

                OnPropertyChanged();
            }
        }

        public bool Creation_WithInnerSlabAndOpennings
        {
            get => settings.SlabCreationBehaviour == SlabCreationBehaviourEnum.WithInnerSlabAndOpennings;
            set
            {
                if (value)
                {
                    this.settings.SlabCreationBehaviour = SlabCreationBehaviourEnum.WithInnerSlabAndOpennings;
                }

                OnPropertyChanged();
            }
        }

        public bool Creation_Island
        {
            get => settings.SlabCreationBehaviour == SlabCreationBehaviourEnum.Island;
            set
            {
                if (value)
                {
                    this.settings.SlabCreationBehaviour = SlabCreationBehaviourEnum.Island;
                }

                OnPropertyChanged();
            }
        }

        public bool IsSingleSlabType
        {
            get => settings.IsSingleSlabType;
            set
            {
                settings.IsSingleSlabType = value;
                OnPropertyChanged();
            }
        }

        public bool IsSlabTypeByLayer
        {
            get => settings.IsSlabTypeByLayer;
            set
            {
                settings.IsSlabTypeByLayer = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Rows mapping a CAD layer (Key) to a slab type name (Value); the collection belongs to
        /// the settings, so the add and delete commands edit the saved data directly.
        /// </summary>
        public ObservableCollection<MyPairWPF<string, string>> Layer_SlabTypes
        {
            get => settings.Layer_SlabTypes;
            set
            {
                settings.Layer_SlabTypes = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// ValidateRows points this at the row that failed, so the grid selection moves to it
        /// before the message appears.
        /// </summary>
        public MyPairWPF<string, string> SelectedLayer_SlabType
        {
            get => _SelectedLayer_SlabType;
            set
            {
                _SelectedLayer_SlabType = value;
                OnPropertyChanged();
            }
        }
        private MyPairWPF<string, string> _SelectedLayer_SlabType;

        public List<string> AllSlabTypes
        {
            get => settings.AllSlabTypes;
            set
            {
                settings.AllSlabTypes = value;
                OnPropertyChanged();
            }
        }
        public List<string> AllLayers
        {
            get => settings.AllLayers;
            set
            {
                settings.AllLayers = value;
                OnPropertyChanged();
            }
        }

        public string LengthUnitSymbol => unitConverter.LengthUnitSymbol;

        public ICommand CMD_RefLayer { get; set; }
        public ICommand CMD_AddItem { get; set; }
        public ICommand CMD_DeleteItem { get; set; }

        public ICommand CMD_OK { get; set; }
        public ICommand CMD_Cancel { get; set; }

        [Obsolete("Do not use this method")]
        public FloorFrmCADViewModel() { }
        public FloorFrmCADViewModel(RevitContext rvtState, SavedSettingsFile<FloorFrmCADSettings> savedSettings)
        {
            this.rvtState = rvtState;
            this.doc = rvtState.Document;
            this.unitConverter = new UnitConverter(rvtState.UIApplication);

            // The null-conditional fallbacks turn missing lists into empty ones, so the
            // FirstOrDefault calls below yield null instead of throwing.
            _savedSettings = savedSettings;

            // Get data from settings (Fallback to empty list
            this.AllSlabTypes = _savedSettings.Instance?.AllSlabTypes ?? new List<string>();
            this.AllLayers = _savedSettings.Instance?.AllLayers ?? new List<string>();

            // Guarantees the grid starts with one row; if AllLayers or AllSlabTypes is empty, that
            // row's key or value is null and ValidateRows will reject it.
            if (this.Layer_SlabTypes.Count == 0)
            {
                // If list of pairs is empty => make a default pair
                Layer_SlabTypes.Add(new(AllLayers.FirstOrDefault(), AllSlabTypes.FirstOrDefault()));
            }

            // First set the value after get settings
            // Then set the values of this.Layer_SlabTypes depends on the settings value
            // Because of, the binding value between itemSource and selectedValue, if set this.Layer_SlabTypes first 
            //      => Items in combobox will be set to the value of this.Layer_SlabTypes
            //      => (selectedValue will default to null if no value was found in the ItemSource collection)
            //      => the value of SelectedLayer_SlabType will be overrided after finishing set this.Layer_SlabTypes or during its setting.
            foreach (var layer_slab in Layer_SlabTypes)
            {
                // Make sure the Value, which is SlabTypes, value is in the list this.AllSlabTypes (list in Settings.json)
                layer_slab.Value = AllSlabTypes.FirstOrDefault(x => x.Equals(layer_slab.Value, StringComparison.OrdinalIgnoreCase)) ??
                                   AllSlabTypes.FirstOrDefault();

                // Each pair is refreshed because its Value may have been reassigned; for example a
                // saved 'concrete 200' becomes the listed 'Concrete 200', and a name not in the
                // list falls back to the first slab type.
                layer_slab.OnAllPropertiesChanged();
            }
            // Raised once after the loop so bindings on the whole collection re-read it.
            OnPropertyChanged(nameof(Layer_SlabTypes));


            // Choose Floor/Toposolid Type
            // Get value
            // Remember the saved type for the current mode so refreshing the list keeps it
            this.SelectedSlabType = this.SelectedSlabType;
            // Must follow the line above: it replaces AllSlabTypes with the document's types for
            // the saved mode and reapplies the remembered name. Run first, it would write null
            // over the saved SelectedSlabType, because nothing would be remembered yet.
            this.IsCreateToposolid = this.IsCreateToposolid;


            // The window is hidden while picking and reopened with ShowDialog in finally, so a
            // cancelled pick, which throws, or any other failure still brings the dialog back;
            // errors are swallowed and AllLayers keeps its previous value.
            CMD_RefLayer = new RelayCommand<Window>(p => p != null, p =>
            {
                p.Hide();
                try
                {
                    string prompt = "Select a CAD object to reference layers name";
                    using var _ = new Shared_Revit.RvtPrompt(prompt, true);

                    Reference r = rvtState.UIDocument.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element,
                        new CustomSelectionFilter(x => x is ImportInstance), prompt);
                    ImportInstance importInstance = doc.GetElement(r) as ImportInstance;

                    var reader = new ImportInstanceReader(new[] { importInstance });

                    // Item2 of each curve tuple is taken as the layer name; blank names are
                    // dropped and duplicates removed, so curves on layers B, A and A give [A, B].
                    this.AllLayers = reader.GetAllCurves()?
                        .Select(x => x.Item2)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct()
                        .OrderBy(x => x)
                        .ToList();
                }
                catch (Exception)
                { }
                finally
                {
                    p.ShowDialog();
                }
            });
            // New rows default to the first known layer and slab type, or null when those lists
            // are empty.
            CMD_AddItem = new RelayCommand<object>(p => Layer_SlabTypes != null, p =>
            {
                Layer_SlabTypes.Add(new(AllLayers.FirstOrDefault(), AllSlabTypes.FirstOrDefault()));
            });
            CMD_DeleteItem = new RelayCommand<MyPairWPF<string, string>>(p => p != null, p =>
            {
                Layer_SlabTypes.Remove(p);
            });
            // A failed check shows a warning and leaves the dialog open; settings are saved only
            // after every check passes, and DialogResult true signals the caller to proceed.
            CMD_OK = new RelayCommand<Window>(p => p != null, p =>
            {
                try
                {
                    ValidateInputs();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(p, ex.Message ?? "", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Save all settings ================
                _savedSettings?.Save();

                p.DialogResult = true;
                p.Close();
            });
            CMD_Cancel = new RelayCommand<Window>(p => p != null, p =>
            {
                p.DialogResult = false;
                p.Close();
            });
        }


        /// <summary>
        /// Throws with a user-facing message on the first failed check; the level must equal an
        /// entry of AllLevels exactly, with case-sensitive comparison.
        /// </summary>
        private void ValidateInputs()
        {
            if (string.IsNullOrWhiteSpace(SelectedLevel) || !(AllLevels?.Any(x => x.Equals(SelectedLevel)) ?? false))
            {
                throw new Exception($"Please select a reference level.");
            }

            if (this.IsSingleSlabType)
            {
                if(string.IsNullOrEmpty(SelectedSlabType))
                {
                    throw new Exception($"Please select a {ObjectTypeName} type.");
                }
            }
            // Checked independently of IsSingleSlabType, so if both flags are set the single type
            // and every row must be valid.
            if (IsSlabTypeByLayer)
            {
                ValidateRows();
            }
        }
        /// <summary>
        /// Rows are walked from last to first, so when several are invalid the error and selection
        /// point at the one nearest the top.
        /// </summary>
        private void ValidateRows()
        {
            if (!(Layer_SlabTypes?.Count > 0))
            {
                throw new Exception($"Please add at least one pair of AutoCAD Layer and corresponding {ObjectTypeName} type.");
            }

            for (int i = Layer_SlabTypes.Count - 1; i >= 0; i--)
            {
                var layerType = Layer_SlabTypes[i];
                if (string.IsNullOrWhiteSpace(layerType.Key))
                {
                    SelectedLayer_SlabType = Layer_SlabTypes[i];
                    throw new Exception($"Please enter layer of boundary polyline");
                }

                // The row passes when the regex built from Key matches at least one entry of
                // AllLayers, even if no layer has that exact name.
                Regex regex = layerType.Key.GetWildcardRegex();
                if (!AllLayers.Any(x => regex.IsMatch(x)))
                {
                    SelectedLayer_SlabType = Layer_SlabTypes[i];
                    throw new Exception($"There is no layer matching '{layerType.Key}'.\nPlease select a layer");
                }

                if (string.IsNullOrWhiteSpace(layerType.Value))
                {
                    SelectedLayer_SlabType = Layer_SlabTypes[i];
                    throw new Exception($"Please select a {ObjectTypeName} type.");
                }
                // Unlike the constructor's normalization, this comparison is case-sensitive.
                if (!AllSlabTypes.Any(x => x.Equals(layerType.Value)))
                {
                    SelectedLayer_SlabType = Layer_SlabTypes[i];
                    throw new Exception($"There is no {ObjectTypeName} type '{layerType.Value}'. Please select a {ObjectTypeName} type.");
                }
            }
        }
    }
}
