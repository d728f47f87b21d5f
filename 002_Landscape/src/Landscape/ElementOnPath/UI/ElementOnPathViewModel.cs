using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using DA.Common.SavedSettings;
using ExtensibleStorageExtension.SimpleXData;
using Shared_Revit;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Landscape.ElementOnPath.UI;

internal class ElementOnPathViewModel : BaseViewModel, IDisposable
{
    private SavedSettingsFile<ElementOnPathUISettings> savedSettings;
    private readonly UnitConverter unitConverter;
    private readonly Services.ElementOnPathServices ElementOnPathService;
    private readonly RevitContext rvtState;

    public ElementOnPathUISettings Settings => savedSettings.Instance;
    private Document doc => rvtState.Document;
    private Autodesk.Revit.UI.UIDocument uidoc => rvtState.UIDocument;

    public ICommand CMD_Cancel { get; set; } = new RelayCommand<Window>(p => p != null, p =>
    {
        p.DialogResult = false;
        p.Close();
    });

    public ElementOnPathViewModel(RevitContext rvtState, SavedSettingsFile<ElementOnPathUISettings> savedSettings)
    {
        this.rvtState = rvtState;
        this.savedSettings = savedSettings;
        unitConverter = new UnitConverter(rvtState.UIApplication);
        ElementOnPathService = new Services.ElementOnPathServices(rvtState);
        InitData();
        InitCommand();
    }

    private void InitData()
    {
        AllLevels = new FilteredElementCollector(doc)?
            .OfClass(typeof(Level))?
            .Cast<Level>()?
            .OrderBy(l => l.Elevation)?
            .ToList();
        OnPropertyChanged(nameof(this.Is2DView));
        if (!Is2DView) IsPlaceDetailItem = false;
        IsPlaceDetailItem = IsPlaceDetailItem;
        AllObjects = new List<MyPair<RevitLinkInstance, ElementId>>();
    }

    private ObservableCollection<FamilySymbol> GetFamilySymbols(bool isDetailItem)
    {
        bool GetValidCategory(Family fam) =>
            (isDetailItem
                ? fam.FamilyCategory.Id.IsEquals(BuiltInCategory.OST_DetailComponents)
                : fam.FamilyCategory.Id.IsEquals(BuiltInCategory.OST_GenericModel)
                  || fam.FamilyCategory.Id.IsEquals(BuiltInCategory.OST_Site)
                  || fam.FamilyCategory.Id.IsEquals(BuiltInCategory.OST_Entourage)
                  || fam.FamilyCategory.Id.IsEquals(BuiltInCategory.OST_Furniture)
                  || fam.FamilyCategory.Id.IsEquals(BuiltInCategory.OST_Planting)
                  || fam.FamilyCategory.Id.IsEquals(BuiltInCategory.OST_ElectricalEquipment)
                  || fam.FamilyCategory.Id.IsEquals(BuiltInCategory.OST_ElectricalFixtures)
                  || fam.FamilyCategory.Id.IsEquals(BuiltInCategory.OST_LightingDevices)
                  || fam.FamilyCategory.Id.IsEquals(BuiltInCategory.OST_LightingFixtures))
            && (fam.FamilyPlacementType == FamilyPlacementType.OneLevelBased
                || fam.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted
                || fam.FamilyPlacementType == FamilyPlacementType.ViewBased
                || fam.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased);

        var allSymbols = new List<FamilySymbol>();
        new FilteredElementCollector(doc).OfClass(typeof(Family))?.Cast<Family>()?.
            Where(x => GetValidCategory(x)).
            OrderBy(fam => fam.Name)?.ToList()?.
            ForEach(fam =>
            {
                allSymbols.AddRange(fam.GetFamilySymbolIds()
                .Select(x => doc.GetElement(x) as FamilySymbol).OrderBy(x => x.Name));
            });
        var result = new ObservableCollection<FamilySymbol>(allSymbols);
        CollectionViewSource.GetDefaultView(result).GroupDescriptions.Add(new PropertyGroupDescription("FamilyName"));
        return result;
    }

    public string LengthUnitSymbol => unitConverter.LengthUnitSymbol;

    #region Path

    private List<CurveElement> _SelectedCurves;
    public List<CurveElement> SelectedCurves
    {
        get { return _SelectedCurves; }
        set { _SelectedCurves = value; this.OnPropertyChanged("SelectedCurves"); }
    }

