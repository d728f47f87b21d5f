// Stand-in for the host's API (Autodesk Revit 2025): element locations (a point or a curve).
using System;

namespace Autodesk.Revit.DB
{
    public partial class Location : APIObject
    {
        internal Location() { }

        /// <summary>
        /// The element this location belongs to (its document must allow changes).
        /// </summary>
        internal Element Element;

        public bool Move(XYZ translation)
        {
            Element?.Document?.EnsureModifiable();
            TransformBy(Transform.CreateTranslation(translation));
            return true;
        }

        internal virtual void TransformBy(Transform transform) { }

        internal virtual void CopyFrom(Location other) { }

        /// <summary>
        /// For Element.Snapshot: the copy gets its own location holding the same values.
        /// </summary>
        internal static void Snapshot(Element original, Element copy)
        {
            if (original.Location == null) return;
            copy.Location = (Location)original.Location.MemberwiseClone();
            copy.Location.Element = copy;
        }

        /// <summary>
        /// For Element.Restore: writes the restored values back into the location object the element held.
        /// </summary>
        internal static void Restore(Element element, Location held)
        {
            if (held != null && element.Location != null && held.GetType() == element.Location.GetType())
            {
                held.CopyFrom(element.Location);
                element.Location = held;
            }
        }

        internal static Transform RotationAbout(Line axis, double angle) => Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);

        /// <summary>
        /// The reflection in a plane: I - 2nn' about the plane's origin.
        /// </summary>
        internal static Transform ReflectionIn(Plane plane)
        {
            var n = plane.Normal.Normalize();
            var reflection = Transform.Identity;
            reflection.BasisX = XYZ.BasisX - 2 * n.X * n;
            reflection.BasisY = XYZ.BasisY - 2 * n.Y * n;
            reflection.BasisZ = XYZ.BasisZ - 2 * n.Z * n;
            reflection.Origin = 2 * plane.Origin.DotProduct(n) * n;
            return reflection;
        }
    }

    public partial class LocationPoint : Location
    {
        internal LocationPoint(XYZ point) { this.point = point; }

        private XYZ point;

        public XYZ Point
        {
            get => point;
            set { Element?.Document?.EnsureModifiable(); point = value; }
        }

        /// <summary>
        /// Rotation about the vertical axis, in radians.
        /// </summary>
        internal double Rotation;

        /// <summary>
        /// Moves the point; a transform that turns the horizontal X axis adds its turn to Rotation.
        /// </summary>
        internal override void TransformBy(Transform transform)
        {
            point = transform.OfPoint(point);
            var x = transform.BasisX;
            Rotation += Math.Atan2(x.Y, x.X);
        }

        internal override void CopyFrom(Location other)
        {
            var o = (LocationPoint)other;
            point = o.point;
            Rotation = o.Rotation;
        }
    }

    public partial class LocationCurve : Location
    {
        internal LocationCurve(Curve curve) { this.curve = curve; }

        private Curve curve;

        public Curve Curve
        {
            get => curve;
            set { Element?.Document?.EnsureModifiable(); curve = value; }
        }

        internal override void TransformBy(Transform transform) => curve = curve.CreateTransformed(transform);

        internal override void CopyFrom(Location other) => curve = ((LocationCurve)other).curve;
    }
}
