/*
 * Backs the dialog that creates an infill slab and keeps every choice in a saved settings file, so
 * the next run starts from the last values. The element passed to OnDialogOpened decides whether a
 * Floor or a Toposolid is made. That choice reloads the list of Revit types from the active
 * document and re-selects the earlier chosen type in the new list. The list is shown through a
 * filterable collection view driven by FilterString. Settings are saved when the dialog closes,
 * and Create hands the settings object back in the dialog parameters.
 */
using DA.Common.SavedSettings;
using DA.IoC.Core;
using DA.IoC.Core.Dialogs;
using Landscape.Common.Models;
using Landscape.SubElement.InfillSlab.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Landscape.SubElement.InfillSlab.ViewModels
{
    /// <summary>
    /// Parameterless subclass for the XAML designer; it passes null for every constructor argument.
    /// </summary>
    internal class DesignTimeCreateInfillSlabViewModel : CreateInfillSlabViewModel
    {
        public DesignTimeCreateInfillSlabViewModel() : base(null, null, null)
        {
        }
    }
    internal class CreateInfillSlabViewModel : BaseViewModel, IDialogAware
    {
        private readonly SavedSettingsFile<InfillSlabCreationSettings> savedSettings;
        private readonly Document doc;
        private readonly IUnitConverter uConvert;
        private ICollectionView collectionView;

        #region Dialog
        public ICommand CMD_Create { get; set; }
        public ICommand CMD_Close { get; set; }
        #endregion
        /// <summary>
        /// Returned from OnDialogClosed; Create sets Result true and adds the settings to its
        /// parameters, while Close sets Result false.
        /// </summary>
        DialogResult _dialogResult = new DialogResult() { Parameters = new DialogParameters() };

        public string LengthUnitSymbol => uConvert.LengthUnitSymbol;

        /// <summary>
        /// Stored in the saved settings. Setting it renames the object label, swaps AllTypes for
        /// the matching Revit type list, and re-picks SelectedType from the value cached just
        /// before the swap, so an earlier choice survives when its name or Id exists in the new
        /// list.
        /// </summary>
        public bool IsCreateToposolid
        {
            get => savedSettings.Instance.IsCreateToposolid;
            set
            {
                savedSettings.Instance.IsCreateToposolid = value;
                ObjectName = value ? "Toposolid" : "Floor";
                OnPropertyChanged();

                // Cached before AllTypes is replaced, because GetSelectedType then searches the
                // new list for it.
                NameAndId<string> cachedSelectedVal = SelectedType;
                if (!value)
                {
                    AllTypes = GetFloorTypes(doc);
                    SelectedType = GetSelectedType(cachedSelectedVal);
                }
                else if (value)
                {
                    AllTypes = GetToposolidTypes(doc);
                    SelectedType = GetSelectedType(cachedSelectedVal);
                }
            }
        }

        string _ObjectName;
        public string ObjectName
        {
            get => _ObjectName;
            set
            {
                _ObjectName = value;
                OnPropertyChanged();
            }
        }

        private Visibility _ObjectTypeSelectionVisibility = Visibility.Collapsed;
        public Visibility ObjectTypeSelectionVisibility
        {
            get => _ObjectTypeSelectionVisibility;
            set
            {
                _ObjectTypeSelectionVisibility = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Bound in the display length unit but stored in internal units, converted through
        /// uConvert on every get and set.
        /// </summary>
        public double Offset
        {
            get => uConvert.LengthFromInternal(savedSettings.Instance.Offset);
            set
            {
                savedSettings.Instance.Offset = uConvert.LengthToInternal(value);
                OnPropertyChanged();
            }
        }

        List<NameAndId<string>> _AllTypes;
        public List<NameAndId<string>> AllTypes
        {
            get => _AllTypes;
            set
            {
                _AllTypes = value;
                OnPropertyChanged();

                // Each new list gets its own default view, so the filter is attached again every
                // time the type list is swapped.
                if (AllTypes != null)
                {
                    collectionView = CollectionViewSource.GetDefaultView(AllTypes);
                    if (collectionView.CanFilter)
                        collectionView.Filter = UserFilter;
                }
            }
        }
        /// <summary>
        /// Read and written straight to the saved settings, so it holds the last chosen type across
        /// runs until IsCreateToposolid re-picks it.
        /// </summary>
        public NameAndId<string> SelectedType
        {
            get => savedSettings.Instance.SlabType;
            set
            {
                savedSettings.Instance.SlabType = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Keeps every item while the filter is blank; otherwise it keeps items whose name contains
        /// the text, ignoring case, so "gra" matches "Generic - Grass".
        /// </summary>
        private bool UserFilter(object item)
        {
            if (string.IsNullOrWhiteSpace(FilterString))
                return true;

            NameAndId<string> val = item as NameAndId<string>;
            if (val == null)
                return false;

            return val.Name.IndexOf(FilterString, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        string _FilterString;
        public string FilterString
        {
            get => _FilterString;
            set
            {
                _FilterString = value;
                OnPropertyChanged();
                // Refresh re-runs UserFilter over the current list's default view, which is the
                // view AllTypes attached the filter to.
                CollectionViewSource.GetDefaultView(AllTypes).Refresh();
            }
        }

        /// <summary>
        /// The type list is not loaded here; it is filled only when OnDialogOpened sets
        /// IsCreateToposolid.
        /// </summary>
        public CreateInfillSlabViewModel(UIApplication uiApp, IUnitConverter uConvert, SavedSettingsFile<InfillSlabCreationSettings> savedSettings)
        {
            doc = uiApp.ActiveUIDocument.Document;
            this.uConvert = uConvert;
            this.savedSettings = savedSettings;
            InitCommands();
            ObjectTypeSelectionVisibility = Visibility.Visible;
        }

        private void InitCommands()
        {
            // Enabled only with a window argument and a selected type; the settings instance is
            // added to the result parameters before the window closes.
            CMD_Create = new RelayCommand<Window>(
                change: p => p != null && SelectedType != null,
                p =>
                {
                    _dialogResult.Result = true;
                    _dialogResult.Parameters.Add(savedSettings.Instance);
                    p.DialogResult = true;
                    p.Close();
                });
            CMD_Close = new RelayCommand<Window>(
                change: p => p != null,
                p =>
                {
                    _dialogResult.Result = false;
                    p.Close();
                });
        }

        public bool CanCloseDialog() => true;

        /// <summary>
        /// Saves settings on every close, including Close, so edits persist even when nothing is
        /// created.
        /// </summary>
        public DialogResult OnDialogClosed()
        {
            savedSettings.Save();
            return _dialogResult;
        }

        /// <summary>
        /// A Floor selects floor mode and a Toposolid selects toposolid mode, each loading its type
        /// list; any other element type throws NotImplementedException.
        /// </summary>
        public void OnDialogOpened(IParameters parameters)
        {
            var override_ele = parameters.GetValue<Element>("SelectedElement");
            var type = SelectedType;
            if (override_ele is Floor)
            {
                IsCreateToposolid = false;
            }
            else if (override_ele is Toposolid)
            {
                IsCreateToposolid = true;
            }
            else
            {
                throw new NotImplementedException($"{override_ele.GetType().Name} is not supported");
            }
        }
        /// <summary>
        /// Passes a name predicate and an Id predicate, both case-insensitive, to
        /// FirstThenSecondOrDefault over AllTypes; a null saved value compares as null against each
        /// item.
        /// </summary>
        NameAndId<string> GetSelectedType(NameAndId<string> savedValue) => AllTypes.FirstThenSecondOrDefault(x => string.Equals(savedValue?.Name, x.Name, StringComparison.OrdinalIgnoreCase),
                                       x => string.Equals(savedValue?.Id, x.Id, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Lists floor types other than foundation slabs as name and UniqueId pairs sorted by name;
        /// the toposolid list below is built the same way without that exclusion.
        /// </summary>
        private List<NameAndId<string>> GetFloorTypes(Document doc) =>
            new FilteredElementCollector(doc).WhereElementIsElementType().OfClass(typeof(FloorType))
            .OfType<FloorType>().Where(x => !x.IsFoundationSlab)
            .Select(x => new NameAndId<string>(x.Name, x.UniqueId))
            .OrderBy(x => x.Name).ToList();
        private List<NameAndId<string>> GetToposolidTypes(Document doc) =>
            new FilteredElementCollector(doc).WhereElementIsElementType().OfClass(typeof(ToposolidType))
                .OfType<ToposolidType>().Select(x => new NameAndId<string>(x.Name, x.UniqueId))
                .OrderBy(x => x.Name).ToList();
    };

}
