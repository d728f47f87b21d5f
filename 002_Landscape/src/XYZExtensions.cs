using System;
using Autodesk.Revit.DB;

/// <summary>
/// Point helpers: plan (XY) distances and comparisons, elevation changes, boxes from two corners.
/// </summary>
internal static class XYZExtensions
{
	// Revit's short curve tolerance: points closer than this cannot bound a line.
	private const double closeTolerance = 0.002560265;

	public static XYZ ChangeElevation(this XYZ point, double z = 0) => new XYZ(point.X, point.Y, z);

	/// <summary>
	/// True when the points are within the tolerance in 3D; any axis apart by more than it
	/// rejects early. The squared tolerance defaults to the tolerance squared.
	/// </summary>
	public static bool IsTooClose(this XYZ point, XYZ other, double tolerance = closeTolerance, double? toleranceSquared = null)
	{
		double dx = point.X - other.X, dy = point.Y - other.Y, dz = point.Z - other.Z;
		if (Math.Abs(dx) > tolerance || Math.Abs(dy) > tolerance || Math.Abs(dz) > tolerance) return false;
		return dx * dx + dy * dy + dz * dz < (toleranceSquared ?? tolerance * tolerance);
	}

	/// <summary>
	/// The same as IsTooClose, in plan.
	/// </summary>
	public static bool IsTooClose2D(this XYZ point, XYZ other, double tolerance = closeTolerance, double? toleranceSquared = null)
	{
		double dx = point.X - other.X, dy = point.Y - other.Y;
		if (Math.Abs(dx) > tolerance || Math.Abs(dy) > tolerance) return false;
		return dx * dx + dy * dy < (toleranceSquared ?? tolerance * tolerance);
	}

	/// <summary>
	/// True when the point lies within the tolerance of the curve in plan (the curve taken at the
	/// point's projection onto its start elevation); param is the normalized parameter there.
	/// </summary>
	public static bool IsTooClose2D(this XYZ point, Curve curve, out double param)
	{
		param = 0;
		var result = curve.Project(point.ChangeElevation(curve.GetEndPoint(0).Z));
		if (result == null || !point.IsTooClose2D(result.XYZPoint)) return false;
		param = curve.ComputeNormalizedParameter(result.Parameter);
		return true;
	}

	/// <summary>
	/// True when the point lies within the tolerance of segment start–end in plan; t is the
	/// fraction of the segment (0 at start, 1 at end) at the nearest point of the segment.
	/// </summary>
	public static bool IsTooClose2D(this XYZ point, XYZ start, XYZ end, double tolerance, out double t)
		=> ZENBERA.Revit.Geometry.Helpers.Distance2DSquaredTo(point, start, end, out _, out t) <= tolerance * tolerance;

	public static double Distance2dToSquared(this XYZ point, XYZ other)
	{
		double dx = point.X - other.X, dy = point.Y - other.Y;
		return dx * dx + dy * dy;
	}

	public static bool IsAlmostEquals2D(this XYZ point, XYZ other, double tolerance = 1e-9) => point.Distance2dToSquared(other) <= tolerance * tolerance;

	public static bool IsEqual(this XYZ point, XYZ other, double tolerance) => point.DistanceTo(other) <= tolerance;

	public static UV ToUV(this XYZ point) => new UV(point.X, point.Y);

	public static BoundingBoxXYZ CreateBoundingBox(this XYZ corner1, XYZ corner2)
		=> new BoundingBoxXYZ { Min = Min(corner1, corner2), Max = Max(corner1, corner2) };

	public static BoundingBoxUV CreateBoundingBoxUV(XYZ corner1, XYZ corner2)
		=> new BoundingBoxUV(Math.Min(corner1.X, corner2.X), Math.Min(corner1.Y, corner2.Y), Math.Max(corner1.X, corner2.X), Math.Max(corner1.Y, corner2.Y));

	public static Outline CreateOutline(this XYZ corner1, XYZ corner2) => new Outline(Min(corner1, corner2), Max(corner1, corner2));

	private static XYZ Min(XYZ a, XYZ b) => new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));

	private static XYZ Max(XYZ a, XYZ b) => new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
}
