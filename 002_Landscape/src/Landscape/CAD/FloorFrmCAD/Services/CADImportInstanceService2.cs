/*
 * Reads the geometry of a CAD import instance, sorts its curves and polylines by layer (the
 * category name of each object's graphics style), and builds closed CurveLoops for each layer that
 * passes the caller's filter. GetClosedLoopsWithLayer starts a recursive walk. Each level collects
 * its own per-layer curves and point lists, runs ClosedLoopFinder on each layer, and appends the
 * loops to one shared dictionary before descending into nested GeometryInstances with the combined
 * transform. Because each level is solved on its own, pieces at different nesting levels are never
 * joined into one loop. ClosedLoopFinder first takes out full circles and already-closed
 * polylines. It then cleans and splits what remains into single segments and hands them to
 * Network, which links pieces whose ends meet within shortCurveTolerance and searches depth-first
 * for chains that return to their start.
 */
using Autodesk.Revit.DB;
using DA.WPF;

using Serilog;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Landscape.CAD.FloorFrmCAD.Services
{
    internal class CADImportInstanceService2 : ICADImportInstanceService
    {
        /// <summary>
        /// Optional sink for progress text; every use goes through the null-conditional operator,
        /// so passing null only silences the messages.
        /// </summary>
        private readonly ProgressInformation progressDialog;
        /// <summary>
        /// One distance tolerance shared by the outer class and every nested class. It is used to
        /// drop short curves, merge near points, decide that endpoints coincide, and detect
        /// overlapping or collinear segments.
        /// </summary>
        private const double shortCurveTolerance = 0.002560265;


        public CADImportInstanceService2(ProgressInformation progressDialog)
        {
            this.progressDialog = progressDialog;

        }

        /// <summary>
        /// Returns null when the instance yields no geometry; otherwise returns a dictionary keyed
        /// by layer name. The filter is called only for non-blank layer names. A layer with no
        /// closed loop has no key at all, so an empty dictionary means nothing was found.
        /// </summary>
        public Dictionary<string, List<CurveLoop>> GetClosedLoopsWithLayer(ImportInstance importInstance, Predicate<string> layerFilter)
        {
            GeometryElement geoEle = importInstance.get_Geometry(new Options());
            if (geoEle == null)
            {
                return null;
            }

            Dictionary<string, List<CurveLoop>> CurveLoopsDic = new Dictionary<string, List<CurveLoop>>();
            // Starts with the identity transform; each nested GeometryInstance multiplies its own
            // transform onto it so that deeper geometry ends up in the coordinates of the
            // top-level geometry.
            this.GetClosedPolyCurvesWithLayer(importInstance.Document, geoEle, Transform.Identity, layerFilter, ref CurveLoopsDic);
            return CurveLoopsDic;
        }



        /// <summary>
        /// Handles one level of geometry and then recurses. The dictionary is passed by reference
        /// and shared by every recursive call, so loops from nested instances on the same layer are
        /// appended to the same list.
        /// </summary>
        private void GetClosedPolyCurvesWithLayer(Document doc, GeometryElement geometryElem, Transform transform,
            Predicate<string> layerFilter, ref Dictionary<string, List<CurveLoop>> CurveLoopsDic)
        {
            // Per-level buckets keyed by layer. Whichever kind of object (curve or polyline) first
            // reaches a layer creates its entry, with an empty list for the other kind, so neither
            // list in a tuple is ever null.
            var DicClosedLoopFinder = new Dictionary<string, (List<List<XYZ>> Polylines, List<Curve> curves)>();

            // Nested instances are only gathered here and walked after this level's layers are
            // solved. This keeps their geometry out of this level's loop search.
            List<GeometryInstance> geometryInstances = new List<GeometryInstance>();

            foreach (GeometryObject geometryObject in geometryElem)
            {
                if (geometryObject is Curve curve)
                {
                    // Curves shorter than the tolerance are discarded before the layer lookup.
                    // Polylines get no length filter here; their near-duplicate points are merged
                    // later in RemoveRedundantPoints.
                    if (curve.Length < shortCurveTolerance)
                    {
                        continue;
                    }
                    string layerName = GetLayerName(doc, geometryObject);
                    if (string.IsNullOrWhiteSpace(layerName))
                    {
                        continue;
                    }
                    if (!layerFilter(layerName))
                    {
                        continue;
                    }

                    List<Curve> curvesOnLayer;
                    if (DicClosedLoopFinder.ContainsKey(layerName))
                    {
                        curvesOnLayer = DicClosedLoopFinder[layerName].curves;
                    }
                    else
                    {
                        curvesOnLayer = new List<Curve>();
                        DicClosedLoopFinder.Add(layerName, (new List<List<XYZ>>(), curvesOnLayer));
                    }
                    // The stored curve is a transformed copy in accumulated coordinates, not the
                    // original geometry object.
                    curvesOnLayer.Add(curve.CreateTransformed(transform));
                    continue;
                }

                if (geometryObject is PolyLine polyLine)
                {
                    string layerName = GetLayerName(doc, geometryObject);
                    if (string.IsNullOrWhiteSpace(layerName))
                    {
                        continue;
                    }
                    if (!layerFilter(layerName))
                    {
                        continue;
                    }

                    List<List<XYZ>> polyLinesOnLayer;
                    if (DicClosedLoopFinder.ContainsKey(layerName))
                    {
                        polyLinesOnLayer = DicClosedLoopFinder[layerName].Polylines;
                    }
                    else
                    {
                        polyLinesOnLayer = new List<List<XYZ>>();
                        DicClosedLoopFinder.Add(layerName, (polyLinesOnLayer, new List<Curve>()));
                    }
                    // The polyline is transformed first and then flattened to a mutable point
                    // list, because the finder edits, snaps and splits these points in place.
                    polyLinesOnLayer.Add(this.PolylineToPoints(polyLine.GetTransformed(transform)));
                    continue;
                }

                if (geometryObject is GeometryInstance geometryInstance)
                {
                    geometryInstances.Add(geometryInstance);
                }
            }

            foreach (string layerName in DicClosedLoopFinder.Keys)
            {
                this.progressDialog?.UpdateProgress($"Finding closed loops on layer '{layerName}'");

                var value = DicClosedLoopFinder[layerName];
                List<List<XYZ>> polylines = value.Polylines;
                // The finder receives the bucket's own lists and changes them: circles are removed
                // from the curve list and point lists are rewritten.
                ClosedLoopFinder closedLoopFinder = new ClosedLoopFinder(value.curves, polylines);

                List<CurveLoop> curveLoops = closedLoopFinder.GetLoops();
                // A layer that produced no loop is reported and skipped, so it never gets a key in
                // the result.
                if (curveLoops == null || !curveLoops.Any())
                {
                    this.progressDialog?.UpdateProgress("\t>> Could not find any closed loop");
                    continue;
                }

                List<CurveLoop> curveLoopsOnLayer;
                // The layer may already have loops from an earlier level or from a sibling
                // instance, so the existing list is extended rather than replaced.
                if (CurveLoopsDic.ContainsKey(layerName))
                {
                    curveLoopsOnLayer = CurveLoopsDic[layerName];
                }
                else
                {
                    curveLoopsOnLayer = new List<CurveLoop>();
                    CurveLoopsDic.Add(layerName, curveLoopsOnLayer);
                }
                curveLoopsOnLayer.AddRange(curveLoops);
                this.progressDialog?.UpdateProgress($"\t>> Found {curveLoops.Count} closed loop(s)");
            }

            foreach (GeometryInstance gIns in geometryInstances)
            {
                // Composes the parent transform with the instance's own. For example, an instance
                // moved by (10,0,0) inside a parent moved by (0,5,0) puts its symbol geometry at
                // an offset of (10,5,0).
                Transform newTransform = transform.Multiply(gIns.Transform);
                GeometryElement symbolGeometry = gIns.GetSymbolGeometry();
                this.GetClosedPolyCurvesWithLayer(doc, symbolGeometry, newTransform, layerFilter, ref CurveLoopsDic);
            }
        }




        /// <summary>
        /// The layer is the category name of the GraphicsStyle the object references. The result is
        /// null when the id does not resolve to a GraphicsStyle or the style has no category;
        /// callers treat null or blank as "no layer" and skip the object.
        /// </summary>
        private string GetLayerName(Document doc, GeometryObject geometryObject)
        {
            return doc.GetElement(geometryObject.GraphicsStyleId) is GraphicsStyle graphicsStyle
                ? graphicsStyle.GraphicsStyleCategory?.Name
                : null;
        }


        /// <summary>
        /// Copies the coordinates in their stored order; a closed polyline keeps its repeated final
        /// coordinate, which FindPolylineLoops later uses to spot closure.
        /// </summary>
        private List<XYZ> PolylineToPoints(PolyLine pl)
        {
            List<XYZ> points = new List<XYZ>();

            int count = pl.NumberOfCoordinates;
            for (int i = 0; i < count; i++)
                points.Add(pl.GetCoordinate(i));

            return points;
        }

        /// <summary>
        /// Solves one layer. GetLoops consumes and changes the curve and point lists it was given,
        /// so one instance should be used for a single GetLoops call.
        /// </summary>
        internal class ClosedLoopFinder
        {
            private List<Curve> curves;
            private List<List<XYZ>> polylines;
            public ClosedLoopFinder(List<Curve> curves, List<List<XYZ>> polylines)
            {
                this.curves = curves;
                this.polylines = polylines;
            }

            /// <summary>
            /// Runs a fixed pipeline: circles, polyline cleanup, closed polylines, conversion to
            /// lines, removal of overlaps between polylines, splitting into single segments ordered
            /// longest first, and finally the Network search over everything left. The result lists
            /// circle loops first, then closed polylines, then network loops.
            /// </summary>
            public List<CurveLoop> GetLoops()
            {
                List<CurveLoop> resultAll = new List<CurveLoop>();

                // Full circles become loops on their own and are removed from the curve list, so
                // Network only receives the remaining curves.
                this.FindCircleLoops(ref curves, ref resultAll);

                List<List<XYZ>> cleanedPolylines = new List<List<XYZ>>();
                for (int i = 0; i < polylines.Count; i++)
                {
                    List<XYZ> plPoints = polylines[i];
                    // The list is edited in place; CleaningUpPolyline may then add several pieces
                    // per input polyline to cleanedPolylines.
                    this.RemoveRedundantPoints(ref plPoints);
                    this.CleaningUpPolyline(plPoints, ref cleanedPolylines);
                }

                // Polylines whose ends meet become loops directly and are removed, so Network
                // never sees them.
                this.FindPolylineLoops(ref cleanedPolylines, ref resultAll);

                // PolylinePointsToLines skips steps shorter than the tolerance, so a polyline can
                // collapse to no lines; such polylines are dropped here.
                List<List<Curve>> multiplePolylines = cleanedPolylines
                    .Select(x => this.PolylinePointsToLines(x))
                    .Where(x => x.Count > 0)
                    .ToList();

                // Splits polylines wherever a segment of one lies collinear with, and touches, a
                // segment of another.
                multiplePolylines = this.RemoveOverlapingSegmentBetweenPolylines(multiplePolylines);

                // Every segment becomes its own one-curve list, longest first. Network therefore
                // treats each polyline segment as a separate piece, and its search starts from the
                // longer ones.
                multiplePolylines = multiplePolylines.SelectMany(x => x)
                    .OrderByDescending(x => x.Length)
                    .Select(x => new List<Curve>() { x })
                    .ToList();

                // Builds the network only when something is left; free curves are also sorted
                // longest first.
                if (curves.Count > 0 || multiplePolylines.Count > 0)
                {
                    Network network = new Network(curves.OrderByDescending(x => x.Length).ToList(), multiplePolylines);
                    List<CurveLoop> resultNetwork = network.GetClosedLoops();
                    if (resultNetwork.Count > 0)
                        resultAll.AddRange(resultNetwork);
                }

                return resultAll;
            }

            /// <summary>
            /// Compares each polyline with the ones after it. When a line in one is nearly parallel
            /// to a line in the other and any endpoint lies within tolerance of the other segment,
            /// both polylines are split around those two lines. Example: A=[a0,a1,a2] and B=[b0,b1]
            /// with a1 touching b0: A's slot becomes [a1] and [a0],[a2] are appended; B's slot
            /// becomes [b0] and [b1] is appended. The index is not advanced after a split, so the
            /// new slot contents are checked again.
            /// </summary>
            private List<List<Curve>> RemoveOverlapingSegmentBetweenPolylines(List<List<Curve>> multiplePolylines)
            {
                List<List<Curve>> result = new List<List<Curve>>();
                int index = 0;
                while (index < multiplePolylines.Count)
                {
                    bool isRemoved = false;
                    List<Curve> leftPl = multiplePolylines[index];

                    for (int i = index + 1; i < multiplePolylines.Count; i++)
                    {
                        List<Curve> rightPl = multiplePolylines[i];
                        // Two single-segment lists are never split further, so pieces isolated by
                        // earlier splits are passed over.
                        if (leftPl.Count == 1 && rightPl.Count == 1)
                            continue;

                        for (int j = 0; j < leftPl.Count; j++)
                        {
                            // Only straight lines are compared; any other curve kind is never
                            // split here.
                            if (!(leftPl[j] is Line lLine)) continue;

                            for (int y = 0; y < rightPl.Count; y++)
                            {
                                if (!(rightPl[y] is Line rLine)) continue;
                                // Uses 0.001 on the cross-product length of the two directions as
                                // the test for nearly parallel lines.
                                if (lLine.Direction.CrossProduct(rLine.Direction).GetLength() >= 0.001) continue;

                                XYZ lSP = lLine.GetEndPoint(0);
                                XYZ lEP = lLine.GetEndPoint(1);

                                XYZ rSP = rLine.GetEndPoint(0);
                                XYZ rEP = rLine.GetEndPoint(1);

                                // Continues only when all four endpoint-to-segment distances
                                // exceed the tolerance. One endpoint close enough is enough to
                                // split, which includes collinear segments that merely meet end to
                                // end.
                                if (this.DistanceToLine(lSP, rSP, rEP) > shortCurveTolerance &&
                                    this.DistanceToLine(lEP, rSP, rEP) > shortCurveTolerance &&
                                    this.DistanceToLine(rSP, lSP, lEP) > shortCurveTolerance &&
                                    this.DistanceToLine(rEP, lSP, lEP) > shortCurveTolerance)
                                {
                                    continue;
                                }
                                isRemoved = true;
                                // SplitPolyline only appends to the end of the list and overwrites
                                // the given slot, so index i, taken before the first call, still
                                // points at the right polyline for the second call.
                                SplitPolyline(index, leftPl, j, ref multiplePolylines);
                                SplitPolyline(i, rightPl, y, ref multiplePolylines);
                                break;
                            }
                            if (isRemoved)
                                break;
                        }
                        if (isRemoved)
                            break;
                    }

                    // The current slot is accepted into the result and the index advances only
                    // after a full pass finds nothing to split.
                    if (!isRemoved)
                    {
                        result.Add(multiplePolylines[index]);
                        index++;
                    }
                }

                return result;
            }

            /// <summary>
            /// Isolates one line of a polyline. For lineIndex 1 of a three-line list, [line0] and
            /// [line2] are appended to the end and the slot at plIndex becomes [line1]; an empty
            /// prefix or suffix is not appended.
            /// </summary>
            private static void SplitPolyline(int plIndex, List<Curve> polyline, int lineIndex, ref List<List<Curve>> multiplePolylines)
            {
                if (lineIndex > 0)
                {
                    multiplePolylines.Add(polyline.GetRange(0, lineIndex));
                }
                if (lineIndex < polyline.Count - 1)
                {
                    multiplePolylines.Add(polyline.GetRange(lineIndex + 1, polyline.Count - lineIndex - 1));
                }
                multiplePolylines[plIndex] = polyline.GetRange(lineIndex, 1);
            }

            /// <summary>
            /// Walks backward so RemoveAt never shifts an unvisited index. A polyline whose first
            /// and last points lie within the tolerance has its last point snapped exactly onto the
            /// first, so CurveLoop.Create gets an exact closure. It is removed even when it yields
            /// no lines.
            /// </summary>
            private void FindPolylineLoops(ref List<List<XYZ>> cleanedPolylines, ref List<CurveLoop> result)
            {
                for (int i = cleanedPolylines.Count - 1; i >= 0; i--)
                {
                    List<XYZ> points = cleanedPolylines[i];
                    if (points[0].DistanceTo(points[points.Count - 1]) <= shortCurveTolerance)
                    {
                        points[points.Count - 1] = points[0];
                        List<Curve> loopLines = this.PolylinePointsToLines(points);
                        if (loopLines.Count > 0)
                        {
                            CurveLoop closedLoop = CurveLoop.Create(loopLines);
                            result.Add(closedLoop);
                        }
                        cleanedPolylines.RemoveAt(i);
                    }
                }
            }

            /// <summary>
            /// An unbound cyclic arc is a full circle. It is rebuilt as two bound half arcs, 0 to π
            /// and π to 2π, on a plane through its centre with its normal, and the pair forms the
            /// loop. Backward iteration keeps RemoveAt from skipping entries.
            /// </summary>
            private void FindCircleLoops(ref List<Curve> curves, ref List<CurveLoop> result)
            {
                for (int i = curves.Count - 1; i >= 0; i--)
                {
                    if (curves[i] is Arc arc && !arc.IsBound && arc.IsCyclic)
                    {
                        Plane localCS = Plane.CreateByNormalAndOrigin(arc.Normal, arc.Center);
                        Arc arc1 = Arc.Create(localCS, arc.Radius, 0d, Math.PI);
                        Arc arc2 = Arc.Create(localCS, arc.Radius, Math.PI, Math.PI * 2d);

                        CurveLoop curveLoop = CurveLoop.Create(new Curve[] { arc1, arc2 });
                        result.Add(curveLoop);

                        curves.RemoveAt(i);
                    }
                }
            }

            /// <summary>
            /// Cleans a polyline recursively. Each pass removes at most one back-tracking overlap,
            /// then at most one inner loop from each resulting piece. If either step produced more
            /// than one piece, every piece is cleaned again; otherwise the single piece is kept.
            /// Two-point polylines are kept as they are.
            /// </summary>
            private void CleaningUpPolyline(List<XYZ> points, ref List<List<XYZ>> cleanedPolylines)
            {
                if (points.Count == 2)
                {
                    cleanedPolylines.Add(points);
                    return;
                }
                List<List<XYZ>> list1 = new List<List<XYZ>>();
                List<List<XYZ>> overlapRemove = this.RemovePolylineOverlapingSegment(points);
                bool removeSelfOverlap = overlapRemove.Count > 1;
                bool folop = false;
                foreach (List<XYZ> list2 in overlapRemove)
                {
                    List<List<XYZ>> list3 = this.RemovePolylineInnerLoop(list2);
                    if (list3.Count > 1)
                        folop = true;
                    list1.AddRange(list3);
                }
                if (removeSelfOverlap || folop)
                {
                    foreach (List<XYZ> points1 in list1)
                        this.CleaningUpPolyline(points1, ref cleanedPolylines);
                }
                else
                    cleanedPolylines.Add(list1[0]);
            }

            /// <summary>
            /// Walks backward and merges each pair of consecutive points closer than the tolerance
            /// into their midpoint. Example: (0,0),(0.001,0),(1,0): the pair at index 1 is 0.999
            /// apart and is kept; the pair at index 0 merges to (0.0005,0), leaving two points.
            /// </summary>
            private void RemoveRedundantPoints(ref List<XYZ> points)
            {
                for (int index = points.Count - 2; index >= 0; --index)
                {
                    if ((points[index].DistanceTo(points[index + 1])) < shortCurveTolerance) 
                    {
                        points[index] = (points[index] + points[index + 1]) / 2.0;
                        points.RemoveAt(index + 1);
                    }
                }
            }

            /// <summary>
            /// Finds the first interior vertex i where the path doubles back and splits there.
            /// Three cases are tested in order: the neighbours i-1 and i+1 coincide (a spike),
            /// point i-1 lies on segment i..i+1, or point i+1 lies on segment i-1..i. The doubled
            /// segment is emitted twice, once in each direction, along with the surrounding pieces.
            /// With no match, the original list is returned as the only element.
            /// </summary>
            private List<List<XYZ>> RemovePolylineOverlapingSegment(List<XYZ> points)
            {
                List<List<XYZ>> all = new List<List<XYZ>>();
                if (points.Count == 2)
                {
                    all.Add(points);
                    return all;
                }
                bool isRemoved = false;
                for (int i = 1; i < points.Count - 1; i++)
                {
                    // Spike example: [A,B,C,D] with C within tolerance of A and i=1. A and C are
                    // snapped to their midpoint M, giving [M,B], [B,M] and the suffix [M,D]; no
                    // prefix is emitted because i is 1.
                    if (points[i - 1].DistanceTo(points[i + 1]) <= shortCurveTolerance)
                    {
                        // The snapped midpoint is written back into the list, so the prefix and
                        // suffix ranges taken next share it.
                        XYZ mid = (points[i - 1] + points[i + 1]) / 2.0;
                        points[i - 1] = mid;
                        points[i + 1] = mid;

                        all.Add(new List<XYZ> { points[i - 1], points[i] });
                        all.Add(new List<XYZ> { points[i], points[i + 1] });
                        if (i > 1)
                        {
                            all.Add(points.GetRange(0, i));
                        }
                        if (i < points.Count - 2)
                        {
                            all.Add(points.GetRange(i + 1, points.Count - i - 1));
                        }
                        isRemoved = true;
                        break;
                    }

                    // isOverlap means the path reverses at i over the segment it just came along;
                    // isOverlapMultiple means the next point falls back onto the previous segment.
                    bool isOverlap = this.DistanceToLine(points[i - 1], points[i], points[i + 1]) <= shortCurveTolerance;
                    bool isOverlapMultiple = this.DistanceToLine(points[i + 1], points[i], points[i - 1]) <= shortCurveTolerance;

                    if (!(isOverlap || isOverlapMultiple))
                        continue;

                    isRemoved = true;

                    if (isOverlap)
                    {
                        if (i > 1)
                        {
                            all.Add(points.GetRange(0, i));
                        }
                        all.Add(new List<XYZ> { points[i - 1], points[i] });
                        all.Add(new List<XYZ> { points[i], points[i - 1] });

                        if (i >= points.Count - 1)
                        {
                            break;
                        }

                        // The remainder restarts from point i-1, skipping vertex i, so the rest of
                        // the path stays connected after the doubled segment is cut out.
                        List<XYZ> newPts = new List<XYZ>() { points[i - 1] };
                        newPts.AddRange(points.GetRange(i + 1, points.Count - i - 1));
                        all.Add(newPts);

                        break;
                    }

                    if (i > 0)
                    {
                        // The prefix through i-1 is extended straight to i+1, which lies on the
                        // segment it replaces.
                        List<XYZ> pts = points.GetRange(0, i);
                        pts.Add(points[i + 1]);
                        all.Add(pts);
                    }
                    all.Add(new List<XYZ> { points[i + 1], points[i] });
                    all.Add(new List<XYZ> { points[i], points[i + 1] });

                    if (i < points.Count - 2)
                    {
                        all.Add(points.GetRange(i + 1, points.Count - i - 1));
                    }
                    break;
                }
                if (!isRemoved)
                {
                    all.Add(points);
                }
                return all;
            }

            /// <summary>
            /// Finds the first pair i&lt;j of points within tolerance, excluding the first-to-last
            /// pair; for each i, j is scanned from the end, so the farthest match is found first.
            /// Example: [A,B,C,D,B2,E] with B2 near B: the slot B becomes B2, the group [B2,C,D,B2]
            /// is emitted as a closed piece, and RemoveRange leaves [A,B2,E] as the second piece.
            /// </summary>
            private List<List<XYZ>> RemovePolylineInnerLoop(List<XYZ> points)
            {
                List<List<XYZ>> all = new List<List<XYZ>>();
                if (points.Count == 2)
                {
                    all.Add(points);
                    return all;
                }
                bool replaced = false;
                for (int i = 0; i < points.Count - 1; i++)
                {
                    for (int j = points.Count - 1; j > i; j--)
                    {
                        if (i == 0 && j == points.Count - 1)
                            continue;

                        if (points[i].DistanceTo(points[j]) <= shortCurveTolerance)
                        {
                            int startIndex = i;
                            int endIndex = j;

                            points[startIndex] = points[j];
                            replaced = true;

                            // GetRange copies the group before RemoveRange shortens the list, so
                            // the group keeps all its points.
                            List<XYZ> group = points.GetRange(startIndex, endIndex - startIndex + 1);
                            all.Add(group);

                            points.RemoveRange(startIndex, endIndex - startIndex);
                            if (points.Count <= 1)
                            {
                                break;
                            }
                            all.Add(points);
                            break;
                        }
                    }
                    if (replaced)
                        break;
                }
                if (!replaced)
                    all.Add(points);
                return all;
            }

            /// <summary>
            /// Returns false with a factor of 0 when the cross product's length reaches 1e-6.
            /// Otherwise the factor is dot / |base|², so other ≈ factor·base. Example: base
            /// (2,0,0), other (-4,0,0): dot -8, squared length 4, factor -2.
            /// </summary>
            private bool IsParallel(XYZ baseVector, XYZ otherVector, out double baseVectorMultiplyFactor)
            {
                if (Math.Abs(baseVector.CrossProduct(otherVector).GetLength()) >= 1E-06)
                {
                    baseVectorMultiplyFactor = 0.0;
                    return false;
                }
                double baseLengthSquared = baseVector.X * baseVector.X + baseVector.Y * baseVector.Y + baseVector.Z * baseVector.Z;
                double dotProduct = baseVector.DotProduct(otherVector);
                baseVectorMultiplyFactor = dotProduct / baseLengthSquared;
                return true;
            }


            /// <summary>
            /// Two curves count as equal when their lengths match, their midpoints (normalized
            /// parameter 0.5) match and their endpoints match in either direction, all within the
            /// tolerance. The lambdas are combined with short-circuit operators, so later checks
            /// run only if earlier ones pass.
            /// </summary>
            private static bool IsTwoCurvesEqual(Curve thisCurve, Curve otherCurve)
            {
                XYZ sp1 = thisCurve.GetEndPoint(0);
                XYZ ep1 = thisCurve.GetEndPoint(1);
                XYZ sp2 = otherCurve.GetEndPoint(0);
                XYZ ep2 = otherCurve.GetEndPoint(1);

                System.Func<bool> lengthCheck = () => Math.Abs(thisCurve.Length - otherCurve.Length) <= shortCurveTolerance;
                System.Func<bool> pointCheck = () => thisCurve.Evaluate(0.5, true).DistanceTo(otherCurve.Evaluate(0.5, true)) <= shortCurveTolerance;

                System.Func<bool> forward = () => sp1.DistanceTo(sp2) <= shortCurveTolerance && ep1.DistanceTo(ep2) <= shortCurveTolerance;
                System.Func<bool> reverse = () => sp1.DistanceTo(ep2) <= shortCurveTolerance && ep1.DistanceTo(sp2) <= shortCurveTolerance;


                return lengthCheck() && pointCheck() && (forward() || reverse());
            }

            private double DistanceToLine(XYZ point, Line line, out XYZ pointOnline)
            {
                return this.DistanceToLine(point, line.GetEndPoint(0), line.GetEndPoint(1), out pointOnline);
            }

            private double DistanceToLine(XYZ point, XYZ lineStart, XYZ lineEnd)
            {
                return this.DistanceToLine(point, lineStart, lineEnd, out _);
            }

            /// <summary>
            /// Projects the point onto the segment and clamps the parameter to [0,1]. Example:
            /// point (5,3,0) against (0,0,0)-(10,0,0) gives t=0.5, foot (5,0,0), distance 3; point
            /// (-2,1,0) gives t=-0.2, clamped to 0, distance √5 ≈ 2.236.
            /// </summary>
            private double DistanceToLine(XYZ point, XYZ lineStart, XYZ lineEnd, out XYZ pointOnline)
            {
                double dx = lineStart.X - lineEnd.X;
                double dy = lineStart.Y - lineEnd.Y;
                double dz = lineStart.Z - lineEnd.Z;
                double lengthSquared = dx * dx + dy * dy + dz * dz;
                // Below this threshold on the squared length (its square root is
                // about 0.00256, the same as shortCurveTolerance) the segment is treated as a
                // point, which also avoids dividing by a near-zero length on the next line.
                if (lengthSquared < 0.0000065549568702249994)
                {
                    pointOnline = lineStart;
                    return point.DistanceTo(lineStart);
                }
                double t = Math.Max(0.0, Math.Min(1.0, (point - lineStart).DotProduct(lineEnd - lineStart) / lengthSquared));
                pointOnline = lineStart + t * (lineEnd - lineStart);
                return point.DistanceTo(pointOnline);
            }

            /// <summary>
            /// Builds lines between kept points. A point within tolerance of the last kept point is
            /// skipped, and lastPt moves only when a line is made, so a run of tiny steps is
            /// measured from the last kept vertex. The list needs at least one point.
            /// </summary>
            private List<Curve> PolylinePointsToLines(List<XYZ> points)
            {
                List<Curve> lines = new List<Curve>();
                int count = points.Count;
                XYZ lastPt = points[0];
                for (int i = 1; i < count; i++)
                {
                    XYZ currentPt = points[i];
                    if (currentPt.DistanceTo(lastPt) > shortCurveTolerance)
                    {
                        lines.Add(Line.CreateBound(lastPt, currentPt));
                        lastPt = currentPt;
                    }
                }
                return lines;
            }


            /// <summary>
            /// Graph of pieces (Loop) joined where endpoints meet. Pieces are indexed with polyline
            /// pieces first, then free curves, in the order given.
            /// </summary>
            private class Network
            {
                private List<Loop> Loops { get; } = new List<Loop>();

                public Network(List<Curve> curves, List<List<Curve>> polylines)
                {
                    if (polylines.Count > 0)
                        this.Loops.AddRange(polylines.Select(pl => new Loop(this, pl)));
                    if (curves.Count > 0)
                        this.Loops.AddRange(curves.Select(c => new Loop(this, c)));
                }

                /// <summary>
                /// IndexPlus is the 1-based position, so its sign can encode direction: +k means
                /// loop k is entered at its start, -k means at its end. Example: loop 1 runs P→Q
                /// and loop 2 runs Q→R; loop 1's EndLinks gets +2 and loop 2's StartLinks gets -1.
                /// All four endpoint pairings are tested, so two pieces can link at both ends.
                /// </summary>
                private void InitNetwork(List<Loop> loops)
                {
                    for (int i = 0; i < loops.Count; i++)
                    {
                        loops[i].IndexPlus = i + 1;
                    }
                    for (int i = 0; i < loops.Count; i++)
                    {
                        Loop thisLoop = loops[i];
                        for (int j = 0; j < loops.Count; j++)
                        {
                            if (i == j)
                                continue;

                            Loop otherLoop = loops[j];
                            if (thisLoop.StartPoint.DistanceTo(otherLoop.StartPoint) <= shortCurveTolerance)
                            {
                                thisLoop.StartLinks.Add(otherLoop.IndexPlus);
                            }
                            if (thisLoop.StartPoint.DistanceTo(otherLoop.EndPoint) <= shortCurveTolerance)
                            {
                                thisLoop.StartLinks.Add(-otherLoop.IndexPlus);
                            }
                            if (thisLoop.EndPoint.DistanceTo(otherLoop.StartPoint) <= shortCurveTolerance)
                            {
                                thisLoop.EndLinks.Add(otherLoop.IndexPlus);
                            }
                            if (thisLoop.EndPoint.DistanceTo(otherLoop.EndPoint) <= shortCurveTolerance)
                            {
                                thisLoop.EndLinks.Add(-otherLoop.IndexPlus);
                            }
                        }
                    }
                }

                /// <summary>
                /// Tries each unused piece in index order as the start of a path. A piece closed on
                /// its own is emitted directly; otherwise a depth-first search looks for a chain
                /// back to the start. Pieces on a successful path stay marked used, and so does the
                /// first piece of a failed search, so later searches do not pass through them.
                /// </summary>
                public List<CurveLoop> GetClosedLoops()
                {
                    List<CurveLoop> result = new List<CurveLoop>();
                    this.InitNetwork(this.Loops);
                    for (int i = 0; i < this.Loops.Count; i++)
                    {
                        Loop loop = this.Loops[i];
                        if (loop.IsUsed)
                            continue;

                        Path path = new Path(this, loop.IndexPlus);
                        if (path.IsClosed)
                        {
                            result.Add(CurveLoop.Create(this.Loops[i].Curves));
                            continue;
                        }
                        if (path.TryAddLoop())
                        {
                            result.Add(path.GenerateCurveLoop());
                        }

                    }
                    return result;
                }

                /// <summary>
                /// Maps a signed index to its list slot; the sign is ignored here.
                /// </summary>
                private Loop this[int indexPlus] => this.Loops[Math.Abs(indexPlus) - 1];

                public int NumberOfLoops => this.Loops.Count;
                /// <summary>
                /// An ordered chain of curves with cached outer endpoints. Enumeration yields its
                /// curves in stored order; LINQ Reverse on it reverses only the order, not each
                /// curve's direction.
                /// </summary>
                internal class Loop : IEnumerable<Curve>
                {
                    private readonly Network network;

                    public XYZ StartPoint { get; private set; }
                    public XYZ EndPoint { get; private set; }
                    public List<Curve> Curves { get; private set; }
                    public int IndexPlus { get; set; }
                    public bool IsUsed { get; set; }
                    public List<int> StartLinks { get; private set; } = new List<int>();
                    public List<int> EndLinks { get; private set; } = new List<int>();

                    public Loop(Network network, List<Curve> polyline)
                    {
                        this.network = network;
                        Curves = polyline;
                        this.StartPoint = Curves.First().GetEndPoint(0);
                        this.EndPoint = Curves.Last().GetEndPoint(1);
                    }

                    public Loop(Network network, Curve curve)
                    {
                        this.Curves = new List<Curve>() { curve };
                        this.StartPoint = curve.GetEndPoint(0);
                        this.EndPoint = curve.GetEndPoint(1);
                        this.network = network;
                    }

                    public IEnumerator<Curve> GetEnumerator()
                    {
                        return Curves.GetEnumerator();
                    }
                    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
                    {
                        return Curves.GetEnumerator();
                    }
                }

                /// <summary>
                /// A chain under construction. The stack holds signed piece indices, StartPoint is
                /// fixed by the first piece, and EndPoint tracks the current free end.
                /// </summary>
                private class Path
                {
                    private readonly Network network;

                    public XYZ StartPoint { get; private set; }
                    public XYZ EndPoint { get; private set; }
                    public bool IsClosed => this.StartPoint.DistanceTo(this.EndPoint) <= shortCurveTolerance;
                    private List<Curve> Curves { get; } = new List<Curve>();


                    private Stack<int> loopIndices = new Stack<int>();

                    public Path(Network network, int firstLoopIndexPlus)
                    {
                        this.network = network;
                        this.AddLoop(firstLoopIndexPlus);
                    }

                    /// <summary>
                    /// The first piece sets both ends. Each later piece moves EndPoint to its far
                    /// end given its sign. Curves are appended in the piece's stored direction
                    /// whatever the sign; GenerateCurveLoop fixes orientation later.
                    /// </summary>
                    public void AddLoop(int indexPlus)
                    {
                        this.loopIndices.Push(indexPlus);

                        Loop loop = this.network[indexPlus];
                        loop.IsUsed = true;
                        if (this.loopIndices.Count == 1)
                        {
                            this.StartPoint = loop.StartPoint;
                            this.EndPoint = loop.EndPoint;
                        }
                        else
                        {
                            this.EndPoint = indexPlus >= 0 ? loop.EndPoint : loop.StartPoint;
                        }
                        this.Curves.AddRange(loop);
                    }

                    /// <summary>
                    /// Undoes the last AddLoop. EndPoint moves back to the near end of the removed
                    /// piece, which lies within tolerance of the previous free end.
                    /// </summary>
                    public void RemoveLastLoop()
                    {
                        int lastIndex = this.loopIndices.Pop();
                        Loop lastLoop = this.network[lastIndex];
                        lastLoop.IsUsed = false;

                        int count = lastLoop.Curves.Count;
                        this.Curves.RemoveRange(this.Curves.Count - count, count);

                        this.EndPoint = lastIndex >= 0 ? lastLoop.StartPoint : lastLoop.EndPoint;
                    }

                    /// <summary>
                    /// The free end of a reversed top piece is its start, so its StartLinks are
                    /// followed; for a forward piece, its EndLinks are followed.
                    /// </summary>
                    private List<int> GetEndLinks()
                    {
                        int endLoopIndex = this.loopIndices.Peek();
                        Loop endLoop = this.network[endLoopIndex];

                        return endLoopIndex < 0 ? endLoop.StartLinks : endLoop.EndLinks;
                    }

                    /// <summary>
                    /// Rejects a candidate that duplicates a path curve, or that touches or crosses
                    /// the path anywhere other than the path's start or end point. Every candidate
                    /// curve is tested against every path curve. Any exception from one pair's test
                    /// is swallowed and that pair is skipped.
                    /// </summary>
                    public bool CanConnect(int index)
                    {
                        Loop loop = this.network[index];
                        List<Curve> givenCurves = index >= 0 ? loop.ToList() : loop.Reverse().ToList();

                        bool occurAtStartPoint = false;
                        bool occurAtEndPoint = false;
                        List<XYZ> connectPoints = new List<XYZ>();
                        foreach (Curve curve1 in givenCurves)
                        {
                            XYZ startPoint = curve1.GetEndPoint(0);
                            XYZ endPoint = curve1.GetEndPoint(1);
                            foreach (Curve curve2 in this.Curves)
                            {
                                XYZ otherStart = curve2.GetEndPoint(0);
                                XYZ otherEnd = curve2.GetEndPoint(1);

                                // Intersect fills intersectAry with the crossing points used in
                                // the overlap branch below.
                                SetComparisonResult result = curve2.Intersect(curve1, out IntersectionResultArray intersectAry);
                                try
                                {
                                    switch (result)
                                    {
                                        case SetComparisonResult.Disjoint:
                                            // Even when the curves are reported as disjoint,
                                            // endpoints lying within tolerance of the path curve
                                            // still count as contacts.
                                            bool isStart1Equal = curve2.Distance(startPoint) <= shortCurveTolerance;
                                            bool isEnd1Equal = curve2.Distance(endPoint) <= shortCurveTolerance;
                                            if (isStart1Equal)
                                            {
                                                connectPoints.Add(startPoint);
                                                if (startPoint.DistanceTo(this.StartPoint) <= shortCurveTolerance)
                                                {
                                                    occurAtStartPoint = true;
                                                }
                                                else if (startPoint.DistanceTo(this.EndPoint) <= shortCurveTolerance)
                                                {
                                                    occurAtEndPoint = true;
                                                }
                                                else
                                                {
                                                    return false;
                                                }
                                            }

                                            if (isEnd1Equal)
                                            {
                                                connectPoints.Add(endPoint);
                                                if (endPoint.DistanceTo(this.StartPoint) <= shortCurveTolerance)
                                                {
                                                    occurAtStartPoint = true;
                                                }
                                                else if (endPoint.DistanceTo(this.EndPoint) <= shortCurveTolerance)
                                                {
                                                    occurAtEndPoint = true;
                                                }
                                                else
                                                {
                                                    return false;
                                                }
                                            }

                                            // A candidate that meets the path's start at its own
                                            // start and matches the path curve is rejected as a
                                            // duplicate.
                                            if (isStart1Equal && occurAtStartPoint)
                                            {
                                                if (IsTwoCurvesEqual(curve2, curve1))
                                                {
                                                    return false;
                                                }
                                            }
                                            continue;
                                        case SetComparisonResult.Overlap:
                                        case SetComparisonResult.Subset:
                                        case SetComparisonResult.Superset:
                                            bool iSOverlapEqual = IsTwoCurvesEqual(curve2, curve1);
                                            if (iSOverlapEqual)
                                                return false;

                                            List<XYZ> thisIntersectionPoints = new List<XYZ>();
                                            for (int i = 0; i < intersectAry.Size; i++)
                                            {
                                                IntersectionResult thisIntersection = intersectAry.get_Item(i);
                                                thisIntersectionPoints.Add(thisIntersection.XYZPoint);
                                            }
                                            List<XYZ> thisConnectPoints = new List<XYZ>();
                                            if (curve2.Distance(startPoint) <= shortCurveTolerance)
                                                thisConnectPoints.Add(startPoint);
                                            if (curve2.Distance(endPoint) <= shortCurveTolerance)
                                                thisConnectPoints.Add(endPoint);
                                            if (curve1.Distance(otherStart) <= shortCurveTolerance)
                                                thisConnectPoints.Add(otherStart);
                                            if (curve1.Distance(otherEnd) <= shortCurveTolerance)
                                                thisConnectPoints.Add(otherEnd);

                                            // Endpoint contacts already present among the
                                            // intersection points are dropped so that no contact
                                            // is counted twice.
                                            thisConnectPoints = thisConnectPoints.Where(p => !thisIntersectionPoints.Any(x => x.DistanceTo(p) <= shortCurveTolerance)).ToList();
                                            thisIntersectionPoints.AddRange(thisConnectPoints);

                                            // Every contact must be at the path's start or end; a
                                            // contact anywhere in between rejects the candidate.
                                            foreach (XYZ p in thisIntersectionPoints)
                                            {
                                                if (p.DistanceTo(this.StartPoint) <= shortCurveTolerance)
                                                {
                                                    occurAtStartPoint = true;
                                                    continue;
                                                }

                                                if (p.DistanceTo(this.EndPoint) <= shortCurveTolerance)
                                                {
                                                    occurAtEndPoint = true;
                                                    continue;
                                                }

                                                return false;
                                            }

                                            break;
                                        // Any other comparison result rejects the candidate.
                                        default:
                                            return false;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }

                        // The count covers all contacts found in the disjoint branch. More than
                        // two rejects the candidate; exactly two are accepted only if one is at
                        // the path's start and one at its end, which is the case where the
                        // candidate closes the loop.
                        if (connectPoints.Count > 2)
                        {
                            return false;
                        }
                        else if (connectPoints.Count == 2)
                        {
                            if (!(occurAtStartPoint && occurAtEndPoint))
                            {
                                return false;
                            }
                        }

                        return true;
                    }
                    /// <summary>
                    /// Depth-first backtracking. For each link at the free end, unused pieces that
                    /// pass CanConnect are added. The search succeeds once the path closes, or
                    /// recurses further; when recursion fails, the piece is removed again.
                    /// Recursion depth can reach the number of pieces.
                    /// </summary>
                    public bool TryAddLoop()
                    {
                        List<int> links = this.GetEndLinks();

                        foreach (int link in links)
                        {
                            Loop loop = this.network[link];
                            if (loop.IsUsed)
                                continue;

                            if (!this.CanConnect(link))
                                continue;
                            this.AddLoop(link);

                            if (this.IsClosed)
                                return true;

                            if (this.TryAddLoop())
                                return true;

                            else
                                this.RemoveLastLoop();
                        }
                        return false;
                    }

                    /// <summary>
                    /// Stack enumeration is top-first, so it is reversed to get path order.
                    /// Reversed pieces have each curve reversed and their order flipped. When a
                    /// piece's end misses the next piece's start, its last curve is passed to
                    /// ScaleCurveToFit with that start. For a forward piece the list is the Loop's
                    /// own Curves, so that replacement is stored back into the Loop.
                    /// </summary>
                    public CurveLoop GenerateCurveLoop()
                    {
                        // GetClosedLoops calls this only after TryAddLoop returns true, which
                        // happens only once IsClosed holds.
                        if (!this.IsClosed) throw new Exception("This path is not closed");

                        List<Curve> curves = new List<Curve>();
                        List<int> loopIndexes = this.loopIndices.Cast<int>().Reverse().ToList();
                        for (int i = 0; i < loopIndexes.Count; i++)
                        {
                            int index1 = loopIndexes[i];
                            int index2 = loopIndexes.GetItemAt(i + 1);

                            Loop loop1 = this.network[index1];
                            Loop loop2 = this.network[index2];

                            // For the piece sequence (+1, -2), piece 1's end is compared with
                            // piece 2's EndPoint, because a reversed piece is entered at its end.
                            XYZ endPoint1 = index1 > 0 ? loop1.EndPoint : loop1.StartPoint;
                            XYZ startPoint2 = index2 > 0 ? loop2.StartPoint : loop2.EndPoint;

                            List<Curve> curvesOfIndex1 = index1 > 0
                                ? loop1.Curves
                                : loop1.Curves.Select(x => x.CreateReversed()).Reverse().ToList();

                            if (!endPoint1.IsAlmostEqualTo(startPoint2))
                            {
                                curvesOfIndex1[curvesOfIndex1.Count - 1] = GeometryUtil.ScaleCurveToFit(curvesOfIndex1[curvesOfIndex1.Count - 1], startPoint2);
                            }
                            curves.AddRange(curvesOfIndex1);
                        }

                        return CurveLoop.Create(curves);
                    }
                }
            }
        }
    }

}
