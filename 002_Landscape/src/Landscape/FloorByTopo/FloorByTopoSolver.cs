/*
 * Builds Revit floors from the boundary loops of a triangulated element and drapes each floor's
 * shape onto that element. CreateFloorFromTopography and UpdateFloorsFromTopo both go through
 * GenerateFloorsFromTopographyBoundaries, which groups loops into outer boundaries with holes.
 * They then call DrapeFloor on each valid floor, which projects boundary points vertically onto
 * the element and adds them and the element's edges with an elevation offset. Creation writes a
 * FloorFrmTopoXData record to every new floor. Update reads that record back from a reference
 * floor, so the stored method and offset are reused.
 */
using Landscape.Common;
using Autodesk.Revit.DB;
using ZENBERA.Revit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DA.WPF;
using ExtensibleStorageExtension.SimpleXData;

namespace Landscape.FloorByTopo
{
    class FloorByTopoSolver
    {
        public readonly ITriangulatedElementWrapper TriangulatedElementWrapper;
        private readonly Document doc;
        public FloorByTopoSolver(ITriangulatedElementWrapper triangulatedElementWrapper)
        {
                TriangulatedElementWrapper = triangulatedElementWrapper;
            // A linked element's own document is the link, so when LinkInstance is set the
            // instance's document, which holds the link, is used instead, and floors are created
            // there.
            doc = TriangulatedElementWrapper.LinkInstance == null ? TriangulatedElementWrapper.BaseElement.Document : TriangulatedElementWrapper.LinkInstance.Document;
        }
        /// <summary>
        /// Creates floors in one transaction, tags them, then drapes each one outside that
        /// transaction. Returns null rather than an empty list when no loop produced a floor;
        /// exceptions from DrapeFloor, such as a floor with no boundary, are not caught here.
        /// </summary>
        public List<Floor> CreateFloorFromTopography(FloorFrmTopoSettings options, ProgressInformation progress)
        {
            progress?.UpdateProgress($"Trying to create floor from toposurface [{TriangulatedElementWrapper.BaseElement.Id}]\n", 1d);

            var floorType = doc.GetElement(options.FloorTypeUniqueId) as FloorType;
            // Level is matched by exact name; with no match floorLevel is null and floors keep the
            // level chosen during generation, the first valid one the collector returns.
            var floorLevel = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault(x => x.IsValidObject && x.Name.Equals(options.SelectedLevel));
            var floors = new List<Floor>();
            doc.NewTransaction("Floor by Topo", true, () =>
            {
                floors = GenerateFloorsFromTopographyBoundaries(floorType, progress);
                if (floorLevel != null)
                {
                    floors.ForEach((fl) => fl.SetLevel(floorLevel.Id));
                }
                // What the update reads: the topography, the floors made together, and the drape.
                var xdata = new FloorFrmTopoXData { TopoUniqueId = TriangulatedElementWrapper.BaseElement.UniqueId, LinkInsUniqueId = TriangulatedElementWrapper.LinkInstance?.UniqueId, FloorGuids = floors.Select(x => x.UniqueId).ToList(), ElevationMethod = options.ElevationMethod, Offset = options.Offset };
                // One record instance is written to every floor, so each floor lists the ids of
                // all floors created in this call, itself included.
                floors.ForEach((fl) => fl.SetXData(xdata));
                doc.Regenerate();
            });

            if (floors.Count == 0) return null;
            // IsResetShape is true, so each floor's shape editor is enabled or reset before
            // draping; extra points on curves are off, so only each boundary curve's start point
            // is projected.
            var drapeSettings = new DrapeSlabToElementSettings()
            {
                IsResetShape = true,
                Offset = options.Offset,
                ElevationMethod = options.ElevationMethod,
                IsAdditionalPointOnCurve = false,
            };
            foreach (var slab in floors)
            {
                var slabWrapper = new SlabShapeWrapper(slab);
                if (!slabWrapper.IsValidObject)
                {
                    progress?.UpdateProgress($"\t>> Object [{slab.Id}] is not valid to edit", 0d);
                    continue;
                }
                progress?.UpdateProgress($"\t>> Update elevation for floor [{slab.Id}]", 0d);
                DrapeFloor(slabWrapper, drapeSettings, progress);
            }

            return floors;
        }
        /// <summary>
        /// Regenerates floors from the current loops using a reference floor's type, parameters and
        /// stored record, drapes them, then optionally deletes the old ones. The reference is the
        /// first non-foundation floor, else the first floor, so an empty selection throws from
        /// First.
        /// </summary>
        public List<Floor> UpdateFloorsFromTopo(List<Floor> selectedFloors, bool isDeleteFloor, ProgressInformation progress)
        {
            var refFloor = selectedFloors.FirstOrDefault(x => !x.FloorType.IsFoundationSlab) ?? selectedFloors.First();
            var floorType = refFloor.FloorType;
            var xdata = (refFloor as Element).GetXData<FloorFrmTopoXData>();
            var floors = new List<Floor>();
            doc.RunInTransaction("Copy Params", () =>
            {
                floors = GenerateFloorsFromTopographyBoundaries(floorType, progress);
                // The record gets the new floors' ids before it is written, so the old ids are
                // dropped from every new floor.
                xdata.FloorGuids = floors?.Select(x => x.UniqueId).ToList();
                floors.ForEach((x) =>
                {
                    x.CopyParametersFrom(refFloor);
                    x.SetXData(xdata);
                });
            });
            // With nothing created this returns null, and the old floors stay in place even when
            // deletion was asked.
            if (floors.Count == 0) return null;
            doc.Regenerate();
            var drapeSettings = new DrapeSlabToElementSettings()
            {
                IsResetShape = true,
                Offset = xdata.Offset,
                ElevationMethod = xdata.ElevationMethod,
                IsAdditionalPointOnCurve = false,
            };
            foreach (var slab in floors)
            {
                var slabWrapper = new SlabShapeWrapper(slab);
                if (!slabWrapper.IsValidObject)
                {
                    progress?.UpdateProgress($"\t>> Object [{slab.Id}] is not valid to edit", 1d);
                    continue;
                }
                progress?.UpdateProgress($"\t>> Update elevation for floor [{slab.Id}]", 1d);
                DrapeFloor(slabWrapper, drapeSettings,null);
            }

            // Old floors are deleted, when asked, only after the new ones are created and draped.
            // Failed deletions are ignored, so stale floors may remain.
            if (!isDeleteFloor) return floors;
            progress.UpdateProgress($"\t>> Delete existing floors [{string.Join(",", selectedFloors.Select(f => f.Id.GetValue().ToString()))}]");
            foreach (var f in selectedFloors)
            {
                try
                {
                    doc.Delete(f.Id);
                }
                catch { }
            }

            return floors;
        }
        /// <summary>
        /// Makes one floor per loop group, all with one floor type and the first valid level found,
        /// inside the caller's transaction. A group that Floor.Create rejects is reported and
        /// skipped, so the result can hold fewer floors than groups, or none.
        /// </summary>
        private List<Floor> GenerateFloorsFromTopographyBoundaries(FloorType floorType, ProgressInformation progress)
        {
            if (floorType is null) throw new ArgumentNullException(nameof(floorType));
            var floors = new List<Floor>();
            var boundaries = TriangulatedElementWrapper.BoundaryCurves;
            var groupedLoops = GroupNestedLoops(boundaries);
            var floorTypeId = floorType?.Id ?? new FilteredElementCollector(doc).OfClass(typeof(FloorType)).OfType<FloorType>().FirstOrDefault(x => x != null && !x.IsFoundationSlab && x.IsValidObject)?.Id ?? throw new Exception("No valid FloorType in this project");
            var level = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstOrDefault(x => (x?.IsValidObject).GetValueOrDefault(false))?.Id ?? throw new Exception("No Level in this project");
            foreach (var boundary in groupedLoops)
            {
                try
                {
                    var curveLoops = new List<CurveLoop>() { boundary.Item1.Cast<Curve>().ToCurveLoop(false, true) };
                    if (boundary.Item2.Count > 0) curveLoops.AddRange(boundary.Item2.Select(x => x.Cast<Curve>().ToCurveLoop(false, true)));
                    var floor = Floor.Create(doc, curveLoops, floorTypeId, level);
                    floors.Add(floor);
                }
                catch (Exception e)
                {
                    progress?.UpdateProgress($"\t>> Error when creating floor: {e.Message}");
                }
            }
            return floors;
        }