    private FamilyInstance _ExistingObject;
    public FamilyInstance ExistingObject
    {
        get { return _ExistingObject; }
        set { _ExistingObject = value; this.OnPropertyChanged("ExistingObject"); this.OnPropertyChanged("ExistingObjectCount"); }
    }

    public int? ExistingObjectCount => ExistingObject != null ? 1 : null;

    public bool IsJoinCurves
    {
        get => Settings.IsJoinCurves;
        set { Settings.IsJoinCurves = value; OnPropertyChanged(nameof(this.IsJoinCurves)); }
    }
    #endregion Path

    #region General Options
    public bool IsPlaceDetailItem
    {
        get => Settings.Options.IsPlaceDetailItem;
        set
        {
            Settings.Options.IsPlaceDetailItem = value;
            OnPropertyChanged(nameof(this.IsPlaceDetailItem));
            AllFamilySymbols = GetFamilySymbols(value);
        }
    }

    public bool Is2DView => IsValid2DView(doc.ActiveView);

    private bool IsValid2DView(View view) =>
        view.ViewType == ViewType.AreaPlan ||
        view.ViewType == ViewType.CeilingPlan ||
        view.ViewType == ViewType.Detail ||
        view.ViewType == ViewType.DraftingView ||
        view.ViewType == ViewType.Elevation ||
        view.ViewType == ViewType.FloorPlan ||
        view.ViewType == ViewType.Section;

    private ObservableCollection<FamilySymbol> _AllFamilySymbols;
    public ObservableCollection<FamilySymbol> AllFamilySymbols
    {
        get { return _AllFamilySymbols; }
        set
        {
            _AllFamilySymbols = value; this.OnPropertyChanged(nameof(this.AllFamilySymbols));
            if (value?.Count > 0)
            {
                SelectedFamilySymbol = AllFamilySymbols.FirstOrDefault(x => x.UniqueId == Settings.Options.FamilySymbolUniqueId);
            }
        }
    }

    private FamilySymbol _SelectedFamilySymbol;
    [Required]
    public FamilySymbol SelectedFamilySymbol
    {
        get { return _SelectedFamilySymbol; }
        set
        {
            _SelectedFamilySymbol = value; this.OnPropertyChanged(nameof(this.SelectedFamilySymbol));
            Settings.Options.FamilySymbolUniqueId = value?.UniqueId;
        }
    }

    public bool IsByNumberOfLocations
    {
        get => Settings.Options.IsByNumberOfLocations;
        set { Settings.Options.IsByNumberOfLocations = value; OnPropertyChanged(nameof(this.IsByNumberOfLocations)); }
    }

    [GreaterThanOrEqual(2, ErrorMessage = "Value must be >= 2")]
    public int NumberOfLocations
    {
        get => Settings.Options.NumberOfLocations;
        set { Settings.Options.NumberOfLocations = value; OnPropertyChanged(nameof(this.NumberOfLocations)); }
    }

    public bool IsByDistance
    {
        get => Settings.Options.IsByDistance;
        set { Settings.Options.IsByDistance = value; OnPropertyChanged(nameof(this.IsByDistance)); }
    }

    public bool IsFixedDistance
    {
        get => Settings.Options.IsFixedDistance;
        set
        {
            Settings.Options.IsFixedDistance = value;
            OnPropertyChanged(nameof(this.IsFixedDistance));
            OnPropertyChanged(nameof(this.MinDistance));
            if (!IsFixedDistance)
                OnPropertyChanged(nameof(this.MaxDistance));
        }
    }

    [CustomValidation(typeof(ElementOnPathViewModel), nameof(ValidateDistance))]
    public double MinDistance
    {
        get => unitConverter.LengthFromInternal(Settings.Options.MinDistance);
        set
        {
            Settings.Options.MinDistance = unitConverter.LengthToInternal(value);
            OnPropertyChanged(nameof(this.MinDistance));
            OnPropertyChanged(nameof(this.MaxDistance));
        }
    }

    [CustomValidation(typeof(ElementOnPathViewModel), nameof(ValidateDistance))]
    public double MaxDistance
    {
        get => unitConverter.LengthFromInternal(Settings.Options.MaxDistance);
        set
        {
            Settings.Options.MaxDistance = unitConverter.LengthToInternal(value);
            OnPropertyChanged(nameof(this.MaxDistance));
            OnPropertyChanged(nameof(this.MinDistance));
        }
    }

