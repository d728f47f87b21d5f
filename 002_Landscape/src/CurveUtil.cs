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

	// Revit's short curve tolerance: no line can be shorter.
	private const double shortCurve = 0.002560265;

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
	private static Curve Flatten(Curve curve, double z)
	{
		var points = curve.Tessellate();
		if (points.All(x => System.Math.Abs(x.Z - z) < 1e-9)) return curve;
		if (points.All(x => System.Math.Abs(x.Z - points[0].Z) < 1e-9)) return curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z - points[0].Z)));
		var flat = points.Select(x => x.ChangeElevation(z)).ToList();
		if (curve is Line) return flat[0].DistanceTo(flat[flat.Count - 1]) < shortCurve ? null : Line.CreateBound(flat[0], flat[flat.Count - 1]);
		return HermiteSpline.Create(flat, false);
	}

	/// <summary>
	/// The curves as one loop, in the given order unless sort, which chains them end to start
	/// (reversing curves as needed) from the first one; close adds a line from the last end back
	/// to the first start when they are apart.
	/// </summary>
	public static CurveLoop ToCurveLoop(this IEnumerable<Curve> curves, bool close = false, bool sort = false)
	{
		var list = curves.ToList();
		var ordered = sort ? Chain(list).Concat(list).ToList() : list;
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
	{
		var rest = curves.ToList();
		var loops = new List<CurveLoop>();
		while (rest.Count > 0)
		{
			var loop = new CurveLoop();
			Chain(rest).ForEach(loop.Append);
			if (!closedOnly || !loop.IsOpen()) loops.Add(loop);
		}
		return loops;
	}

	/// <summary>
	/// Takes from rest the chain grown from its first curve at both ends, in order.
	/// </summary>
	private static List<Curve> Chain(List<Curve> rest)
	{
		var chain = new List<Curve> { rest[0] };
		rest.RemoveAt(0);
		while (true)
		{
			XYZ end = chain.Last().GetEndPoint(1), start = chain[0].GetEndPoint(0);
			if (end.IsAlmostEqualTo(start, joinTolerance)) return chain;
			var next = rest.FirstOrDefault(x => x.GetEndPoint(0).IsAlmostEqualTo(end, joinTolerance) || x.GetEndPoint(1).IsAlmostEqualTo(end, joinTolerance));
			if (next != null)
			{
				rest.Remove(next);
				chain.Add(next.GetEndPoint(0).IsAlmostEqualTo(end, joinTolerance) ? next : next.CreateReversed());
				continue;
			}
			var previous = rest.FirstOrDefault(x => x.GetEndPoint(1).IsAlmostEqualTo(start, joinTolerance) || x.GetEndPoint(0).IsAlmostEqualTo(start, joinTolerance));
			if (previous == null) return chain;
			rest.Remove(previous);
			chain.Insert(0, previous.GetEndPoint(1).IsAlmostEqualTo(start, joinTolerance) ? previous : previous.CreateReversed());
		}
	}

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
