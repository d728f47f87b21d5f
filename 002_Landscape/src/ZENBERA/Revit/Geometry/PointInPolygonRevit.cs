using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZENBERA.Revit.Geometry
{
	/// <summary>
	///     <para>
	///     1. The algorithm will test each edge to check if the point is on that edge with a pre-determined epsilon. This saves time if the point is certain to be on a vertex or edge</para>
	///     <para>
	///     2. Otherwise it sums the signed quadrant changes of the vertices seen from the point (a winding number).
	///     A full turn of 4 quadrants means the point is inside</para>
	/// </summary>
	internal static class PointInPolygonRevit
	{
		/// <param name="point2D">A point in the XY-plane of the look up model. This point should be along the same plane as the polygon.</param>
		/// <param name="polygon">A polygon in the XY-plane of the look up model. This polygon should probably be in the same plane as the point.</param>
		/// <returns>
		/// +1 : test point is inside the boundary
		///  0 : test point on the polygon boundary
		/// -1 : test point is outside the boundary
		/// </returns>
		public static int PointLocationInPolygon(
			this XYZ point2D,
			IList<XYZ> polygon,
			double epsilon = 1e-06)
		{
			// The square is precomputed once, so each edge test compares squared distances without
			// a square root.
			double epsilonSqrd = epsilon * epsilon;

			// determine the starting quadrant based on the first vertex's location with respect to the XY projection of the test point.
			int pre_Quadrant = polygon[0].GetQuadrant(origin: point2D);
			int delta = 0;
			int winding = 0;
			int curr_Quadrant;

			int count = polygon.Count;
			for (int i = 0; i < count; ++i)
			{
				XYZ curr_Vertex = polygon[i];
				// The index wraps around, so the closing edge from the last vertex back to the
				// first is tested. The polygon must not repeat its first vertex at the end.
				XYZ next_Vertex = polygon[i + 1 < count ? i + 1 : 0];

				// Check whether the point lies on the current edge.
				if (point2D.IsPointOnSegment(curr_Vertex, next_Vertex, epsilon, epsilonSqrd))
				{
					// if there is an intersection stop iteration and process
					return 0;
				}

				// else procede as normal with the winding algorithm
				curr_Quadrant = next_Vertex.GetQuadrant(origin: point2D);

				// the quadrant difference between the two vertices
				delta = curr_Quadrant - pre_Quadrant;

				// Further sanitize the delta by adding a test for the special condition of passing over 2 quadrants at once
				point2D.AdjustDelta(ref delta, curr_Vertex, next_Vertex);

				// build up a winding number of complete turns around the test point
				// Note: in this case, a full revolution means going through all 4 quadrants.
				winding += delta;

				// prepare for next iteration
				pre_Quadrant = curr_Quadrant;
			}

			// a full revolution in either direction means the point is inside
			return winding is not 4 and not -4
				? -1
				: 1;
		}

		/// <summary>
		/// determines whether pointP lies on the segment from pointA to pointB within a certain tolerance
		/// </summary>
		/// <param name="pointP">the test point</param>
		/// <param name="pointA">start of the segment</param>
		/// <param name="pointB">end of the segment</param>
		/// <param name="epsilon">the tolerance</param>
		/// <param name="epsilonSqrd">the squared tolerance</param>
		/// <returns>returns true if the point lies on the segment</returns>
		private static bool IsPointOnSegment(
			this XYZ pointP,
			XYZ pointA,
			XYZ pointB,
			double epsilon = 1e-06,
			double epsilonSqrd = 1e-12)
		{

			// Bounding-box rejection uses epsilon slack, so points just past an end still pass to
			// the distance test.
			double minX = Math.Min(pointA[0], pointB[0]);
			double maxX = Math.Max(pointA[0], pointB[0]);
			double minY = Math.Min(pointA[1], pointB[1]);
			double maxY = Math.Max(pointA[1], pointB[1]);

			if (pointP[0] < minX - epsilon)
			{
				return false;
			}
			if (pointP[0] > maxX + epsilon)
			{
				return false;
			}
			if (pointP[1] < minY - epsilon)
			{
				return false;
			}
			if (pointP[1] > maxY + epsilon)
			{
				return false;
			}

			// the segment is parallel to the Y axis
			if (minX == maxX)
			{
				return true;
			}

			// the segment is parallel to the X axis
			if (minY == maxY)
			{
				return true;
			}

			// normal of the segment
			double dx = -(pointB[1] - pointA[1]);
			double dy = pointB[0] - pointA[0];

			double xx = pointP[0] - pointA[0];
			double yy = pointP[1] - pointA[1];
			double distDotT = xx * dx + yy * dy;
			double Squared = distDotT * distDotT;

			double len2 = dx * dx + dy * dy;
			return Squared / len2 < epsilonSqrd;
		}

		/// <summary>
		/// gets which xy quadrant lies the first argument. the quadrant is determined from the perspective of the second argument
		/// </summary>
		/// <param name="vertex">point we assume is being reference from so this reference the vertex to the origin</param>
		/// <param name="origin">the origin which the vertex will be located from</param>
		private static int GetQuadrant(
			this XYZ vertex,
			XYZ origin)
		{
			// A point on the origin's X or Y line falls to the left or lower quadrant, because
			// both comparisons are strict.
			int resultValue = 0;

			// When x of vertex is greater than x of origin
			if (vertex[0] > origin[0])
			{
				// if y of vertex is greater than y of origin (right and top)
				if (vertex[1] > origin[1])
				{
					resultValue = 0;
				}
				else
				{
					resultValue = 3;
				}
			}
			else
			{
				if (vertex[1] > origin[1])
				{
					resultValue = 1;
				}
				else
				{
					resultValue = 2;
				}
			}

			return resultValue;
		}

		/// <summary>
		/// Determine the x-coordinate of the point where the line passing 
		/// through p and q intersects the horizontal line y. If p and q have the same y value return null;
		/// </summary>
		/// <param name="p">a point in our line</param>
		/// <param name="q">a second point in our line</param>
		/// <param name="y">the y value of the point</param>
		private static double? X_intercept(
			XYZ p,
			XYZ q,
			double y)
		{
			// A horizontal edge has no single crossing with the horizontal line, so null is
			// returned and the ±2 delta is left unsigned.
			if (Math.Abs(p[1] - q[1]) < 1e-06)
			{
				return default;
			}

			double m = (p[0] - q[0]) / (p[1] - q[1]);
			// Example: p=(0,0), q=(2,2) and y=1 give m=1 and x=1.
			double c = q[0] - ((q[1] - y) * m);
			return c;
		}

		/// <summary>
		/// helps sanitizes a quadrant delta by looking at special cases such as passing over two quadrants at once
		/// </summary>
		private static void AdjustDelta(
			this XYZ p,
			ref int delta,
			XYZ vertex,
			XYZ next_vertex)
		{
			switch (delta)
			{
				// A jump of 3 is really one quarter turn backwards across the 3/0 seam, for
				// example from quadrant 3 to quadrant 0.
				case 3:
					delta = -1;
					break;
				case -3:
					delta = 1;
					break;
				case -2:
				case 2:
					// passing over two quadrants at once: the direction depends on
					// which side of the point the edge crosses its horizontal line
					double? vc = X_intercept(vertex, next_vertex, p[1]);
					// if not null and the intercept is greater then the points x,
					// reverse the delta
					if (vc is double _vc && _vc > p[0])
					{
						delta = -delta;
					}
					break;
			}
		}
	}

	/// <summary>
	///     <para>
	///     1. The algorithm will test each edge to check if the point is on that edge with a pre-determined epsilon. This saves time if the point is certain to be on a vertex or edge</para>
	///     <para>
	///     2. Otherwise it sums the signed quadrant changes of the vertices seen from the point (a winding number).
	///     A full turn of 4 quadrants means the point is inside</para>
	/// </summary>
	public static class PointInPolygonBase
	{
		/// <param name="point2D">A point in the XY-plane of the look up model. This point should be along the same plane as the polygon.</param>
		/// <param name="polygon">A polygon in the XY-plane of the look up model. This polygon should probably be in the same plane as the point.</param>
		/// <returns>
		/// +1 : test point is inside the boundary
		///  0 : test point on the polygon boundary
		/// -1 : test point is outside the boundary
		/// </returns>
		public static int PointLocationInPolygon(
			this double[] point2D,
			IList<double[]> polygon,
			double epsilon = 1e-06)
		{

			double epsilonSqrd = epsilon * epsilon;

			// determine the starting quadrant based on the first vertex's location with respect to the XY projection of the test point.
			int pre_Quadrant = polygon[0].GetQuadrant(origin: point2D);
			int delta = 0;
			int winding = 0;
			int curr_Quadrant;

			int count = polygon.Count;
			for (int i = 0; i < count; ++i)
			{
				double[] curr_Vertex = polygon[i];
				double[] next_Vertex = polygon[i + 1 < count ? i + 1 : 0];

				// Check whether the point lies on the current edge.
				if (IsPointOnSegment(point2D, curr_Vertex, next_Vertex, epsilon, epsilonSqrd))
				{
					// if there is an intersection stop iteration and process
					return 0;
				}

				// else procede as normal with the winding algorithm
				curr_Quadrant = next_Vertex.GetQuadrant(origin: point2D);

				// the quadrant difference between the two vertices
				delta = curr_Quadrant - pre_Quadrant;

				// Further sanitize the delta by adding a test for the special condition of passing
				// over 2 quadrants at once
				point2D.AdjustDelta(ref delta, curr_Vertex, next_Vertex);

				// build up a winding number of complete turns around the test point
				// Note: in this case, a full revolution means going through all 4 quadrants.
				winding += delta;

				// prepare for next iteration
				pre_Quadrant = curr_Quadrant;
			}

			// a full revolution in either direction means the point is inside
			return winding is not 4 and not -4
				? -1
				: 1;

		}

		/// <summary>
		/// determines whether a point lies on the segment from pointA to pointB within a certain tolerance
		/// </summary>
		/// <param name="point">the test point</param>
		/// <param name="pointA">start of the segment</param>
		/// <param name="pointB">end of the segment</param>
		/// <param name="epsilon">the tolerance</param>
		/// <returns>returns true if the point lies on the segment</returns>
		private static bool IsPointOnSegment(
			double[] point,
			double[] pointA,
			double[] pointB,
			double epsilon = 1e-06)
		{

			double minX = Math.Min(pointA[0], pointB[0]);
			double maxX = Math.Max(pointA[0], pointB[0]);
			double minY = Math.Min(pointA[1], pointB[1]);
			double maxY = Math.Max(pointA[1], pointB[1]);

			if (point[0] < minX - epsilon)
			{
				return false;
			}
			if (point[0] > maxX + epsilon)
			{
				return false;
			}
			if (point[1] < minY - epsilon)
			{
				return false;
			}
			if (point[1] > maxY + epsilon)
			{
				return false;
			}

			// the segment is parallel to the Y axis
			if (minX == maxX)
			{
				return true;
			}

			// the segment is parallel to the X axis
			if (minY == maxY)
			{
				return true;
			}

			// cp is the cross product, whose size equals the perpendicular distance times the
			// segment length. The epsilon comparison therefore tightens as segments get longer.
			double cp = (point[0] - pointA[0]) * (pointB[1] - pointA[1]) - (point[1] - pointA[1]) * (pointB[0] - pointA[0]);
			return Math.Abs(cp) < epsilon;
		}

		private static bool IsPointOnSegment(
			this double[] pointP,
			double[] pointA,
			double[] pointB,
			double epsilon = 1e-06,
			double epsilonSqrd = 1e-12)
		{

			double minX = Math.Min(pointA[0], pointB[0]);
			double maxX = Math.Max(pointA[0], pointB[0]);
			double minY = Math.Min(pointA[1], pointB[1]);
			double maxY = Math.Max(pointA[1], pointB[1]);

			if (pointP[0] < minX - epsilon || pointP[0] > maxX + epsilon)
			{
				return false;
			}

			if (pointP[1] < minY - epsilon || pointP[1] > maxY + epsilon)
			{
				return false;
			}

			// the segment is parallel to the Y axis
			if (minX == maxX)
			{
				return true;
			}

			// the segment is parallel to the X axis
			if (minY == maxY)
			{
				return true;
			}

			// normal of the segment
			double dx = -(pointB[1] - pointA[1]);
			double dy = pointB[0] - pointA[0];

			double xx = pointP[0] - pointA[0];
			double yy = pointP[1] - pointA[1];
			double distDotT = xx * dx + yy * dy;
			double Squared = distDotT * distDotT;

			double len2 = dx * dx + dy * dy;
			return Squared / len2 < epsilonSqrd;
		}


		/// <summary>
		/// gets which xy quadrant lies the first argument. the quadrant is determined from the perspective of the second argument
		/// </summary>
		/// <param name="vertex">point we assume is being reference from so this reference the vertex to the origin</param>
		/// <param name="origin">the origin which the vertex will be located from</param>
		private static int GetQuadrant(
			this double[] vertex,
			double[] origin)
		{
			int resultValue = 0;

			// When x of vertex is greater than x of origin
			if (vertex[0] > origin[0])
			{
				// if y of vertex is greater than y of origin (right and top)
				if (vertex[1] > origin[1])
				{
					resultValue = 0;
				}
				else
				{
					resultValue = 3;
				}
			}
			else
			{
				if (vertex[1] > origin[1])
				{
					resultValue = 1;
				}
				else
				{
					resultValue = 2;
				}
			}

			return resultValue;
		}

		/// <summary>
		/// Determine the x-coordinate of the point where the line passing 
		/// through p and q intersects the horizontal line y. If p and q have the same y value return null;
		/// </summary>
		/// <param name="p">a point in our line</param>
		/// <param name="q">a second point in our line</param>
		/// <param name="y">the y value of the point</param>
		private static double? X_intercept(
			double[] p,
			double[] q,
			double y)
		{
			if (Math.Abs(p[1] - q[1]) < 1e-06)
			{
				return default;
			}

			double m = (p[0] - q[0]) / (p[1] - q[1]);
			double c = q[0] - ((q[1] - y) * m);
			return c;
		}

		/// <summary>
		/// helps sanitizes a quadrant delta by looking at special cases such as passing over two quadrants at once
		/// </summary>
		private static void AdjustDelta(
			this double[] p,
			ref int delta,
			double[] vertex,
			double[] next_vertex)
		{

			switch (delta)
			{
				case 3:
					delta = -1;
					break;
				case -3:
					delta = 1;
					break;
				case -2:
				case 2:
					// passing over two quadrants at once: the direction depends on
					// which side of the point the edge crosses its horizontal line
					double? vc = X_intercept(vertex, next_vertex, p[1]);
					// if not null and the intercept is greater then the points x,
					// reverse the delta
					if (vc is double _vc && _vc > p[0])
					{
						delta = -delta;
					}
					break;
			}

		}
	}
}