    public static ValidationResult ValidateDistance(double value, ValidationContext context)
    {
        if (context.ObjectInstance is not ElementOnPathViewModel instance || instance.IsFixedDistance)
            return ValidationResult.Success;
        if (instance.MinDistance > 0 && instance.MaxDistance >= instance.MinDistance)
            return ValidationResult.Success;
        return new ValidationResult("Please make sure that MaxDistance >= MinDistance > 0");
    }

    public bool IsPlaceAtStart
    {
        get => Settings.Options.IsPlaceAtStart;
        set { Settings.Options.IsPlaceAtStart = value; OnPropertyChanged(nameof(this.IsPlaceAtStart)); }
    }

    [NonNegative]
    public double OffsetFromStart
    {
        get => unitConverter.LengthFromInternal(Settings.Options.OffsetFromStart);
        set { Settings.Options.OffsetFromStart = unitConverter.LengthToInternal(value); OnPropertyChanged(nameof(this.OffsetFromStart)); }
    }

    public bool IsPlaceAtEnd
    {
        get => Settings.Options.IsPlaceAtEnd;
        set { Settings.Options.IsPlaceAtEnd = value; OnPropertyChanged(nameof(this.IsPlaceAtEnd)); }
    }

    [NonNegative]
    public double OffsetFromEnd
    {
        get => unitConverter.LengthFromInternal(Settings.Options.OffsetFromEnd);
        set { Settings.Options.OffsetFromEnd = unitConverter.LengthToInternal(value); OnPropertyChanged(nameof(this.OffsetFromEnd)); }
    }

    public double OffsetFromPath
    {
        get => unitConverter.LengthFromInternal(Settings.Options.OffsetFromPath);
        set { Settings.Options.OffsetFromPath = unitConverter.LengthToInternal(value); OnPropertyChanged(nameof(this.OffsetFromPath)); }
    }

    public bool IsNotRotate
    {
        get => Settings.Options.IsNotRotate;
        set { Settings.Options.IsNotRotate = value; OnPropertyChanged(nameof(this.IsNotRotate)); }
    }

    public bool IsAlongPath
    {
        get => Settings.Options.IsAlongPath;
        set { Settings.Options.IsAlongPath = value; OnPropertyChanged(nameof(this.IsAlongPath)); }
    }

    public double AlongPathAngle
    {
        get => unitConverter.AngleFromInternal(Settings.Options.AlongPathAngle);
        set { Settings.Options.AlongPathAngle = unitConverter.AngleToInternal(value); OnPropertyChanged(nameof(this.AlongPathAngle)); }
    }

    public bool IsFacingPath
    {
        get => Settings.Options.IsFacingPath;
        set { Settings.Options.IsFacingPath = value; OnPropertyChanged(nameof(this.IsFacingPath)); }
    }

    public double FacingPathAngle
    {
        get => unitConverter.AngleFromInternal(Settings.Options.FacingPathAngle);
        set { Settings.Options.FacingPathAngle = unitConverter.AngleToInternal(value); OnPropertyChanged(nameof(this.FacingPathAngle)); }
    }

    public bool IsTopObjects
    {
        get => Settings.Options.IsTopObjects;
        set { Settings.Options.IsTopObjects = value; OnPropertyChanged(nameof(this.IsTopObjects)); }
    }

    private List<MyPair<RevitLinkInstance, ElementId>> _AllObjects;
    public List<MyPair<RevitLinkInstance, ElementId>> AllObjects
    {
        get { return _AllObjects; }
        set
        {
            _AllObjects = value; this.OnPropertyChanged(nameof(this.AllObjects));
            Settings.Options.ObjectIds = value?.Select(x => new MyPair<long, long>(x.Key == null ? -1 : x.Key.Id.GetValue(), x.Value.GetValue()))?.ToList();
        }
    }

    public bool IsOnLevel
    {
        get => Settings.Options.IsOnLevel;
        set { Settings.Options.IsOnLevel = value; OnPropertyChanged(nameof(this.IsOnLevel)); }
    }

