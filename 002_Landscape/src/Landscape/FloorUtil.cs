using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using DA.WPF;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape
{
    /// <summary>
    /// Provide methods for slab/floor.
    /// Reference: https://forums.autodesk.com/t5/revit-api-forum/how-to-determine-whether-a-point-is-inside-a-slab/td-p/8131546
    /// </summary>
    internal static class FloorUtil
    {
        #region PUBLIC METHODS


        private const double epsilon = 0.001;

        /// <summary>
        /// Add a point to floor. Point will be SlabShapeVertex. Point should be valid point on the floor (XY)
        /// </summary>
        /// <param name="floor"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        public static SlabShapeVertex AddPointToFloor(this Floor floor, XYZ point)
        {
            // Null or deleted inputs return null rather than throwing.
            if (floor is null || !floor.IsValidObject || point is null)
            {
                return null;
            }
            // Guarded here so a missing shape editor throws instead of failing with a null
            // reference on AddPoint.
            if (floor.GetSlabShapeEditor() is null)
            {
                throw new Exception("Can not add point to floor.");
            }
            return floor.GetSlabShapeEditor().AddPoint(point);
        }

        /// <summary>
        /// Draw a point Z position to floor. Point will be SlabShapeVertex
        /// </summary>
        /// <param name="floor">Floor to modify</param>
        /// <param name="point">Point to draw</param>
        /// <param name="epsilon">Step in XY direction used to search nearby positions for the point</param>
        /// <returns></returns>
        public static SlabShapeVertex TryDrawPointOnFloor(Floor floor, XYZ point, double epsilon = 0.0003)
        {
            // Null or deleted inputs return null; errors from the shape editor are logged and also
            // give null.
            if (floor is null || !floor.IsValidObject || point is null)
            {
                return null;
            }

            try
            {
                SlabShapeVertex retVal = null;
                // The result of this first AddPoint is not kept; retVal only comes from the search
                // below, whose first try uses the same position.
                floor.GetSlabShapeEditor().AddPoint(point);

                //Check if the the floor adjust to Z axis after add a point
                //try to adding point to nearby position if the floor does not automatically adjust
                var tolerranceList = new List<double>() { 0, -epsilon, epsilon };
                // Search grows outward in rings: step i offsets by i times epsilon in X and Y, up
                // to 10 steps. With the default 0.0003 the widest ring is 0.003 from the point,
                // and the first offset that yields a vertex stops all three loops.
                for (int i = 1; i < 11; i++)
                {
                    // Index 0 stays zero, so each ring also tries the unshifted X and Y.
                    tolerranceList[1] = -epsilon * i;
                    tolerranceList[2] = epsilon * i;

                    foreach (var tolX in tolerranceList)
                    {
                        foreach (var tolY in tolerranceList)
                        {
                            retVal = floor.GetSlabShapeEditor().AddPoint(new XYZ(point.X + tolX, point.Y + tolY, point.Z));
                            if (!(retVal is null)) break;
                        }
                        if (!(retVal is null)) break;
                    }

                    if (!(retVal is null)) break;
                }

                //Modify vertex Z (if needed)
                if (!(retVal is null) && !retVal.Position.Z.IsAlmostEqual(point.Z, 1e-09))
                {
                    ModifyVertexByZ(floor, retVal, point.Z);
                }

                return retVal;
            }
            catch (Exception e)
            {
                Serilog.Log.Logger?.Warning(e, "Can not draw point on floor");
                return null;
            }
        }

        public static void ModifyVertexByZ(Floor floor, SlabShapeVertex vertex, double z)
        {
            //Remember to use the Thickness of the floor when change the Z-Level of the vertex
            var thicknessParam = floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
            // When the thickness parameter has a value, the target Z is made relative by
            // subtracting thickness and level elevation. For example z 10, thickness 1 and
            // elevation 4 give an offset of 5.
            double vertexZ = z;
            if (thicknessParam.HasValue)
            {
                vertexZ = vertexZ - thicknessParam.AsDouble();
                var level = floor.Document.GetElement(floor.LevelId) as Level;
                // Level is read with an "as" cast, so a floor whose LevelId is not a Level fails
                // here.
                vertexZ = vertexZ - level.Elevation;
            }
            floor.GetSlabShapeEditor().ModifySubElement(vertex, vertexZ);
        }

        #endregion //PUBLIC METHODS

        #region PRIVATE & INTERNAL METHODS

        /// <summary>
        /// Check if a point is inside boundaries of the floor
        /// http://thebuildingcoder.typepad.com/blog/2014/12/spot-checking-the-exterior-envelope-wall-constructions.html#1
        /// </summary>
        /// <param name="floor"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        private static bool IsPointXYInsideFloor(this Floor floor, XYZ point)
        {
            try
            {
                // A projection point exists only when the XY position lies over the top face; any
                // exception counts as outside.
                return floor.GetVerticalProjectionPoint(point, FloorFace.Top) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Add a line to slab (in SlabShapeEditor)
        /// </summary>
        /// <param name="slab"></param>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        /// <returns></returns>
        public static bool AddLine(this SlabShapeWrapper slab, XYZ startPoint, XYZ endPoint)
        {
            // A single start and end pair is passed to AddLines with the fixed flags false and
            // true.
            return slab.AddLines(new[] { new Tuple<XYZ, XYZ>(startPoint, endPoint) }.ToList(), false, true, null);
        }

        /// <summary>
        /// Get boundaries of the floor. Include profile and openings
        /// </summary>
        /// <param name="floor"></param>
        /// <param name="isIncludeOpenings"></param>
        /// <returns></returns>
        public static List<Curve> GetBoundaryCurves(this Floor floor, bool isIncludeOpenings = true)
        {
            List<Curve> boundaries = new List<Curve>();
            // Every curve of every sketch profile is collected, outer outline and inner loops
            // alike, in sketch order.
            var sketches = floor.GetSketch();
            if (!(sketches is null) && sketches.Count > 0)
            {
                foreach (var sketch in sketches)
                {
                    foreach (CurveArray curveArr in sketch.Profile)
                    {
                        foreach (Curve curve in curveArr)
                        {
                            boundaries.Add(curve);
                        }
                    }
                }
            }

            // Opening curves are appended after the sketch curves.
            if (isIncludeOpenings)
            {
                var flOpenings = floor.GetFloorOpenings();
                if (!(flOpenings is null))
                {
                    flOpenings.ForEach(opening =>
                    {
                        boundaries.AddRange(opening.BoundaryCurves.Cast<Curve>());
                    });
                }
            }
            return boundaries;
        }

        /// <summary>
        /// Get floor's opening
        /// </summary>
        /// <param name="floor"></param>
        /// <returns></returns>
        public static List<Opening> GetFloorOpenings(this Floor floor)
        {
            if (floor is null || !floor.IsValidObject) return null;

            var doc = floor.Document;
            IList<ElementId> openingsEleId = null;
            // From version 2019, GetDependentElements is called through dynamic so the same code
            // runs against older API assemblies that lack it.
            if (AppInfo.GetVersion() >= 2019)
            {
                //Use revit 2019 later api
                dynamic dyFloor = floor;
                openingsEleId = (dynamic)dyFloor.GetDependentElements(new ElementClassFilter(typeof(Opening)));
            }
            else
            {
                //Backup method for old version (and maybe get the unexpected openings)
                openingsEleId = floor.GetDependentElementsCustom(new ElementClassFilter(typeof(Opening)));
            }
            var retOpenings = new List<Opening>();
            if (!(openingsEleId is null) && openingsEleId.Count > 0)
            {
                // Each dependent id is cast to Opening, which the class filter should guarantee.
                retOpenings.AddRange(openingsEleId.Select(doc.GetElement).Cast<Opening>());
            }
            return retOpenings;
        }

        /// <summary>
        /// Find XY edge intersection of floor and a line
        /// </summary>
        /// <param name="floor"></param>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        /// <returns></returns>
        private static List<XYZ> FindXYEdgeIntersection(Floor floor, XYZ startPoint, XYZ endPoint)
        {
            var retVal = new List<XYZ>();

            void AddIfPosible(XYZ pointToAdd)
            {
                // Points closer than epsilon (0.001) in both X and Y to a stored point are treated
                // as duplicates; Z is ignored.
                if (!retVal.Any(p => p.X.IsAlmostEqual(pointToAdd.X, epsilon) && p.Y.IsAlmostEqual(pointToAdd.Y, epsilon)))
                {
                    retVal.Add(pointToAdd);
                }
            }
            void AddIntersectionIfPossible(Autodesk.Revit.DB.Line line, Curve curve)
            {
                var result = line.Intersect(curve, out IntersectionResultArray p);
                switch (result)
                {
                    // A test line lying along an edge adds its own endpoints; an edge lying inside
                    // the test line adds the edge endpoints; a crossing adds each hit.
                    case SetComparisonResult.Subset:
                    case SetComparisonResult.Equal:
                        AddIfPosible(startPoint);
                        AddIfPosible(endPoint);
                        break;
                    case SetComparisonResult.Superset:
                        AddIfPosible(curve.GetEndPoint(0));
                        AddIfPosible(curve.GetEndPoint(1));
                        break;
                    case SetComparisonResult.Overlap:
                        foreach (IntersectionResult pointResult in p)
                        {
                            AddIfPosible(pointResult.XYZPoint);
                        }
                        break;
                }
            }

            List<Curve> floorEdgeCurves = new List<Curve>();
            var sketches = floor.GetSketch();
            // With no sketch there are no edges to test, so an empty list is returned.
            if (sketches is null || sketches.Count == 0)
            {
                //The floor does not have sketch => Panic !!!!!
                return retVal;
            }
            foreach (var sketch in sketches)
            {
                foreach (CurveArray curveArr in sketch.Profile)
                {
                    foreach (Curve curve in curveArr)
                    {
                        floorEdgeCurves.Add(curve);
                    }
                }
            }
            // The test line is flattened to the Z of the first sketch curve's start point, so the
            // intersection is effectively in XY for a flat sketch.
            var floorZ = floorEdgeCurves.First().GetEndPoint(0).Z;
            Autodesk.Revit.DB.Line line = Autodesk.Revit.DB.Line.CreateBound(new XYZ(startPoint.X, startPoint.Y, floorZ), new XYZ(endPoint.X, endPoint.Y, floorZ));

            foreach (var floorEdge in floorEdgeCurves)
            {
                AddIntersectionIfPossible(line, floorEdge);
            }

            return retVal;
        }

        /// <summary>
        /// Add point to pointlist if posible. Compare by 2-Dimension
        /// </summary>
        /// <param name="pointList"></param>
        /// <param name="pointToAdd"></param>
        private static void AddPointIfPosible2D(List<XYZ> pointList, XYZ pointToAdd)
        {
            if (!pointList.Any(p => p.X.IsAlmostEqual(pointToAdd.X, epsilon) && p.Y.IsAlmostEqual(pointToAdd.Y, epsilon)))
            {
                pointList.Add(pointToAdd);
            }
        }

        /// <summary>
        /// Find XY edge intersection of floor and a line
        /// </summary>
        /// <param name="boundaries"></param>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        /// <returns></returns>
        public static List<XYZ> FindXYEdgeIntersection(List<Curve> boundaries, XYZ startPoint, XYZ endPoint)
        {
            var retVal = new List<XYZ>();

            void AddIntersectionIfPossible(Autodesk.Revit.DB.Line line, Curve curve)
            {
                var result = line.Intersect(curve, out IntersectionResultArray p);
                switch (result)
                {
                    case SetComparisonResult.Subset:
                    case SetComparisonResult.Equal:
                        AddPointIfPosible2D(retVal, startPoint);
                        AddPointIfPosible2D(retVal, endPoint);
                        break;
                    case SetComparisonResult.Superset:
                        AddPointIfPosible2D(retVal, curve.GetEndPoint(0));
                        AddPointIfPosible2D(retVal, curve.GetEndPoint(1));
                        break;
                    case SetComparisonResult.Overlap:
                        foreach (IntersectionResult pointResult in p)
                        {
                            AddPointIfPosible2D(retVal, pointResult.XYZPoint);
                        }
                        break;
                }
            }

            if (boundaries is null || boundaries.Count == 0 || startPoint is null || endPoint is null)
            {
                return retVal;
            }
            // An empty boundary list or a null endpoint returns an empty list before any Revit
            // geometry is built.
            var floorZ = boundaries.First().GetEndPoint(0).Z;
            Autodesk.Revit.DB.Line line = Autodesk.Revit.DB.Line.CreateBound(new XYZ(startPoint.X, startPoint.Y, floorZ), new XYZ(endPoint.X, endPoint.Y, floorZ));
            var area = new BoundingBoxXYZ() { Min = startPoint, Max = startPoint };
            area.ExpandToContain(endPoint);


            foreach (var boundary in boundaries)
            {
                AddIntersectionIfPossible(line, boundary);
            }

            return retVal;
        }
        #endregion //PRIVATE METHODS

        #region CREATE FLOOR FROM CURVELOOPS

        /// <summary>
        /// Create floor from a list of curveloops
        /// </summary>
        /// <param name="curveLoops">Curveloops</param>
        /// <param name="doc">Revit document</param>
        /// <param name="isCreateOpeningForInnerLoops">If true, inner loops will be opening</param>
        /// <param name="isCreateFloorForInnerLoops">If true, create more floor for inner loops</param>
        /// <param name="floorTypeId">Floor type (if null, get first available floor type in project)</param>
        /// <param name="levelId">Floor level (if null, get first available level in project)</param>
        /// <param name="progress">ProgressInformation</param>
        public static List<Floor> FloorsFromCurveLoops(this IEnumerable<CurveLoop> curveLoops, Document doc, bool isCreateOpeningForInnerLoops, bool isCreateFloorForInnerLoops,
                                                       ElementId floorTypeId = null, ElementId levelId = null, ProgressInformation progress = null)
        {
            if (curveLoops is null || curveLoops.Count() == 0 || !doc.IsValidObject)
                return new List<Floor>();

            List<CurveLoopGroup> groupedCurveLoops;
            // Loops stay ungrouped only when every loop should become its own floor with no
            // openings; every other combination needs the containment tree.
            if (!isCreateOpeningForInnerLoops && isCreateFloorForInnerLoops)
            {
                groupedCurveLoops = curveLoops.Select(x => new CurveLoopGroup(x)).ToList();
            }
            else
            {
                // Grouping is needed for openings and for skipping inner loops, because both
                // depend on which loop lies inside which.
                groupedCurveLoops = GroupCurveLoops(curveLoops);
            }

            return groupedCurveLoops
                    .SelectMany(x => x.CreateFloors(doc, isCreateOpeningForInnerLoops, isCreateFloorForInnerLoops, floorTypeId, levelId, progress))
                    .ToList();
        }

        /// <summary>
        /// Create floor from a main curveloop and its openings
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="mainLoop"></param>
        /// <param name="openings"></param>
        /// <returns></returns>
        private static Floor CreateFloor(Document doc, CurveLoop mainLoop, IEnumerable<CurveLoop> openings,
                                         ElementId floorTypeId = null, ElementId levelId = null, ProgressInformation progress = null)
        {
            if (floorTypeId is null)
            {
                // The first valid FloorType found by the collector is used; an exception is thrown
                // when none exists.
                floorTypeId = new FilteredElementCollector(doc).OfClass(typeof(FloorType))?.FirstOrDefault(x => x?.IsValidObject ?? false)?.Id;
                if (floorTypeId is null)
                    throw new Exception("No FloorType in this project");
            }

            if (levelId is null)
            {
                levelId = new FilteredElementCollector(doc).OfClass(typeof(Level))?.FirstOrDefault(x => x?.IsValidObject ?? false)?.Id;
                if (levelId is null)
                    throw new Exception("No Level in this project");
            }

            //Create floor
            List<CurveLoop> curveLoops = new List<CurveLoop>() { mainLoop };
            if (openings.Any())
                curveLoops.AddRange(openings);

            var retVal = Floor.Create(doc, curveLoops, floorTypeId, levelId);
            // Regenerate runs after each floor, so later calls see the new element's geometry.
            doc.Regenerate();
            return retVal;
        }
        private class CurveLoopGroup
        {
            public CurveLoop MainLoop { get; private set; }
            public List<CurveLoopGroup> InnerGroups { get; private set; } = new List<CurveLoopGroup>();

            public CurveLoopGroup(CurveLoop mainLoop)
            {
                MainLoop = mainLoop;
            }

            /// <summary>
            /// Try to add any loop insie this loop
            /// </summary>
            /// <param name="loops"></param>
            /// <param name="startSearchingIndex"></param>
            public void TryAddingInnerGroups(ref List<CurveLoop> loops, int startSearchingIndex)
            {
                for (int i = startSearchingIndex; i < loops.Count(); i++)
                {
                    var loop = loops[i];
                    //Sonly get the first point only
                    var pointOnLoop = loop.First().GetEndPoint(0);
                    // Only the loop's first point is tested, so a loop is treated as inside
                    // MainLoop when that point is, even if it crosses MainLoop elsewhere.
                    if (GeometryUtil.IsPointInsideLoop(MainLoop, pointOnLoop, false))
                    {
                        //Create new group and note and try again until every inner group was noted
                        var subGroup = new CurveLoopGroup(loop);
                        InnerGroups.Add(subGroup);
                        loops.RemoveAt(i);
                        // The subgroup searches from the same index i, so later loops inside it
                        // become its children and are removed before this group sees them; i--
                        // then revisits the loop that shifted into slot i after the removal.
                        subGroup.TryAddingInnerGroups(ref loops, i);
                        i--;
                    }
                }
            }

            //Assume that the first curve loop is the main floor loop, and the subsequent loops are inner loops (or loops in loops)
            public List<Floor> CreateFloors(Document doc, bool isCreateOpeningForInnerLoops, bool isCreateFloorForInnerLoops,
                                            ElementId floorTypeId = null, ElementId levelId = null, ProgressInformation progress = null)
            {
                List<Floor> retVal = new List<Floor>();
                try
                {
                    // Only direct inner groups become openings; deeper loops are handled when
                    // their own group builds its floor.
                    Floor floor = CreateFloor(doc, MainLoop,
                                              isCreateOpeningForInnerLoops ? InnerGroups.Select(x => x.MainLoop) : Enumerable.Empty<CurveLoop>(),
                                              floorTypeId, levelId, progress);
                    retVal.Add(floor);
                }
                catch (Exception e)
                {
                    // A failed floor is reported through progress and skipped, so one bad loop
                    // does not stop the other groups or the inner floors.
                    progress?.UpdateProgress($"\tCan not create floor: {e.Message}");
                }

                // Inner groups recurse with the same flags, so floors nested at every depth are
                // created, each cut by its own direct children when openings are on.
                if (isCreateFloorForInnerLoops)
                {
                    var subFloors = InnerGroups.SelectMany(x => x.CreateFloors(doc, isCreateOpeningForInnerLoops, isCreateFloorForInnerLoops, floorTypeId, levelId, progress));
                    retVal.AddRange(subFloors);
                }
                return retVal;
            }
        }

        /// <summary>
        /// Group curveloop by to create List<List<CurveLoop>> - will be used to create floor
        /// </summary>
        /// <param name="curveLoops"></param>
        /// <returns></returns>
        private static List<CurveLoopGroup> GroupCurveLoops(IEnumerable<CurveLoop> curveLoops)
        {
            //Order curveloops bysurface area to faciliate loop containment analysis later
            List<CurveLoop> loops = curveLoops.OrderByDescending(x => Autodesk.Revit.DB.IFC.ExporterIFCUtils.ComputeAreaOfCurveLoops(new CurveLoop[] { x })).ToList();

            var curveLoopGroups = new List<CurveLoopGroup>();
            // Each pass takes the largest remaining loop as a new top-level group and removes
            // every loop found inside it. The loop ends because at least one loop is removed per
            // pass.
            while (loops.Count > 0)
            {
                var first = new CurveLoopGroup(loops[0]);
                curveLoopGroups.Add(first);
                loops.RemoveAt(0);
                //Try add inner group
                first.TryAddingInnerGroups(ref loops, 0);
            }
            return curveLoopGroups;
        }
        #endregion CREATE FLOOR FROM CURVELOOPS
    }
}
