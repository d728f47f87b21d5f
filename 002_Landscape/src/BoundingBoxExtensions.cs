using System;
using System.Linq;
using Autodesk.Revit.DB;

/// <summary>
/// Box tests in plan (boundaries included), growing and converting boxes.
/// </summary>
internal static class BoundingBoxExtensions
{
	public static bool IsIntersectIn2D(this BoundingBoxXYZ box, BoundingBoxXYZ other)
		=> other != null && box.Min.X <= other.Max.X && other.Min.X <= box.Max.X && box.Min.Y <= other.Max.Y && other.Min.Y <= box.Max.Y;

	public static bool IsPoint2DInside(this BoundingBoxXYZ box, XYZ point)
		=> point.X >= box.Min.X && point.X <= box.Max.X && point.Y >= box.Min.Y && point.Y <= box.Max.Y;

	public static void ExpandToContain(this BoundingBoxXYZ box, XYZ point)
	{
		box.Min = new XYZ(Math.Min(box.Min.X, point.X), Math.Min(box.Min.Y, point.Y), Math.Min(box.Min.Z, point.Z));
		box.Max = new XYZ(Math.Max(box.Max.X, point.X), Math.Max(box.Max.Y, point.Y), Math.Max(box.Max.Z, point.Z));
	}

	/// <summary>
	/// A new box grown by offset on every side.
	/// </summary>
	public static BoundingBoxXYZ AddOffset(this BoundingBoxXYZ box, double offset)
	{
		var delta = new XYZ(offset, offset, offset);
		return new BoundingBoxXYZ { Min = box.Min - delta, Max = box.Max + delta };
	}

	/// <summary>
	/// The outline, in model coordinates, of the box placed by its transform and widened by offset.
	/// </summary>
	public static Outline ToOutline(this BoundingBoxXYZ box, double offset = 0)
	{
		var placed = box.CreateTransformed(box.Transform).AddOffset(offset);
		return new Outline(placed.Min, placed.Max);
	}

	/// <summary>
	/// The axis-aligned box of the eight transformed corners.
	/// </summary>
	public static BoundingBoxXYZ CreateTransformed(this BoundingBoxXYZ box, Transform transform)
		=> ZENBERA.Revit.ShadowFinder.Helpers.TransformBoundingBox(box, transform);

	public static bool IsIntersect(this BoundingBoxUV box, BoundingBoxUV other)
		=> box.Min.U <= other.Max.U && other.Min.U <= box.Max.U && box.Min.V <= other.Max.V && other.Min.V <= box.Max.V;

	/// <summary>
	/// Overlap with the plan of a 3D box (U with X, V with Y).
	/// </summary>
	public static bool IsIntersect(this BoundingBoxUV box, BoundingBoxXYZ other)
		=> box.Min.U <= other.Max.X && other.Min.X <= box.Max.U && box.Min.V <= other.Max.Y && other.Min.Y <= box.Max.V;
}