    private List<Level> _AllLevels;
    public List<Level> AllLevels
    {
        get { return _AllLevels; }
        set
        {
            _AllLevels = value; this.OnPropertyChanged(nameof(this.AllLevels));
            if (value?.Count > 0)
            {
                SelectedLevel = value.FirstOrDefault(x => x.UniqueId == Settings.Options.LevelUniqueId);
            }
        }
    }

    private Level _SelectedLevel;
    public Level SelectedLevel
    {
        get { return _SelectedLevel; }
        set
        {
            _SelectedLevel = value; this.OnPropertyChanged(nameof(this.SelectedLevel));
            Settings.Options.LevelUniqueId = value?.UniqueId;
        }
    }
    #endregion General Options

    public double VerticalOffset
    {
        get => unitConverter.LengthFromInternal(Settings.Options.VerticalOffset);
        set { Settings.Options.VerticalOffset = unitConverter.LengthToInternal(value); OnPropertyChanged(nameof(this.VerticalOffset)); }
    }

    #region Commands
    public ICommand CMD_SelectPaths { get; set; }
    public ICommand CMD_SelectExistingObject { get; set; }
    public ICommand CMD_SelectObjects { get; set; }
    public ICommand CMD_PreviewLocations { get; set; }
    public ICommand CMD_OK { get; set; }

