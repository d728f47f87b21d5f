// Stand-in for the host's API (Autodesk Revit 2025): 3D and 2D vectors (XYZ, UV).
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    // An immutable 3D point or vector. Like Revit's, it has operators but no value equality
    // (Equals/GetHashCode stay reference-based).
    public partial class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double this[int idx] => idx == 0 ? X : idx == 1 ? Y : idx == 2 ? Z : throw new ArgumentOutOfRangeException(nameof(idx));

        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;

        public XYZ CrossProduct(XYZ source) =>
            new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

        // A unit vector in the same direction; the zero vector stays zero.
        public XYZ Normalize()
        {
            double l = GetLength();
            return l == 0 ? new XYZ(0, 0, 0) : new XYZ(X / l, Y / l, Z / l);
        }

        public double DistanceTo(XYZ source) => (this - source).GetLength();

        // The angle between the two vectors, 0 to π.
        public double AngleTo(XYZ source) => Math.Atan2(CrossProduct(source).GetLength(), DotProduct(source));

        // The angle from this vector to right, both projected to the plane of
        // normal, counter-clockwise about the normal, 0 to 2π.
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            XYZ n = normal.Normalize();
            XYZ a = this - n * DotProduct(n), b = right - n * right.DotProduct(n);
            double angle = Math.Atan2(a.CrossProduct(b).DotProduct(n), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public XYZ Negate() => new XYZ(-X, -Y, -Z);

        public bool IsZeroLength() => GetLength() < 1e-9;

        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);

        public bool IsAlmostEqualTo(XYZ source, double tolerance) => DistanceTo(source) <= tolerance;

        public static XYZ operator +(XYZ left, XYZ right) => new XYZ(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        public static XYZ operator -(XYZ left, XYZ right) => new XYZ(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        public static XYZ operator -(XYZ source) => source.Negate();
        public static XYZ operator *(XYZ left, double value) => new XYZ(left.X * value, left.Y * value, left.Z * value);
        public static XYZ operator *(double value, XYZ right) => right * value;
        public static XYZ operator /(XYZ left, double value) => new XYZ(left.X / value, left.Y / value, left.Z / value);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F9}, {1:F9}, {2:F9})", X, Y, Z);
    }

    public partial class UV
    {
        public UV() { }

        public UV(double u, double v) { U = u; V = v; }

        public double U { get; }
        public double V { get; }

        public static UV Zero { get; } = new UV(0, 0);
        public static UV BasisU { get; } = new UV(1, 0);
        public static UV BasisV { get; } = new UV(0, 1);

        public double DotProduct(UV source) => U * source.U + V * source.V;

        public double DistanceTo(UV source) => Math.Sqrt((U - source.U) * (U - source.U) + (V - source.V) * (V - source.V));

        public UV Normalize()
        {
            double l = Math.Sqrt(U * U + V * V);
            return l == 0 ? new UV(0, 0) : new UV(U / l, V / l);
        }

        public bool IsAlmostEqualTo(UV source) => DistanceTo(source) <= 1e-9;

        public static UV operator +(UV left, UV right) => new UV(left.U + right.U, left.V + right.V);
        public static UV operator -(UV left, UV right) => new UV(left.U - right.U, left.V - right.V);
        public static UV operator *(UV left, double value) => new UV(left.U * value, left.V * value);
        public static UV operator *(double value, UV right) => right * value;

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F9}, {1:F9})", U, V);
    }
}
