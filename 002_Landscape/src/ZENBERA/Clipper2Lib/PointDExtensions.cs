namespace ZENBERA.Clipper2Lib;

using Autodesk.Revit.DB;
using ZENBERA.Revit.ShadowFinder;

/// <summary>
/// Vector arithmetic and proximity tests on Clipper2's points and paths, for the shadow finder.
/// </summary>
internal static class PointDExtensions
{
    public static PointD Add(this PointD p, PointD other) => new PointD(p.x + other.x, p.y + other.y);

    public static PointD Add(this PointD p, UV vector) => new PointD(p.x + vector.U, p.y + vector.V);

    public static PointD Subtract(this PointD p, PointD other) => new PointD(p.x - other.x, p.y - other.y);

    public static PointD Multiply(this PointD p, double factor) => new PointD(p.x * factor, p.y * factor);

    public static PointD Normalize(this PointD p)
    {
        double length = System.Math.Sqrt(p.x * p.x + p.y * p.y);
        return length == 0 ? p : new PointD(p.x / length, p.y / length);
    }

    public static bool IsEqual(this PointD p, PointD other, double tolerance) => p.Subtract(other).Length() <= tolerance;

    /// <summary>
    /// The vector turned 90 degrees to the inside of a loop of the given orientation.
    /// </summary>
    public static PointD GetPerpendicularVector(this PointD vector, bool isCCW)
        => isCCW ? new PointD(-vector.y, vector.x) : new PointD(vector.y, -vector.x);

    /// <summary>
    /// Null when p lies farther than tolerance from the segment; otherwise where its closest point
    /// lies along it: exactly 0 at (or before) from, exactly 1 at (or past) to, else the fraction.
    /// </summary>
    public static double? IsCloseToLine(this PointD p, PointD from, PointD to, double tolerance, out PointD projection)
    {
        var segment = to.Subtract(from);
        double lengthSquared = segment.x * segment.x + segment.y * segment.y;
        double t = lengthSquared == 0 ? 0 : ((p.x - from.x) * segment.x + (p.y - from.y) * segment.y) / lengthSquared;
        t = System.Math.Max(0, System.Math.Min(1, t));
        projection = from.Add(segment.Multiply(t));
        if (p.Subtract(projection).Length() > tolerance) return null;
        if (t == 0 || p.IsEqual(from, tolerance)) return 0;
        if (t == 1 || p.IsEqual(to, tolerance)) return 1;
        return t;
    }

    /// <summary>
    /// The unit bisector of the path's corner at index, turned 90 degrees to the inside.
    /// </summary>
    public static PointD FindInwardBisectorVector(this PathD path, int index, bool isCCW)
    {
        var vector = Helpers.GetInterpolatedVertex(path, index, isCCW);
        return new PointD(vector.U, vector.V);
    }

    private static double Length(this PointD p) => System.Math.Sqrt(p.x * p.x + p.y * p.y);
}