    private void InitCommand()
    {
        CMD_SelectPaths = new RelayCommand<Window>(p => p != null, p =>
        {
            try
            {
                p.Hide();
                var prompt = "Select Model Curve or Detail Curve";
                using (new RvtPrompt(prompt))
                {
                    var refs = uidoc.Selection.PickObjects(Autodesk.Revit.UI.Selection.ObjectType.Element,
                        new CustomSelectionFilter(e => e is CurveElement),
                        prompt);
                    SelectedCurves = refs?.Select(r => doc.GetElement(r) as CurveElement)?.ToList();
                    ExistingObject = null;
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                throw ex;
#endif
            }
            finally
            {
                p.ShowDialog();
            }
        });

        CMD_SelectExistingObject = new RelayCommand<Window>(p => p != null, p =>
        {
            try
            {
                p.Hide();
                Autodesk.Revit.DB.ExtensibleStorage.Schema schema = SimpleXDataExtension.LookupSchema<ElementOnPathXData>();
                if (schema == null)
                {
                    MessageBox.Show("No valid object in this project.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                else
                {
                    var schemaFilter = new Autodesk.Revit.DB.ExtensibleStorage.ExtensibleStorageFilter(schema.GUID);
                    using (new RvtPrompt("Select Family Instance of a path"))
                    {
                        ExistingObject = doc.GetElement(uidoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.Element,
                            new CustomSelectionFilter(e => e is FamilyInstance && schemaFilter.PassesFilter(e)), "Select Family Instance of a path")) as FamilyInstance;
                    }
                    var xdata = ExistingObject.GetXData<ElementOnPathXData>();
                    if (xdata?.Options != null)
                    {
                        savedSettings.Instance.Options = xdata.Options;
                        this.OnAllPropertiesChanged();
                        SelectedFamilySymbol = AllFamilySymbols?.FirstOrDefault(fi => fi.UniqueId == xdata.Options.FamilySymbolUniqueId);
                        if (xdata?.Options?.ObjectIds?.Count > 0)
                        {
                            AllObjects = xdata.Options.ObjectIds.Select(item =>
                            {
                                try
                                {
                                    var target = item.Key < 0 ? null : doc.GetElement(item.Key.CreateElementId()) as RevitLinkInstance;
                                    var elemId = (target == null) ? doc.GetElement(item.Value.CreateElementId())?.Id : target.GetLinkDocument().GetElement(item.Value.CreateElementId())?.Id;
                                    return elemId == null ? null : new MyPair<RevitLinkInstance, ElementId>(target, elemId);
                                }
                                catch (Exception)
                                {
                                    return null;
                                }
                            })?.Where(x => x != null).ToList();
                        }
                        else
                        {
                            if (AllObjects == null) AllObjects = new List<MyPair<RevitLinkInstance, ElementId>>();
                            else { AllObjects.Clear(); AllObjects = AllObjects; }

                        }
                    }
                    var selFamilyInstances = ElementOnPathService.GetFamilyInstancesWithSameSessionGUID(ExistingObject);
                    if (selFamilyInstances?.Count > 0)
                    {
                        rvtState.UIDocument.Selection.SetElementIds(selFamilyInstances.Select((x) => x.Id).ToArray());
                    }
                    SelectedCurves = null;
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                throw ex;
#endif
            }
            finally
            {
                p.ShowDialog();
            }
        });

        CMD_SelectObjects = new RelayCommand<Window>(p => p != null, p =>
        {
            try
            {
                p.Hide();
                var references = new ExtendedSelection(uidoc).PickObjects(prompt: "Select Toposurface/Floor/Roof/Ceiling",
                    filter: e => e is TopographySurface || e is Floor || e is RoofBase || e is Ceiling
                    || e is Stairs || (e.Category != null && e.Category.Id.IsEquals(BuiltInCategory.OST_Toposolid)), doc: doc, isUsingLink: true);
                AllObjects = references?.Select(r =>
                {
                    if (doc.GetElement(r) is RevitLinkInstance rvtLinkInst)
                        return new MyPair<RevitLinkInstance, ElementId>(rvtLinkInst, r.LinkedElementId);
                    return new MyPair<RevitLinkInstance, ElementId>(null, r.ElementId);
                })?.ToList();
            }
            catch (Exception ex)
            {
#if DEBUG
                throw ex;
#endif
            }
            finally
            {
                p.ShowDialog();
            }
        });

        CMD_PreviewLocations = new RelayCommand<Window>(p => p != null, p =>
        {
            try
            {
                p.Hide();
                var locations = (ExistingObject != null) ?
                    ElementOnPathService.GetLocations(Settings.Options, ExistingObject) :
                    ElementOnPathService.GetLocations(Settings.Options, SelectedCurves?.Select(x => x.GeometryCurve), Settings.IsJoinCurves);
                if (locations != null)
                {
                    using (var tranGrp = new TransactionGroup(doc, "Temp"))
                    {
                        tranGrp.Start();
                        using (var uiviewTracker = new ZENBERA.Revit.TransientGraphics.ActiveUIViewTracker(rvtState.UIApplication))
                        using (var transientMgr = new ZENBERA.Revit.TransientGraphics.TransientGraphicsManager(rvtState.UIApplication, uiviewTracker))
                        {
                            var normalLength = 4;
                            var rTransform30 = Transform.CreateRotationAtPoint(XYZ.BasisZ, Math.PI / 6, XYZ.Zero);
                            var rTransformM30 = Transform.CreateRotationAtPoint(XYZ.BasisZ, -Math.PI / 6, XYZ.Zero);
                            foreach (var curve in ElementOnPathService.PolyCurves)
                            {
                                var transform = curve.ComputeDerivatives(0, true);
                                var normalVector = transform.BasisX.Normalize() * normalLength;
                                var start = transform.Origin;
                                transientMgr.AddArrow(Line.CreateBound(start - normalVector, start));

                            }
                            foreach (var transform in locations)
                            {
                                transientMgr.Add(transform.Origin);
                            }

                            using (new RvtPrompt("ESC to return"))
                            {
                                var refs = uidoc.Selection.PickObject(Autodesk.Revit.UI.Selection.ObjectType.PointOnElement,
                                    new CustomSelectionFilter(e => e == null), "ESC to return");
                            }
                        }
                        tranGrp.RollBack();
                    }
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                throw ex;
#endif
            }
            finally
            {
                p.ShowDialog();
            }
        });

        CMD_OK = new RelayCommand<Window>(p => p != null && this.Validate(), p =>
        {
            if (SelectedCurves == null && ExistingObject == null)
            {
                MessageBox.Show(p, "Please select a detail/model curve or an existing family instance.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!IsPlaceDetailItem && IsTopObjects && (AllObjects?.Any() != true))
            {
                MessageBox.Show(p, "Please select an object to detect elevation.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!IsPlaceDetailItem && IsOnLevel && SelectedLevel == null)
            {
                MessageBox.Show(p, "Please select a level to place families on.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            p.DialogResult = true;
            p.Close();
        });

        CMD_Cancel = new RelayCommand<Window>(p => p != null, p =>
        {
            p.DialogResult = false;
            p.Close();
        });
    }
    #endregion Commands

    public void Dispose()
    {
        savedSettings?.Save();
    }
}
