/*
 * The constructor hooks application-wide mouse events; owners such as
 * CombinedPolyCurveAndVerticalGrip add and remove their grips. The IsHighlighted flags that
 * OnMouseMove sets pick the grip that a drag start takes or a release clicks, and draggedGrip,
 * while set, gets every move as view coordinates instead. Dispose unhooks the events and forgets
 * all grips.
 */
namespace ZENBERA.Revit.ObjectGrips;

using System;
using System.Collections.Generic;
using System.Linq;
using Gma.System.MouseKeyHook;
using ZENBERA.Revit.TransientGraphics;

/// <summary>
/// Holds the grips of the active view and drives them with the mouse: a move highlights the
/// nearest visible grip that can be dragged in the view, a drag moves it, a click clicks it.
/// </summary>
internal class GripManager : IDisposable
{
    private readonly ActiveUIViewTracker viewTracker;
    private readonly List<IGripObject> grips = new();
    private IKeyboardMouseEvents mouseEvents;
    private IGripObject draggedGrip;

    public GripManager(ActiveUIViewTracker viewTracker)
    {
        this.viewTracker = viewTracker;
        mouseEvents = Hook.AppEvents();
        mouseEvents.MouseMove += OnMouseMove;
        mouseEvents.MouseDragStarted += OnDragStarted;
        mouseEvents.MouseDragFinished += OnDragFinished;
        mouseEvents.MouseUp += OnMouseUp;
    }

    public void Add(IGripObject grip) => grips.Add(grip);

    public void Remove(IGripObject grip)
    {
        grips.Remove(grip);
        // A grip removed mid-drag stops getting moves, and the drag then ends with nothing to
        // release.
        if (draggedGrip == grip)
            draggedGrip = null;
    }

    private void OnMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        var (point, ucs, _) = viewTracker.GetViewCoordinateFromMouseLocation();
        // Moves where the tracker gives no view point are ignored, leaving highlights as they are.
        if (point == null)
            return;
        if (draggedGrip != null)
        {
            // Highlights are not recomputed while dragging, so the dragged grip stays highlighted.
            draggedGrip.Update(point.X, point.Y, ucs);
            return;
        }
        var diagonal = viewTracker.GetViewDiagonalLength() ?? 0;
        // Grips whose distance test gives null are out of reach; of the rest the smallest squared
        // distance wins, ties going to the grip added first.
        var nearest = grips.Where(g => g.IsVisible && g.IsValidInView(ucs))
            .Select(g => (grip: g, distance: g.Get2DDistanceSquaredToMouseLoccation(point, ucs, diagonal)))
            .Where(x => x.distance != null)
            .OrderBy(x => x.distance.Value)
            .Select(x => x.grip)
            .FirstOrDefault();
        foreach (var grip in grips.ToList())
            grip.IsHighlighted = grip == nearest;
    }

    private void OnDragStarted(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        // A drag begun with no grip highlighted leaves draggedGrip null, so later moves only
        // update highlights.
        draggedGrip = grips.FirstOrDefault(g => g.IsHighlighted);
        if (draggedGrip != null)
            draggedGrip.IsDragging = true;
    }

    private void OnDragFinished(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        var grip = draggedGrip;
        draggedGrip = null;
        if (grip != null)
            grip.IsDragging = false;
    }

    // A release that ends a drag is no click: MouseUp comes before MouseDragFinished.
    private void OnMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (draggedGrip == null)
            grips.FirstOrDefault(g => g.IsHighlighted)?.Click();
    }

    public void Dispose()
    {
        // A second Dispose returns here.
        if (mouseEvents == null)
            return;
        mouseEvents.MouseMove -= OnMouseMove;
        mouseEvents.MouseDragStarted -= OnDragStarted;
        mouseEvents.MouseDragFinished -= OnDragFinished;
        mouseEvents.MouseUp -= OnMouseUp;
        mouseEvents.Dispose();
        mouseEvents = null;
        grips.Clear();
    }
}