        /// <summary>
        /// Sorts loops into an outer loop plus its holes by testing only the start point of each
        /// loop's first curve. Loops are taken last to first and each is compared only with groups
        /// already formed, so an outer loop must come after its holes: for [hole, outer], outer
        /// forms a group, then the hole's point lies inside it and joins as a hole; for [outer,
        /// hole], both become separate groups.
        /// </summary>
        private List<Tuple<CurveArray, List<CurveArray>>> GroupNestedLoops(List<CurveArray> boundaries)
        {
            var newBoundaries = new List<CurveArray>(boundaries);
            var groupedBoundaries = new List<Tuple<CurveArray, List<CurveArray>>>();

            for (int i = newBoundaries.Count - 1; i >= 0; i--)
            {
                var boundary = newBoundaries[i];
                var curves = boundary.Cast<Curve>().ToList();
                var isAdded = false;
                foreach (var groupedBoundary in groupedBoundaries)
                {
                    if (GeometryUtil.IsPointInsideLoop(groupedBoundary.Item1.Cast<Curve>().ToList(), curves.First().GetEndPoint(0), false))
                    {
                        isAdded = true;
                        var isAddedToSub = false;
                        foreach (var item in groupedBoundary.Item2)
                        {
                            if (GeometryUtil.IsPointInsideLoop(item.Cast<Curve>().ToList(), curves.First().GetEndPoint(0), false))
                            {
                                isAddedToSub = true;
                                break;
                            }
                        }
                        // A point inside one of the group's holes marks an island in that hole, so
                        // the loop starts its own group and no later group is checked.
                        if (isAddedToSub)
                        {
                            isAdded = false;
                            break;
                        }
                        groupedBoundary.Item2.Add(boundary);
                        newBoundaries.RemoveAt(i);
                        break;
                    }
                }
                if (!isAdded)
                {
                    groupedBoundaries.Add(new Tuple<CurveArray, List<CurveArray>>(boundary, new List<CurveArray>()));
                    newBoundaries.RemoveAt(i);
                }
            }

            return groupedBoundaries;
        }

