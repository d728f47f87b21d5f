/*
 * Provides a draggable arrow grip that slides along one fixed world axis and is drawn as transient
 * graphics under a per-instance id. Positions stay on the line through InitialLocation along the
 * normalized Direction: the CurrentLocation setter projects any point onto that line, and Update
 * turns a 2D view cursor into a point on it. A position change raises ValueChanged and redraws,
 * while the highlight and drag flags raise their own events only when they flip. Hit testing
 * compares the mouse with the grip point and its arrow tip or tips in view coordinates, and
 * Dispose removes the drawing by the same id.
 */
using Autodesk.Revit.DB;
using ZENBERA.Revit.ShadowFinder;
using ZENBERA.Revit.TransientGraphics;
using System.Linq;

namespace ZENBERA.Revit.ObjectGrips
{
    internal class AxisSliderGrip : IGripObject, System.IDisposable
    {
      private readonly TransientGraphicsManager transientGraphicsManager;
      public XYZ InitialLocation { get; set; }
      private XYZ _CurrentLocation;
      private ColorWithTransparency normalColor = new ColorWithTransparency(226u, 52u, 0u, 30);
      private static ColorWithTransparency highlightColor = new ColorWithTransparency(0u, 0u, 250u, 30);
      /// <summary>
      /// Key under which RedrawGrip draws the grip and Dispose removes it; a new GUID per instance.
      /// </summary>
      private readonly string id = System.Guid.NewGuid().ToString();
      public double _Size = 0.003;

      private bool _IsHighlighted;
      public  bool _IsDragging;

      public AxisSliderGrip(TransientGraphicsManager transientGraphicsManager, XYZ direction, XYZ origin, bool isOneSideArrow, XYZ initialLocation = null, ColorWithTransparency color = null, bool isVisible = true)
      {

        if (color != null)
        {
          normalColor = color;
        }
        IsVisible = isVisible;
        // InitialLocation is the axis origin. The start position is initialLocation when given,
        // else origin, and is taken as given, without projection onto the axis.
        InitialLocation = origin;
        IsOneSideArrow = isOneSideArrow;
        Direction = direction.Normalize();
        _CurrentLocation = initialLocation ?? origin;
        this.transientGraphicsManager = transientGraphicsManager;
        RedrawGrip();
      }
      //------------------------
      public bool IsOneSideArrow { get; }
      public XYZ Direction { get; }
      public XYZ CurrentLocation
      {
        get => _CurrentLocation;
        set
        {
          if (value == null)
            return;
          // Projects the value onto the axis. For example, InitialLocation (0,0,0), Direction
          // (1,0,0) and value (2,5,1) give (2,0,0).
          var correctedPoint = InitialLocation + Direction.DotProduct(value - InitialLocation) * Direction;
          // The event and redraw happen only when the projected point really moves.
          if (this._CurrentLocation == null || !correctedPoint.IsAlmostEqualTo(_CurrentLocation))
          {
            this._CurrentLocation = correctedPoint;
            ValueChanged?.Invoke(this);
            RedrawGrip();
          }
        }
      }

      public double Size => _Size;

      public bool IsHighlighted
      {
        get => _IsHighlighted;
        set
        {
          if (_IsHighlighted != value)
          {
            _IsHighlighted = value;
            // Redraws first, so the highlight color is already shown when the MouseEnter or
            // MouseLeave handlers run.
            Update();
            if (value == true)
              MouseEnter?.Invoke(this);
            else
              MouseLeave?.Invoke(this);
          }
        }
      }
      public bool IsDragging
      {
        get => _IsDragging;
        set
        {
          if (_IsDragging != value)
          {
            _IsDragging = value;
            if (value == true)
              StartDragging?.Invoke(this);
            else
              FinishedDragging?.Invoke(this);
          }
        }
      }

      public bool IsVisible { get; set; }

      public event GripEventHandler ValueChanged;
      public event GripEventHandler MouseEnter;
      public event GripEventHandler MouseLeave;
      public event GripEventHandler MouseClicked;
      public event GripEventHandler StartDragging;
      public event GripEventHandler FinishedDragging;

