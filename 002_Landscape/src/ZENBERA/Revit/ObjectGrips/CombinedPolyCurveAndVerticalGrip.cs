/*
 * The constructor stores the curve, elevation and parameter, then builds the grips, registering
 * each with the GripManager and subscribing to its events. A user drag enters through
 * OnGripValueChanged, which updates the elevation or the parameter and re-places the grips;
 * SetNewLocation and the two properties are the path for code. Both paths re-place grips through
 * MoveGrips, whose isMovingGrips flag keeps events raised meanwhile from being read as drags.
 * Dispose unsubscribes both grips and removes them from the manager.
 */
namespace ZENBERA.Revit.ObjectGrips;

using System;
using Autodesk.Revit.DB;
using ZENBERA.Revit.TransientGraphics;

/// <summary>
/// A point on a polycurve at an elevation, moved by two grips: a vertical slider for the
/// elevation and, when a vertical offset for it is given, a slider along the curve (drawn that
/// far above or below the point) for the normalized parameter.
/// </summary>
internal class CombinedPolyCurveAndVerticalGrip : IDisposable
{
    private readonly TransientGraphicsManager transientGraphicsManager;
    private readonly GripManager gripManager;
    private readonly bool isTopProfile;
    /// <summary>
    /// Null means no curve grip is ever made.
    /// </summary>
    private readonly double? curveGripVerticalOffset;
    private readonly bool isVisible;
    private AxisSliderGrip verticalGrip;
    private AxisSliderGrip curveGrip;
    private double elevation;
    private double normalizedParameter;
    /// <summary>
    /// True only inside MoveGrips.
    /// </summary>
    private bool isMovingGrips;

    public CombinedPolyCurveAndVerticalGrip(TransientGraphicsManager transientGraphicsManager, GripManager gripManager, PolyCurve polycurve,
        bool isTopProfile = true, double elevation = 0, double normParam = 0, double? polycurveGripVerticalOffset = null, bool isVisible = true)
    {
        this.transientGraphicsManager = transientGraphicsManager;
        this.gripManager = gripManager;
        this.isTopProfile = isTopProfile;
        curveGripVerticalOffset = polycurveGripVerticalOffset;
        this.isVisible = isVisible;
        Polycurve = polycurve;
        this.elevation = elevation;
        normalizedParameter = normParam;
        CreateGrips();
    }

    public PolyCurve Polycurve { get; }

    public bool IsDragging => verticalGrip.IsDragging || (curveGrip?.IsDragging ?? false);

    public double Elevation
    {
        get => elevation;
        // Keeps the parameter and raises ValueChanged, unless both values are almost unchanged.
        set => SetNewLocation(value, normalizedParameter, true);
    }

    /// <summary>
    /// Null for a point that doesn't slide along the curve (no curve grip).
    /// </summary>
    public double? NormalizedParameter
    {
        // The parameter is still kept, and used by CurrentLocation, when this returns null.
        get => curveGrip == null ? null : normalizedParameter;
        set
        {
            // Assigning null does nothing.
            if (value.HasValue)
                SetNewLocation(elevation, value.Value, true);
        }
    }

    /// <summary>
    /// The point's Z is the elevation, whatever the curve's own Z is there.
    /// </summary>
    public XYZ CurrentLocation => Polycurve.Evaluate(normalizedParameter, true).ChangeElevation(elevation);

    public event CombinedPolyCurveAndVerticalGripEventHandle ValueChanged;
    public event CombinedPolyCurveAndVerticalGripEventHandle FinishedDragging;
    public event CombinedPolyCurveAndVerticalGripEventHandle MouseClicked;

    public void SetNewLocation(double elevation, double normParam, bool isTriggerEvent)
    {
        if (elevation.IsAlmostEqual(this.elevation) && normParam.IsAlmostEqual(normalizedParameter))
            return;
        this.elevation = elevation;
        normalizedParameter = normParam;
        MoveGrips(rebuildCurveGrip: true);
        if (isTriggerEvent)
            ValueChanged?.Invoke(this);
    }

