/*
 * Interactive grip in a Revit view, disposable, with a location, size, and highlight, visibility
 * and dragging state. It is hit-tested by squared 2D distance to the mouse in view coordinates and
 * can be checked for validity in a view. It raises events when its value changes, when the mouse
 * enters, leaves or clicks, and when dragging starts or finishes.
 */
namespace ZENBERA.Revit.ObjectGrips;

using Autodesk.Revit.DB;

using System;

internal interface IGripObject : IDisposable
{
    void Update(double? view_x = null, double? view_y = null, Transform view2worldTransform = null);

    XYZ CurrentLocation { get; set; }

    double Size { get; }

    bool IsHighlighted { get; set; }

    bool IsVisible { get; set; }

    double? Get2DDistanceSquaredToMouseLoccation(XYZ mouseLocationInViewCoordinate, Transform view2worldTF, double viewDiagonalLength);

    bool IsValidInView(Transform viewTransform);

    void Click();

    bool IsDragging { get; set; }

    event GripEventHandler ValueChanged;

    event GripEventHandler MouseEnter;

    event GripEventHandler MouseLeave;

    event GripEventHandler MouseClicked;

    event GripEventHandler StartDragging;

    event GripEventHandler FinishedDragging;
}

internal delegate void GripEventHandler(IGripObject sender);

/// <summary>
/// Handler for CombinedPolyCurveAndVerticalGrip that receives the concrete grip type instead of
/// IGripObject.
/// </summary>
internal delegate void CombinedPolyCurveAndVerticalGripEventHandle(CombinedPolyCurveAndVerticalGrip grip);