        const double epsilon = 1e-6;
        private static readonly double[] tolerances = new double[] { 0.00164, 0.0164 };

        /// <summary>
        /// Reshapes one slab to follow the triangulated element. It prepares the shape editor,
        /// collects boundary points (plus existing vertices when not resetting), projects them
        /// vertically, adds them raised by the method's offset, then adds the element's edges with
        /// the same offset. Throws on an invalid slab or empty boundary, otherwise returns true.
        /// </summary>
        public bool DrapeFloor(SlabShapeWrapper slab, DrapeSlabToElementSettings options, ProgressInformation progress)
        {
            if (slab is null || !slab.IsValidObject)
            {
                throw new Exception("The element is not valid to perform this operation");
            }
            var boundary = slab.BoundaryCurves.ToList();
            if (boundary is null || boundary.Count == 0)
            {
                throw new Exception("Can not extract the boundary of the slab");
            }
            var offset = 0.0;
            // The chosen offset is added to every projected Z and edge. For example, Offset 0.5,
            // slab thickness 1.0 and element thickness 0.3 under BottomToBottom give 0.5 + 1.0 −
            // 0.3 = 1.2; any other enum value leaves 0.
            switch (options.ElevationMethod)
            {
                case SlabDrapeMethodEnum.TopToTop:
                    offset = options.Offset;
                    break;
                case SlabDrapeMethodEnum.BottomToTop:
                    offset = options.Offset + slab.DefaultThickness;
                    break;
                case SlabDrapeMethodEnum.TopToBottom:
                    offset = options.Offset - TriangulatedElementWrapper.Thickness;
                    break;
                case SlabDrapeMethodEnum.BottomToBottom:
                    offset = options.Offset + slab.DefaultThickness - TriangulatedElementWrapper.Thickness;
                    break;
            }
            var points = new List<XYZ>();
            void AddPointIfPosible2D(List<XYZ> pointList, XYZ pointToAdd)
            {
                // Duplicates are judged by X and Y only, so of two points at one plan position the
                // first kept wins whatever its Z; each add scans the whole list.
                if (!pointList.Any(t => GeometryUtil.IsAlmostEqual(t.X, pointToAdd.X, epsilon) && GeometryUtil.IsAlmostEqual(t.Y, pointToAdd.Y, epsilon))) { pointList.Add(pointToAdd); }
            }

            var tempPointArray = new List<XYZ>();
            // Resetting enables a disabled editor or clears an enabled one's edits, starting from
            // no vertices; otherwise an enabled editor's current vertex positions are seeded into
            // the list so they are projected again too.
            if (options.IsResetShape)
            {
                doc.RunInTransaction("Enable SSE", () =>
                {
                    if (!slab.SlabShapeEditor.IsEnabled)
                    {
                        slab.SlabShapeEditor.Enable();
                    }
                    else
                    {
                        slab.SlabShapeEditor.ResetSlabShape();
                    }
                });
                doc.Regenerate();
            }
            else
            {
                if (!slab.SlabShapeEditor.IsEnabled)
                {
                    doc.RunInTransaction("Enable SSE", () =>
                    {
                        slab.SlabShapeEditor.Enable();
                    });
                    doc.Regenerate();
                }
                else
                {
                    var vertexPositions = slab.SlabShapeEditor.SlabShapeVertices?.Cast<SlabShapeVertex>()?.Select(vt => vt.Position);
                    if (vertexPositions != null) tempPointArray.AddRange(vertexPositions);
                }
            }


            //---Outline of Slab
            options.IsAdditionalPointOnCurve = options.IsAdditionalPointOnCurve && !GeometryUtil.IsAlmostEqual(options.PointSpacingOnCurve, 0, 1e-9);
            // Only each curve's start point is taken, since in a closed loop the end of one curve
            // is the start of the next.
            foreach (var curve in boundary)
            {
                AddPointIfPosible2D(tempPointArray, curve.GetEndPoint(0));
                if (options.IsAdditionalPointOnCurve && curve is not Line)
                {
                    // At least four segments per curve: length 20 with spacing 3.28 gives
                    // Ceiling(6.1) = 7 segments and six interior points at normalized parameters
                    // 1/7 to 6/7; length 5 still gives four segments and three points.
                    var segmentCount = Math.Max(4, (int)Math.Ceiling(curve.ApproximateLength / options.PointSpacingOnCurve));
                    var step = 1.0 / segmentCount;
                    for (var j = 1; j < segmentCount; j++)
                    {
                        AddPointIfPosible2D(tempPointArray, curve.Evaluate(step * j, true));
                    }
                }
            }
            // Null entries in the result are dropped below, so those positions add no point to the
            // slab.
            var projectedTopoVertices = TriangulatedElementWrapper.GetVerticalProjectionToElement(tempPointArray, tolerances);
            if (projectedTopoVertices != null)
            {
                foreach (var verzak in projectedTopoVertices)
                {
                    if (verzak != null)
                    {
                        points.Add(verzak);
                    }
                }
            }
            doc.RunInTransaction("Update points", () =>
            {
                foreach (var point in points) slab.AddPoint(new XYZ(point.X, point.Y, point.Z + offset), 0.025);
                doc.Regenerate();
            });
            // Edges are raised by the same offset as the points so the lines meet the added
            // vertices; the false flag and IsAddSplitLine pass through unchanged.
            slab.AddLines(TriangulatedElementWrapper.Edges.Select(edge => new Tuple<XYZ, XYZ>(new XYZ(edge.Item1.X, edge.Item1.Y, edge.Item1.Z + offset), new XYZ(edge.Item2.X, edge.Item2.Y, edge.Item2.Z + offset))), false, options.IsAddSplitLine, progress);
            
            return true;
        }

