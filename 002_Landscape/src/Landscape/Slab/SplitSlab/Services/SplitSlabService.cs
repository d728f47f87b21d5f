/*
 * Splits Revit floors and toposolids into several elements, either along cutting curves the user
 * picked or by the separate boundary islands of their sketch. For curve splitting, the sketch
 * profile is read as groups of one outer loop plus its holes. Each group is cut in plan by a loop
 * built from the cutting curves, loops that touch are nudged apart, and the pieces are regrouped.
 * Each resulting group is written to its own element: one part stays on the original and the rest
 * go to copies of it. Each sketch is rewritten by deleting only the curves with no plan match and
 * creating the missing ones. When the slab's shape editor is enabled, points along the new
 * boundaries get elevations from the existing surface and are added back as shape points, so the
 * parts keep their drape.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using ZENBERA.Revit.Geometry;
using ZENBERA.Revit.Geometry.LoopsBoolean;
using DA.WPF;
using Landscape.Common;
using Landscape.Common.Services;
using Serilog;

namespace Landscape.Slab.SplitSlab.Services
{
    /// <summary>
    /// Holds the document and the progress reporter shared by every operation. The public entry
    /// points are SplitSlabByCurves and SplitSlabsByIsland, and each opens its own transaction
    /// group. The helpers open the inner transactions that the group later assimilates.
    /// </summary>
    internal class SplitSlabService
    {
        /// <summary>
        /// Distance tolerance in model units for plan comparisons: matching sketch curves, testing
        /// whether a node touches another loop, and testing whether a hole lies inside an outer
        /// loop.
        /// </summary>
        private const double minDis = 0.0013;
        /// <summary>
        /// Squared form of minDis, passed alongside it to IsTooClose2D so both tolerances come from
        /// the same value.
        /// </summary>
        private const double minDisSquared = 0.0013 * 0.0013;
        /// <summary>
        /// Area below which EnsureLoopDirection treats a loop as degenerate: 0.01 × 0.01 = 0.0001
        /// square units.
        /// </summary>
        private const double minLoopArea = 0.01 * 0.01;
        private readonly Document doc;
        private readonly ProgressInformation progressDia;
        /// <summary>
        /// Quarter turn about the Z axis. CleanupCurveLoopGroup uses it to turn the summed tangents
        /// at a node into a direction across the corner.
        /// </summary>
        private Transform rotate90Transform = Transform.CreateRotation(XYZ.BasisZ, Math.PI / 2);

        public SplitSlabService(Document doc, ProgressInformation progressDia)
        {
            this.doc = doc;
            this.progressDia = progressDia;
        }

        /// <summary>
        /// Splits one floor or toposolid along the given curve elements. FindSplittedGeometry
        /// produces the outer-plus-holes groups of all resulting parts. If the curves cut nothing,
        /// the method reports it and changes nothing. Otherwise one part is written per group, with
        /// draping only when the slab has an enabled shape editor.
        /// </summary>
        public void SplitSlabByCurves(CeilingAndFloor slab, IList<CurveElement> curveElems)
        {
            string slabName = GetSlabName(slab);

            // Find detailed cutting geometry
            progressDia.UpdateProgress($"Extracting geometry");
            List<List<CurveLoop>> groups = FindSplittedGeometry(slab, curveElems);
            // FindSplittedGeometry returns null when no sketch group was cut. A single group
            // likewise leaves nothing to split, so no transaction is opened.
            if (groups == null || groups.Count == 1)
            {
                progressDia.UpdateProgress($"The curves do not cut {slabName} boundary");
                return;
            }

            // Do the splitting
            progressDia.Maximum = groups.Count;
            progressDia.UpdateProgress($"Splitting selected {slabName}");

            // Elevation of the new profiles, read from the start point of the first curve of the
            // first group. The cutting curves were moved to the sketch elevation, so this matches
            // the sketch plane. It is used to flatten the top-face edges in the cache.
            double sketchElevation = groups
                .SelectMany(x => x) // selectmany(list<List<curveLoop>> to list<curveLoop>)
                .SelectMany(x => x.Cast<Curve>()).First() // curveloop to curve
                .GetEndPoint(0).Z;
            // A null editor counts as disabled. Passing a null cache turns draping off in
            // SplitByCurves_SplittingAndDrape.
            SlabShapeEditor slabShapeEditor = GetSlabShapeEditor(slab);
            if (slabShapeEditor?.IsEnabled == true)
            {
                var cache = new SlabEdgesCache(slab, sketchElevation);
                SplitByCurves_SplittingAndDrape(slab, groups, cache);
            }
            else
            {
                SplitByCurves_SplittingAndDrape(slab, groups, null);
            }
        }

        /// <summary>
        /// Cuts each outer-plus-holes group of the slab sketch with a loop built from the cutting
        /// curves. Returns the groups of all parts, or null when no group was cut. Uncut groups are
        /// carried over unchanged, so the result still covers the whole slab.
        /// </summary>
        private List<List<CurveLoop>> FindSplittedGeometry(CeilingAndFloor slab, IList<CurveElement> curveElems)
        {
            // Get sketch and slab's curveloop groups
            Sketch sketch = GetSketch(slab);
            // Each inner list is a main loop followed by its holes, as built by
            // GetCurveGroupsFromSketch.
            List<List<CurveLoop>> oldGroups = GetCurveGroupsFromSketch(sketch);

            // Group list of CurveElems into list of CurveLoops and adjust curveloops' elevation
            double sketchElevation = oldGroups.SelectMany(x => x).SelectMany(x => x).First().GetEndPoint(0).Z;
            // The cutting curves are moved to the sketch elevation before grouping. This way the
            // 2D splitting compares them on the same plane as the sketch loops, and the new sketch
            // curves later lie in the sketch plane. GroupConnectedCurves chains them into
            // connected lists.
            var cuttingGroups = GeometryUtil.GroupConnectedCurves(curveElems.Select(x => GeometryUtil.ChangeCurveElevation(x.GeometryCurve, sketchElevation)).ToList());

            // Detailed cutting
            List<List<CurveLoop>> newGroups = new List<List<CurveLoop>>();
            var splitter = new LoopSplittingService();
            bool isThereCutting = false;
            foreach (var slabLoops in oldGroups)
            {

                var allLoops = slabLoops.Select(x => new Loop(x)).ToList();
                // Only the first connected chain of cutting curves is used. A fresh Loop is built
                // from those same curves for every sketch group.
                var cuttingLoop = GetLoopFromCurve(cuttingGroups[0]);
                var clipResult = splitter.SplitCurveLoopGroup(allLoops, cuttingLoop);

                // Fewer than two pieces means this group was not cut, so its original loops are
                // kept as they are.
                if (clipResult == null || clipResult.Count <= 1)
                {
                    newGroups.Add(slabLoops);
                    continue;
                }
                isThereCutting = true;
                foreach (var loopList in clipResult)
                {
                    // Moves the nodes of smaller loops that touch another loop, editing the Loop
                    // objects held in loopList in place.
                    CleanupCurveLoopGroup(loopList);

                    // One piece of the split may hold several outer loops with holes. ReGroupLoops
                    // separates them so each becomes its own element.
                    foreach (var loopGroup in ReGroupLoops(loopList))
                    {
                        var curveLoopGroup = loopGroup.Select(x => x.ToCurveLoop()).ToList();
                        newGroups.Add(curveLoopGroup);
                    }
                }
            }

            if (!isThereCutting)
            {
                return null;
            }

            return newGroups;
        }

        /// <summary>
        /// Throws when any curve meets a curve other than its immediate predecessor. The pair (i,
        /// i−1) is skipped because consecutive curves share an endpoint. With fewer than three
        /// curves, no pair is tested. Every result other than RightEmpty counts as a hit.
        /// </summary>
        private void CleanSelfIntersectingCurves(ref List<Curve> allCuttingCurves)
        {
            for (int i = allCuttingCurves.Count - 1; i >= 2; i--)
            {
                var tempCurve = allCuttingCurves[i];
                for (int j = 0; j < i - 1; j++)
                {
                    if (tempCurve.Intersect(allCuttingCurves[j]) != SetComparisonResult.RightEmpty)
                    {
                        throw new Exception("Splitting curves can not be self-intersecting");
                    }
                }
            }
        }

        /// <summary>
        /// Turns a flat list of loops into outer-plus-holes groups by the sign of each loop's area:
        /// positive loops are outers and negative ones are holes. Outers are taken from the largest
        /// absolute area down, and each claims every remaining hole whose nodes all lie inside it.
        /// Example: areas +100, −10 and +5, with the hole inside the first loop, give the groups
        /// {+100, −10} and {+5}. A single loop is returned as its own group without checking its
        /// sign.
        /// </summary>
        private List<List<Loop>> ReGroupLoops(List<Loop> clipResult)
        {
            List<List<Loop>> groups = new List<List<Loop>>();
            if (clipResult.Count == 1)
            {
                groups.Add(clipResult);
                return groups;
            }

            // Sorted ascending by absolute area, so the largest remaining loop is always the last
            // element and can be popped from the end.
            var areaInfos = clipResult.Select(x => (x, x.CalculareArea())).OrderBy(x => Math.Abs(x.Item2)).ToList();
            while (areaInfos.Count > 0)
            {
                var outerLoopInfo = areaInfos[areaInfos.Count - 1];
                areaInfos.RemoveAt(areaInfos.Count - 1);
                // A hole popped as the largest remaining loop was not claimed by any larger outer,
                // so it is dropped from the result.
                if (outerLoopInfo.Item2 < 0)
                {
                    // ignore the loop's drain hole
                    continue;
                }
                var group = new List<Loop>
                {
                    outerLoopInfo.Item1
                };
                // Walking backwards keeps RemoveAt(i) from shifting entries not yet visited.
                // Positive loops stay in the list and become outers in later rounds.
                for (int i = areaInfos.Count - 1; i >= 0; i--)
                {
                    var innerLoop = areaInfos[i];
                    if (innerLoop.Item2 > 0)
                    {
                        continue;
                    }
                    // A hole joins this outer only if every one of its nodes is inside within
                    // minDis. A node on the boundary or outside leaves the hole for a later outer.
                    if (innerLoop.Item1.GetAllNodes().Any(x => outerLoopInfo.Item1.CheckPointLocation(x.Point, minDis) != Loop.PointLocation.Inside))
                    {
                        continue;
                    }
                    group.Add(innerLoop.Item1);
                    areaInfos.RemoveAt(i);
                }

                groups.Add(group);
            }
            return groups;
        }

        /// <summary>
        /// Writes each loop group to its own element inside one transaction group. Every group
        /// except index 0 goes to a fresh copy of the slab. Group 0 is written to the original slab
        /// last, so every copy is taken from the still unchanged original. A failure in one part is
        /// counted and reported, and the loop moves on to the next part.
        /// </summary>
        private void SplitByCurves_SplittingAndDrape(
            CeilingAndFloor slab,
            List<List<CurveLoop>> finalCurveLoops,
            SlabEdgesCache edgesCache)
        {
            string slabName = GetSlabName(slab);
            int successCount = 0;
            int failureCount = 0;
            bool toDrape = edgesCache != null;
            using (var tg = new TransactionGroup(doc, $"Split Slab"))
            {
                _ = tg.Start();
                for (int i = finalCurveLoops.Count - 1; i >= 0; i--) // Delete NewSlab in largest to smallest ElementId, to void exception cause by deletion order
                {
                    var curveLoops = finalCurveLoops[i];
                    try
                    {
                        // Clone object for remaining loops
                        CeilingAndFloor newSlab = null;
                        try
                        {
                            // Index 0 reuses the original element. A clone failure is rethrown
                            // with the slab name so the outer catch counts it.
                            newSlab = i == 0 ? slab : CloneSlab(slab);
                        }
                        catch (Exception e)
                        {
                            throw new Exception($"Can not clone {slabName} for splitting: {e.Message}");
                        }

                        // Update sketch
                        try
                        {
                            Sketch newSketch = GetSketch(newSlab);
                            // By position, newCurvesToAdd receives the existing curves to delete
                            // and curvesToRemove receives the new curves to create. This is the
                            // order that UpdateSketchProfile and FindPointsAlongNewCurves take
                            // them in.
                            var (newCurvesToAdd, curvesToRemove) = AnalyzeSketchCurves(newSketch, curveLoops);

                            // Update profile of cloned object
                            if (toDrape)
                            {
                                // The points are gathered before the sketch changes, so their
                                // elevations are projected from the current surface of the copy.
                                var pointsAlongNewCurves = FindPointsAlongNewCurves(newSlab, curvesToRemove, edgesCache);

                                UpdateSketchProfile(newSketch, newCurvesToAdd, curvesToRemove);

                                // Shape points are added only after the sketch edit has created
                                // the new boundary they lie on.
                                if (pointsAlongNewCurves != null && pointsAlongNewCurves.Count > 0)
                                {
                                    TryAddingPointsToSlab(GetSlabShapeEditor(newSlab), pointsAlongNewCurves);
                                }
                            }
                            else
                            {
                                UpdateSketchProfile(newSketch, newCurvesToAdd, curvesToRemove);
                            }
                        }
                        catch (Exception e)
                        {
                            throw new Exception($"Can not edit sketch: {e.Message}");
                        }
                        successCount++;
                    }
                    catch (Exception e)
                    {
                        failureCount++;
                        progressDia.UpdateProgress($"            Failed to split one part of {slabName}: {e.Message}");
                    }

                    string progressString = $"      ";
                    if (successCount > 0)
                    {
                        progressString += $"Splitted into {successCount} {slabName}(s). ";
                    }

                    if (failureCount > 0)
                    {
                        progressString += $"Failed to split {failureCount} {slabName}(s). ";
                    }

                    // Progress steps once per part. The final part (i == 0) reports its summary
                    // and the step in a single call.
                    if (i != 0)
                    {
                        progressDia.UpdateProgress(progressString, false);
                        progressDia.UpdateProgress(1);
                    }
                    else
                    {
                        progressDia.UpdateProgress(progressString, 1);
                    }
                }
                // Assimilate merges the clone, sketch and shape-point transactions into one
                // undoable operation.
                tg.Assimilate();
            }
        }

        /// <summary>
        /// Builds the shape points to add along a part's new boundary curves. These are the curve
        /// endpoints projected vertically onto the slab, plus the points where the curves cross the
        /// cached top-face edges. Returns null when there are no new curves. All points are
        /// deduplicated in plan.
        /// </summary>
        private List<XYZ> FindPointsAlongNewCurves(CeilingAndFloor newSlab, List<Curve> newCurvesToAdd, SlabEdgesCache edgesCache)
        {
            if (newCurvesToAdd == null || newCurvesToAdd.Count == 0)
            {
                return null;
            }

            List<XYZ> pointsAlongNewCurves = new List<XYZ>();

            // Add judging points
            foreach (XYZ point in newCurvesToAdd.SelectMany(x => x.GetEndPoint(0).ToEnumerable().Append(x.GetEndPoint(1))))
            {
                // Endpoints shared by consecutive curves collapse into one point here.
                TryAddingPoint(pointsAlongNewCurves, point);
            }

            // Ensure sketch points' elevation
            XYZ[] projectedPoints = newSlab.GetVerticalProjectionToElement(
                pointsAlongNewCurves,
                FindReferenceTarget.Face,
                true,
                new double[] { -0.005, 0.005 },
                null);
            // Walks backwards so that removing a point with no projection does not shift entries
            // still to be processed. Index i of projectedPoints is written back to index i of the
            // list. A null projection drops that endpoint.
            for (int index = projectedPoints.Length - 1; index >= 0; index--)
            {
                XYZ point = projectedPoints[index];
                if (point == null)
                {
                    pointsAlongNewCurves.RemoveAt(index);
                    continue;
                }
                pointsAlongNewCurves[index] = point;
            }

            // Add curve points and their edge
            foreach (XYZ intersXYZ in newCurvesToAdd.SelectMany(x => edgesCache.GetEdgeIntersections(x)))
            {
                // Edge crossings pass through the same plan deduplication, so a crossing near an
                // endpoint already kept is skipped.
                TryAddingPoint(pointsAlongNewCurves, intersXYZ);
            }

            return pointsAlongNewCurves;
        }

        /// <summary>
        /// Caches the straight edges of the slab's top face, so each new curve can be intersected
        /// with them in plan. Each crossing is given the elevation of the slab edge at that spot.
        /// </summary>
        private class SlabEdgesCache
        {
            /// <summary>
            /// Edge is the line flattened to the sketch elevation and used for intersection.
            /// EdgeCompare is the original 3D line used to read elevation. BB is the box of the 3D
            /// edge, used as a quick prefilter.
            /// </summary>
            private readonly (BoundingBoxXYZ BB, Line Edge, Line EdgeCompare)[] cachedEdgeInfos;
            public SlabEdgesCache(CeilingAndFloor slab, double sketchElevation)
            {
                // Non-line edges are dropped, so curved top edges contribute no intersection
                // points. Distinct removes repeated edge objects.
                cachedEdgeInfos = slab
                    .GetTopFaceEdges()
                    .Distinct()
                    .Select(x => (Edge: x, Line: x.AsCurve() as Line))
                    .Where(x => x.Line != null) // unused the edge that is not line
                    .Select(x =>
                    {
                        var line = Line.CreateBound(
                            x.Line.GetEndPoint(0).ChangeElevation(sketchElevation),
                            x.Line.GetEndPoint(1).ChangeElevation(sketchElevation)
                            );
                        return (
                        XYZExtensions.CreateBoundingBox(
                            x.Line.GetEndPoint(0),
                            x.Line.GetEndPoint(1)),
                        line,
                        x.Line);
                    }).ToArray();
            }


            /// <summary>
            /// Yields the points where the curve crosses cached edges, each at the elevation of the
            /// 3D edge there. The flattened and original edges share their plan, so the same
            /// normalized parameter gives the same plan point. For an edge rising from Z 10 to Z
            /// 12, a crossing at normalized 0.5 gets Z 11.
            /// </summary>
            public IEnumerable<XYZ> GetEdgeIntersections(Curve curve)
            {
                var curveBB = GetCurveBoundingBox(curve);
                foreach (var edgeInfo in cachedEdgeInfos)
                {
                    // Cheap box test first; only edges whose box overlaps the curve's box are
                    // intersected exactly.
                    if (curveBB.IsIntersectIn2D(edgeInfo.BB))
                    {
                        // Both the flattened edge and the curve lie at the sketch elevation, so
                        // this is a plan intersection.
                        edgeInfo.Edge.Intersect(curve, out IntersectionResultArray resultArray);
                        if (resultArray == null || resultArray.Size == 0)
                        {
                            continue;
                        }

                        for (int i = 0; i < resultArray.Size; i++)
                        {
                            IntersectionResult result = resultArray.get_Item(i);

                            // UVPoint.U is the raw parameter on the flattened edge. Normalizing it
                            // lets the same position be evaluated on the 3D edge, whose raw
                            // parameter range can differ.
                            double normalizedParam = edgeInfo.Edge.ComputeNormalizedParameter(result.UVPoint.U);
                            XYZ updatedEdgePoint = edgeInfo.EdgeCompare.Evaluate(normalizedParam, true);
                            yield return result.XYZPoint.ChangeElevation(updatedEdgePoint.Z);
                        }
                    }
                }
            }

            /// <summary>
            /// Axis-aligned box of the curve's tessellation points, padded by 0.01 on every side.
            /// Without the padding, a horizontal or vertical line would have zero width and could
            /// miss overlaps. For example, a line from (0,5) to (10,5) gets a Y range of 4.99 to
            /// 5.01.
            /// </summary>
            private BoundingBoxXYZ GetCurveBoundingBox(Curve curve)
            {
                double bbBuffer = 0.01;
                double xMin = double.MaxValue;
                double yMin = double.MaxValue;
                double zMin = double.MaxValue;
                double xMax = double.MinValue;
                double yMax = double.MinValue;
                double zMax = double.MinValue;
                foreach (XYZ item in curve.Tessellate())
                {
                    if (item.X < xMin)
                    {
                        xMin = item.X;
                    }

                    if (item.Y < yMin)
                    {
                        yMin = item.Y;
                    }
                    if (item.Z < zMin)
                    {
                        zMin = item.Z;
                    }

                    if (item.X > xMax)
                    {
                        xMax = item.X;
                    }

                    if (item.Y > yMax)
                    {
                        yMax = item.Y;
                    }

                    if (item.Z > zMax)
                    {
                        zMax = item.Z;
                    }
                }

                return XYZExtensions.CreateBoundingBox(
                    new XYZ(xMin - bbBuffer, yMin - bbBuffer, zMin - bbBuffer),
                    new XYZ(xMax + bbBuffer, yMax + bbBuffer, zMax + bbBuffer));
            }
        }

        /// <summary>
        /// Returns the shape editor of a Floor; any other slab is cast to Toposolid.
        /// </summary>
        private static SlabShapeEditor GetSlabShapeEditor(CeilingAndFloor slab) =>
            slab is Floor floor ? floor.GetSlabShapeEditor() : (slab as Toposolid).GetSlabShapeEditor();

        /// <summary>
        /// Any slab that is not a Floor is called "toposolid" in the progress messages.
        /// </summary>
        private static string GetSlabName(CeilingAndFloor slab) => slab is Floor ? "floor" : "toposolid";

        /// <summary>
        /// Adds the given points as shape points in one transaction. If a point is close in plan to
        /// an existing vertex, it is added at that vertex's exact X and Y with the new elevation,
        /// so it lands on the vertex rather than beside it.
        /// </summary>
        private void TryAddingPointsToSlab(SlabShapeEditor slabShape, List<XYZ> pointsAlongNewCurves)
        {
            using (var t = new Transaction(doc, "Add points"))
            {
                _ = t.SetDefaultFailuresPreprocessor();
                _ = t.Start();
                // Vertex positions are read once before any point is added, so points added in
                // this loop are not used for snapping.
                XYZ[] existingPoints = slabShape.SlabShapeVertices.Cast<SlabShapeVertex>().Select(x => x.Position).ToArray();
                foreach (XYZ point in pointsAlongNewCurves)
                {
                    // Recreate hidden points
                    XYZ sameXYPoint = existingPoints.FirstOrDefault(x => x.IsTooClose2D(point));
                    if (sameXYPoint == null)
                    {
                        slabShape.AddPoint(point);
                        continue;
                    }
                    slabShape.AddPoint(sameXYPoint.ChangeElevation(point.Z));
                }
                _ = t.Commit();
            }
        }

        /// <summary>
        /// Adds the point unless a point already in the list is close to it in plan. The first
        /// point at a plan position wins, so projected endpoints take precedence over edge
        /// crossings added later.
        /// </summary>
        private void TryAddingPoint(List<XYZ> points, XYZ newPoint)
        {
            if (points.Any(x => x.IsTooClose2D(newPoint)))
            {
                return;
            }
            points.Add(newPoint);
        }

        /// <summary>
        /// Links the curves into a Node chain: one node at the start of the first curve and one at
        /// the end of every curve. Each curve's segment is created with the node it starts from. If
        /// the last end meets the first start, the duplicate end node is dropped and the chain is
        /// closed; otherwise the loop stays open. Example: three curves forming a triangle give
        /// four nodes, then three after closing.
        /// </summary>
        private Loop GetLoopFromCurve(IList<Curve> connectedCurves)
        {
            var firstNode = new Node(connectedCurves[0].GetEndPoint(0));
            var lastNode = firstNode;
            for (int i = 0; i < connectedCurves.Count; i++)
            {
                var curve = connectedCurves[i];
                _ = new LoopSegment(curve, lastNode);
                var node = new Node(curve.GetEndPoint(1));
                lastNode.NextNode = node;
                node.PreviousNode = lastNode;
                lastNode = node;
            }

            // Closing happens only when the two endpoints coincide within these distance
            // tolerances.
            if (firstNode.IsSameLocation(lastNode, 0.0008534216666666667, 7.283285411361112e-07))
            {
                lastNode = lastNode.PreviousNode;
                lastNode.NextNode = firstNode;
                firstNode.PreviousNode = lastNode;
            }

            return new Loop(firstNode);
        }

        /// <summary>
        /// Separates loops that touch. Each node of each loop except the one with the largest
        /// absolute area is checked against the other loops. A node within minDis of another loop's
        /// segment is moved 0.00156 sideways, and its two neighbouring curves are reshaped to meet
        /// there. The offset is larger than minDis (0.0013), so the moved node no longer counts as
        /// touching.
        /// </summary>
        private void CleanupCurveLoopGroup(List<Loop> allLoops)
        {
            // Reassigning the parameter reorders only this local list; the caller's list keeps its
            // order while its Loop objects are edited.
            allLoops = allLoops.OrderByDescending(x => Math.Abs(x.CalculareArea())).ToList();

            // Lines use their exact direction. Other curves approximate the tangent by the chord
            // from the start to normalized parameter 0.1, or from 0.9 to the end in GetEndTangent.
            static XYZ GetStartTangent(Curve curve)
            {
                if (curve is Line line)
                {
                    return (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
                }

                var startPoint = curve.GetEndPoint(0);
                return (curve.Evaluate(0.1, true) - startPoint).Normalize();
            }

            static XYZ GetEndTangent(Curve curve)
            {
                if (curve is Line line)
                {
                    return (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
                }

                var evaluatePoint = curve.Evaluate(0.9, true);
                var endTangent = (curve.GetEndPoint(1) - evaluatePoint).Normalize();
                return endTangent;
            }

            // Skip(1) keeps the largest loop fixed, so smaller loops are pushed off it rather than
            // the other way round.
            foreach (var loop in allLoops.Skip(1))
            {
                foreach (var node in loop.GetAllNodes())
                {
                    var nodePoint = node.Point;
                    foreach (var loopCompare in allLoops)
                    {
                        if (loopCompare == loop)
                        {
                            continue;
                        }
                        // Only nearness to some segment of the other loop is tested. The first
                        // such loop triggers one move, and the break stops further moves of this
                        // node.
                        if (!loopCompare.GetAllSegments().Any(segment =>
                            segment.Curve.Distance(nodePoint) < minDis))
                        {
                            continue;
                        }
                        var prevCurve = node.PreviousNode.NextSegment.Curve;
                        var nextCurve = node.NextSegment.Curve;
                        // The sum of the incoming and outgoing unit tangents points along the
                        // corner, and the quarter turn makes it point across it. Example: incoming
                        // along +X and outgoing along +Y sum to (1,1,0). That rotates to (−1,1,0)
                        // and is scaled to length 0.00156.
                        var offsetDirection = GetEndTangent(prevCurve) + GetStartTangent(nextCurve);

                        offsetDirection = rotate90Transform.OfVector(offsetDirection).Normalize() * 0.00156;

                        var adjustedPoints = nodePoint + offsetDirection;
                        // The previous curve now ends and the next curve now starts at the moved
                        // point, so the loop stays connected.
                        prevCurve = prevCurve.AlignScaleEndPoint(adjustedPoints);
                        node.PreviousNode.NextSegment.SetCurve(prevCurve);

                        nextCurve = nextCurve.AlignScaleStartPoint(adjustedPoints);
                        node.NextSegment.SetCurve(nextCurve);

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Splits each slab whose sketch has several separate outer loops into one element per
        /// outer-plus-holes group. Each slab is handled in its own try block, so one failing slab
        /// does not stop the rest. All changes go into one transaction group.
        /// </summary>
        public void SplitSlabsByIsland(IList<CeilingAndFloor> slabs)
        {
            using (var tg = new TransactionGroup(this.doc, $"Split Slabs"))
            {
                _ = tg.Start();

                progressDia.Maximum = slabs.Count;

                foreach (CeilingAndFloor slab in slabs)
                {
                    string slabName = GetSlabName(slab);
                    progressDia.UpdateProgress($"Splitting {slabName}: {slab.Name} [{slab.Id}]...\n");
                    try
                    {
                        // Get sketch and slab's curveloop group
                        Sketch sketch = GetSketch(slab);
                        List<List<CurveLoop>> groups = GetCurveGroupsFromSketch(sketch);
                        // Only split when there are multiple groups
                        if (groups.Count <= 1)
                        {
                            progressDia.UpdateProgress("      Element remains unchanged because there is only one curveloop group.", 1);
                            continue;
                        }

                        // Group 0 goes to the original slab and is written last, so every copy is
                        // taken from the unchanged original with all its loops.
                        int lastIndex = groups.Count;
                        int successSplittingCount = 0;
                        int unsuccessSplittingCount = 0;

                        // Delete NewSlab in largest to smallest ElementId, to void exception cause by deletion order
                        for (int i = lastIndex - 1; i >= 0; i--)
                        {
                            CeilingAndFloor newSlab = null;
                            try
                            {
                                newSlab = i == 0 ? slab : CloneSlab(slab);
                            }
                            catch (Exception e)
                            {
                                progressDia.UpdateProgress($"            Can not clone {slabName} for splitting: {e.Message}");
                            }
                            // A failed clone leaves newSlab null and counts as a failed loop.
                            if (newSlab == null)
                            {
                                unsuccessSplittingCount++;
                                continue;
                            }

                            try
                            {
                                // groups[i] comes from this same sketch, so every one of its
                                // curves matches an existing curve. The edit therefore only
                                // deletes the curves of the other groups.
                                ReplaceSketchProfile(newSlab, groups[i]);
                                successSplittingCount++;
                                progressDia.UpdateProgress($"      Splitted into {successSplittingCount} {slabName}{(successSplittingCount == 1 ? "" : "s")}.", false);
                            }
                            catch (Exception e)
                            {
                                unsuccessSplittingCount++;
                                progressDia.UpdateProgress($"            Can not edit sketch for {newSlab} [{newSlab.Id}]: {e.Message}");
                            }
                        }

                        // Finalization
                        string progressString = $"      ";
                        if (successSplittingCount > 0)
                        {
                            progressString += $"Splitted into {successSplittingCount} {slabName}(s). ";
                        }

                        if (unsuccessSplittingCount > 0)
                        {
                            progressString += $"Failed to split {unsuccessSplittingCount} loop(s). ";
                        }

                        progressDia.UpdateProgress(progressString, 1);
                    }
                    catch (Exception ex)
                    {
                        progressDia.UpdateProgress("      Error while splitting: " + ex.Message, 1);
                    }
                }
                _ = tg.Assimilate();
            }
        }

        /// <summary>
        /// Reads the sketch profile into groups, each a main loop followed by the main loops of its
        /// inner groups, which are its holes. Each CurveArray of the profile becomes one CurveLoop
        /// before grouping.
        /// </summary>
        private List<List<CurveLoop>> GetCurveGroupsFromSketch(Sketch sketch)
        {
            return CurveLoopsGroupingService
                .GetFlattenGroupByCurveLoop(
                    sketch.Profile.Cast<CurveArray>().Select(x => x.Cast<Curve>().ToCurveLoop(false, true)),
                    x => x,
                    true,
                    false)
                .Select(group => group.MainLoopObject.ToEnumerable().Concat(group.InnerGroups.Select(x => x.MainLoopObject)).ToList())
                .ToList();
        }

        /// <summary>
        /// Compares the sketch with the target loops in plan. Each existing curve is paired with
        /// the first still unmatched target curve; matched pairs are left alone. Unmatched existing
        /// curves are to be deleted, and leftover target curves are to be created. Example: the
        /// left part of a rectangle cut vertically keeps its left edge. The top, bottom and right
        /// edges are deleted, and the two shorter top and bottom pieces and the cut line are
        /// created.
        /// </summary>
        private (List<Curve> CurvesToAdd, List<Curve> CurvesToRemove) AnalyzeSketchCurves(Sketch sketch, IList<CurveLoop> newCurveLoops)
        {
            List<Curve> toCreate = newCurveLoops.SelectMany(x => x).ToList();
            IEnumerable<Curve> existingCurves = sketch.Profile.Cast<CurveArray>().SelectMany(x => x.Cast<Curve>());

            List<Curve> curvesToRemove = new List<Curve>();
            foreach (var existingCurve in existingCurves)
            {
                int index = toCreate.FindIndex(x => IsSameCurvesOnPlan(x, existingCurve));
                if (index >= 0)
                {
                    // Removing the match stops one target curve from pairing with two existing
                    // curves.
                    toCreate.RemoveAt(index);
                    continue;
                }

                curvesToRemove.Add(existingCurve);
            }
            // The unmatched existing curves come first and the target curves still to create come
            // second. The tuple's element names do not follow this order, so callers go by
            // position.
            return (curvesToRemove, toCreate);
        }

        /// <summary>
        /// Rewrites a slab's sketch so its profile matches the given loops, touching only the
        /// curves that differ.
        /// </summary>
        private void ReplaceSketchProfile(CeilingAndFloor slab, IList<CurveLoop> newCurveLoops)
        {
            Sketch sketch = GetSketch(slab);
            var (newCurvesToAdd, curvesToRemove) = AnalyzeSketchCurves(sketch, newCurveLoops);
            UpdateSketchProfile(sketch, newCurvesToAdd, curvesToRemove);
        }

        /// <summary>
        /// Applies a curve diff inside a sketch edit scope. It deletes the model curve elements
        /// behind the given existing curves and creates the new curves as model curves on the
        /// sketch plane. Either list may be null. On any failure the scope is cancelled and the
        /// exception rethrown, so the caller counts the failure.
        /// </summary>
        private void UpdateSketchProfile(
            Sketch sketch,
            List<Curve> curvesToRemove,
            List<Curve> curvesToAdd)
        {
            using (var etScoSketch = new SketchEditScope(doc, "Update profile"))
            {
                etScoSketch.Start(sketch.Id);

                try
                {
                    using (var txfSketch = new Transaction(this.doc, "Modify sketch"))
                    {
                        _ = txfSketch.SetDefaultFailuresPreprocessor(BuiltInFailures.InaccurateFailures.InaccurateSketchLine.ToEnumerable());
                        _ = txfSketch.Start();
                        // Deletions run before creation. Each existing curve is deleted through
                        // its reference's element id.
                        curvesToRemove?.ForEach(x => this.doc.Delete(x.Reference.ElementId));
                        // NewModelCurve needs each curve to lie in the sketch plane, which is why
                        // the cutting curves were moved to the sketch elevation.
                        curvesToAdd?.ForEach(x => this.doc.Create.NewModelCurve(x, sketch.SketchPlane));
                        _ = txfSketch.Commit();
                    }

                    etScoSketch.Commit(new SketchFailuresPreprocessor());
                }
                catch (Exception)
                {
                    etScoSketch.Cancel();
                    throw;
                }
            }
        }

        /// <summary>
        /// Two curves count as the same in plan when their endpoints match within minDis in either
        /// direction. Two lines need nothing more. Any other pair must also have midpoints within
        /// minDis, so a line and an arc between the same endpoints differ. Elevation is ignored
        /// throughout.
        /// </summary>
        private bool IsSameCurvesOnPlan(Curve curve1, Curve curve2)
        {
            // Check endpoints
            XYZ p11 = curve1.GetEndPoint(0);
            XYZ p12 = curve1.GetEndPoint(1);

            XYZ p21 = curve2.GetEndPoint(0);
            XYZ p22 = curve2.GetEndPoint(1);
            if (!(p11.IsTooClose2D(p21, minDis, minDisSquared) && p12.IsTooClose2D(p22, minDis, minDisSquared)) &&
                !(p11.IsTooClose2D(p22, minDis, minDisSquared) && p12.IsTooClose2D(p21, minDis, minDisSquared)))
            {
                return false;
            }

            if (curve1 is Line && curve2 is Line)
            {
                return true;
            }

            // Check midpts
            XYZ midpt1 = curve1.Evaluate(0.5, true);
            XYZ midpt2 = curve2.Evaluate(0.5, true);
            return midpt1.IsTooClose2D(midpt2, minDis, minDisSquared);
        }

        /// <summary>
        /// Returns count slabs: count − 1 copies made at zero offset in one transaction, with the
        /// original appended last. A count of 1 returns only the original. All copied ids are
        /// resolved and filtered to CeilingAndFloor, and Take caps the copies at count − 1.
        /// </summary>
        private List<CeilingAndFloor> CloneSlabs(CeilingAndFloor originalSlab, int count)
        {
            if (count == 1)
            {
                return originalSlab.ToEnumerable().ToList();
            }

            using (var txf = new Transaction(this.doc, "Clone Slabs"))
            {
                _ = txf.SetDefaultFailuresPreprocessor();
                _ = txf.Start();
                List<CeilingAndFloor> results =
                    Enumerable.Range(0, count - 1)
                    .SelectMany(x => ElementTransformUtils.CopyElement(doc, originalSlab.Id, XYZ.Zero))
                    .Select(x => doc.GetElement(x) as CeilingAndFloor)
                    .Where(x => x != null)
                    .Take(count - 1)
                    .Append(originalSlab).ToList();
                _ = txf.Commit();

                return results;
            }
        }

        /// <summary>
        /// Copies the slab in place in its own committed transaction, so the copy exists before its
        /// sketch is edited. Returns the first copied id as CeilingAndFloor, or null if that
        /// element is not one.
        /// </summary>
        private CeilingAndFloor CloneSlab(CeilingAndFloor originalSlab)
        {
            using (var txf = new Transaction(this.doc, "Clone Slabs"))
            {
                _ = txf.SetDefaultFailuresPreprocessor();
                _ = txf.Start();
                ElementId newSlabId = ElementTransformUtils.CopyElement(doc, originalSlab.Id, XYZ.Zero).First();
                CeilingAndFloor newSlab = doc.GetElement(newSlabId) as CeilingAndFloor;
                _ = txf.Commit();

                return newSlab;
            }
        }

        /// <summary>
        /// Reads the sketch profile, flattened to elevation 0, into groups of Loops. The main loop
        /// is oriented to positive area and the holes to negative. Throws when no group is found;
        /// degenerate loops are dropped by EnsureLoopDirection.
        /// </summary>
        private List<List<Loop>> GetGroupSketchLoops(Sketch sketch)
        {
            var curveLoopGroups = CurveLoopsGroupingService
                .GetFlattenGroupByCurveLoop(
                    sketch.Profile.Cast<CurveArray>().Select(x => x.Cast<Curve>().Select(a => a.ChangeCurveElevation(0)).ToCurveLoop(false, true)),
                    x => x,
                    true,
                    false);
            if (curveLoopGroups.Count == 0)
            {
                throw new Exception("Can not get the boundary of element");
            }

            return curveLoopGroups.Select(x => ConvertCurveLoopGroupToLoops(x).ToList()).ToList();
        }

        /// <summary>
        /// Converts one group. If the main loop is degenerate, the whole group yields nothing,
        /// holes included.
        /// </summary>
        private IEnumerable<Loop> ConvertCurveLoopGroupToLoops(CurveLoopGroup<CurveLoop> group)
        {
            var mainLoop = new Loop(group.MainLoopObject);
            mainLoop = EnsureLoopDirection(mainLoop, true);
            if (mainLoop == null)
            {
                return Enumerable.Empty<Loop>();
            }

            var innerLoops = group.InnerGroups.Select(x => new Loop(x.MainLoopObject)).Select(x => EnsureLoopDirection(x, false)).Where(x => x != null);
            return mainLoop.ToEnumerable().Concat(innerLoops);
        }

        /// <summary>
        /// Reverses the loop in place when its area sign does not match the wanted direction, then
        /// returns it. isClockwise true requires a positive area and false a negative one. Returns
        /// null when the area is within minLoopArea of zero.
        /// </summary>
        private Loop EnsureLoopDirection(Loop loop, bool isClockwise)
        {
            var loopArea = loop.CalculareArea();
            if (loopArea.IsAlmostEqual(0, minLoopArea))
            {
                return null;
            }

            if (isClockwise && loopArea < 0 || !isClockwise && loopArea > 0)
            {
                loop.Reverse();
            }

            return loop;
        }

        /// <summary>
        /// Returns the sketch id of a Floor or Toposolid. Any other slab type gets
        /// InvalidElementId, which GetSketch reports as an error.
        /// </summary>
        private ElementId GetSketchId(CeilingAndFloor slab)
        {
            if (slab is Floor floor)
            {
                return floor.SketchId;
            }

            if (slab is Toposolid topoSlab)
            {
                return topoSlab.SketchId;
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Resolves the slab's sketch element. Throws with the slab name and id when there is no
        /// sketch id or the element is not a Sketch; callers catch these per part.
        /// </summary>
        private Sketch GetSketch(CeilingAndFloor slab)
        {
            ElementId sketchId = GetSketchId(slab);
            if (sketchId == null || sketchId == ElementId.InvalidElementId)
            {
                throw new Exception($"Can not get the sketch of {slab.Name} [{slab.Id}]");
            }

            if (doc.GetElement(sketchId) is not Sketch sketch)
            {
                throw new Exception($"Can not get the sketch element of {slab.Name} [{slab.Id}]");
            }

            return sketch;
        }
    }
}
