/*
 * Collects closed outlines from an imported CAD instance, each paired with the name of its
 * geometry's graphics style category. It walks the instance geometry, wraps every curve and
 * polyline as a PolyCurve already moved into the top-level frame, and sets nested GeometryInstance
 * blocks aside. For each category name, ClosedPolycurveFinder joins the open pieces into loops.
 * Each block is then handled by a recursive call with its transform composed onto the parent's, so
 * a loop is only built from pieces at the same nesting level. Geometry without a category name is
 * dropped.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.CAD.FloorFrmCAD.Services
{
    internal class CADImportInstanceService
    {
        /// <summary>
        /// Used by RemovePolylineOverlappingSegment as the largest cross-product length at which
        /// two line directions still count as parallel.
        /// </summary>
        const double tolerance = 0.0000001;

        /// <summary>
        /// Reads the geometry with default Options and starts the recursion from the identity
        /// transform. Returns null when the instance yields no geometry; otherwise the list may
        /// still be empty.
        /// </summary>
        public List<(PolyCurve polyCurve, string layerName)> GetClosedPolyCurvesWithLayer(ImportInstance importInstance)
        {
            var geometryElem = importInstance.get_Geometry(new Options());
            if (geometryElem == null)
                return null;

            return GetClosedPolyCurvesWithLayer(importInstance.Document, geometryElem, Autodesk.Revit.DB.Transform.Identity);
        }

        /// <summary>
        /// The transform maps this level's geometry into the frame of the top instance, and each
        /// curve is transformed before it is wrapped.
        /// </summary>
        List<(PolyCurve polyCurve, string layerName)> GetClosedPolyCurvesWithLayer(Document doc, GeometryElement geometryElem, Autodesk.Revit.DB.Transform transform)
        {
            var closedPolyCurvesAndLayers = new List<(PolyCurve polyCurve, string layerName)>();
            var pcAndLayers = new List<(PolyCurve polyCurve, string layerName)>();
            var geometryInstances = new List<GeometryInstance>();

            foreach (GeometryObject geomObj in geometryElem)
            {
                if (geomObj is Curve curve)
                {
                    var layerName = GetLayerName(doc, geomObj);
                    if (string.IsNullOrWhiteSpace(layerName))
                        continue;

                    // Arc is cyclic (원인데 GetEndPoint가 0과 1 다른 경우) Bound되지 않음 -> 원을 둘로 나눔
                    if (curve is Arc arc && arc.IsBound == false && arc.IsCyclic)
                    {
                        // An unbound cyclic arc is a full circle. It is rebuilt as two half arcs,
                        // 0 to π and π to 2π, on a plane through its center with its normal, so
                        // the pair forms one PolyCurve whose start and end coincide.
                        var basis = Autodesk.Revit.DB.Plane.CreateByNormalAndOrigin(arc.Normal, arc.Center);
                        var arc1 = Arc.Create(basis, arc.Radius, 0, Math.PI).CreateTransformed(transform);
                        var arc2 = Arc.Create(basis, arc.Radius, Math.PI, 2 * Math.PI).CreateTransformed(transform);

                        var pc = new PolyCurve(new Curve[] { arc1, arc2 }, new() { arc1.Reference, arc2.Reference });
                        pcAndLayers.Add((pc, layerName));
                    }
                    else
                    {
                        pcAndLayers.Add((new PolyCurve(curve.CreateTransformed(transform), curve.Reference), layerName));
                    }
                }
                else if (geomObj is PolyLine pl)
                {
                    var layerName = GetLayerName(doc, geomObj);
                    if (string.IsNullOrWhiteSpace(layerName))
                        continue;

                    // The polyline is transformed before it is split into lines, and the reference
                    // list holds one null per line.
                    var lines = PolylineToLines(pl.GetTransformed(transform));
                    var pc = new PolyCurve(lines, lines?.Select(x => (Reference)null).ToList());

                    pcAndLayers.Add((pc, layerName));
                }
                else if (geomObj is GeometryInstance instance) // 블록 주의
                {
                    geometryInstances.Add(instance);
                }
            }

            // Grouping by layer keeps pieces from different layers out of the same loop. Pieces
            // that never close a loop are discarded.
            var grouped = pcAndLayers.GroupBy(x => x.layerName);
            foreach (var group in grouped)
            {
                var layerName = group.Key;
                var List_closedPc = ClosedPolycurveFinder.FindClosedPolyCurves(group.Select(x => x.polyCurve));

                if (List_closedPc == null || List_closedPc.Any() == false)
                {
                    continue;
                }

                foreach(var pc in List_closedPc)
                {
                    closedPolyCurvesAndLayers.Add((pc, layerName));
                }
            }

            foreach (var instance in geometryInstances)
            {
                // The block's own transform is applied first and the parent's after it, so nested
                // symbol geometry lands in the top-level frame.
                Autodesk.Revit.DB.Transform resultTransform = transform.Multiply(instance.Transform);
                var closedPolyCurves_Block = GetClosedPolyCurvesWithLayer(doc, instance.GetSymbolGeometry(), resultTransform);
                if (closedPolyCurves_Block != null && closedPolyCurves_Block.Any())
                {
                    closedPolyCurvesAndLayers.AddRange(closedPolyCurves_Block);
                }
            }

            return closedPolyCurvesAndLayers;
        }


        /// <summary>
        /// Null when the style id does not resolve to a GraphicsStyle or the style has no category.
        /// </summary>
        string GetLayerName(Document doc, GeometryObject geometryObject) => (doc.GetElement(geometryObject.GraphicsStyleId) as GraphicsStyle)?.GraphicsStyleCategory?.Name;

        /// <summary>
        /// A point closer than 0.003 to the last kept point is skipped, and prePt only advances
        /// when a line is added. For example, (0,0), (0.001,0), (1,0) gives one line from (0,0) to
        /// (1,0). Fewer than two coordinates gives null, and all-coincident points give an empty
        /// list.
        /// </summary>
        List<Curve> PolylineToLines(PolyLine pl)
        {
            var curves = new List<Curve>();
            if (pl?.NumberOfCoordinates > 1)
            {
                var prePt = pl.GetCoordinate(0);
                for (int i = 1; i < pl.NumberOfCoordinates; i++)
                {
                    var curPt = pl.GetCoordinate(i);
                    if ((curPt - prePt).GetLength() > 0.003)
                    {
                        curves.Add(Line.CreateBound(prePt, curPt));
                        prePt = curPt;
                    }
                }

                return curves;
            }
            else
                return null;
        }

        /// <summary>
        /// Cleans the curves of a PolyCurve in two passes and returns them as a new PolyCurve with
        /// null references.
        /// </summary>
        PolyCurve RemovePolylineOverlappingSegment(PolyCurve pc)
        {
            var curves = pc.GetCurves();

            //1. 겹치는 Curve 제거
            for (int i = 0; i < curves.Count; i++)
            {
                // A later line is removed when both of its endpoints match an earlier line in the
                // same direction. A reversed copy does not match. j counts down, so a removal
                // never shifts an index that is still to be visited.
                for(int j = curves.Count - 1; j > i; j--)
                {
                    if (curves[i] is Line li1)
                    {
                        if (curves[j] is Line li2)
                        {
                            if (li1.GetEndPoint(0).IsAlmostEqualTo(li2.GetEndPoint(0))
                                && li1.GetEndPoint(1).IsAlmostEqualTo(li2.GetEndPoint(1)))
                            {
                                curves.RemoveAt(j);
                            }
                        }
                    }
                }
            }

            //2. 링크로 만들어질 수 없는 선들을 제거
            for (int i = curves.Count - 1; i >= 0; i--)
            {
                // A curve with no neighbour has nothing to pair with.
                if (curves.Count <= 1)
                    break;

                // Removing two curves at once can leave i past the end of the list.
                if (i >= curves.Count)
                    continue;

                // Pairs each curve with the one before it, and curve 0 with the last one.
                var nextIndex = (i > 0) ? i - 1 : curves.Count - 1;
                var curve1 = curves[i];
                var curve2 = curves[nextIndex];

                // Only the wrap-around pair reaches this check. The pass stops when the last curve
                // does not end where the first begins.
                if(nextIndex > i)
                {
                    if (!curve2.GetEndPoint(1).IsAlmostEqualTo(curve1.GetEndPoint(0)))
                        break;
                }

                if (curve2 is Line line1 && curve1 is Line line2)
                {
                    if (line1.Direction.CrossProduct(line2.Direction).GetLength() <= tolerance)
                    {
                        var pt1 = line1.GetEndPoint(0);
                        var pt2 = line2.GetEndPoint(1);

                        // pt1 is the start of the earlier line and pt2 the end of the later one.
                        // When they coincide, the two parallel lines run out and back over the
                        // same span, and both are removed.
                        if (pt1.IsAlmostEqualTo(pt2))
                        {
                            curves.Remove(curve2);
                            curves.Remove(curve1);
                        }
                        else if ((pt2 - pt1).GetLength() <= 0.003)
                        {
                            // 남은 커브와 방향이 같다면 두놈을 합쳐서 하나로 만들어야함
                            var secondIndex = nextIndex > 0 ? nextIndex - 1 : curves.Count - 1;
                            // The curve before the pair is replaced by
                            // GeometryUtil.ScaleCurveToFit of it with pt2.
                            curves[secondIndex] = GeometryUtil.ScaleCurveToFit(curves[secondIndex], pt2);

                            curves.Remove(curve2);
                            curves.Remove(curve1);
                        }
                        else
                        {
                            // Two parallel lines that are not folded back become one line, e.g.
                            // (0,0)-(1,0) and (1,0)-(2,0) become (0,0)-(2,0).
                            var extLine = Line.CreateBound(pt1, pt2);
                            curves[nextIndex] = extLine;
                            curves.RemoveAt(i);
                        }
                    }
                }
            }

            return new PolyCurve(curves, curves.Select(x => (Reference)null).ToList());
        }
    }
}
