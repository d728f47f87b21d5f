/*
 * Backs the topography-by-edge window: the pick mode and point options live in a saved settings
 * instance, and each property reads or writes it directly. Length properties convert between
 * display units and Revit's internal units on every get and set, so the stored settings stay in
 * internal units. Choosing a mode, Apply, Cancel and Dispose each send Escape to Revit's main
 * window to end the pick in progress. The flags IsResetCommand and IsCancel record why that pick
 * ended. Dispose also writes the settings file.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using DA.Common.SavedSettings;
using Landscape.Services.PointFromCurve;

namespace Landscape.TopoByEdge.UI;

/// <summary>
/// The pick mode and the point options of topography by edge; lengths in display units.
/// </summary>
internal class TopoByEdgeViewModel : BaseViewModel, IDisposable
{
    private const int EscapeKeyCode = 27;
    private readonly UnitConverter uConvert;
    /// <summary>
    /// Options reads Instance on every access, so all setters change that one instance; nothing is
    /// written to the file until Dispose calls Save.
    /// </summary>
    private readonly SavedSettingsFile<TopoByEdgeSettings> savedSetting = new(Landscape.Common.Constants.AppName);

    public TopoByEdgeViewModel(RevitContext revitState)
    {
        uConvert = new UnitConverter(revitState.UIApplication);
        // Apply is always enabled and sets no flag, so the ended pick sees IsCancel and
        // IsResetCommand unchanged.
        CMD_Apply = new RelayCommand<object>(p => true, p => SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, EscapeKeyCode));
        CMD_Cancel = new RelayCommand<object>(p => true, p =>
        {
            IsCancel = true;
            SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, EscapeKeyCode);
        });
    }

    public TopoByEdgeSettings Options => savedSetting.Instance;
    private PointFromCurveSettings Settings => Options.Settings;
    public string LengthUnitSymbol => uConvert.LengthUnitSymbol;

    public bool IsByPoint { get => Options.IsByPoint; set { Options.IsByPoint = value; OnModeChanged(value); } }
    public bool IsByEdge { get => Options.IsByEdge; set { Options.IsByEdge = value; OnModeChanged(value); } }
    public bool IsByConnectedLines { get => Options.IsByConnectedLines; set { Options.IsByConnectedLines = value; OnModeChanged(value); } }
    public bool IsLinkToElement { get => Options.IsLinkToElement; set { Options.IsLinkToElement = value; OnPropertyChanged(); } }

    public bool IsAddPointOnLine { get => Settings.IsAddPointOnLine; set { Settings.IsAddPointOnLine = value; OnPropertyChanged(); } }
    public double LineSpacing { get => uConvert.LengthFromInternal(Settings.LineSpacing); set { Settings.LineSpacing = uConvert.LengthToInternal(value); OnPropertyChanged(); } }
    public bool IsAddPointOnCurve { get => Settings.IsAddPointOnCurve; set { Settings.IsAddPointOnCurve = value; OnPropertyChanged(); } }
    public bool IsCurveSpacing { get => Settings.IsCurveSpacing; set { Settings.IsCurveSpacing = value; OnPropertyChanged(); } }
    public double CurveSpacing { get => uConvert.LengthFromInternal(Settings.CurveSpacing); set { Settings.CurveSpacing = uConvert.LengthToInternal(value); OnPropertyChanged(); } }
    public bool IsCurveMidordinate { get => Settings.IsCurveMidordinate; set { Settings.IsCurveMidordinate = value; OnPropertyChanged(); } }
    public double CurveMidordinate { get => uConvert.LengthFromInternal(Settings.CurveMidordinate); set { Settings.CurveMidordinate = uConvert.LengthToInternal(value); OnPropertyChanged(); } }
    public double VerticalOffset { get => uConvert.LengthFromInternal(Settings.VerticalOffset); set { Settings.VerticalOffset = uConvert.LengthToInternal(value); OnPropertyChanged(); } }

    private string _Prompt;
    public string Prompt
    {
        get => _Prompt;
        set { _Prompt = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Set when a new mode is chosen: the pick that ESC ends restarts in that mode.
    /// </summary>
    public bool IsResetCommand { get; set; }
    public bool IsCancel { get; set; }

    /// <summary>
    /// IsByPoint is checked before IsByEdge; when neither is set, the prompt is for connected
    /// lines.
    /// </summary>
    public string GetPrompt() => IsByPoint ? "Pick a point" : IsByEdge ? "Pick an edge or a curve" : "Pick a model line of the connected lines";

    public ICommand CMD_Apply { get; }
    public ICommand CMD_Cancel { get; }

    /// <summary>
    /// CallerMemberName fills in the calling mode property, so the notification names that
    /// property. Clearing a mode only notifies; setting one marks IsResetCommand and ends the
    /// current pick. The setters do not clear the other modes.
    /// </summary>
    private void OnModeChanged(bool value, [CallerMemberName] string propertyName = null)
    {
        OnPropertyChanged(propertyName);
        if (value)
        {
            IsResetCommand = true;
            SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, EscapeKeyCode);
        }
    }

    /// <summary>
    /// Saving comes before the key is sent. The view calls this when it closes with this object as
    /// its DataContext.
    /// </summary>
    public void Dispose()
    {
        savedSetting.Save();
        SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, EscapeKeyCode);
    }
}
