using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZENBERA.Revit.Geometry
{
	/// <summary>
	/// Extension helpers that split, rescale and measure Revit curves; every method returns new
	/// curve objects and leaves the input curve unchanged.
	/// </summary>
	internal static class CurveExtensions
	{
		/// <summary>
		/// Splits a curve at the specified parameters, producing an ordered list of bounded sub-curves.
		/// Handles cyclic curves, and curves with clamped parameters.
		/// </summary>
		/// <param name="curve">Input curve to split</param>
		/// <param name="rawParameters">Raw Revit parameters to split at</param>
		/// <returns>An ordered list of curves, one for each interval between consecutive split parameters.</returns>
		public static List<Curve> SplitCurveByParameters(
			this Curve curve,
			IList<double> rawParameters)
		{
			if (rawParameters == null || !rawParameters.Any())
			{
				throw new Exception("parameters is empty");
			}


			// Build a sorted parameter list that includes start and end,
			// then split once between consecutive params
			List<double> sortedParams;

			// A closed cyclic curve gets no added start or end. Instead the smallest split
			// parameter plus 2π is appended, so the last piece wraps past the seam back to the
			// first split. Example: splits at 1 and 4 give the pieces [1,4] and [4,1+2π].
			if (curve.IsCyclic && curve.IsClosed && rawParameters.Count > 1)
			{
				// For cyclic curves, build params from the full domain
				sortedParams = rawParameters.OrderBy(x => x).ToList();

				// For a cyclic curve, the last param wraps around to the first
				// so we need to handle the closure segment
				sortedParams.Add(sortedParams[0] + 2 * Math.PI);
			}
			else
			{
				if (!curve.IsBound)
				{
					throw new Exception("Curve must be bound to split");
				}

				// add in the start and end of domain
				double start = curve.GetEndParameter(0);
				double end = curve.GetEndParameter(1);
				double paramStart = Math.Min(start, end);
				double paramEnd = Math.Max(start, end);

				// The domain ends are merged with the caller's parameters. A split that equals an
				// end produces a zero-length interval, and MakeBound rejects it, so that slot
				// becomes null.
				sortedParams = rawParameters
					.Append(paramStart)
					.Append(paramEnd)
					.OrderBy(x => x)
					.ToList();
			}

			List<Curve> result = new();
			int count = sortedParams.Count - 1;
			// prevParam only advances when MakeBound succeeds. After a failure the next piece
			// starts from the last good boundary, so it absorbs the failed interval.
			double prevParam = sortedParams[0];
			for (int i = 0; i < count; i++)
			{
				Curve? clone = curve.Clone();
				try
				{
					clone.MakeBound(prevParam, sortedParams[i + 1]);
					result.Add(clone);
					prevParam = sortedParams[i + 1];
				}
				catch (Exception)
				{
					// A null placeholder keeps one entry per interval, so the result index still
					// lines up with the sorted parameters.
					result.Add(null!);
					clone.Dispose();
				}
			}

			// Fix null curve results
			if (result.Count >= 2)
			{
				// Fix leading nulls
				if (result[0] == null)
				{
					int firstValid = result.FindIndex(x => x != null);
					if (firstValid >= 0)
					{
						Curve c = result[firstValid];
						// Leading nulls stay in the list. The first valid piece is stretched back
						// to the domain start so that the valid pieces still cover the whole
						// range.
						c.MakeBound(sortedParams[0], c.GetEndParameter(1));
						result[firstValid] = c;
					}
				}

				// Fix trailing nulls
				if (result[result.Count - 1] == null)
				{
					int lastValid = result.FindLastIndex(x => x != null);
					if (lastValid >= 0)
					{
						Curve c = result[lastValid];
						// In the same way, the last valid piece is stretched to the final sorted
						// parameter. The trailing nulls remain.
						c.MakeBound(c.GetEndParameter(0), sortedParams[sortedParams.Count - 1]);
						result[lastValid] = c;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Split a curve by a single parameter, producing two curves.
		/// </summary>
		/// <param name="curve">Curve to split</param>
		/// <param name="rawParameter">Raw Revit parameter value at which to split</param>
		/// <returns>List of two Curves: [0] covers [start, rawParameter], [1] covers [rawParameter, end]</returns>
		/// <exception cref="Exception">Thrown if rawParameter is outside the curve's domain</exception>
		public static List<Curve> SplitCurveByParameters(
			this Curve curve,
			double rawParameter)
		{
			if (!curve.IsBound)
			{
				throw new Exception("Curve must be bound to split");
			}

			// check rawParameter inside curve bounds
			double start = curve.GetEndParameter(0);
			double end = curve.GetEndParameter(1);
			// Bounds are compared through Min and Max, so a curve whose start parameter exceeds
			// its end is still range-checked correctly.
			if (rawParameter < Math.Min(start, end))
			{
				throw new Exception($"parameter is out of parameter range of the curve [{start},{end}]");
			}

			if (rawParameter > Math.Max(start, end))
			{
				throw new Exception($"parameter is out of parameter range of the curve [{start},{end}]");
			}

			// return a single copy of the original if splitting on a bound
			if (rawParameter.IsAlmostEqual(start, 1e-06) || rawParameter.IsAlmostEqual(end, 1e-06))
			{
				// A split within 1e-6 of either end returns one clone instead of two pieces.
				// Callers must handle a list of length 1 as well as 2.
				return new() { curve.Clone() };
			}

			// only run when split param is actually in domain

			// find the split parameters
			List<Curve> returnList = new();

			// run for both sets of bounds
			try
			{
				// first curve covers [start, rawParameter]
				Curve dummyC1 = curve.Clone();
				dummyC1.MakeBound(start, rawParameter);
				returnList.Add(dummyC1);
			}
			catch (Exception)
			{
				// A failed half is kept as a null entry, so index 0 is always the start side and
				// index 1 the end side.
				returnList.Add(null!);
			}

			try
			{
				// second curve covers [rawParameter, end]
				Curve dummyC1 = curve.Clone();
				dummyC1.MakeBound(rawParameter, end);
				returnList.Add(dummyC1);
			}
			catch (Exception)
			{
				returnList.Add(null!);
			}

			return returnList;
		}

		/// <summary>
		/// Adjusts the scale of a curve by extending or trimming the end to the given point,
		/// ensuring it intersects the curve. Different curve types are handled accordingly.
		/// </summary>
		/// <param name="curve">The original curve to adjust.</param>
		/// <param name="newEndPoint">The new endpoint to scale to. Must align with the curve geometry.</param>
		/// <returns>A new curve whose geometry reflects the adjusted end point.</returns>
		public static Curve AlignScaleEndPoint(
			this Curve curve,
			XYZ newEndPoint)
		{
			XYZ startPoint = curve.GetEndPoint(0);
			XYZ endPoint = curve.GetEndPoint(1);

			if (curve is Line)
			{
				// For lines, directly set the endpoint
				return Line.CreateBound(startPoint, newEndPoint);
			}
			else if (curve is Arc arc)
			{
				// For arcs, adjust the radius or center to pass through the new endpoint
				XYZ originalChord = endPoint - startPoint; // Original chord
				XYZ newChord = newEndPoint - startPoint;   // New chord
				// This is the ratio of chord lengths. A chord of 4 stretched to 6 gives 1.5, so
				// the sagitta offset grows by the same factor and the arc keeps its shape
				// proportions.
				double scaleFactor = newChord.GetLength() / originalChord.GetLength();

				// Calculate a new mid-point offset for the arc curvature
				XYZ originalMid = arc.Evaluate(0.5, true); // Original arc's midpoint
				XYZ chordMid = (startPoint + endPoint) / 2.0; // Midpoint of the original chord
				XYZ midPointOffset = (originalMid - chordMid) * scaleFactor;
				// A zero cross product means the two chords are parallel. In that case no rotation
				// axis exists and the offset is only flipped when the chords point opposite ways.
				XYZ direction = originalChord.CrossProduct(newChord);
				if (!direction.IsZeroLength())
				{
					// The offset is rotated by the same angle as the chord, so the bulge stays on
					// the same side of the chord.
					midPointOffset = Transform.CreateRotationAtPoint(
						direction, originalChord.AngleTo(newChord), chordMid).OfVector(midPointOffset);
				}
				else if (originalChord.DotProduct(newChord) < 0)
				{
					midPointOffset = -midPointOffset;
				}

				// The new midpoint sits above the new chord's midpoint. Arc.Create needs it to lie
				// strictly off the line through start and new end.
				XYZ adjustedMid = (startPoint + newEndPoint) / 2.0 + midPointOffset;

				// Create a new arc through the start point, adjusted mid-point, and new endpoint
				return Arc.Create(startPoint, newEndPoint, adjustedMid);
			}
			else
			{
				XYZ start2EndVec = endPoint - startPoint;
				XYZ start2NewEndVec = newEndPoint - startPoint;
				XYZ crossVector = start2EndVec.CrossProduct(start2NewEndVec);
				if (!crossVector.IsZeroLength())
				{
					try
					{
						// Rotating about the start point keeps the start fixed while the end
						// swings onto the line toward newEndPoint.
						var t1 = Transform.CreateRotationAtPoint(
							crossVector, start2EndVec.AngleTo(start2NewEndVec), startPoint);
						// rotate about the start point so the end lies in the new direction
						curve = curve.CreateTransformed(t1);
						endPoint = curve.GetEndPoint(1);
					}
					catch (Exception ex)
					{
						throw;
					}
				}
				else if (start2EndVec.DotProduct(start2NewEndVec) < 0)
				{
					try
					{
						// opposite direction: rotate half a turn about the start point
						crossVector = curve.ComputeDerivatives(0.5, true).BasisZ;
						var t2 = Transform.CreateRotationAtPoint(crossVector, Math.PI, startPoint);
						curve = curve.CreateTransformed(t2);
						endPoint = curve.GetEndPoint(1);
					}
					catch (Exception ex)
					{
						throw;
					}
				}
				// get scale factor
				double scaleFactor = startPoint.DistanceTo(newEndPoint) / startPoint.DistanceTo(endPoint);
				if (!scaleFactor.IsAlmostEqual(1))
				{
					try
					{
						// ScaleBasis scales about the world origin, which also moves the start
						// point; the next translation puts it back.
						var t3 = Transform.Identity.ScaleBasis(scaleFactor);
						// then to have endpoint on the new point we need to scale
						curve = curve.CreateTransformed(t3);
						// due to scale centering at 0,0,0, we need to move the start back
						curve = curve.CreateTransformed(Transform.CreateTranslation(-(curve.GetEndPoint(0) - startPoint)));
					}
					catch (Exception ex)
					{
						throw;
					}
				}
			}
			return curve;
		}

		/// <summary>
		/// Adjusts the scale of a curve by extending or trimming the start to the given point,
		/// ensuring it intersects the curve. Different curve types are handled accordingly.
		/// </summary>
		/// <param name="curve">The original curve to adjust.</param>
		/// <param name="newStartPoint">The new start to scale to. Must align with the curve geometry.</param>
		/// <returns>A new curve whose geometry reflects the adjusted start point.</returns>
		public static Curve AlignScaleStartPoint(
			this Curve curve,
			XYZ newStartPoint)
		{
			XYZ startPoint = curve.GetEndPoint(0);
			XYZ endPoint = curve.GetEndPoint(1);
			if (curve is Line)
			{
				return Line.CreateBound(newStartPoint, endPoint);
			}
			else if (curve is Arc arc)
			{
				// This mirrors AlignScaleEndPoint with the roles swapped: the end point stays
				// fixed and the chords are measured from it.
				XYZ originalChord = startPoint - endPoint; 
				XYZ newChord = newStartPoint - endPoint;   
				double scaleFactor = newChord.GetLength() / originalChord.GetLength();
				XYZ originalMid = arc.Evaluate(0.5, true);
				XYZ chordMid = (startPoint + endPoint) / 2.0;
				XYZ midPointOffset = (originalMid - chordMid) * scaleFactor;
				XYZ direction = originalChord.CrossProduct(newChord);
				if (!direction.IsZeroLength())
				{
					midPointOffset = Transform.CreateRotationAtPoint(
						direction, originalChord.AngleTo(newChord), chordMid).OfVector(midPointOffset);
				}
				else if (originalChord.DotProduct(newChord) < 0)
				{
					midPointOffset = -midPointOffset;
				}
				XYZ adjustedMid = (endPoint + newStartPoint) / 2.0 + midPointOffset;
				return Arc.Create(newStartPoint, endPoint, adjustedMid);
			}
			else
			{
				XYZ end2StartVec = startPoint - endPoint;
				XYZ end2NewStartVec = newStartPoint - endPoint;
				XYZ crossVector = end2StartVec.CrossProduct(end2NewStartVec);
				if (!crossVector.IsZeroLength())
				{
					try
					{
						Transform t1 = Transform.CreateRotationAtPoint(
							crossVector, end2StartVec.AngleTo(end2NewStartVec), endPoint);
						curve = curve.CreateTransformed(t1);
						startPoint = curve.GetEndPoint(0);
					}
					catch (Exception ex)
					{
						throw;
					}
				}
				else if (end2StartVec.DotProduct(end2NewStartVec) < 0)
				{
					try
					{
						crossVector = curve.ComputeDerivatives(0.5, true).BasisZ;
						Transform t2 = Transform.CreateRotationAtPoint(crossVector, Math.PI, endPoint);
						curve = curve.CreateTransformed(t2);
						startPoint = curve.GetEndPoint(0);
					}
					catch (Exception ex)
					{
						throw;
					}
				}
				// This is the length ratio measured from the fixed end point. The translation
				// below restores that end after scaling about the origin.
				double scaleFactor = endPoint.DistanceTo(newStartPoint) / endPoint.DistanceTo(startPoint);
				if (!scaleFactor.IsAlmostEqual(1))
				{
					try
					{
						Transform t3 = Transform.Identity.ScaleBasis(scaleFactor);
						curve = curve.CreateTransformed(t3);
						curve = curve.CreateTransformed(Transform.CreateTranslation(-(curve.GetEndPoint(1) - endPoint)));
					}
					catch (Exception ex)
					{
						throw;
					}
				}
			}
			return curve;
		}

		/// <summary>
		/// Estimates the signed XY area of the loop with the shoelace formula on tessellated
		/// points. The loop is assumed to be connected end to end, and Z is ignored.
		/// </summary>
		public static double CalculateApproximateArea(
			this IEnumerable<Curve> loop)
		{
            // The first tessellated point of each curve is skipped because it repeats the previous
            // curve's last point. Without the skip, every vertex would be counted twice.
            XYZ[] tessellatePointArrary = loop.SelectMany(x => x.Tessellate().Skip(1))
                .ToArray();
            double area = 0.0;
            // The points are shifted by the minimum X and Y to reduce rounding error from large
            // coordinates. The shift does not change the area of a closed polygon.
            var minX = tessellatePointArrary.Min(x => x.X);
            var minY = tessellatePointArrary.Min(x => x.Y);
            for (int i = 0; i < tessellatePointArrary.Length; i++)
            {
                // The predecessor of point 0 is the last point, which closes the polygon.
                var pi = tessellatePointArrary[i == 0 ? tessellatePointArrary.Length - 1 : i - 1];
                var pj = tessellatePointArrary![i];
                double adjusted_xi = pi.X - minX;
                double adjusted_yi = pi.Y - minY;
                double adjusted_xj = pj.X - minX;
                double adjusted_yj = pj.Y - minY;
                area += adjusted_xi * adjusted_yj - adjusted_yi * adjusted_xj;
			}
			area /= 2;
			// The sign is negated, so a clockwise loop returns a positive area and a
			// counter-clockwise loop a negative one. Example: the unit square traversed clockwise
			// gives +1.
			return -area;
		}
	}
}