        /// <summary>
        /// Converts an absolute height into the value the shape editor takes by subtracting the
        /// slab offset and level elevation: z 105, offset 2 and level 100 give 3.
        /// </summary>
        private void ModifyVertexByZ(SlabShapeWrapper slab, SlabShapeVertex vertex, double z)
        {
            var offset = slab.Offset;
            var point = z;
            point -= slab.Offset;
            var level = slab.BaseElement.Document.GetElement(slab.LevelId) as Level;
            point -= level.Elevation;
            slab.SlabShapeEditor.ModifySubElement(vertex, point);
        }

    }

    [Schema("F39EBB34-BC97-4678-87C8-C683EA4C0ECE", "DrapeSlabToElementXData")]
    public class DrapeSlabToElementXData : ISimpleXData
    {
        public string HostUniqueId { get; set; }
        public string LinkInsUniqueId { get; set; }
        public DrapeSlabToElementSettings DrapeSettings { get; set; }
    }

    /// <summary>
    /// Record stored on each floor by CreateFloorFromTopography; UpdateFloorsFromTopo reads
    /// ElevationMethod and Offset back and rewrites FloorGuids.
    /// </summary>
    [Schema("C9C86AC7-1D21-44E1-83D2-2972675B25E4", "FloorFrmTopoXData")]
    public class FloorFrmTopoXData : ISimpleXData
    {
        public string TopoUniqueId { get; set; }
        public string LinkInsUniqueId { get; set; }
        public List<string> FloorGuids { get; set; }
        public SlabDrapeMethodEnum ElevationMethod { get; set; }
        public double Offset { get; set; }
    }

