/*
 * Turns a set of closed curve loops into Revit floors or toposolids on a level. The loops are
 * first nested into a tree: they are sorted largest area first and each is attached to the loop
 * that contains it. Each root of that tree is then walked recursively, and the creation behaviour
 * decides which loops become slabs and which become openings cut into their parent. Each slab is
 * created in its own transaction with overlap and inaccurate-sketch warnings ignored, and a final
 * transaction applies the level offset to every slab that was created.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using DA.WPF;
using Landscape.CAD.FloorFrmCAD.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.CAD.FloorFrmCAD.Services
{
    class ClosedLoopsToSlabService : IClosedLoopsToSlabsService
    {
        private readonly ProgressInformation progress;
        /// <summary>
        /// Running count of slabs created by this instance, shared by the floor and toposolid paths
        /// and never reset in this class, so the reported total accumulates across calls.
        /// </summary>
        private int totalSlabsCount;
        /// <summary>
        /// Overlap warnings are expected because the inner-slab and all-loops behaviours place
        /// slabs inside larger ones.
        /// </summary>
        private static readonly FailureDefinitionId[] failuresToIgnore =
        [
            BuiltInFailures.OverlapFailures.ToposolidFloorOverlap,
            BuiltInFailures.OverlapFailures.ToposolidOverlap,
            BuiltInFailures.OverlapFailures.FloorsOverlap,
            BuiltInFailures.InaccurateFailures.InaccurateSketchLine
        ];

        public ClosedLoopsToSlabService(ProgressInformation progress)
        {
            this.progress = progress;
        }
        public List<Floor> CreateFloors(Document doc, IEnumerable<CurveLoop> curveLoops, ClosedLoopsToFloorsOption option)
        {
            List<Floor> floors = [];
            // Null or empty input, or a document that is no longer valid, returns an empty list
            // without opening any transaction.
            if (curveLoops == null || curveLoops.Count() == 0 || !doc.IsValidObject)
            {
                return floors;
            }

            var loopGroups = GroupCurveLoops(curveLoops);

            // Each root group starts its own recursive walk, and every created floor is appended
            // to the shared list.
            foreach (var group in loopGroups)
            {
                CreateFloors(ref floors, doc, group, option.CreationBehaviour, option.SlabType as FloorType, option.Level, progress);
            }

            // The offset is set in one transaction after all floors exist; a floor without the
            // height parameter is skipped by the null-conditional.
            using (Transaction transaction = new Transaction(doc, "Update offset"))
            {
                transaction.Start();
                floors.ForEach(x => x.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(option.LevelOffset));
                transaction.Commit();
            }
            return floors;
        }

        private List<CurveLoopGroup> GroupCurveLoops(IEnumerable<CurveLoop> curveLoops)
        {
            // A loop that encloses another has the larger area, so it comes earlier and is placed
            // in the tree before the loops inside it.
            var ordered = curveLoops.OrderByDescending(x => ExporterIFCUtils.ComputeAreaOfCurveLoops(new[] { x })).ToList();

            var groups = new List<CurveLoopGroup>();
            // Example: A (area 100) holds B (40) and D (5), and B holds C (10); the order is A, B,
            // C, D, and the loop ends with one group A{B{C}, D}.
            while (ordered.Count > 0)
            {
                var mainLoop = ordered[0];
                var group = new CurveLoopGroup(mainLoop);
                groups.Add(group);
                ordered.RemoveAt(0);

                // The search starts at index 0 because the largest loop has just been removed, so
                // every remaining loop is smaller.
                group.TryAddingInnerGroups(ref ordered, 0);
            }
            return groups;
        }

        private void CreateFloors(ref List<Floor> floors, Document doc, CurveLoopGroup curveLoopGroup, SlabCreationBehaviourEnum creationBehaviour, FloorType floorType, Level level, ProgressInformation? progress = null)
        {
            // Only these two behaviours cut the direct children's loops out of this slab as
            // openings; the others create a solid outline.
            bool includeInnerGroups = creationBehaviour == SlabCreationBehaviourEnum.WithInnerSlabAndOpennings || creationBehaviour == SlabCreationBehaviourEnum.Island;

            try
            {
                var floor = CreateFloor(doc, curveLoopGroup.MainLoop, includeInnerGroups ? curveLoopGroup.InnerGroups.Select(x => x.MainLoop) : [], floorType, level, progress);
                floors.Add(floor);
            }
            catch (Exception ex)
            {
                progress?.UpdateProgress($"\tCan not create floor: {ex.Message}");
            }

            switch (creationBehaviour)
            {
                case SlabCreationBehaviourEnum.OuterLoopOnly:
                    break;

                // With inner slabs, each child becomes its own slab that fills the opening cut in
                // its parent; with all loops, every loop becomes a solid slab and the slabs
                // overlap.
                case SlabCreationBehaviourEnum.WithInnerSlabAndOpennings:
                case SlabCreationBehaviourEnum.AllLoops:
                    foreach (var group in curveLoopGroup.InnerGroups)
                    {
                        CreateFloors(ref floors, doc, group, creationBehaviour, floorType, level, progress);
                    }
                    break;

                // Direct children stay openings only, and grandchildren start new slabs with their
                // own children as openings; for A{B{C}}, A is created with opening B and C becomes
                // a separate slab.
                case SlabCreationBehaviourEnum.Island:
                    foreach (var group in curveLoopGroup.InnerGroups
                        .SelectMany(x => x.InnerGroups))
                    {
                        CreateFloors(ref floors, doc, group, creationBehaviour, floorType, level, progress);
                    }
                    goto case SlabCreationBehaviourEnum.OuterLoopOnly;
            }
        }

        private Floor CreateFloor(Document doc, CurveLoop mainLoop, IEnumerable<CurveLoop> openings, FloorType floorType, Level level, ProgressInformation? progress = null)
        {
            using (Transaction transaction = new Transaction(doc, "Create Floor"))
            {
                // The failure handling is attached before the transaction starts, so the ignored
                // warnings do not interrupt the commit.
                FailurePreproccessor.Implement(transaction, failuresToIgnore);
                transaction.Start();
                // The first loop is the slab boundary, and any loops after it are openings.
                List<CurveLoop> loops = [mainLoop];
                if (openings.Any())
                {
                    loops.AddRange(openings);
                }
                var floor = Floor.Create(doc, loops, floorType.Id, level.Id);
                transaction.Commit();
                // The count grows only after the commit returns, so a throwing create or commit is
                // never counted.
                totalSlabsCount++;
                progress?.UpdateProgress($"Total floors created: {totalSlabsCount}");
                return floor;
            }

        }

        public List<Toposolid> CreateToposolids(Document doc, IEnumerable<CurveLoop> curveLoops, ClosedLoopsToFloorsOption option)
        {
            List<Toposolid> toposlids = [];

            if (curveLoops == null || curveLoops.Count() == 0 || !doc.IsValidObject)
            {
                return toposlids;
            }

            var loopGroups = GroupCurveLoops(curveLoops);

            foreach (var group in loopGroups)
            {
                CreateToposolids(ref toposlids, doc, group, option.CreationBehaviour, option.SlabType.Id, option.Level.Id);
            }

            using (Transaction transaction = new Transaction(doc, "Update offset"))
            {
                transaction.Start();
                // As with floors, the offset is set in one closing transaction, using the
                // toposolid height parameter.
                toposlids.ForEach(x => x.get_Parameter(BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM)
                                             ?.Set(option.LevelOffset));
                transaction.Commit();
            }
            return toposlids;
        }

        /// <summary>
        /// Same recursion and behaviour rules as the floor version, creating toposolids instead.
        /// </summary>
        private void CreateToposolids(ref List<Toposolid> toposolids, Document doc, CurveLoopGroup curveLoopGroup, SlabCreationBehaviourEnum creationBehaviour, ElementId typeId, ElementId levelId, ProgressInformation? progress = null)
        {
            bool includeInnerGroups = creationBehaviour == SlabCreationBehaviourEnum.WithInnerSlabAndOpennings || creationBehaviour == SlabCreationBehaviourEnum.Island;

            try
            {
                var toposolid = CreateToposolid(doc, curveLoopGroup.MainLoop, includeInnerGroups ? curveLoopGroup.InnerGroups.Select(x => x.MainLoop) : [], typeId, levelId);
                toposolids.Add(toposolid);
            }
            catch (Exception ex)
            {
                progress?.UpdateProgress($"\tCan not create toposolid: {ex.Message}");
            }

            switch (creationBehaviour)
            {
                case SlabCreationBehaviourEnum.OuterLoopOnly:
                    break;

                case SlabCreationBehaviourEnum.WithInnerSlabAndOpennings:
                case SlabCreationBehaviourEnum.AllLoops:
                    foreach (var group in curveLoopGroup.InnerGroups)
                    {
                        CreateToposolids(ref toposolids, doc, group, creationBehaviour, typeId, levelId, progress);
                    }
                    break;

                case SlabCreationBehaviourEnum.Island:
                    foreach (var group in curveLoopGroup.InnerGroups
                        .SelectMany(x => x.InnerGroups))
                    {
                        CreateToposolids(ref toposolids, doc, group, creationBehaviour, typeId, levelId, progress);
                    }
                    goto case SlabCreationBehaviourEnum.OuterLoopOnly;
            }
        }

        private Toposolid CreateToposolid(Document doc, CurveLoop mainLoop, IEnumerable<CurveLoop> openings, ElementId toposolidTypeId, ElementId levelId)
        {
            using (Transaction transaction = new Transaction(doc, "Create Toposolid"))
            {
                FailurePreproccessor.Implement(transaction, failuresToIgnore);
                transaction.Start();

                List<CurveLoop> loops = [mainLoop];
                if (openings.Any())
                {
                    loops.AddRange(openings);
                }
                var toposolid = Toposolid.Create(doc, loops, toposolidTypeId, levelId);

                transaction.Commit();
                totalSlabsCount++;
                // The running count is reported through the service's progress field, not through
                // a parameter.
                progress?.UpdateProgress($"Total toposolids created: {totalSlabsCount}");
                return toposolid;
            }

        }
        /// <summary>
        /// A node of the containment tree: the outer loop plus the groups found directly inside it.
        /// </summary>
        private class CurveLoopGroup
        {
            public CurveLoop MainLoop { get; private set; }
            public List<CurveLoopGroup> InnerGroups { get; private set; } = [];

            public CurveLoopGroup(CurveLoop mainLoop)
            {
                MainLoop = mainLoop;
            }

            /// <summary>
            /// Moves every loop in the list from the start index onward that lies inside MainLoop
            /// into a child group, and removes it from the shared list. Each child then searches
            /// the loops that follow it for its own children, so deeper nesting is resolved depth
            /// first.
            /// </summary>
            public void TryAddingInnerGroups(ref List<CurveLoop> loops, int startSearchingIndex)
            {
                for (int i = startSearchingIndex; i < loops.Count; i++)
                {
                    var loop = loops[i];
                    // Containment is judged by a single point, the start of the loop's first
                    // curve.
                    var point = loop.First().GetEndPoint(0);
                    if (GeometryUtil.IsPointInsideLoop(MainLoop, point))
                    {
                        CurveLoopGroup group = new CurveLoopGroup(loop);
                        InnerGroups.Add(group);
                        loops.RemoveAt(i);
                        // The child only searches from i onward, since loops are in descending
                        // area order and only smaller loops can lie inside it.
                        group.TryAddingInnerGroups(ref loops, i);
                        // Removing items shifts the list, so i is stepped back to look at the loop
                        // that now sits at this index.
                        i--;
                    }
                }
            }
        }
    }

}