      public void Update(double? view_x = null, double? view_y = null, Transform view2worldTransform = null)
      {
        // All three arguments are needed to move the grip; otherwise Update only redraws, which is
        // how the IsHighlighted setter refreshes the color.
        if (view_x != null && view_y != null && view2worldTransform != null)
        {
          var revitPoint = ConvertViewLocation(view_x.Value, view_y.Value, view2worldTransform);
          // When the axis faces the viewer, the position is left unchanged and no redraw happens.
          if (revitPoint == null)
            return;
          // The converted point already lies on the axis, so it is stored directly rather than
          // through the projecting setter.
          this._CurrentLocation = revitPoint;
          ValueChanged?.Invoke(this);
        }
        RedrawGrip();
      }
      private void RedrawGrip()
      {
        if (!IsVisible)
          return;
        transientGraphicsManager.AddAxisSlider(
          CurrentLocation,
          Direction,
          IsOneSideArrow,
          IsHighlighted ? highlightColor : normalColor,
          null, Size, id);
      }
      private XYZ ConvertViewLocation(double view_x, double view_y, Transform view2worldTransform)
      {
        // Works in view space: the axis direction and start point are mapped with the inverse
        // transform and flattened with ChangeElevation(0).
        var tf = view2worldTransform.Inverse;
        var projectedDirection = tf.OfVector(Direction).ChangeElevation(0);
        if (GeometryUtil.IsAlmostEqual(projectedDirection.X, 0) && GeometryUtil.IsAlmostEqual(projectedDirection.Y, 0))
        {
          // The direction is view normal and it is not possible to calculate its projection in 2D space
          return null;
        }
        var projectedInitialPoint = tf.OfPoint(InitialLocation).ChangeElevation(0);

        var u = projectedDirection.Normalize();
        var cursorVector = new XYZ(view_x - projectedInitialPoint.X, view_y - projectedInitialPoint.Y, 0);
        // Keeps only the part of the cursor offset that runs along the on-screen axis, then maps
        // it back to world space.
        var u1 = u * u.DotProduct(cursorVector);
        var u2 = view2worldTransform.OfVector(u1);
        var n2 = u2.Normalize();
        // Scales Direction so that its component along the mapped offset equals that offset's
        // length, and the dot product's sign keeps the cursor side. For example, an identity view,
        // Direction (1,0,0), origin 0 and cursor (2,5) give u1 = (2,0,0) and a result of (2,0,0).
        var v = Direction * u2.GetLength() / Direction.DotProduct(n2);
        return InitialLocation + v;
      }
      public void Click()
      {
        // Raises MouseEnter first if the grip was not already highlighted.
        IsHighlighted = true;
        MouseClicked?.Invoke(this);
      }
      public void Dispose()
      {
        transientGraphicsManager.Remove(id);
      }
      public bool IsValidInView(Transform viewTransform)
      {
        // Usable only while the absolute dot product of view BasisZ and Direction stays below
        // 0.996194698, meaning the axis does not run almost along the view's Z.
        return System.Math.Abs(viewTransform.BasisZ.DotProduct(Direction)) < 0.996194698;
      }
      public double? Get2DDistanceSquaredToMouseLoccation(
        XYZ mouseLocationInViewCoordinate,
        Transform view2worldTF,
        double viewDiagonalLength)
      {
        // The hit radius scales with the view. A diagonal of 100 and Size 0.003 give 0.3, and the
        // arrow tips are tested 0.9 from the grip point.
        var actualSize = viewDiagonalLength * Size;
        var pointsInView = new[] {
          view2worldTF.Inverse.OfPoint(CurrentLocation),
          view2worldTF.Inverse.OfPoint(CurrentLocation + Direction * 3 * actualSize),
        };
        // A two-sided arrow also tests the tip on the negative side.
        if (!IsOneSideArrow)
          pointsInView = pointsInView.Append(view2worldTF.Inverse.OfPoint(CurrentLocation - Direction * 3 * actualSize)).ToArray();
        // Points outside the radius drop out, and the closest remaining squared distance is
        // returned, or null when none is in range.
        var dists = pointsInView.Select(point => Find2DDistanceSquared(mouseLocationInViewCoordinate, point, actualSize)).Where(x => x != null).OrderBy(x => x.Value);
        return dists.FirstOrDefault();
      }
      /// <summary>
      /// Runs cheap per-axis rejects before the circular test and uses only X and Y. It returns the
      /// squared distance.
      /// </summary>
      private double? Find2DDistanceSquared(XYZ point1, XYZ point2, double tolerance)
      {
        // if the mouse is too far away in the X dimension, return null
        var dx = System.Math.Abs(point1.X - point2.X);
        if (dx > tolerance)
          return null;

        // if the mouse is too far away in the Y dimension, return null
        var dy = System.Math.Abs(point1.Y - point2.Y);
        if (dy > tolerance)
          return null;

        // if the mouse is too far away (2D diagonal), return null
        var distance2DSquared = dx * dx + dy * dy;
        if (distance2DSquared > tolerance * tolerance)
          return null;

        return distance2DSquared;
      }
    }
}
