/*
 * Raises or lowers a slab's shape points so its edges follow reference edges picked elsewhere. The
 * constructor flattens the slab edges to plan once and turns shape editing on. Execute pairs each
 * slab edge end with the nearest reference curve in plan. It can also drop reference curve ends
 * perpendicularly onto the slab edges, and it discards pairs whose connecting line crosses another
 * slab edge. One shape point is written per pair, at a height taken from the reference curve, and
 * transient markers and arrows in one group show each point and its source.
 */
using Autodesk.Revit.DB;

using DA.Common;
using ZENBERA.Revit.TransientGraphics;

using Landscape.Common.Triangulation;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.SubElement.EditEdgeElevation
{
	internal class EditEdgeElevationServices
	{
		/// <summary>
		/// Distance tolerance in model units: pairs closer than this in plan skip the crossing
		/// tests, and arrows shorter than this are not drawn.
		/// </summary>
		private const double shortCurve = 0.003;
		private readonly TransientGraphicsManager transientGraphics;
		private readonly ISlabShapeElement slab;
		private readonly List<CurveItem> allSlabCurves;
		private const string transientGraphicsGroup = "EditEdgeElevation";

		public EditEdgeElevationServices(TransientGraphicsManager transientGraphics, ISlabShapeElement slab, List<Curve> slabEdges)
		{
			this.transientGraphics = transientGraphics;
			this.slab = slab;

			// Edges whose plan projection yields no curves are dropped here, so later code uses
			// PolyCurve2D without null checks.
			allSlabCurves = slabEdges.Select((Curve x) => new CurveItem(x)).Where(x => x.PolyCurve2D != null).ToList();

			// Enabling in its own transaction, followed by a regenerate, leaves the slab ready for
			// the AddPoint calls in Execute.
			if (!slab.SlabShapeEditor.IsEnabled)
			{
				slab.BaseElement.Document.RunInTransaction("Enable SSE", true, () =>
				{
					slab.SlabShapeEditor.Enable();
					slab.BaseElement.Document.Regenerate();
				});
			}
		}

		public void Execute(EditEdgeElevationSettings options, List<Curve> otherEdges)
		{
			var otherCurves = otherEdges?.Select((Curve x) => new CurveItem(x))
				.Where(x => x.PolyCurve2D != null).ToList();

			// With no usable reference edge nothing is added, and markers from an earlier run are
			// left in place.
			if (otherCurves == null || otherCurves.Count == 0)
				return;

			var xyzEqual = XYZEqualOnPlan.Instance;
			var founds = new List<FoundPoint>();

			foreach (var slabCurve in allSlabCurves)
			{
				#region Slab - Start
				// The plan tangent at normalized parameter 0 only feeds the perpendicular test in
				// GetClosetPoint, which applies when there is a single reference curve.
				var slabTransform = slabCurve.PolyCurve2D.ComputeDerivatives(0, true);
				var slabStartPoint = slabCurve.Curve.GetEndPoint(0).ChangeElevation(0);

				// Adjacent slab edges share end points, so a plan position already paired is
				// skipped; one rejected earlier is not recorded and gets a second try from the
				// neighbouring edge.
				if (!founds.Any(x => xyzEqual.Equals(slabStartPoint, x.Slab2D)))
				{
					var found = GetClosetPoint(slabStartPoint, slabTransform.BasisX.Normalize(), otherCurves);

					if (found != null)
					{
						var isValid = true;
						// Very short segments skip the test, since no meaningful line can be built
						// between the two points; a longer one that crosses any other slab edge
						// drops the pair.
						if (found.Slab2D.DistanceTo(found.Other2D) > shortCurve)
						{
							using var control = Line.CreateBound(found.Slab2D, found.Other2D);

							foreach (var otItem in allSlabCurves.Where(x => x != slabCurve))
							{
								if (otItem.IsLineIntersect(control, found.Slab2D))
								{
									isValid = false;
									break;
								}
							}
						}

						if (isValid) founds.Add(found);
					}
				}
				#endregion

				#region Slab - End
				// Same steps as the start block, at normalized parameter 1.
				var slabTransformEnd = slabCurve.PolyCurve2D.ComputeDerivatives(1, true);
				var slabEndPoint = slabCurve.Curve.GetEndPoint(1).ChangeElevation(0);

				if (!founds.Any(x => xyzEqual.Equals(slabEndPoint, x.Slab2D)))
				{
					var found = GetClosetPoint(slabEndPoint, slabTransformEnd.BasisX.Normalize(), otherCurves);

					if (found != null)
					{
						var isValid = true;
						if (found.Slab2D.DistanceTo(found.Other2D) > shortCurve)
						{
							using var control = Line.CreateBound(found.Slab2D, found.Other2D);

							foreach (var otItem in allSlabCurves.Where(x => x != slabCurve))
							{
								if (otItem.IsLineIntersect(control, found.Slab2D))
								{
									isValid = false;
									break;
								}
							}
						}

						if (isValid) founds.Add(found);
					}
				}
				#endregion
			}

			// With a single reference curve the end pairing only accepts near-perpendicular hits,
			// so the reference curve ends are projected onto the slab as well; with several curves
			// this runs only when the option is set.
			if (options.IsAddIntermediatePoints || otherCurves.Count == 1)
			{
				var extraPoints = new List<FoundPoint>();
				foreach (var ctItem in otherCurves)
				{
					var startPoint = ctItem.Curve.GetEndPoint(0);
					var endPoint = ctItem.Curve.GetEndPoint(1);

					// Reference ends shared by consecutive curves are compared in plan and
					// projected once.
					if (!extraPoints.Any(x => xyzEqual.Equals(startPoint, x.Other2D)))
					{
						var found = GetClosetPointFromOther(startPoint, allSlabCurves, otherCurves);

						if (found != null) extraPoints.Add(found);
					}
					if (!extraPoints.Any(x => xyzEqual.Equals(endPoint, x.Other2D)))
					{
						var found = GetClosetPointFromOther(endPoint, allSlabCurves, otherCurves);

						if (found != null) extraPoints.Add(found);
					}
				}

				foreach (var extraPoint in extraPoints)
				{
					// An extra point landing where an end pair already sits on the slab is
					// dropped, so end pairs take precedence.
					if (!founds.Any(x => xyzEqual.Equals(x.Slab2D, extraPoint.Slab2D)))
					{
						founds.Add(extraPoint);
					}
				}
			}

			// Clearing the group first keeps markers only from this run.
			transientGraphics?.RemoveGroup(transientGraphicsGroup);

			founds.ForEach((pnt) =>
			{
				var point = pnt.GetPoint(options);

				// When AddPoint returns null nothing is drawn for that pair.
				var slabPoint = slab.AddPoint(point);

				if (slabPoint != null)
				{
					#region Debug
					transientGraphics?.Add(slabPoint.Position, group: transientGraphicsGroup);
					transientGraphics?.Add(pnt.Other3D, group: transientGraphicsGroup);
					#endregion

					#region Indicator
					if (pnt.Other3D.DistanceTo(slabPoint.Position) >= shortCurve)
					{
						transientGraphics?.AddArrow(Line.CreateBound(pnt.Other3D, slabPoint.Position), group: transientGraphicsGroup);
					}
					#endregion
				}
			});
		}

		/// <summary>
		/// Picks the reference curve nearest in plan and projects the slab point onto it. The 3D
		/// point comes from evaluating the original curve with Project's last out value taken as a
		/// normalized parameter. With exactly one reference curve the pair is rejected unless the
		/// direction to the projection is within about 3 degrees of perpendicular to the slab
		/// tangent (|dot| ≤ 0.05).
		/// </summary>
		private FoundPoint GetClosetPoint(XYZ pointOnSlab2D, XYZ tangent, List<CurveItem> otherCurves)
		{
			var otItem = otherCurves.MinItem(item => item.PolyCurve2D.Distance(pointOnSlab2D));

			var closetPointOnOther2D = otItem.PolyCurve2D.Project(pointOnSlab2D, out var parameter, out var distanceOnOther2D);
			var closetPointOther3D = otItem.Curve.Evaluate(distanceOnOther2D, true);

			if (otherCurves?.Count == 1)
			{
				if (Math.Abs((closetPointOnOther2D - pointOnSlab2D).Normalize().DotProduct(tangent)) > 0.05)
					return null;
			}

			return new FoundPoint()
			{
				HorizontalDistance = parameter,
				Slab2D = pointOnSlab2D,
				Other2D = closetPointOnOther2D,
				Other3D = closetPointOther3D
			};
		}

		/// <summary>
		/// Drops a reference point onto the nearest slab edge in plan. The pair is kept only if the
		/// drop is near perpendicular to that edge (|dot| ≤ 0.05), the dropping segment meets no
		/// reference curve except at its own start, and it crosses no other slab edge.
		/// </summary>
		private FoundPoint GetClosetPointFromOther(XYZ pointFromOther3D, List<CurveItem> slabCurves, List<CurveItem> otherCurves)
		{
			var pointFromOther2D = pointFromOther3D.ChangeElevation(0);

			var slItem = slabCurves.MinItem(item => item.PolyCurve2D.Distance(pointFromOther2D));

			var closetPointOnSlab2D = slItem.PolyCurve2D.Project(pointFromOther2D, out var parameter, out var distanceOnSlab2D);

			var tangentOnSlab2D = slItem.PolyCurve2D.ComputeDerivatives(distanceOnSlab2D, true).BasisX.Normalize();
			var attackDirection = (pointFromOther2D - closetPointOnSlab2D).Normalize();

			if (Math.Abs(tangentOnSlab2D.DotProduct(attackDirection)) > 0.05)
				return null;

			#region Is tranform to attack point
			if (pointFromOther2D.DistanceTo(closetPointOnSlab2D) >= shortCurve)
			{
				var control = Line.CreateBound(pointFromOther2D, closetPointOnSlab2D);

				foreach (var otItem in otherCurves)
				{
					foreach (var curveTransform in otItem.PolyCurve2D.GetCurves())
					{
						if (control.Intersect(curveTransform, out var resultArray) != SetComparisonResult.Disjoint)
						{
							// A touch at the reference point itself (within 1e-7) is expected; any
							// other hit, or a non-disjoint result with no points, rejects the
							// pair.
							if (resultArray == null || resultArray.Cast<IntersectionResult>().Any(x => !x.XYZPoint.IsAlmostEqualTo(pointFromOther2D, 0.0000001)))
							{
								return null;
							}
						}
					}
				}
			}
			#endregion

			var found = new FoundPoint()
			{
				HorizontalDistance = parameter,
				Slab2D = closetPointOnSlab2D,
				Other2D = pointFromOther2D,
				Other3D = pointFromOther3D
			};

			var isValid = true;
			if (found.Slab2D.DistanceTo(found.Other2D) > shortCurve)
			{
				using var control = Line.CreateBound(found.Slab2D, found.Other2D);

				foreach (var otItem in allSlabCurves.Where(x => x != slItem))
				{
					if (otItem.IsLineIntersect(control, found.Slab2D))
					{
						isValid = false;
						break;
					}
				}
			}
			if (!isValid) return null;

			return found;
		}

		/// <summary>
		/// Pairs an edge with its projection to plan at elevation 0, joined into one PolyCurve;
		/// PolyCurve2D stays null when the projection gives nothing.
		/// </summary>
		private class CurveItem
		{
			public CurveItem(Curve e)
			{
				Curve = e;
				var curve2DList = CurveProjection.ProjectToPlan(Curve, 0, 0.0000001);

				if (curve2DList?.Count > 0)
				{
					PolyCurve2D = new PolyCurve(curve2DList);
				}
				else
				{
					PolyCurve2D = null;
				}
			}

			public Curve Curve { get; set; }

			public PolyCurve PolyCurve2D { get; set; }

			/// <summary>
			/// No contact returns false, and containment or equality returns true. For a partial
			/// overlap with a single hit, the hit only counts when it is away from pointOnSlab
			/// (1e-5 in plan), so a segment starting on a shared slab corner is not treated as
			/// crossing. Any other result counts as crossing.
			/// </summary>
			public bool IsLineIntersect(Line line2D, XYZ pointOnSlab)
			{
				var result = line2D.IntersectOnPlan(Curve, out var resultArray);

				switch (result)
				{
					case SetComparisonResult.LeftEmpty:
					case SetComparisonResult.RightEmpty:
					case SetComparisonResult.BothEmpty:
					case SetComparisonResult.Disjoint:
						return false;  

					case SetComparisonResult.Superset:
					case SetComparisonResult.Equal:
						return true;

					case SetComparisonResult.Overlap:
					case SetComparisonResult.Subset:
						if (resultArray.Size > 1)
							return true;
						else
							return !pointOnSlab.IsAlmostEquals2D(resultArray.get_Item(0).XYZPoint, 0.00001);
				}

				return true;
			}
		}

		/// <summary>
		/// One pairing of a slab plan point with a reference point in plan and 3D;
		/// HorizontalDistance holds Project's parameter value and is used only in slope mode.
		/// </summary>
		private class FoundPoint
		{
			public XYZ Slab2D { get; set; }
			public XYZ Other2D { get; set; }
			public XYZ Other3D { get; set; }

			public double HorizontalDistance { get; set; }

			/// <summary>
			/// Keeps the slab plan position and sets only Z. Offset mode adds VerticalOffset; any
			/// other setting treats Slope as a percentage of HorizontalDistance, e.g. Slope 2 and
			/// HorizontalDistance 5 give Other3D.Z + 0.1.
			/// </summary>
			public XYZ GetPoint(EditEdgeElevationSettings options)
			{
				if (options.IsByOffset)
				{
					return Slab2D.ChangeElevation(Other3D.Z + options.VerticalOffset);
				}
				else
				{
					return Slab2D.ChangeElevation(Other3D.Z + (options.Slope / 100.0) * HorizontalDistance);
				}
			}
		}
	}
}
