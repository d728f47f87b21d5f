/*
 * Holds the quick mound options, persisted through a saved settings file. The setters convert
 * display units to internal units, push the value to GridService or ElevationCalculator, then call
 * UpdateMound to recompute each grid point's height and redraw the transient preview. SetNewMound
 * must run before updates have any effect, since UpdateMound does nothing without a grid. Apply
 * and Skip set a flag and send ESC to end the pick that is waiting. Dispose saves the settings and
 * sends ESC.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using DA.Common.SavedSettings;
using Landscape.QuickMound.Models;
using Landscape.QuickMound.Services;
using ZENBERA.Revit.TransientGraphics;

namespace Landscape.QuickMound.ViewModels;

/// <summary>
/// The mound options (lengths in display units) and the grid of the mound being previewed: every
/// option change sets the grid points' heights again and redraws the preview.
/// </summary>
internal class QuickMoundViewModel : BaseViewModel, IDisposable
{
    private const int EscapeKeyCode = 27;
    private readonly IUnitConverter unitConverter;
    private readonly TransientGraphicsManager transientGraphics;
    /// <summary>
    /// Settings are loaded under the app name and written back only in Dispose.
    /// </summary>
    private readonly SavedSettingsFile<QuickMoundSettings> savedSettings = new(Landscape.Common.Constants.AppName);

    public QuickMoundViewModel(IUnitConverter unitConverter, TransientGraphicsManager transientGraphics)
    {
        this.unitConverter = unitConverter;
        this.transientGraphics = transientGraphics;
        // The curvatures are copied from the saved settings, so the first preview matches them;
        // the curvature setters keep both in step afterwards.
        ElevationCalculator = new ElevationCalculator { TopCurvature = Settings.TopCurvature, BaseCurvature = Settings.BaseCurvature };
        // Both end the blocking pick with ESC; the flag tells the pick loop what to do next.
        CMD_Apply = new RelayCommand<object>(p => true, p => { IsApplyChanges = true; SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, EscapeKeyCode); });
        CMD_Skip = new RelayCommand<object>(p => true, p => { IsSkip = true; SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, EscapeKeyCode); });
    }

    public QuickMoundSettings Settings => savedSettings.Instance;
    public GridService GridService { get; private set; }
    public ElevationCalculator ElevationCalculator { get; }
    public bool IsApplyChanges { get; set; }
    public bool IsSkip { get; set; }
    public ICommand CMD_Apply { get; }
    public ICommand CMD_Skip { get; }

    public double Radius
    {
        get => unitConverter.LengthFromInternal(Settings.Radius);
        // The grid gets the new internal radius before UpdateMound runs, so the recomputed points
        // already reflect it.
        set { Settings.Radius = unitConverter.LengthToInternal(value); GridService?.SetRadius(Settings.Radius); UpdateMound(); }
    }

    public double Height
    {
        get => unitConverter.LengthFromInternal(Settings.Height);
        set { Settings.Height = unitConverter.LengthToInternal(value); UpdateMound(); }
    }

    public double GridSpacing
    {
        get => unitConverter.LengthFromInternal(Settings.GridSpacing);
        // The spacing is set the same way: the grid updates first, then the heights and preview
        // follow.
        set { Settings.GridSpacing = unitConverter.LengthToInternal(value); GridService?.SetSpacing(Settings.GridSpacing); UpdateMound(); }
    }

    /// <summary>
    /// Percent.
    /// </summary>
    public double TopCurvature
    {
        get => Settings.TopCurvature;
        // The chained assignment writes the same percent to the saved settings and to the
        // calculator.
        set { Settings.TopCurvature = ElevationCalculator.TopCurvature = value; UpdateMound(); }
    }

    public double BaseCurvature
    {
        get => Settings.BaseCurvature;
        set { Settings.BaseCurvature = ElevationCalculator.BaseCurvature = value; UpdateMound(); }
    }

    public void SetNewMound(XYZ moundPoint, ElementSurfaceService surface)
    {
        // Each new mound replaces the grid, centred on the XY of the picked point and reading its
        // surface through the given service.
        GridService = new GridService(Settings.GridSpacing, surface, new UV(moundPoint.X, moundPoint.Y), Settings);
        GridService.SetRadius(Settings.Radius);
        // Passing null skips the property notification; only the heights and the preview are
        // updated.
        UpdateMound(null);
    }

    /// <summary>
    /// Each point on the surface rises by Height times the curve's height at its distance over the radius.
    /// </summary>
    private void UpdateMound([CallerMemberName] string propertyName = null)
    {
        // CallerMemberName fills in the setter's name, so one call both raises the change for that
        // property and redraws.
        if (propertyName != null) OnPropertyChanged(propertyName);
        if (GridService is null) return;
        transientGraphics?.Clear();
        // Points without OriginalZ are skipped and not drawn.
        foreach (var point in GridService.ActivePoints.Where(x => x.OriginalZ.HasValue))
        {
            // Example: OriginalZ 100, Height 2, distance 5 and radius 10 give ratio 0.5; the new Z
            // is 100 plus 2 times the calculator's value at 0.5.
            point.Z = point.OriginalZ.Value + Settings.Height * ElevationCalculator.GetNormalizedHeight(point.DistanceToMound / Settings.Radius);
            // The colour depends on the radius, so the preview shades points by their place within
            // the mound.
            transientGraphics?.Add(point.GetXYZ(), point.GetColor(Settings.Radius));
        }
    }

    public void Dispose()
    {
        savedSettings.Save();
        // ESC ends any pick still waiting when the view model is disposed.
        SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, EscapeKeyCode);
    }
}
