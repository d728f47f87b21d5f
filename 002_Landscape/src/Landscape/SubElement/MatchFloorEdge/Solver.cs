/*
 * Adds shape points to a floor so its edge follows a reference floor's surface, plus a fixed
 * vertical offset. The constructor does all the work. It first gathers plan points where the
 * floor's sketch curves cross the reference floor's sketch curves and creases, then adds the
 * floor's own corner and edge shape vertices. Each point is projected vertically onto the
 * reference floor, first directly and then by probing the top face from above at small XY nudges.
 * Every projected height plus the offset is written back through AddPointToFloor. Callers
 * construct a Solver and read IsSuccess; the floors are kept in fields only for the helper
 * methods.
 */
using Autodesk.Revit.DB;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Landscape.SubElement.MatchFloorEdge
{
    internal class Solver
    {
        Floor floor;
        Floor refFloor;
        double offset;
        public bool IsSuccess { get; set; } = false;

        public Solver(Floor Floor, Floor ReferenceFloor, double Offset)
        {
            floor = Floor;
            refFloor = ReferenceFloor;
            offset = Offset;
            // A null or deleted floor on either side leaves IsSuccess false.
            if (floor == null || !floor.IsValidObject ||
                refFloor == null || !refFloor.IsValidObject) return;

            List<XYZ> boundaryIntersect = FindBoundaryIntersection();
            // A floor with no sketches gives null here. Using an empty list lets its shape
            // vertices still be used.
            if (boundaryIntersect == null) boundaryIntersect = new List<XYZ>();

            if (floor.GetSlabShapeEditor()?.IsEnabled == true)
            {
                foreach (SlabShapeVertex v in floor.GetSlabShapeEditor().SlabShapeVertices)
                {
                    // Only Corner and Edge vertices are taken, so interior shape points are never
                    // re-projected.
                    if (v.VertexType != SlabShapeVertexType.Corner &&
                        v.VertexType != SlabShapeVertexType.Edge) continue;
                    boundaryIntersect.Add(v.Position);
                }
            }
            if (boundaryIntersect.Count == 0) return;

            var bb = refFloor.GetBoundingBox();
            // The fallback probe starts 10 units above the reference floor's bounding box, or at
            // 100000 when there is no bounding box.
            double maxZ = bb == null ? 100000 : bb.Max.Z + 10;
            List<XYZ> vPs = new List<XYZ>();
            // list1 serves as the tolerance list for the direct projection and as the XY nudges
            // for the fallback. The fallback uses only its first three entries (0, -0.001, 0.001),
            // giving nine probe positions such as (p.X - 0.001, p.Y + 0.001).
            List<double> list1 = new List<double>() { 0.0, -0.001, 0.001, -0.01, 0.01 };

            if (boundaryIntersect != null)
            {
                foreach (var p in boundaryIntersect)
                {
                    XYZ vP = refFloor.GetVerticalProjectionToElement(p, FindReferenceTarget.Face, true, list1);
                    if (vP == null)
                    {
                        int i;
                        for (i = 0; i < 3; i++)
                        {
                            int j;
                            for (j = 0; j < 3; j++)
                            {
                                // The nested loops stop at the first nudge that hits the top face,
                                // trying the unshifted point first.
                                vP = refFloor.GetVerticalProjectionPoint(new XYZ(p.X + list1[i], p.Y + list1[j], maxZ), FloorFace.Top);
                                if (vP != null) break;
                            }
                            if (vP != null) break;
                        }
                    }

                    if (vP != null)
                    {
                        // Only Z comes from the projection; X and Y stay at the original point.
                        // For example, a projected Z of 12.5 with an offset of 0.5 gives a point
                        // at Z 13.0.
                        vPs.Add(new XYZ(p.X, p.Y, vP.Z + offset));
                    }
                }
            }

            // Points that found no projection were already dropped. IsSuccess becomes true
            // whenever a shape editor exists and at least one point was projected.
            if (floor.GetSlabShapeEditor() != null && vPs.Count > 0)
            {
                foreach (var p in vPs)
                {
                    var vt = floor.AddPointToFloor(p);
                    if (vt != null)
                    {
                        IsSuccess = true;
                    }
                }

                IsSuccess = true;
            }
        }

        /// <summary>
        /// Both sets of curves go through ChangeCurveElevation(0), so intersections are searched at
        /// one common level. Returns null when either floor has no sketch.
        /// </summary>
        private List<XYZ> FindBoundaryIntersection()
        {
            List<XYZ> intList = new List<XYZ>();

            List<Sketch> sketches = floor.GetSketch();
            List<Sketch> refSketches = refFloor.GetSketch();
            if (sketches == null || sketches.Count == 0
                || refSketches == null || refSketches.Count == 0)
            { return null; }

            var curves = SketchesToCurves(sketches)?.Select(x => x.ChangeCurveElevation(0)).ToList();
            var refCurves = SketchesToCurves(refSketches)?.Select(x => x.ChangeCurveElevation(0)).ToList();

            // Creases of a shape-edited reference floor are added as extra curves, so points also
            // land where the outline crosses a crease. A crease that throws is skipped without
            // stopping the others.
            if (refFloor.GetSlabShapeEditor()?.IsEnabled == true)
            {
                foreach (SlabShapeCrease crease in refFloor.GetSlabShapeEditor().SlabShapeCreases)
                {
                    try
                    {
                        var roofCurve = crease?.Curve?.Clone()?.ChangeCurveElevation(0);
                        if (roofCurve != null)
                            refCurves.Add(roofCurve);
                    }
                    catch (Exception) { }
                }
            }

            foreach (var curve in curves)
            {
                foreach (var refCurve in refCurves)
                {
                    if (curve.Intersect(refCurve, out IntersectionResultArray resultArray) != SetComparisonResult.Disjoint)
                    {
                        if (resultArray != null && resultArray.Size > 0)
                        {
                            foreach (IntersectionResult intRes in resultArray)
                            {
                                // IsAlmostEqualTo keeps a single point where several curve pairs
                                // meet at the same place, such as two adjacent segments touching a
                                // shared corner.
                                if (!(intList.Count > 0 &&
                                     intList.Any(x => x.IsAlmostEqualTo(intRes.XYZPoint))))
                                {
                                    intList.Add(intRes.XYZPoint);
                                }
                            }
                        }
                    }
                }
            }

            return intList;
        }

        /// <summary>
        /// Every curve of every profile loop, inner loops included, goes into one list with no
        /// record of which loop it came from.
        /// </summary>
        private List<Curve> SketchesToCurves(List<Sketch> sketches)
        {
            List<Curve> curves = new List<Curve>();
            foreach (Sketch sketch in sketches)
            {
                foreach (CurveArray profile in sketch.Profile)
                {
                    foreach (Curve curve in profile)
                    {
                        curves.Add(curve);
                    }
                }
            }
            return curves;
        }
    }
}
