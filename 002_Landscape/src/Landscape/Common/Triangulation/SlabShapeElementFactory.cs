/*
 * Builds slab shape elements for floors, footprint roofs and toposolids, and adds extension
 * methods that place points and crease lines through their slab shape editors. AddPoint reuses a
 * vertex that is close in plan. Otherwise it snaps the point onto a nearby boundary curve before
 * adding it. AddLine first moves existing vertices lying on the segment, then splits the segment
 * where it crosses boundary curves and adds a vertex at each split through AddPoint. It joins
 * consecutive vertices with split lines only where the span lies inside the boundary.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

using System.Collections.Generic;
using System.Linq;

namespace Landscape.Common.Triangulation
{
    class SlabShapeElementFactory
    {
        public static ISlabShapeElement Create(Element element)
        {
            switch (element)
            {
                case Floor floor:
                    return new SlabShapeElement(floor);
                case FootPrintRoof roof:
                    return new SlabShapeElement(roof);
                case Toposolid toposolid:
                    return new SlabShapeElement(toposolid);
                default:
                    // Other element types, and null, end here.
                    throw new System.NotSupportedException($"{element} is not supported SlabShapeElement");
            }
        }


    }

    static class ISlabShapeElementExtension
    {
        /// <summary>
        /// Returns the existing vertex when one lies close in plan, updating its height, and null
        /// when the point falls outside the plan bounding box grown by the snapping tolerance.
        /// </summary>
        public static SlabShapeVertex AddPoint(this ISlabShapeElement sse, XYZ point)
        {
            // The box is grown by the same fixed tolerance AddLine uses, so points lying on the
            // boundary still pass.
            if (!sse.BoundingBox.AddOffset(0.002560265).IsPoint2DInside(point)) return null;

            foreach (SlabShapeVertex vtx in sse.SlabShapeEditor.SlabShapeVertices)
            {
                if (point.IsTooClose2D(vtx.Position))
                {
                    if (!GeometryUtil.IsAlmostEqual(point.Z, vtx.Position.Z))
                    {
                        // The editor takes a height offset, so the element's BaseOffsetElevation
                        // is subtracted from the absolute Z; for example, Z = 12 with a base of 10
                        // gives 2.
                        sse.SlabShapeEditor.ModifySubElement(vtx, point.Z - sse.BaseOffsetElevation);
                    }
                    return vtx;
                }
            }
            // Finds the first boundary curve close to the point in plan, together with the
            // parameter of the closest spot. When no curve is close, FirstOrDefault yields (null,
            // null) and the snap below is skipped.
            var (param, curve) = sse.BoundaryCurves2D.SelectMany(x => x).Select(x =>
            {
                return (point.IsTooClose2D(x, out var param) ? param : new double?(), x);
            }).Where(x => x.Item1.HasValue).FirstOrDefault();
            if (param != null || curve != null)
            {
                // The point moves onto the curve at that parameter but keeps its own Z, so the new
                // vertex lies exactly on the boundary.
                point = curve.Evaluate(param.Value, true).ChangeElevation(point.Z);
                return sse.SlabShapeEditor.AddPoint(point);
            }
            return sse.SlabShapeEditor.AddPoint(point);
        }

        public static List<SlabShapeCrease> AddLine(this ISlabShapeElement sse, XYZ startPoint, XYZ endPoint)
        {
            // A segment that collapses in plan becomes a single point at the higher of its two
            // heights, with no creases returned. For example, Z values 10 and 12 give one vertex
            // at 12.
            if (startPoint.IsTooClose2D(endPoint))
            {
                AddPoint(sse, startPoint.ChangeElevation(System.Math.Max(startPoint.Z, endPoint.Z)));
                return null;
            }
            var lineVector = endPoint - startPoint;
            var startPt2d = startPoint.ToUV();
            var line2d = Line.CreateBound(startPoint.ChangeElevation(0), endPoint.ChangeElevation(0));
            var line2dBB = XYZExtensions.CreateBoundingBoxUV(startPoint, endPoint);
            // A segment whose plan box misses the element's box returns null, not an empty list.
            if (!line2dBB.IsIntersect(sse.BoundingBox)) return null;

            foreach (SlabShapeVertex vertex in sse.SlabShapeEditor.SlabShapeVertices)
            {
                // Existing vertices near the segment in plan are set to the segment's height at
                // that spot. The returned length scales the 3D direction vector to find that spot.
                if (vertex.Position.IsTooClose2D(startPoint, endPoint, 0.002560265, out var length))
                {
                    var pt = startPoint + length * lineVector;
                    sse.SlabShapeEditor.ModifySubElement(vertex, pt.Z - sse.BaseOffsetElevation);
                }
            }

            // Only boundary curves whose cached plan boxes overlap the segment's box are
            // intersected.
            var targetCurves = sse.BoundaryCurves2D.SelectMany(x => x).Where(x => line2dBB.IsIntersect(sse.CurveBoundingBoxCache.Get(x)));

            var paramList = new List<double>();
            foreach (var curve in targetCurves)
            {
                line2d.Intersect(curve, out var intersections);
                if (intersections != null && intersections.Size > 0)
                {
                    paramList.AddRange(intersections.Cast<IntersectionResult>().Select(x =>
                    {
                        // Each crossing is stored as a 0-to-1 parameter along the flattened
                        // segment.
                        return line2d.ComputeNormalizedParameter(x.UVPoint.U);
                    }));
                }
            }
            paramList.Sort();

            // Inserting 0 and 1 after sorting keeps the segment's two ends at the ends of the
            // list.
            paramList.Insert(0, 0);
            paramList.Add(1);
            var length2d = line2d.Length;
            // Walking backward lets RemoveAt(i + 1) drop a near-duplicate without skipping the
            // next pair. Example: with plan length 10, parameters 0, 0.5, 0.5001, 1 lose 0.5001,
            // since 0.0001 × 10 is under the tolerance. A crossing just before the end makes 1
            // itself drop.
            for (int i = paramList.Count - 2; i >= 0; i--)
            {
                if (System.Math.Abs (paramList[i + 1] - paramList[i])* length2d <= 0.002560265)
                {
                    paramList.RemoveAt(i + 1);
                }
            }
            
            
            // A plan parameter applied to the 3D vector also interpolates Z linearly. AddPoint may
            // return null for points outside the element's box, and those gaps get no crease.
            var pts = paramList.Select(x => startPoint + x * lineVector).Select(x => AddPoint(sse, x)).ToArray();


            var creases = new List<SlabShapeCrease>();
            for (int i = 0; i < pts.Length - 1; i++)
            {
                var p0 = pts[i];
                var p1 = pts[i + 1];
                if (p0 != null && p1 != null)
                {
                    var midPoint = (p0.Position + p1.Position)/2;
                    // An odd number of containing boundary polygons means the midpoint is inside
                    // the outer loop but not inside a hole, so only those spans become creases.
                    if (sse.TessellatedBoundaries2D.Where(bdry => midPoint.IsInPolygon(bdry)).Count() % 2 == 1)
                    {
                        var crease = sse.SlabShapeEditor.AddSplitLine(p0, p1);
                        creases.AddRange(crease.Cast<SlabShapeCrease>());
                    }
                }
            }
            // Empty when no span lies inside the boundary.
            return creases;
        }
    }
}
