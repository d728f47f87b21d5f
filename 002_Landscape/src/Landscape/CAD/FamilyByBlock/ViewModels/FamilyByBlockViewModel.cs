namespace Landscape.CAD.FamilyByBlock.ViewModels
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI.Selection;

    using DA.Common.SavedSettings;

    using Landscape.CAD.FamilyByBlock.Models;
    using Landscape.Common;

    using Serilog;

    using Shared_Revit;

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Input;

    /// <summary>
    /// Main ViewModel for FamilyByBlock WPF window.
    /// </summary>
    internal class FamilyByBlockViewModel : BaseViewModel, IDisposable
    {
        #region Private Fields

        /// <summary>
        /// The revit state
        /// </summary>
        private readonly RevitContext rvtState;

        /// <summary>
        /// The unit converter
        /// </summary>
        public UnitConverter unitConverter;

        /// <summary>
        /// settings instance
        /// </summary>
        private SavedSettingsFile<FamilyByBlockSettings> savedSettings = new("Site Modeller Pro");

        /// <summary>
        /// The family symbols
        /// </summary>
        private List<FamilySymbol> _FamilySymbols;

        /// <summary>
        /// The family symbol filter function
        /// </summary>
        private Func<object, string, bool> _FamilySymbolFilterFunction;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Gets the options.
        /// </summary>
        /// <value>
        /// The options.
        /// </value>
        public FamilyByBlockSettings Options => savedSettings.Instance;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is assign elevation.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is assign elevation; otherwise, <c>false</c>.
        /// </value>
        public bool IsAssignElevation
        {
            get => Options.IsAssignElevation;
            set
            {
                Options.IsAssignElevation = value;
                OnPropertyChanged(nameof(IsAssignElevation));
            }
        }

        /// <summary>
        /// Gets all elevation types.
        /// </summary>
        /// <value>
        /// All elevation types.
        /// </value>
        public List<BasePointTypeEnum> AllElevationTypes { get; set; } = new List<BasePointTypeEnum>(Enum.GetValues(typeof(BasePointTypeEnum)).Cast<BasePointTypeEnum>());

        /// <summary>
        /// Gets or sets the elevation type.
        /// </summary>
        /// <value>
        /// The elevation type.
        /// </value>
        public BasePointTypeEnum ElevationType
        {
            get => Options.ElevationType;
            set
            {
                Options.ElevationType = value;
                OnPropertyChanged(nameof(ElevationType));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the elevation is set by offset.
        /// </summary>
        /// <value>
        /// <c>true</c> if the elevation is set by offset; otherwise, <c>false</c>.
        /// </value>
        public bool IsByOffset
        {
            get => Options.IsByOffset;
            set
            {
                Options.IsByOffset = value;
                OnPropertyChanged(nameof(IsByOffset));
            }
        }

        /// <summary>
        /// Gets or sets the offset.
        /// </summary>
        /// <value>
        /// The offset.
        /// </value>
        public double Offset
        {
            // The UI shows lengths in the document's display units, while Options keeps internal
            // units. A value typed here is converted before it is saved.
            get => unitConverter.LengthFromInternal(Options.Offset);
            set
            {
                Options.Offset = unitConverter.LengthToInternal(value);
                OnPropertyChanged(nameof(Offset));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a fixed elevation is used.
        /// </summary>
        /// <value>
        /// <c>true</c> if a fixed elevation is used; otherwise, <c>false</c>.
        /// </value>
        public bool IsFixedElevation
        {
            get => Options.IsFixedElevation;
            set
            {
                Options.IsFixedElevation = value;
                OnPropertyChanged(nameof(IsFixedElevation));
            }
        }

        /// <summary>
        /// Gets or sets the fixed elevation.
        /// </summary>
        /// <value>
        /// The fixed elevation.
        /// </value>
        public double FixedElevation
        {
            get => unitConverter.LengthFromInternal(Options.FixedElevation);
            set
            {
                Options.FixedElevation = unitConverter.LengthToInternal(value);
                OnPropertyChanged(nameof(FixedElevation));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is elevation from block.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is elevation from block; otherwise, <c>false</c>.
        /// </value>
        public bool IsElevationFromBlock
        {
            get => Options.IsElevationFromBlock;
            set
            {
                Options.IsElevationFromBlock = value;
                OnPropertyChanged(nameof(IsElevationFromBlock));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is fixing block location.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is fixing block location; otherwise, <c>false</c>.
        /// </value>
        public bool IsFixingBlockLocation
        {
            get => Options.IsFixingBlockLocation;
            set
            {
                Options.IsFixingBlockLocation = value;
                OnPropertyChanged(nameof(IsFixingBlockLocation));
            }
        }

        /// <summary>
        /// Gets the length unit display.
        /// </summary>
        /// <value>
        /// The length unit display.
        /// </value>
        public string LengthUnitSymbol => unitConverter.LengthUnitSymbol;

        /// <summary>
        /// Gets or sets the items.
        /// </summary>
        /// <value>
        /// The items.
        /// </value>
        public System.Collections.ObjectModel.ObservableCollection<BlockItem> Items
        {
            get => Options.Items;
            set
            {
                Options.Items = value;
                OnPropertyChanged(nameof(Items));
            }
        }

        /// <summary>
        /// Gets or sets the block infos.
        /// </summary>
        /// <value>
        /// The block infos.
        /// </value>
        public List<string> BlockInfos
        {
            get => _BlockInfos;
            set
            {
                _BlockInfos = value;
                OnPropertyChanged(nameof(BlockInfos));
            }
        }

        /// <summary>
        /// Gets the family symbol filter function.
        /// </summary>
        public Func<object, string, bool> FamilySymbolFilterFunction => _FamilySymbolFilterFunction ??= (obj, filter) =>
                                                                               {
                                                                                   // An empty or whitespace filter shows every symbol.
                                                                                   // Otherwise the text is matched case-insensitively
                                                                                   // as a substring of the family name or the type
                                                                                   // name.
                                                                                   if (string.IsNullOrWhiteSpace(filter))
                                                                                   {
                                                                                       return true;
                                                                                   }
                                                                                   if (obj is not FamilySymbol candidate)
                                                                                   {
                                                                                       return false;
                                                                                   }
                                                                                   bool isMatch = candidate.FamilyName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                                                                  candidate.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                                                                                   return isMatch;
                                                                               };

        /// <summary>
        /// Gets or sets the family symbols.
        /// </summary>
        /// <value>
        /// The family symbols.
        /// </value>
        public List<FamilySymbol> FamilySymbols
        {
            get => _FamilySymbols;
            set
            {
                // The GUIDs are captured before _FamilySymbols is replaced, because each item's
                // stored GUID is the only link back to a symbol in the new list.
                string[] oldValues = Options.Items?.Select(x => x.FamilySymbolGUID).ToArray();
                _FamilySymbols = value;
                OnPropertyChanged(nameof(FamilySymbols));
                if (value != null && oldValues != null)
                {
                    if (Options.Items?.Count > 0)
                    {
                        for (int i = 0; i < Options.Items.Count; ++i)
                        {
                            // Items are re-bound by position: oldValues[i] holds the GUID that
                            // Items[i] had before the list was swapped, so the loop never reorders
                            // or resizes Items. A GUID with no match in the new list leaves that
                            // item with a null FamilySymbol.
                            Options.Items[i].FamilySymbol = value.FirstOrDefault(x => x.UniqueId == oldValues[i]);
                        }
                    }
                }
            }
        }

        private List<string> _BlockInfos;
        private List<Level> _Levels;
        private Level _SelectedLevel;

        /// <summary>
        /// Gets or sets the levels.
        /// </summary>
        /// <value>
        /// The levels.
        /// </value>
        public List<Level> Levels
        {
            get => _Levels;
            set
            {
                _Levels = value;
                if (value is not null)
                {
                    // Restores the level saved from the last session by UniqueId and falls back to
                    // the lowest level, since InitData sorts by elevation. First() throws on an
                    // empty list, so this assumes the document has at least one level.
                    SelectedLevel = Levels.FirstOrDefault(x => x.UniqueId == Options.LevelUniqueId) ?? Levels.First();
                }
                OnPropertyChanged(nameof(Levels));
            }
        }

        /// <summary>
        /// Gets or sets the selected level.
        /// </summary>
        /// <value>
        /// The selected level.
        /// </value>
        public Level SelectedLevel
        {
            get => _SelectedLevel;
            set
            {
                _SelectedLevel = value;
                OnPropertyChanged(nameof(SelectedLevel));
                // A null level is saved as an empty id. No level matches it on the next load, so
                // the fallback to the first level applies.
                Options.LevelUniqueId = value is null ? "" : value.UniqueId;
            }
        }

        #endregion Public Properties

        #region Commands - Public Properties

        /// <summary>
        /// Gets or sets the cmd add item.
        /// </summary>
        /// <value>
        /// The cmd add item.
        /// </value>
        public ICommand CMD_AddItem { get; set; }

        /// <summary>
        /// Gets or sets the cmd delete item.
        /// </summary>
        /// <value>
        /// The cmd delete item.
        /// </value>
        public ICommand CMD_DeleteItem { get; set; }

        /// <summary>
        /// Gets or sets the cmd select family.
        /// </summary>
        /// <value>
        /// The cmd select family.
        /// </value>
        public ICommand CMD_SelectFamily { get; set; }

        /// <summary>
        /// Gets or sets the cmd ok.
        /// </summary>
        /// <value>
        /// The cmd ok.
        /// </value>
        public ICommand CMD_OK { get; set; }

        /// <summary>
        /// Gets or sets the cmd cancel.
        /// </summary>
        /// <value>
        /// The cmd cancel.
        /// </value>
        public ICommand CMD_Cancel { get; set; }

        #endregion Commands - Public Properties

        #region Constructors

        /// <summary>
        /// Default Constructor for xaml design.
        /// </summary>
        public FamilyByBlockViewModel()
        {
        }

        /// <summary>
        /// General constructor.
        /// </summary>
        /// <param name="rvtCtx">The RVT CTX.</param>
        public FamilyByBlockViewModel(RevitContext rvtCtx)
        {
            // init fields
            this.rvtState = rvtCtx;
            unitConverter = new UnitConverter(rvtCtx.UIApplication);

            // init data and commands
            this.InitData();
            this.InitCommands();
            // The converter is set on items after InitData, because items loaded from settings,
            // and the default item added there, are built without one.
            foreach (BlockItem item in this.Items)
            {
                item.SetUnitConverter(unitConverter);
            }
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Inits the data.
        /// </summary>
        private void InitData()
        {
            Levels = new FilteredElementCollector(rvtState.Document).OfClass(typeof(Level)).Cast<Level>().OrderBy(x => x.Elevation).ToList();

            // This must run after Levels is set and before the empty check below. The setter
            // re-binds the saved items to the symbols of this document, and a fresh first item
            // takes the first placeable symbol, or null when none exist.
            FamilySymbols = GetFamilySymbols();
            if (Items.Count == 0)
            {
                Items.Add(new BlockItem { FamilySymbol = FamilySymbols.FirstOrDefault() });
            }
        }

        /// <summary>
        /// Gets the family symbol.
        /// </summary>
        /// <returns>A list of <see cref="FamilySymbol"/></returns>
        private List<FamilySymbol> GetFamilySymbols()
        {
            FamilySymbol[] fams = new FilteredElementCollector(this.rvtState.Document)
                .OfClass(typeof(FamilySymbol)).OfType<FamilySymbol>()
                .Where(fam => IsPlaceableFamily(fam))
                .OrderBy(x => x.FamilyName).ThenBy(x => x.Name).ToArray();
            // A List copy of the sorted array, so the property type and the grouped default view
            // share one instance.
            List<FamilySymbol> fams2 = new(fams);

            // Grouping is added to the default view of this exact list instance. Bindings that use
            // the same list see the symbols grouped by family name, so the list must not be copied
            // before binding.
            CollectionViewSource
                .GetDefaultView(fams2)
                .GroupDescriptions
                .Add(new PropertyGroupDescription("FamilyName"));

            return fams2;
        }

        /// <summary>
        /// Inits the commands.
        /// </summary>
        private void InitCommands()
        {
            // OK stays disabled until a window is passed, at least one mapping exists, and both
            // the view model and every item pass validation. DialogResult is set before Close so
            // the caller can read the outcome.
            CMD_OK = new RelayCommand<Window>(
                p => p != null && Items.Count > 0 && this.Validate<FamilyByBlockViewModel>() && Items.All(x => x.Validate<BlockItem>()),
                p =>
                {
                    p.DialogResult = true;
                    p.Close();
                }
            );
            CMD_Cancel = new RelayCommand<Window>(
                p => p != null,
                p =>
                {
                    p.DialogResult = false;
                    p.Close();
                }
            );
            CMD_AddItem = new RelayCommand<object>(
                p => true,
                p =>
                {
                    try
                    {
                        // If no items exist the create it, otherwise clone last one
                        BlockItem item = Options.Items.Count == 0
                            ? new()
                            : Items.Last().DeepCloneObject();
                        item.BlockName = string.Empty;
                        // The new item takes the last item's family type, or the first available
                        // symbol when the list is empty. It can still be null if the document has
                        // no placeable symbols.
                        item.FamilySymbol = Options.Items.LastOrDefault()?.FamilySymbol ?? FamilySymbols?.FirstOrDefault();
                        item.SetUnitConverter(unitConverter);
                        Items.Add(item);
                    }
                    catch (Exception ex)
                    {
                        Log.Logger.Error(ex, "Error adding new mapping item");
                        MessageBox.Show(ex.Message);
                    }
                }
            );
            CMD_DeleteItem = new RelayCommand<BlockItem>(
                p => p != null,
                p => this.Items.Remove(p)
            );

            CMD_SelectFamily = new RelayCommand<object[]>(
                p => { return p != null && p.Length == 2 && p[0] is BlockItem && p[1] is Window; },
                p =>
                {
                    BlockItem blockItem = p[0] as BlockItem;
                    Window window = p[1] as Window;
                    try
                    {
                        // The modal window is hidden so the user can pick in the model. The
                        // finally block shows it again whether the pick succeeds, is cancelled, or
                        // throws.
                        window.Hide();
                        string promptMessage = $"Select a family instance to reference its family type";
                        using (RvtPrompt prompt = new(promptMessage, true))
                        {
                            // Only family instances can be picked, so the cast below yields a
                            // FamilyInstance for any picked element.
                            CustomSelectionFilter selFil = new(
                                e =>
                                    e is FamilyInstance,
                                null,
                                null,
                                false
                            );
                            Reference pick = this.rvtState.UIDocument.Selection.PickObject(
                                ObjectType.Element, selFil, promptMessage
                            );

                            FamilyInstance famInst = this.rvtState.Document.GetElement(pick) as FamilyInstance;
                            FamilySymbol famSym = famInst.Symbol;
                            // The picked type is matched only against the filtered symbol list. A
                            // type that IsPlaceableFamily excludes sets the item's symbol to null.
                            blockItem.FamilySymbol = this.FamilySymbols.FirstOrDefault(
                                x => x.Id.IsEquals(famSym.Id));
                        }
                        return;
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    finally
                    {
                        // The window is shown again through ShowDialog, which blocks here until it
                        // closes. DialogResult is then set on the new modal session.
                        window.ShowDialog();
                    }
                }
                );
        }

        #endregion Methods

        public void Dispose()
        {
            // Settings, including the level id and item mappings written through the properties,
            // persist only when the view model is disposed.
            savedSettings?.Save();
        }

        internal static bool IsPlaceableFamily(FamilySymbol fam)
        {
            // A symbol is offered only if it is valid, has a real non-tag category, is not a
            // railing subcategory, curtain mullion or panel, or one of the listed categories, and
            // its family places with a single point on a level, view or work plane.
            return
                fam.IsValidObject
                && fam.Category != null
                && fam.Category?.Id != ElementId.InvalidElementId
                && !fam.Category.IsTagCategory
                && !(fam.Category.Parent?.Id?.IsEquals(BuiltInCategory.OST_StairsRailing) ?? false)
                && !fam.Category.Id.IsEquals((BuiltInCategory)(-2005029))
                && !fam.Category.Id.IsEquals((BuiltInCategory)(-2005027))
                && !fam.Category.Id.IsEquals(BuiltInCategory.OST_CurtainWallMullions)
                && !fam.Category.Id.IsEquals(BuiltInCategory.OST_CurtainWallPanels)
                && !fam.Category.Id.IsEquals((BuiltInCategory)(-2008165))
                && !fam.Category.Id.IsEquals((BuiltInCategory)(-2003000))
                && (
                    fam.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBased
                    || fam.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted
                    || fam.Family.FamilyPlacementType == FamilyPlacementType.ViewBased
                    || fam.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased
                );
        }
    }
}
