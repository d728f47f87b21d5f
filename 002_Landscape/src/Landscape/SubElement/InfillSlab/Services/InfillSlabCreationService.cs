/*
 * Creates floor or toposolid infill slabs that fill the nested edge loops of a host slab, which
 * may sit in a linked model, and later rebuilds them when the host changes. When creating, edge
 * loops are grouped by nesting, and each main loop becomes one slab whose direct inner loops are
 * openings. Each slab is tagged with XData holding the host and link UniqueIds, the offset and the
 * edge stable representations. After one regenerate, shape points at edge ends and curve samples,
 * raised by the offset, are added to every slab. When updating, slabs are grouped by link and
 * host, matched to freshly read loop groups first by shared stable representations and then by 2D
 * location, and replaced one for one. Each host group runs in its own SubTransaction inside a
 * single Transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DA.Common.Extensions;
using DA.Common.Services;
using Landscape.Common.Models;
using Landscape.Common.Services;
using Landscape.FloorByTopo.Services;
using Landscape.SubElement.InfillSlab.Models;
using ExtensibleStorageExtension.SimpleXData;

namespace Landscape.SubElement.InfillSlab.Services
{
    /// <summary>
    /// The class holds no instance state beyond the constant. Each public method starts its own
    /// Transaction, and Revit allows that only when no other transaction is open on the same
    /// document.
    /// </summary>
    internal class InfillSlabCreationService
    {
        /// <summary>
        /// Curved edges longer than this length, in Revit internal length units, also contribute
        /// three interior sample points in GetEdgePoints. Lines, and curves at or below this
        /// length, contribute only their end points.
        /// </summary>
        private const double minLengthToSplit = 0.012801324999999999;

        /// <summary>
        /// Create infill slab with selected slab type
        /// </summary>
        /// <param name="linkInstance"></param>
        /// <param name="host"></param>
        /// <param name="edgeLoops"></param>
        /// <param name="settings"></param>
        public List<CeilingAndFloor> CreateInfillSlab(RevitLinkInstance linkInstance,
                                                      CeilingAndFloor host,
                                                      List<EdgeLoop> edgeLoops,
                                                      InfillSlabCreationSettings settings)
        {
            List<CeilingAndFloor>? output = null;
            // With a link, new slabs are created in the document holding the link instance, not in
            // the linked model that owns host. Without a link, they go into host's own document.
            var doc = linkInstance?.Document ?? host.Document;
            using var transaction = new Transaction(doc, "Infill Slab");
            FailurePreproccessor.Implement(transaction);
            transaction.Start();

            // Each group has a main loop and InnerGroups nested inside it. The recursive overload
            // below walks that nesting to decide which loops become openings and which become
            // separate slabs.
            var curveLoopGroups = CurveLoopsGroupingService.GroupByCurveLoop(edgeLoops, x => x.CurveLoop2D);

            // This one instance is shared by every slab made in this call. Only
            // EdgeStableRepresentations changes per slab, and it is reassigned just before each
            // SetXData. LinkInsGuid stays null without a link, and UpdateInfillSlab reads a null
            // or blank value as "not linked".
            var data = new InfillSlabXData
            {
                HostSlabGuid = host.UniqueId,
                Offset = settings.Offset,
                LinkInsGuid = linkInstance?.UniqueId,
            };

            // One of the two branches below always assigns this, since isFloor and its negation
            // cover every case. Both lambdas return the slab and its enabled shape editor, so the
            // loop that follows treats floors and toposolids alike.
            Func<CurveLoop, IEnumerable<CurveLoop>, (CeilingAndFloor, SlabShapeEditor)> sketchCreator = null!;

            var isFloor = !settings.IsCreateToposolid;

            // Throws if no type matching settings.SlabType exists in doc, before any slab is
            // created.
            var slabType = GetSlabType(doc, settings.SlabType, isFloor);
            // The level comes from the link instance when linked, otherwise from host.
            var level = linkInstance is null ? doc.GetElement(host.LevelId) as Level
                : doc.GetElement(linkInstance.LevelId) as Level;
            if (level is null)
            {
                // This fallback takes the first Level the collector yields. First() throws if the
                // document has no levels.
                level = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .OfType<Level>().First();
            }
            if (isFloor)
            {
                // CreateFloor takes the type element itself, while CreateToposolid below takes
                // only ids.
                sketchCreator = (mainLoop, openings) =>
                {
                    var slab = CreateFloor(doc, mainLoop, openings, slabType, level);
                    return (slab.Item1, slab.Item2);
                };
            }
            if (!isFloor)
            {
                sketchCreator = (mainLoop, openings) =>
                {
                    var slab = CreateToposolid(doc,
                                               mainLoop,
                                               openings,
                                               slabType.Id,
                                               level.Id);
                    return (slab.Item1, slab.Item2);
                };
            }

            if (sketchCreator is null)
            {
                throw new ArgumentException("Host object must be floor or toposolid");
            }

            // Each entry holds the created slab, its shape editor, and the points to add once
            // every slab exists.
            var results = new List<(CeilingAndFloor, SlabShapeEditor, IList<XYZ>)>();

            // Only top-level groups are passed here; deeper nesting is reached by the recursion
            // inside the overload.
            foreach (var curveLoopGroup in curveLoopGroups)
            {
                CreateInfillSlab(ref results, data, curveLoopGroup, settings, sketchCreator);
            }

            if (results.Any())
            {
                // Points are added in a second pass, after one more Regenerate, so no AddPoint
                // call runs while slabs of this call are still being created.
                doc.Regenerate();

                foreach (var (_, slabShapeEditor, pointsToAdd) in results)
                {
                    if (pointsToAdd is not null && pointsToAdd.Any())
                    {
                        foreach (var point in pointsToAdd)
                        {
                            slabShapeEditor.AddPoint(point);
                        }
                    }
                }
            }

            // If anything above throws, the transaction is never committed. Disposing it at the
            // end of the using scope then rolls back every slab made so far.
            transaction.Commit();

            // Slabs are returned in creation order: each group's slab comes before the slabs of
            // islands nested inside its openings.
            output = results.Select(x => x.Item1).ToList();
            return output!;
        }

        /// <summary>
        /// Builds one slab from the group's main loop, using the main loops of its direct inner
        /// groups as openings. It then recurses into the grandchildren, which are islands inside
        /// those openings. Example: outer loop A holds hole B, which holds island C. The first slab
        /// is A with opening B, and C then gets a slab of its own.
        /// </summary>
        private void CreateInfillSlab(ref List<(CeilingAndFloor,
                                                SlabShapeEditor,
                                                IList<XYZ>)> results,
                                      InfillSlabXData xdata,
                                      CurveLoopGroup<EdgeLoop> curveLoopGroup,
                                      InfillSlabCreationSettings settings,
                                      Func<CurveLoop, IEnumerable<CurveLoop>, (CeilingAndFloor, SlabShapeEditor)> slabCreatorFunction)
        {
            // Get curveloop to create slab
            var mainLoop = curveLoopGroup.MainLoopObject.CurveLoop2D;
            // Only the main loop of each direct inner group is used. Loops nested deeper are
            // handled by the recursion at the end.
            var openings = curveLoopGroup.InnerGroups.Select(x => x.MainLoopObject.CurveLoop2D).ToList();

            var (slab, shapeEditor) = slabCreatorFunction(mainLoop, openings);
            // Collected from the main loop and the direct openings only. This matches what
            // GetEdgePoints and CountMatchingStableRepresentation look at for the same group.
            xdata.EdgeStableRepresentations = GetEdgeStableRepresentations(curveLoopGroup);
            slab.SetXData(xdata);

            // Point elevations come from each edge.Curve, and the offset is then added on top.
            var edgePoints = GetEdgePoints(curveLoopGroup);
            if (!GeometryUtil.IsAlmostEqual(settings.Offset, 0))
            {
                // Example: with Offset 0.5, an edge point at Z 10 is added at Z 10.5. An offset
                // almost equal to zero leaves the points unchanged.
                edgePoints = edgePoints.Select(x => x.ChangeElevation(x.Z + settings.Offset)).ToArray();
            }

            results.Add((slab, shapeEditor, edgePoints));

            // The same xdata object and creator function are passed down, so islands get the same
            // host, link and offset values.
            foreach (var item in curveLoopGroup.InnerGroups.Where(innerGroup => innerGroup.InnerGroups.Any()).SelectMany(innerGroup => innerGroup.InnerGroups).ToArray())
            {
                CreateInfillSlab(ref results, xdata, item, settings, slabCreatorFunction);
            }
        }

        /// <summary>
        /// Duplicates are kept, and loops nested deeper than the direct inner groups are not
        /// included.
        /// </summary>
        private List<string> GetEdgeStableRepresentations(CurveLoopGroup<EdgeLoop> curveLoopGroup)
        {
            var output = new List<string>(curveLoopGroup.MainLoopObject.EdgeInfos.Select(x => x.StableRepresentation));
            if (curveLoopGroup.InnerGroups is not null && curveLoopGroup.InnerGroups.Any())
            {
                output.AddRange(curveLoopGroup.InnerGroups.SelectMany(innerGroup => innerGroup.MainLoopObject.EdgeInfos.Select(x => x.StableRepresentation)));
            }

            return output;
        }

        /// <summary>
        /// Create new floor 
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="mainLoop"></param>
        /// <param name="openings"></param>
        /// <param name="floorType"></param>
        /// <param name="level"></param>
        /// <returns>
        ///     A new floor created from a sketch
        /// </returns>
        private (Floor, SlabShapeEditor) CreateFloor(Document doc,
                                                     CurveLoop mainLoop,
                                                     IEnumerable<CurveLoop> openings,
                                                     HostObjAttributes floorType,
                                                     Level level)
        {
            // The main loop comes first, followed by any openings, all passed to Floor.Create as
            // one profile list. A null or empty openings argument yields a slab with no holes.
            var loops = new List<CurveLoop>() { mainLoop };
            if (openings is not null && openings.Any())
                loops.AddRange(openings);

            var floor = Floor.Create(doc, loops, floorType.Id, level.Id);
            doc.Regenerate();
            var shapeEditor = floor.GetSlabShapeEditor();
            if (shapeEditor is null) throw new Exception("Can not get SlabShapeEditor from newly created slab");
            // Shape editing is enabled here so that callers can call AddPoint later without
            // checking.
            if (!shapeEditor.IsEnabled) shapeEditor.Enable();
            return (floor, shapeEditor);
        }

        /// <summary>
        /// Create toposolid
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="mainLoop"></param>
        /// <param name="openings"></param>
        /// <param name="toposolidTypeId"></param>
        /// <param name="levelId"></param>
        /// <returns>
        ///     A new toposolid created from a sketch
        /// </returns>
        private (Toposolid, SlabShapeEditor) CreateToposolid(Document doc, CurveLoop mainLoop, IEnumerable<CurveLoop> openings, ElementId toposolidTypeId, ElementId levelId)
        {
            // Mirrors CreateFloor but works with ids. The same regenerate-then-enable order is
            // used so that callers get a ready shape editor.
            var loops = new List<CurveLoop>() { mainLoop };
            if (openings is not null && openings.Any())
                loops.AddRange(openings);

            var toposolid = Toposolid.Create(doc, loops, toposolidTypeId, levelId);
            doc.Regenerate();
            var shapeEditor = toposolid.GetSlabShapeEditor();
            if (shapeEditor is null) throw new Exception("Can not get SlabShapeEditor from newly created slab");
            if (!shapeEditor.IsEnabled) shapeEditor.Enable();
            return (toposolid, shapeEditor);
        }

        /// <summary>
        /// Get edge points of an edge loop to add
        /// </summary>
        /// <remarks>
        ///     For every edge, get the ends
        ///     For long enough curved edges, also get 1/4, 1/2 and 3/4 point
        /// </remarks>
        /// <param name="edgeLoopGroup"></param>
        /// <returns>
        ///     List of points to add
        /// </returns>
        private IList<XYZ> GetEdgePoints(CurveLoopGroup<EdgeLoop> edgeLoopGroup)
        {
            // Covers edges of the main loop and of its direct openings. End points are
            // de-duplicated with IsAlmostEqualTo, so corners shared by consecutive edges appear
            // once; a closed square of four lines gives four points. The curve samples are not
            // de-duplicated.
            var output = new List<XYZ>();
            foreach (var edge in edgeLoopGroup.MainLoopObject.EdgeInfos.Concat(edgeLoopGroup.InnerGroups.SelectMany(x => x.MainLoopObject.EdgeInfos)).ToArray())
            {
                var p = edge.Curve.GetEndPoint(0);
                if (!output.Any(x => x.IsAlmostEqualTo(p)))
                {
                    output.Add(p);
                }

                p = edge.Curve.GetEndPoint(1);
                if (!output.Any(x => x.IsAlmostEqualTo(p)))
                {
                    output.Add(p);
                }

                // If edge is curve, add the middle
                if (edge.Curve is not Line && edge.Curve.Length > minLengthToSplit)
                {
                    // Evaluate with normalized true takes fractions of the curve's parameter
                    // range. An arc longer than minLengthToSplit therefore adds its quarter, half
                    // and three-quarter points, so the slab follows the bulge and not only the
                    // chord.
                    output.Add(edge.Curve.Evaluate(0.25, true));
                    output.Add(edge.Curve.Evaluate(0.5, true));
                    output.Add(edge.Curve.Evaluate(0.75, true));
                }
            }

            return output;
        }

        /// <summary>
        /// The type is looked up among element types of the requested class, using
        /// slabTypeInfo.Name and slabTypeInfo.Id (a UniqueId) as the two predicates of
        /// FirstThenSecondOrDefault. Both branches throw when nothing matches.
        /// </summary>
        public HostObjAttributes GetSlabType(Document doc,
                                             NameAndId<string> slabTypeInfo,
                                             bool isFloor)
        {

            if (isFloor)
            {
                var output = new FilteredElementCollector(doc)
                    .WhereElementIsElementType()
                    .OfClass(typeof(FloorType))
                    .OfType<FloorType>()
                    .FirstThenSecondOrDefault(x => x.Name == slabTypeInfo.Name, x => x.UniqueId == slabTypeInfo.Id);
                if (output is null) throw new Exception("Can not get selected floor type");
                return output;
            }
            else
            {
                var output = new FilteredElementCollector(doc)
                    .WhereElementIsElementType()
                    .OfClass(typeof(ToposolidType))
                    .OfType<ToposolidType>()
                    .FirstThenSecondOrDefault(x => x.Name == slabTypeInfo.Name, x => x.UniqueId == slabTypeInfo.Id);
                if (output is null) throw new Exception("Can not get selected floor type");
                return output;
            }
        }

        /// <summary>
        /// Returns the input slabs that were not rebuilt. An empty list throws at the index below.
        /// Slabs without InfillSlabXData are filtered out, so they are neither rebuilt nor
        /// returned.
        /// </summary>
        public List<CeilingAndFloor> UpdateInfillSlab(IList<CeilingAndFloor> infillSlabs, InfillSlabUpdateSettings settings)
        {
            var document = infillSlabs[0].Document;
            var output = new List<CeilingAndFloor>();
            // The key joins link and host ids. With no link, the null LinkInsGuid concatenates as
            // an empty string, so the key becomes "|" followed by the host UniqueId.
            var slabsByLinkInsAndHost = infillSlabs.Select(x => (x, x.GetXData<InfillSlabXData>()))
                                                    .Where(x => x.Item2 != null)
                                                    .GroupBy(x => x.Item2.LinkInsGuid + "|" + x.Item2.HostSlabGuid)
                                                    .ToArray();

            // One outer transaction, with a SubTransaction per host group, lets a failing group
            // roll back alone while the other groups still commit.
            using var trans = new Transaction(document, "Update Slabs");
            FailurePreproccessor.Implement(trans);
            trans.Start();

            foreach (var grouping in slabsByLinkInsAndHost)
            {
                var slabsInfos = grouping.ToList();
                // Every slab in the group shares the same link and host ids by construction of the
                // key, so the first slab's XData stands for the whole group.
                var firstSlabInfo = slabsInfos[0];
                using var subTrans = new SubTransaction(document);
                subTrans.Start();
                try
                {
                    // GetElement with a string resolves a UniqueId. A link id that no longer
                    // resolves throws on purpose, which sends the whole group to the catch block
                    // and leaves it unchanged.
                    var linkIns = string.IsNullOrWhiteSpace(firstSlabInfo.Item2.LinkInsGuid) ? null : document.GetElement(firstSlabInfo.Item2.LinkInsGuid) as RevitLinkInstance;
                    if (!string.IsNullOrWhiteSpace(firstSlabInfo.Item2.LinkInsGuid) && linkIns == null) throw new Exception();

                    // The host is read from the linked model when there is a link, otherwise from
                    // the current document.
                    var slabElement = (linkIns?.GetLinkDocument() ?? document).GetElement(firstSlabInfo.Item2.HostSlabGuid) as CeilingAndFloor;

                    // After flattening, each group is one main loop plus its direct openings,
                    // which is exactly the shape one infill slab was built from.
                    var edgeLoopGroups = GetAllCurveLoopGroups(linkIns, slabElement);
                    // Both lists are passed by ref, and matched entries are removed from them.
                    // Whatever remains afterwards has no match and goes on to the location pass.
                    var results = MatchCurveLoopGroupAndSlabByStableRepresentation(ref edgeLoopGroups, ref slabsInfos);
                    if (slabsInfos.Count > 0 && edgeLoopGroups.Count > 0)
                    {
                        var restResults = MatchCurveLoopGroupAndSlabByLocation(ref edgeLoopGroups, ref slabsInfos);
                        results.AddRange(restResults);
                    }

                    // Slabs still unmatched are left in the model untouched and reported back.
                    // Loop groups with no slab are not given a new one.
                    if (slabsInfos.Count > 0)
                    {
                        output.AddRange(slabsInfos.Select(x => x.x));
                    }

                    if (results.Count > 0)
                    {
                        var created = new List<(CeilingAndFloor, SlabShapeEditor, IList<XYZ>)>(); 
                        foreach (var item in results)
                        {
                            var edgeLoopGroup = item.Item1;
                            var slabInfo = item.Item2;
                            var pointsToAdd = GetEdgePoints(edgeLoopGroup);
                            // The new offset is used when IsUpdateOffset is set, otherwise the
                            // stored one. Example: a stored offset of 0.2 without IsUpdateOffset
                            // raises every point by 0.2.
                            if (!GeometryUtil.IsAlmostEqual(settings.IsUpdateOffset ? settings.Offset : slabInfo.Item2.Offset, 0))
                            {
                                pointsToAdd = pointsToAdd.Select(x => x.ChangeElevation(x.Z + (settings.IsUpdateOffset ? settings.Offset : slabInfo.Item2.Offset))).ToArray();
                            }

                            // The XData object read from the old slab is modified in place and
                            // then written onto its replacement.
                            var xdata = slabInfo.Item2;
                            if (settings.IsUpdateOffset)
                                xdata.Offset = settings.Offset;
                            xdata.EdgeStableRepresentations = GetEdgeStableRepresentations(edgeLoopGroup);

                            if (item.Item2.Item1 is Floor floor) // Create a new floor and delete the old one
                            {
                                // The replacement keeps the old floor's type and level, with a new
                                // boundary taken from the matched loop group.
                                var (newSlab, newSlabShapeEditor) = CreateFloor(floor.Document,
                                                                                edgeLoopGroup.MainLoopObject.CurveLoop2D,
                                                                                edgeLoopGroup.InnerGroups.Select(x => x.MainLoopObject.CurveLoop2D).ToList(),
                                                                                floor.Document.GetElement(floor.GetTypeId()) as HostObjAttributes,
                                                                                floor.Document.GetElement(floor.LevelId) as Level);

                                // Parameters are copied before the old floor is deleted, since the
                                // old floor is their source.
                                newSlab.CopyParametersFrom(floor);

                                newSlab.SetXData(xdata);

                                created.Add((newSlab, newSlabShapeEditor, pointsToAdd));

                                // If a later step in this group throws, the SubTransaction
                                // rollback restores this floor as well.
                                document.Delete(floor.Id);
                            }
                            if (item.Item2.Item1 is Toposolid toposolid) // Create a new toposolid and delete the old one
                            {
                                // Same replace sequence as for floors, applied to toposolids.
                                var (newSlab, newSlabShapeEditor) = CreateToposolid(toposolid.Document,
                                                                                    edgeLoopGroup.MainLoopObject.CurveLoop2D,
                                                                                    edgeLoopGroup.InnerGroups.Select(x => x.MainLoopObject.CurveLoop2D).ToList(), 
                                                                                    toposolid.GetTypeId(), 
                                                                                    toposolid.LevelId);

                                newSlab.CopyParametersFrom(toposolid);

                                newSlab.SetXData(xdata);

                                created.Add((newSlab, newSlabShapeEditor, pointsToAdd));

                                document.Delete(toposolid.Id);
                            }
                        }

                        // Add new points
                        if (created.Any())
                        {
                            // As in creation, points are added only after all replacements in this
                            // group exist and the document has been regenerated.
                            document.Regenerate();

                            foreach (var (_, slabShapeEditor, pointsToAdd) in created)
                            {
                                if (pointsToAdd is not null && pointsToAdd.Any())
                                {
                                    foreach (var point in pointsToAdd)
                                    {
                                        slabShapeEditor.AddPoint(point);
                                    }
                                }
                            }
                        }
                    }
                    // Committing here keeps this group's replacements even if a later group fails.
                    subTrans.Commit();
                }
                catch (Exception)
                {
                    // Output collects the slabs that were not rebuilt. Here that is every slab in
                    // the failed group; replacements already made in this group are rolled back.
                    if (subTrans.GetStatus() == TransactionStatus.Started) subTrans.RollBack();
                    output.AddRange(grouping.Select(x => x.Item1));
                }
            }

            // Groups whose SubTransactions were rolled back commit as no change here.
            trans.Commit();

            return output;
        }

        /// <summary>
        /// Groups are visited from last to first, so RemoveAt(i) never shifts an index that is
        /// still to be visited. Matching is greedy: each slab is taken at most once, by the first
        /// visited group that scores it highest. Example: group edges {a,b,c} score 2 against a
        /// slab storing {a,b,x} and 1 against a slab storing {c}, so the first slab wins.
        /// </summary>
        private List<(CurveLoopGroup<EdgeLoop>, (CeilingAndFloor, InfillSlabXData))> MatchCurveLoopGroupAndSlabByStableRepresentation(ref List<CurveLoopGroup<EdgeLoop>> allCurveLoopGroups, ref List<(CeilingAndFloor, InfillSlabXData)> slabInfos)
        {
            var results = new List<(CurveLoopGroup<EdgeLoop>, (CeilingAndFloor, InfillSlabXData))>();
            for (int i = allCurveLoopGroups.Count - 1; i >= 0; i--)
            {
                var curveLoopGroup = allCurveLoopGroups[i];
                // A result below zero means no slab is left to choose. The index is only used
                // after that check.
                var maxIndex = slabInfos.FindMaxIndex(slabInfo => CountMatchingStableRepresentation(slabInfo.Item2.EdgeStableRepresentations, curveLoopGroup));
                if (maxIndex >= 0)
                {
                    results.Add((curveLoopGroup, slabInfos[maxIndex]));
                    allCurveLoopGroups.RemoveAt(i);
                    slabInfos.RemoveAt(maxIndex);
                }
            }

            return results;
        }

        /// <summary>
        /// For each remaining group, only slabs whose bounding box overlaps the group's box in XY
        /// are candidates. Among them, the one whose box midpoint is nearest in squared 2D distance
        /// to the group's midpoint is chosen. The caches compute each box once and are disposed on
        /// return.
        /// </summary>
        private List<(CurveLoopGroup<EdgeLoop>, (CeilingAndFloor, InfillSlabXData))> MatchCurveLoopGroupAndSlabByLocation(ref List<CurveLoopGroup<EdgeLoop>> allCurveLoopGroups, ref List<(CeilingAndFloor, InfillSlabXData)> slabInfos)
        {
            var results = new List<(CurveLoopGroup<EdgeLoop>, (CeilingAndFloor, InfillSlabXData))>();

            using var groupBBCache = new MemoryCache<CurveLoopGroup<EdgeLoop>, (BoundingBoxXYZ, XYZ)>(GetCurveLoopGroupBoundingBoxAndMidPoint);
            using var slabBoundingBoxCache = new MemoryCache<CeilingAndFloor, (BoundingBoxXYZ, XYZ)>(GetSlabBoundingBoxAndMidPoint);

            for (int i = allCurveLoopGroups.Count - 1; i >= 0; i--)
            {
                var curveLoopGroup = allCurveLoopGroups[i];
                var (curveLoopGroupBB, curveLoopGroupMidPoint) = groupBBCache.Get(curveLoopGroup);
                var minItem = slabInfos
                    .Where(x => curveLoopGroupBB.IsIntersectIn2D(slabBoundingBoxCache.Get(x.Item1).Item1))
                    .ToArray()
                    .FindMinItem(slabInfo => curveLoopGroupMidPoint.Distance2dToSquared(slabBoundingBoxCache.Get(slabInfo.Item1).Item2));
                var (slab, csliData) = minItem;
                // When no slab overlaps, minItem comes back with both parts null and the group
                // stays unmatched.
                if (slab is not null || csliData is not null)
                {
                    results.Add((curveLoopGroup, minItem));
                    allCurveLoopGroups.RemoveAt(i);
                    // The tuple is removed by value equality, which finds the same slab and XData
                    // pair that was picked.
                    slabInfos.Remove(minItem);
                }
            }

            return results;
        }

        private (BoundingBoxXYZ, XYZ) GetCurveLoopGroupBoundingBoxAndMidPoint(CurveLoopGroup<EdgeLoop> curveLoopGroup)
        {
            // Only the main loop is sampled, since openings lie inside it. In a closed loop each
            // curve's end is the next curve's start, so the start points cover every vertex. The
            // parameter midpoint roughly captures the bulge of an arc.
            var allPoints = curveLoopGroup.MainLoopObject.CurveLoop2D.Cast<Curve>().SelectMany(x => new XYZ[] { x.GetEndPoint(0), x.GetEndPoint(0), x.Evaluate(0.5, true) }).ToList();
            var minX = allPoints.Min(x => x.X);
            var minY = allPoints.Min(x => x.Y);
            var maxX = allPoints.Max(x => x.X);
            var maxY = allPoints.Max(x => x.Y);
            // Z is fixed at 0, so only X and Y matter for the overlap test and the distance.
            var min = new XYZ(minX, minY, 0);
            var max = new XYZ(maxX, maxY, 0);
            return (XYZExtensions.CreateBoundingBox(min, max), (min + max) / 2);
        }

        private (BoundingBoxXYZ, XYZ) GetSlabBoundingBoxAndMidPoint(CeilingAndFloor slab)
        {
            var boundingBox = slab.get_BoundingBox(null);
            // The midpoint is a 3D box center, but the caller uses only its 2D distance.
            var midPoint = (boundingBox.Min + boundingBox.Max) / 2;
            return (boundingBox, midPoint);
        }


        /// <summary>
        /// Counts the group's edges, from the main loop and direct openings, whose stable
        /// representation appears in the stored list. The result is a double so that zero matches
        /// can be reported as double.MinValue rather than 0.
        /// </summary>
        private double CountMatchingStableRepresentation(List<string> stableRepresentations, CurveLoopGroup<EdgeLoop> curveLoopGroup)
        {
            var countResult = curveLoopGroup.MainLoopObject.EdgeInfos.Concat(curveLoopGroup.InnerGroups.SelectMany(innerGroup => innerGroup.MainLoopObject.EdgeInfos)).Count(x => stableRepresentations.Contains(x.StableRepresentation));

            if (countResult != 0) return countResult;

            return double.MinValue;
        }

        private List<CurveLoopGroup<EdgeLoop>> GetAllCurveLoopGroups(RevitLinkInstance linkInstance,
                                                                    CeilingAndFloor hostElement)
        {
            // The host's inner edge loops are read first, and each set is grouped by nesting
            // before flattening.
            var innerCurveLoops = ElementEdgeLoopService.GetInnerEdgeLoopsGroups(hostElement, linkInstance);

            var outlineGroups = new List<CurveLoopGroup<EdgeLoop>>();
            foreach (var curveLoops in innerCurveLoops)
            {
                foreach (var curveLoopGroup in CurveLoopsGroupingService.GroupByCurveLoop(curveLoops, x => x.CurveLoop2D))
                {
                    FlattenCurveLoopGroup(curveLoopGroup, ref outlineGroups);
                }
            }

            return outlineGroups;
        }

        /// <summary>
        /// Splits a nesting tree into flat groups, mirroring how creation assigns loops to slabs.
        /// Example: A holds B, which holds C; the output is [A with opening B] and [C].
        /// </summary>
        private void FlattenCurveLoopGroup(CurveLoopGroup<EdgeLoop> sourceGroup, ref List<CurveLoopGroup<EdgeLoop>> outputGroups)
        {
            // The copy starts with no inner groups, and inner copies get none either, so later
            // edge and point queries see one level only.
            var curveLoopGroup = new CurveLoopGroup<EdgeLoop>(sourceGroup.MainLoopObject);
            outputGroups.Add(curveLoopGroup);

            if (sourceGroup.InnerGroups.Count > 0)
            {
                curveLoopGroup.InnerGroups.AddRange(sourceGroup.InnerGroups.Select(x => new CurveLoopGroup<EdgeLoop>(x.MainLoopObject)));

                foreach (var innerGroup in sourceGroup.InnerGroups)
                {
                    if (innerGroup.InnerGroups.Count == 0) continue;
                    foreach (var innerInnerGroup in innerGroup.InnerGroups)
                    {
                        FlattenCurveLoopGroup(innerInnerGroup, ref outputGroups);
                    }
                }
            }
        }
    }
}
