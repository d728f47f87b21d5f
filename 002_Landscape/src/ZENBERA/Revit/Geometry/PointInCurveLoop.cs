using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZENBERA.Revit.Geometry
{
	/// <summary>
	/// Classifies a point against a loop of curves by casting a horizontal ray and counting
	/// crossings (even-odd rule).
	/// </summary>
	internal static class PointInCurveLoop
	{
		/// <summary>
		/// Length of the horizontal ray cast from the test point
		/// </summary>
		private const double revitLimit = 5.28e4;

		/// <summary>
		/// The step length used to sample a curve just beside a crossing point.
		/// </summary>
		private const double epsLength = LoopsBoolean.Constants.MinClearance;

		/// <summary>
		/// Determines if a 2D point is inside, outside, or on the boundary of a closed curve loop
		/// </summary>
		/// <param name="point2D">A point in the XY-plane of the look up model. This point should be along the same plane as the curve loop.</param>
		/// <param name="curveLoop">A sequence of end-to-end connected Curves.</param>
		/// <param name="epsilon">Distance within which the point counts as on the boundary</param>
		/// <returns>
		/// +1 : test point is inside the boundary
		///  0 : test point on the boundary
		/// -1 : test point is outside the boundary
		/// </returns>
		public static int PointLocationInCurveLoop(
			this XYZ point2D,
			IEnumerable<Curve> curveLoop,
			double epsilon = 0.005)
		{
			Curve[] curveLoopArr = curveLoop.ToArray();
			// The loop is assumed to be planar at the first curve's start elevation. An empty loop
			// throws here.
			double z = curveLoopArr[0].GetEndPoint(0).Z;
			// set the point to same z value as the curve just because it may be like cm off from being on the boundary but on the same level
			if (point2D.Z != z)
			{
				point2D = point2D.ChangeElevation(z);
			}

			// The ray points toward the far side of the origin, so it never has zero length for
			// points near the limit.
			using (Line ray = Line.CreateBound(point2D, new(point2D.X > 0 ? -revitLimit : revitLimit, point2D.Y, z)))
			{
				// Starts with the last curve the horizontal skip below keeps, so the first curve's
				// start vertex is compared with its true predecessor.
				Curve preCurve = curveLoopArr.LastOrDefault(c => !(c is Line l && l.Direction[1].IsAlmostEqual(0) && l.Origin[1].IsAlmostEqual(point2D[1]))) ?? curveLoopArr[curveLoopArr.Length - 1];
				int intCount = 0;

				foreach (Curve curve in curveLoopArr)
				{
					// The boundary check comes before any counting, so a point within epsilon of
					// any curve returns 0 immediately.
					if (curve.Distance(point2D) <= epsilon)
					{
						return 0;
					}

					bool isLine = false;
					if (curve is Line boundaryLine)
					{
						isLine = true;
						// A horizontal line at the ray's height overlaps the ray and yields no
						// single crossing. It is skipped, and preCurve is left unchanged on
						// purpose, so the next curve compares with the curve before the skipped
						// one.
						if (boundaryLine.Direction[1].IsAlmostEqual(0) &&
							boundaryLine.Origin[1].IsAlmostEqual(point2D[1]))
						{
							// skip this boundary since there is no way to properly define
							continue;
						}
					}

					// get intersect count
					AdjustIntersectionCount(ray, preCurve, curve, isLine, ref intCount);
					preCurve = curve;
				}
				return intCount % 2 == 0 ? -1 : 1;
			}
		}

		/// <summary>
		/// Adjusts the intersectionCount representing how many times a ray has intersected a curve loop so far
		/// </summary>
		/// <param name="ray">The horizontal ray cast from the test point</param>
		/// <param name="preCurve">The previous curve we looked at (because ray/vertex intersect requires looking at vertices adjacent to the intersection)</param>
		/// <param name="curve">The current curve to find an intersect with</param>
		/// <param name="isLine">Whether the current curve is a straight line</param>
		/// <param name="intCount">the count to adjust</param>
		private static void AdjustIntersectionCount(
			Line ray,
			Curve preCurve,
			Curve curve,
			bool isLine,
			ref int intCount)
		{
			curve.Intersect(ray, out IntersectionResultArray intResultArr);
			// no intersect
			if (intResultArr is null || intResultArr.Size == 0)
			{
				// do nothing
				return;
			}

			for (int i = 0; i < intResultArr.Size; i++)
			{
				IntersectionResult intResult = intResultArr.get_Item(i);
				// Hits at a curve's end parameter are ignored because the next curve sees the same
				// vertex as its start. This keeps each vertex from being counted twice.
				if (intResult is not null && !intResult.UVPoint.U.IsAlmostEqual(curve.GetEndParameter(1)))
				{
					// not curve end
					if (intResult.UVPoint.U.IsAlmostEqual(curve.GetEndParameter(0)))
					{
						// curve start intersect?
						XYZ pre_A = preCurve.Evaluate(GetParamAtEndAdjacent(preCurve), false);
						XYZ a = curve.Evaluate(GetParamAtStartAdjacent(curve), false);
						// At a shared vertex, a crossing counts only if the Y values just before
						// and just after the vertex lie on opposite sides of the ray. A vertex
						// that only touches the ray adds nothing.
						double a_test = intResult.XYZPoint.Y - pre_A.Y;
						double a_test2 = a.Y - intResult.XYZPoint.Y;
						// if these are same sign, ray goes through two curve locations, else it doesn't
						if (a_test * a_test2 > 0)
						{
							++intCount;
						}
					}
					else if (isLine)
					{
						++intCount;
					}
					else
					{
						// For non-line curves, a tangent touch is excluded by sampling Y one small
						// step on each side of the hit.
						double eps_u = GetUnnormalizedEpsilonParam(curve);
						XYZ a = curve.Evaluate(intResult.UVPoint.U - eps_u, false);
						XYZ b = curve.Evaluate(intResult.UVPoint.U + eps_u, false);
						double a_test = intResult.XYZPoint.Y - a.Y;
						double b_test = b.Y - intResult.XYZPoint.Y;
						// if these are same sign, ray goes through two curve locations, else it doesn't
						if (a_test * b_test > 0)
						{
							++intCount;
						}
					}
				}
			}
		}

		/// <summary>
		/// Calculates the parameter that represents a distance along a curve proportional to param length relative to the whole curves length
		/// </summary>
		/// <param name="epsilonLength">defaulted to constant</param>
		private static double GetUnnormalizedEpsilonParam(
			Curve curve,
			double epsilonLength = epsLength)
		{
			double start = curve.GetEndParameter(0);
			double range = curve.GetEndParameter(1) - start;
			// This converts a length into a parameter step, assuming the parameter is roughly
			// proportional to arc length. Example: a range of 2 over a length of 10 turns 0.00128
			// into 0.000256.
			double proportionalParamDistance = range / curve.ApproximateLength * epsilonLength;
			return proportionalParamDistance;
		}

		/// <summary>
		/// Calculates the parameter a small distance after the start of the curve
		/// </summary>
		/// <param name="epsilonLength">defaulted to constant</param>
		private static double GetParamAtStartAdjacent(
			Curve curve,
			double epsilonLength = epsLength)
		{
			double start = curve.GetEndParameter(0);
			double range = curve.GetEndParameter(1) - start;
			double proportionalParamDistance = range / curve.ApproximateLength * epsilonLength;
			double param = start + proportionalParamDistance;
			return param;
		}

		/// <summary>
		/// Calculates the parameter a small distance before the end of the curve
		/// </summary>
		/// <param name="epsilonLength">defaulted to constant</param>
		private static double GetParamAtEndAdjacent(
			Curve curve,
			double epsilonLength = epsLength)
		{
			double start = curve.GetEndParameter(0);
			double end = curve.GetEndParameter(1);
			double range = curve.GetEndParameter(1) - start;
			double proportionalParamDistance = range / curve.ApproximateLength * epsilonLength;
			double param = end - proportionalParamDistance;
			return param;
		}
	}
}
