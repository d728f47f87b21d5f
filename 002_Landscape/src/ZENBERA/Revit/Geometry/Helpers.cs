using System.Linq;
using Autodesk.Revit.DB;

namespace ZENBERA.Revit.Geometry
{
	/// <summary>
	/// Point-to-segment helpers in the plane. A segment is clamped to parameters in [0,1].
	/// </summary>
	internal static class Helpers
	{
		/// <summary>
		/// Find the point on a line segment that is the closest to a given point.
		/// </summary>
		/// <param name="p">The point</param>
		/// <param name="line_0">First point on line curve.</param>
		/// <param name="line_1">Second point on line curve.</param>
		/// <param name="pointParameter">The parameter of the closest point on curve.</param>
		/// <returns>The closest point on the segment.</returns>
		public static UV ClosestPoint(
			this UV p,
			UV line_0,
			UV line_1,
			out double pointParameter)
		{
			// A degenerate segment would divide by zero below, so its single point is returned
			// with parameter 0.
			if (line_0.IsAlmostEqualTo(line_1))
			{
				pointParameter = 0;
				return line_0;
			}

			UV delta = line_1 - line_0;
			double deltaLengthSquared = delta.U * delta.U + delta.V * delta.V;
			// d is the projection parameter of p onto the segment, where 0 is line_0 and 1 is
			// line_1. Example: p=(3,1) on (0,0)-(4,0) gives d=0.75.
			double d = (p - line_0).DotProduct(delta) / deltaLengthSquared;

			// Values near an end snap exactly to that end, so callers can compare the parameter
			// with 0 or 1 directly.
			if (d < 0 || d.IsAlmostEqual(0))
			{
				pointParameter = 0;
				return line_0;
			}

			if (d > 1 || d.IsAlmostEqual(1))
			{
				pointParameter = 1;
				return line_1;
			}

			UV pointOnLine = line_0 + delta * d;
			pointParameter = d;
			return pointOnLine;
		}

		/// <summary>
		/// Gets the squared distance from a point to a line segment.
		/// </summary>
		/// <param name="p">Query Point</param>
		/// <param name="line_0">First line point</param>
		/// <param name="line_1">Second line point</param>
		/// <param name="pointOnLine">The closest point to p on the line</param>
		/// <param name="pointParameter">the parameter of that closest point</param>
		/// <returns>the squared distance from p to the closest point on line</returns>
		public static double DistanceSquaredTo(
			this UV p,
			UV line_0,
			UV line_1,
			out UV pointOnLine,
			out double pointParameter)
		{
			pointOnLine = p.ClosestPoint(line_0, line_1, out pointParameter);
			double deltaU = p.U - pointOnLine.U;
			double deltaV = p.V - pointOnLine.V;
			return deltaU * deltaU + deltaV * deltaV;
		}

		/// <summary>
		/// Finds the squared distance from a point to a 3d line segment, while ignoring their z-component entirely.
		/// </summary>
		public static double Distance2DSquaredTo(
			this XYZ p,
			XYZ line_0,
			XYZ line_1,
			out XYZ pointOnLine,
			out double pointParameter)
		{
			UV point2D = p.ToUV();
			UV lineStart2D = line_0.ToUV();
			UV lineEnd2D = line_1.ToUV();
			UV pointOnLine2D = point2D.ClosestPoint(lineStart2D, lineEnd2D, out pointParameter);
			// The returned point always has Z = 0, not the Z of the inputs.
			pointOnLine = new(pointOnLine2D.U, pointOnLine2D.V, 0);
			double deltaU = point2D.U - pointOnLine2D.U;
			double deltaV = point2D.V - pointOnLine2D.V;
			return deltaU * deltaU + deltaV * deltaV;
		}
	}
}