    /// <summary>
    /// Partial override for drape settings: each flag decides whether UpdateSettings copies its
    /// matching value.
    /// </summary>
    public class DrapeSlabToElementUpdateSettings
    {
        public bool IsUpdateElevationMethod { get; set; }
        public double PointSpacingOnCurve { get; set; } = 6.561679790026246;
        public double PointSpacingOnLine { get; set; } = 6.561679790026246;
        public bool IsResetShape { get; set; } = true;
        public bool IsChangeCurvePointSpacing { get; set; } = false;
        public bool IsChangeLinePointSpacing { get; set; } = false;
        public SlabDrapeMethodEnum ElevationMethod { get; set; }
        public bool IsUpdateOffset { get; set; }
        public double Offset { get; set; }

        /// <summary>
        /// Mutates and returns the same instance. Turning on a spacing change also turns on extra
        /// points for that kind of edge, while IsResetShape is copied unconditionally.
        /// </summary>
        public DrapeSlabToElementSettings UpdateSettings(DrapeSlabToElementSettings settings)
        {
            if (IsUpdateElevationMethod)
            {
                settings.ElevationMethod = ElevationMethod;
            }
            if (IsUpdateOffset)
            {
                settings.Offset = Offset;
            }
            if (IsChangeCurvePointSpacing)
            {
                settings.IsAdditionalPointOnCurve = true;
                settings.PointSpacingOnCurve = PointSpacingOnCurve;
            }
            if (IsChangeLinePointSpacing)
            {
                settings.IsAdditionalPointOnLine = true;
                settings.PointSpacingOnLine = PointSpacingOnLine;
            }
            settings.IsResetShape = IsResetShape;
            return settings;
        }
    }
    /// <summary>
    /// Of these options DrapeFloor reads ElevationMethod, Offset, IsResetShape,
    /// IsAdditionalPointOnCurve, PointSpacingOnCurve and IsAddSplitLine.
    /// </summary>
    public class DrapeSlabToElementSettings
    {
        public double PointSpacingOnCurve { get; set; } = 3.280839895013123;
        public double PointSpacingOnLine { get; set; } = 3.280839895013123;
        public bool IsResetShape { get; set; } = true;
        public bool IsAdditionalPointOnCurve { get; set; } = false;
        public bool IsAdditionalPointOnLine { get; set; } = false;
        public bool IsAddOnBoundary { get; set; } = true;
        public bool IsAddSplitLine { get; set; } = false;
        public SlabDrapeMethodEnum ElevationMethod { get; set; }
        public bool IsAddInside { get; set; }
        public double MinPointDistance { get; set; } = 3.280839895013123;
        public double Offset { get; set; }
        public double MaxSnappingDistance { get; set; }
    }
    /// <summary>
    /// FloorTypeUniqueId finds the floor type and SelectedLevel is matched against level names;
    /// FloorTypeName is not read in this class's callers here.
    /// </summary>
    public class FloorFrmTopoSettings
    {
        public string FloorTypeName { get; set; }
        public string FloorTypeUniqueId { get; set; }
        public SlabDrapeMethodEnum ElevationMethod { get; set; }
        public double Offset { get; set; }
        public string SelectedLevel { get; set; }
    }
}