    private void CreateGrips()
    {
        var planPoint = Polycurve.Evaluate(normalizedParameter, true).ChangeElevation(0);
        // Like MoveGrips, the slider is anchored at the plan point with Z 0 and placed at the
        // elevation; it points up for a top profile and down otherwise.
        verticalGrip = new AxisSliderGrip(transientGraphicsManager, isTopProfile ? XYZ.BasisZ : -XYZ.BasisZ, planPoint, false,
            planPoint.ChangeElevation(elevation), null, isVisible);
        Subscribe(verticalGrip);
        gripManager.Add(verticalGrip);
        CreateCurveGrip();
    }

    private void CreateCurveGrip()
    {
        if (curveGripVerticalOffset == null)
            return;
        var frame = Polycurve.ComputeDerivatives(normalizedParameter, true);
        // The tangent is flattened and normalized, so the grip slides horizontally along the
        // curve's plan direction at the current parameter.
        var tangent = frame.BasisX.ChangeElevation(0).Normalize();
        // A negative offset puts the grip below the point.
        var origin = frame.Origin.ChangeElevation(elevation + curveGripVerticalOffset.Value);
        curveGrip = new AxisSliderGrip(transientGraphicsManager, tangent, origin, false, null, null, isVisible);
        Subscribe(curveGrip);
        gripManager.Add(curveGrip);
    }

    private void Subscribe(AxisSliderGrip grip)
    {
        grip.ValueChanged += OnGripValueChanged;
        grip.FinishedDragging += OnGripFinishedDragging;
        grip.MouseClicked += OnGripClicked;
    }

    private void Release(AxisSliderGrip grip)
    {
        if (grip == null)
            return;
        // Handlers are detached before disposal so the grip no longer calls back into this object.
        grip.ValueChanged -= OnGripValueChanged;
        grip.FinishedDragging -= OnGripFinishedDragging;
        grip.MouseClicked -= OnGripClicked;
        gripManager.Remove(grip);
        grip.Dispose();
    }

    /// <summary>
    /// Puts both grips at the current point. The curve grip's direction follows the curve, so it
    /// is made anew, except while it is dragged.
    /// </summary>
    private void MoveGrips(bool rebuildCurveGrip)
    {
        isMovingGrips = true;
        var planPoint = Polycurve.Evaluate(normalizedParameter, true).ChangeElevation(0);
        verticalGrip.InitialLocation = planPoint;
        verticalGrip.CurrentLocation = planPoint.ChangeElevation(elevation);
        if (rebuildCurveGrip && curveGrip != null)
        {
            Release(curveGrip);
            curveGrip = null;
            CreateCurveGrip();
        }
        isMovingGrips = false;
    }

    private void OnGripValueChanged(IGripObject grip)
    {
        if (isMovingGrips)
            return;
        // A vertical drag changes only the elevation; the plan point stays, so no grip needs
        // moving.
        if (grip == verticalGrip)
            elevation = verticalGrip.CurrentLocation.Z;
        else
        {
            // The dragged grip's location is projected onto the curve and the last out value taken
            // as the new parameter; only the vertical grip follows, since releasing the dragged
            // grip would make GripManager.Remove clear its drag.
            Polycurve.Project(curveGrip.CurrentLocation, out _, out double projected);
            normalizedParameter = projected;
            MoveGrips(rebuildCurveGrip: false);
        }
        ValueChanged?.Invoke(this);
    }

    private void OnGripFinishedDragging(IGripObject grip)
    {
        // Once the drag ends, the curve grip is rebuilt at the new parameter with the tangent
        // found there.
        if (grip == curveGrip)
            MoveGrips(rebuildCurveGrip: true);
        FinishedDragging?.Invoke(this);
    }

    private void OnGripClicked(IGripObject grip) => MouseClicked?.Invoke(this);

    public void Dispose()
    {
        Release(verticalGrip);
        Release(curveGrip);
        // Nulling curveGrip makes IsDragging ignore it and NormalizedParameter return null.
        curveGrip = null;
    }
}
