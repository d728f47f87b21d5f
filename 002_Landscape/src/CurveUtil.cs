using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

/// <summary>
/// Curve helpers: intersection in plan, joining curves into loops, loop conversions.
/// </summary>
internal static class CurveUtil
{
	// Ends closer than this count as joined (Revit's curve loop contiguity tolerance).
	private const double joinTolerance = 0.0005;

	/// <summary>
	/// Intersects the curves as seen in plan: both are taken onto the elevation of this curve's
	/// start, so the results lie at that height and their parameters are those of this curve
	/// when it is horizontal.
	/// </summary>
	public static SetComparisonResult IntersectOnPlan(this Curve curve, Curve other, out IntersectionResultArray results)
	{
		results = null;
		var z = curve.GetEndPoint(0).Z;
		var flatCurve = Flatten(curve, z);
		var flatOther = Flatten(other, z);
		return flatCurve == null || flatOther == null ? SetComparisonResult.Disjoint : flatCurve.Intersect(flatOther, out results);
	}

	// The curve projected vertically onto elevation z; null when it is vertical (a point in plan).
	private static Curve Flatten(Curve curve, double z) => curve.ProjectToPlan(z)?.FirstOrDefault();

	/// <summary>
	/// The curves as one loop, in the given order unless sort, which joins them end to start
	/// (reversing curves as needed) as GroupConnectedCurves does; close adds a line from the last
	/// end back to the first start when they are apart.
	/// </summary>
	public static CurveLoop ToCurveLoop(this IEnumerable<Curve> curves, bool close = false, bool sort = false)
	{
		var ordered = sort ? curves.GroupConnectedCurves().SelectMany(x => x).ToList() : curves.ToList();
		var loop = new CurveLoop();
		ordered.ForEach(loop.Append);
		if (close && ordered.Count > 0 && !ordered.Last().GetEndPoint(1).IsAlmostEqualTo(ordered[0].GetEndPoint(0), joinTolerance))
			loop.Append(Line.CreateBound(ordered.Last().GetEndPoint(1), ordered[0].GetEndPoint(0)));
		return loop;
	}

	/// <summary>
	/// The curves joined into chains (any order, any direction), one loop per chain; closedOnly
	/// drops the chains that do not close.
	/// </summary>
	public static List<CurveLoop> ToCurveLoops(this IEnumerable<Curve> curves, bool closedOnly)
		=> curves.GroupConnectedCurves().Select(x => x.ToCurveLoop()).Where(x => !closedOnly || !x.IsOpen()).ToList();

	public static CurveArray ToCurveArray(this CurveLoop loop)
	{
		var array = new CurveArray();
		foreach (var curve in loop) array.Append(curve);
		return array;
	}

	/// <summary>
	/// Where the line meets the plane: Overlap with the point, or Disjoint when it runs parallel
	/// to the plane or, bounded, ends before reaching it.
	/// </summary>
	public static SetComparisonResult Intersect(this Line line, Plane plane, bool isBounded, out XYZ point)
	{
		point = null;
		var direction = line.Direction;
		double along = plane.Normal.DotProduct(direction);
		if (Math.Abs(along) < 1e-12)
			return SetComparisonResult.Disjoint;
		double t = plane.Normal.DotProduct(plane.Origin - line.Origin) / along;
		if (isBounded && (t < -1e-9 || t > line.Length + 1e-9))
			return SetComparisonResult.Disjoint;
		point = line.Origin + t * direction;
		return SetComparisonResult.Overlap;
	}
}
