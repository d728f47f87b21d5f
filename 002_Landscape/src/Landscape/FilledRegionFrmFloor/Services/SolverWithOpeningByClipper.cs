/*
 * Builds filled-region boundary loops from a floor or toposolid sketch, with openings cut out. The
 * constructor turns any extra opening elements into flat outlines once, by projecting them
 * downward with a Clipper-based shadow finder, and keeps them for later calls. FindCurveLoopGroups
 * flattens the base sketch to elevation 0 and cuts each boundary group with the element's own
 * hosted and shaft openings plus those stored outlines. It then regroups the pieces into outer
 * loops with holes and nudges hole vertices that sit too close to another loop. Each group comes
 * back as a CurveLoop array with the outer loop first, and failures on single groups or holes are
 * reported through the progress dialog instead of stopping the run.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using ZENBERA.Revit.Geometry;
using ZENBERA.Revit.Geometry.LoopsBoolean;
using ZENBERA.Revit.ShadowFinder;
using DA.WPF;
using Landscape.Common;
using Landscape.Common.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.FilledRegionFrmFloor.Services
{
    /// <summary>
    /// Holds the stored opening outlines, which FindCurveLoopGroups reads on every call, so one
    /// instance can serve several base elements that share the same extra openings.
    /// </summary>
    internal class SolverWithOpeningByClipper
    {
        /// <summary>
        /// Loops whose CalculareArea magnitude is below this are treated as degenerate:
        /// EnsureLoopDirection returns null for them and GroupLoops drops them.
        /// </summary>
        const double minLoopArea = 0.0001;
        /// <summary>
        /// Distance below which a hole vertex counts as touching another loop in
        /// CleanupCurveLoopGroup, and the on-boundary tolerance for point tests in GroupLoops; the
        /// vertex shift used there is 0.0013, half this value.
        /// </summary>
        const double minClearance = 0.0026;
        /// <summary>
        /// Copy of the constructor's list; GetAdditionalOpeningsFromToposolid uses it to leave out
        /// subdivisions already given.
        /// </summary>
        readonly List<Element> openingElements;
        /// <summary>
        /// Outlines of the extra openings, each forced to positive area, subtracted from every base
        /// element in FindCurveLoopGroups.
        /// </summary>
        readonly List<Loop> openingLoops;
        readonly ProgressInformation progressDia;
        readonly ElementClassFilter sketchElementFilter = new ElementClassFilter(typeof(Sketch));
        readonly ElementClassFilter notSketchElementFilter = new ElementClassFilter(typeof(Sketch), true);
        readonly ElementClassFilter openingElementFilter = new ElementClassFilter(typeof(Opening));
        readonly ElementCategoryFilter shaftOpeningCatFilter = new ElementCategoryFilter(BuiltInCategory.OST_ShaftOpening);
        /// <summary>
        /// Quarter turn about Z, mapping (x, y, z) to (-y, x, z); used to turn a vertex's averaged
        /// tangent into a sideways shift.
        /// </summary>
        Transform rotate90Transform = Transform.CreateRotation(XYZ.BasisZ, Math.PI / 2);

        /// <summary>
        /// A null opening list is treated as empty. The outlines are computed here once, so a
        /// failure in the shadow search surfaces from the constructor, and degenerate outlines are
        /// dropped before they are stored.
        /// </summary>
        public SolverWithOpeningByClipper(List<Element> openingElements, ProgressInformation progressDia)
        {
            this.progressDia = progressDia;
            this.openingElements = openingElements?.ToList() ?? new List<Element>();
            var polylines = OpeningElementLoops(this.openingElements);
            openingLoops = polylines
                .Select(x => new Loop(x))
                .Select(x => EnsureLoopDirection(x, true))
                .Where(x => x != null)
                .ToList();
        }

        /// <summary>
        /// Projects all opening elements along -Z, each with a null transform, and takes the
        /// non-shadowed result as their footprint. Each projected group can give several loops;
        /// only the one with the largest area from ExporterIFCUtils is kept and the smaller ones
        /// are dropped. An empty input returns no loops without calling the shadow finder, and a
        /// null result throws.
        /// </summary>
        IEnumerable<CurveLoop> OpeningElementLoops(List<Element> openingElements)
        {
            if (openingElements == null || openingElements.Count == 0) return Enumerable.Empty<CurveLoop>();
            var op = new ShadowFinderUsingClipper(-XYZ.BasisZ);
            var shadowResult = op.FindNonShadow(openingElements.Select(x => (x, (Transform)null)).ToArray(), null, false, null);
            if(shadowResult == null) throw new Exception("No boundary found");

            return GetCurveLoops(shadowResult)
                .Select(group => group.OrderByDescending(loop => ExporterIFCUtils.ComputeAreaOfCurveLoops(new[] { loop })).FirstOrDefault())
                .Where(x => x != null);
        }

        /// <summary>
        /// Converts each vertical projection group at elevation 0 into CurveLoops, skipping loops
        /// that convert to null. If any conversion in a group throws, that whole group is left out
        /// rather than added partially.
        /// </summary>
        private List<List<CurveLoop>> GetCurveLoops(ShadowResult shadowResult)
        {
            var result = new List<List<CurveLoop>>();
            foreach (var shadowResultItem in shadowResult.GetVerticalProjectionLoops(0))
            {
                var curveLoops = new List<CurveLoop>();
                try
                {
                    foreach (var loop in shadowResultItem)
                    { 
                        var curveLoop = loop.PointsToCurveLoop();
                        if (curveLoop != null) curveLoops.Add(curveLoop);
                    }
                    result.Add(curveLoops);
                }
                catch (Exception)
                {
                }
            }
            return result;

        }

        /// <summary>
        /// For a toposolid whose HostTopoId is invalid, returns its subdivision toposolids, leaving
        /// out any whose id matches an element already in the opening list; a toposolid that has a
        /// host yields nothing. Ids that resolve to no element are dropped.
        /// </summary>
        IEnumerable<Toposolid> GetAdditionalOpeningsFromToposolid(Toposolid baseToposolid)
        {
            if (!ElementId.InvalidElementId.Equals(baseToposolid.HostTopoId)) return Enumerable.Empty<Toposolid>();
            return baseToposolid.GetSubDivisionIds()
                                .Select(baseToposolid.Document.GetElement)
                                .Where(x => x != null && !openingElements.Any(o => o.Id.IsEquals(x.Id))).OfType<Toposolid>();
        }

        /// <summary>
        /// Returns one array per resulting region: its outer loop followed by its closed hole
        /// loops. Errors while reading the boundary or the opening sketches are not caught here and
        /// reach the caller, while errors inside one base group, one region or one hole are
        /// reported and only that item is lost.
        /// </summary>
        public List<CurveLoop[]> FindCurveLoopGroups(Element baseElement)
        {
            var ceilAndFloor = baseElement as CeilingAndFloor;
            var baseElLoops = GetBaseElementLoops(ceilAndFloor);
            // This local name shadows the field; this.openingLoops below refers to the outlines
            // stored by the constructor.
            var openingLoops = GetOpeningLoops(ceilAndFloor);
            var results = new List<CurveLoop[]>();
            for (int i = 0; i < baseElLoops.Count; i++)
            {
                try
                {
                    var loops = baseElLoops[i];
                    // With no opening at all, the sketch loops go to grouping unchanged.
                    if (openingLoops.Count + this.openingLoops.Count > 0)
                    {
                        foreach (var loop in openingLoops.Concat(this.openingLoops))
                        {
                            // Openings are subtracted one at a time, each result feeding the next
                            // cut, with 0.003 as the tolerance passed to Cut.
                            loops = loops.Cut(new[] { loop }, 0.003);
                        }
                        baseElLoops[i] = loops;
                    }
                    foreach (var group in GroupLoops(loops))
                    {
                        try
                        {
                            // Moves hole vertices that crowd another loop before conversion,
                            // keeping a small gap between the holes and the other loops.
                            CleanupCurveLoopGroup(group);
                            var mainCurveLoop = group.MainLoopObject.ToCurveLoop();
                            // An open outer loop makes the whole region unusable, so it goes to
                            // the catch below; an open hole is only skipped.
                            if (mainCurveLoop.IsOpen()) throw new Exception("Main loop is not closed");

                            var curveLoops = mainCurveLoop.ToEnumerable();
                            if (group.InnerGroups.Count > 0) 
                            {
                                foreach (var loop in group.InnerGroups.Select(x => x.MainLoopObject))
                                {
                                    try
                                    {
                                        var curveLoop = loop.ToCurveLoop();
                                        if (curveLoop.IsOpen()) continue;
                                        curveLoops = curveLoops.Append(curveLoop);
                                    }
                                    catch (Exception ex)
                                    {
                                        progressDia.UpdateProgress("  >> Warning one filled region opening is ignore: " + ex.Message);
                                    }
                                }
                            }

                            var result = curveLoops.ToArray();
                            results.Add(result);
                        }
                        catch(Exception ex)
                        {
                            progressDia.UpdateProgress("  >> Error when processing one loop group: " + ex.Message + ex.StackTrace);
                        }
                    }
                }
                catch(Exception ex)
                {
                    progressDia.UpdateProgress("  >> Error when extracting one loop from base element: " + ex.Message + ex.StackTrace);
                }
            }
            return results;
        }
        /// <summary>
        /// Flattens each sketch profile CurveArray to elevation 0, builds a CurveLoop from it, and
        /// groups the loops into outer loops with their holes. Each group becomes a list whose
        /// first Loop is the outer one with positive area followed by its holes with negative area;
        /// a group whose outer loop is degenerate becomes an empty list. Throws when no group is
        /// found.
        /// </summary>
        private List<List<Loop>> GetBaseElementLoops(CeilingAndFloor baseElement)
        {
            var curveLoopGroups = CurveLoopsGroupingService
                                    .GetFlattenGroupByCurveLoop(GetBaseElementSketch(baseElement)
                                                                .Profile.Cast<CurveArray>()
                                                                .Select(x => x.Cast<Curve>().Select(a => a.ChangeCurveElevation(0)).ToCurveLoop(false, true)), x => x,
                                                                true, false);
            if (curveLoopGroups.Count == 0) throw new Exception($"Can not get the boundary of element '{baseElement.Id}'");
            return curveLoopGroups.Select(x => ConvertCurveLoopGroupToLoops(x).ToList()).ToList();
        }

        /// <summary>
        /// Only Floor and Toposolid sketches are supported; any other CeilingAndFloor throws.
        /// Returns null if the id does not resolve to a Sketch.
        /// </summary>
        private Sketch GetBaseElementSketch(CeilingAndFloor baseElement)
        {
            ElementId sketchId;
            if (baseElement is Floor flr) sketchId = flr.SketchId;
            else if (baseElement is Toposolid tpslid) sketchId = tpslid.SketchId;
            else throw new Exception($"Can not the the sketch of element '{baseElement.Id}'");

            return baseElement.Document.GetElement(sketchId) as Sketch;
        }

        /// <summary>
        /// Orients the outer loop to positive area and every hole to negative area, the signs
        /// GroupLoops later uses to tell them apart. If the outer loop is degenerate, its holes are
        /// dropped with it.
        /// </summary>
        private IEnumerable<Loop> ConvertCurveLoopGroupToLoops(CurveLoopGroup<CurveLoop> group)
        {
            var mainLoop = new Loop(group.MainLoopObject);
            mainLoop = EnsureLoopDirection(mainLoop, true);
            if (mainLoop == null) return Enumerable.Empty<Loop>();
            var innerLoops = group.InnerGroups.Select(x => new Loop(x.MainLoopObject)).Select(x => EnsureLoopDirection(x, false)).Where(x => x != null);
            return mainLoop.ToEnumerable().Concat(innerLoops);
        }

        /// <summary>
        /// For every hole, checks each vertex against the outer loop and the other holes; a vertex
        /// closer than minClearance to any of their segments is moved 0.0013 sideways, and both
        /// curves meeting there are reshaped to the new point. The outer loop's vertices are never
        /// moved. Example: a corner where the previous line runs along +X and the next along +Y
        /// gives the sum (1, 1, 0), turned to (-1, 1, 0) and scaled to about (-0.00092, 0.00092,
        /// 0).
        /// </summary>
        private void CleanupCurveLoopGroup(CurveLoopGroup<Loop> group)
        {
            var loops = group.MainLoopObject.ToEnumerable().Concat(group.InnerGroups.Select(x => x.MainLoopObject)).ToArray();
            // Direction at the start of a curve; for a non-line it uses the chord to the point at
            // 10% of the normalized parameter, not an exact derivative.
            XYZ GetStartTangent(Curve curve)
            {
                if (curve is Line line) return (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
                var startPoint = curve.GetEndPoint(0);
                var nextPoint = curve.Evaluate(0.1, true);
                return (nextPoint - startPoint).Normalize();
            }
            // Same approximation at the end, using the chord from the point at 90%.
            XYZ GetEndTangent(Curve curve)
            {
                if (curve is Line line) return (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
                var preParam = curve.Evaluate(0.9, true);
                var endPoint = curve.GetEndPoint(1);
                return (endPoint - preParam).Normalize();
            }
            // Holes are visited from last to first; since the loops array holds the same loop
            // objects, curves reshaped for earlier holes are already in place when later holes are
            // checked.
            for (int i = group.InnerGroups.Count - 1; i >= 0; i--)
            {
                var working = group.InnerGroups[i];
                var workingLoop = working.MainLoopObject;
                foreach (var node in workingLoop.GetAllNodes())
                {
                    var point = node.Point;
                    foreach (var otherLoop in loops)
                    {
                        if (otherLoop == workingLoop) continue;
                        var da = otherLoop.GetAllSegments().Any(segment =>
                        {
                            return segment.Curve.Distance(point) < minClearance;
                        });
                        if (da)
                        {
                            // PreviousNode.NextSegment is used as the segment ending at this
                            // vertex, and NextSegment as the one starting at it.
                            var prevCurve = node.PreviousNode.NextSegment.Curve;
                            var curve = node.NextSegment.Curve;
                            // Adding the incoming curve's end tangent to the outgoing curve's
                            // start tangent averages the direction through the vertex; the quarter
                            // turn then makes the shift perpendicular to it.
                            var dir = GetEndTangent(prevCurve) + GetStartTangent(curve);
                            dir = rotate90Transform.OfVector(dir).Normalize() * 0.0013;
                            var newPointPos = point + dir;
                            prevCurve = prevCurve.AlignScaleEndPoint(newPointPos);
                            node.PreviousNode.NextSegment.SetCurve(prevCurve);
                            curve = curve.AlignScaleStartPoint(newPointPos);
                            node.NextSegment.SetCurve(curve);
                            // One nearby loop is enough, so each vertex is moved at most once.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits each loop into non-crossing loops, drops those below minLoopArea, and sorts the
        /// rest by sign: a positive area starts a new region, a negative area is a hole candidate.
        /// Each hole is attached to the first region in list order that contains it; a hole outside
        /// every region is discarded.
        /// </summary>
        private List<CurveLoopGroup<Loop>> GroupLoops(List<Loop> loops)
        {
            var mainLoops = new List<CurveLoopGroup<Loop>>();
            var cutLoops = new List<Loop>();
            foreach (var loop in loops.SelectMany(x => x.DivideIntoNonCrossingLoops()))
            {
                var area = loop.CalculareArea();
                if (Math.Abs(area) < minLoopArea) continue;
                if (area > 0) mainLoops.Add(new CurveLoopGroup<Loop>(loop));
                else cutLoops.Add(loop);
            }

            while (cutLoops.Count > 0)
            {
                // Candidates are taken from the end of the list, and each one is removed whether
                // or not a region took it.
                var working = cutLoops.Last();
                var foundMainloop = false;
                foreach (var mainLoop in mainLoops)
                {
                    foreach (var point in working.GetAllNodes().Select(x => x.Point))
                    {
                        // Only the first vertex not within minClearance of this loop's boundary
                        // decides: inside attaches the hole, while a negative result skips to the
                        // next region. If every vertex lies on the boundary, this region is not
                        // chosen.
                        var pos = mainLoop.MainLoopObject.CheckPointLocation(point, minClearance);
                        if (pos == 0) continue;   // the point is on the loop line, pass to next point
                        if (pos > 0)  
                        {
                            // the point is inside a main loop, put it as its inner loop
                            foundMainloop = true;
                            mainLoop.InnerGroups.Add(new CurveLoopGroup<Loop>(working));
                            break;
                        }
                        break;
                    }
                    if (foundMainloop) break;
                }
                cutLoops.RemoveAt(cutLoops.Count - 1);
            }
            return mainLoops;
        }
        /// <summary>
        /// Reverses the loop in place when needed and returns the same object, or null when
        /// IsAlmostEqual treats the area as zero within minLoopArea. Passing true leaves a positive
        /// area, false a negative one.
        /// </summary>
        private Loop EnsureLoopDirection(Loop loop, bool isClockwise)
        {
            var area = loop.CalculareArea();
            if (area.IsAlmostEqual(0, minLoopArea)) return null;
            if (isClockwise)
            {
                if (area < 0) loop.Reverse();
            }
            else
            {
                if (area > 0) loop.Reverse();
            }
            return loop;
        }

        /// <summary>
        /// Collects Opening elements that depend on the base element plus the shaft openings found
        /// near it, flattens each sketch profile to elevation 0, and returns them as positive-area
        /// Loops for cutting. Openings without a sketch and degenerate loops are skipped.
        /// </summary>
        private IList<Loop> GetOpeningLoops(CeilingAndFloor baseElement)
        {
            var shaftOpenings = GetRelatedShaftOpenings(baseElement);
            return baseElement.GetDependentElements(openingElementFilter).Select(baseElement.Document.GetElement)
                              .OfType<Opening>()
                              .Concat(shaftOpenings)
                              .Select(GetOpeningSketch).Where(x => x != null)
                              .SelectMany(x => x.Profile.Cast<CurveArray>())
                              .Select(x => x.Cast<Curve>().Select(crv => crv.ChangeCurveElevation(0)))
                              .Select(x => x.ToCurveLoop(false, true))
                              .Select(x => new Loop(x))
                              .Select(x => EnsureLoopDirection(x, true))
                              .Where(x => x != null).ToArray();
        }

        private Sketch GetOpeningSketch(Opening opening)
        {
            var sketch = opening.Document.GetElement(opening.SketchId);
            return sketch as Sketch;
        }

        /// <summary>
        /// Finds shaft openings by category whose bounding boxes meet the model bounding box of the
        /// base element (get_BoundingBox with a null view), so this is a box test, not an exact
        /// overlap of shapes.
        /// </summary>
        private Opening[] GetRelatedShaftOpenings(CeilingAndFloor baseElement)
        {
            var doc = baseElement.Document;
            var boundingBox = baseElement.get_BoundingBox(null);
            var bboxIntersectFilter = new BoundingBoxIntersectsFilter(new Outline(boundingBox.Min, boundingBox.Max));
            return new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ShaftOpening)
                                                    .WherePasses(bboxIntersectFilter).OfType<Opening>()
                                                    .ToArray();
        }

        /// <summary>
        /// Sorts loops by absolute area, smallest first, and gives each one as parent the smallest
        /// larger loop that contains it. Walking from largest to smallest, a loop with no parent,
        /// or whose parent was taken as a cut, becomes a profile and takes its direct children as
        /// cuts. Example: outer A, hole B in A and island C in B sort as C, B, A; C's parent is B
        /// and B's is A, giving (A, [B]) and then (C, []).
        /// </summary>
        private List<(IEnumerable<Curve> profile, List<IEnumerable<Curve>> outerBoundaries)> GroupCurveLoops(IEnumerable<IEnumerable<Curve>> loops)
        {
            var loopList = loops.Select(x => x.ToCurveLoop(false, true))
                                .OrderBy(x => Math.Abs(x.CalculateApproximateArea()))
                                .ToList();
            // index[i] holds the position of loop i's parent in loopList, or -1 when no larger
            // loop contains it.
            var index = new int[loopList.Count];
            for (int i = 0; i < loopList.Count; i++)
            {
                var loop1 = loopList[i];
                var parentIndex = -1;
                for (int j = i + 1; j < loopList.Count; j++)
                {
                    var loop2 = loopList[j];
                    var loc = 0;
                    foreach (var curve in loop1)
                    {
                        // Containment is judged by the first curve start point not within 0.005 of
                        // loop2's curves.
                        var location = PointInCurveLoop.PointLocationInCurveLoop(curve.GetEndPoint(0), loop2, 0.005);
                        if (location == 0) continue;
                        loc = location;
                        break;
                    }
                    // Only a clearly inside point (location 1) makes a parent; a loop lying
                    // entirely on loop2's curves gets no parent from it.
                    if (loc == 1)
                    {
                        parentIndex = j;
                        break;
                    }
                }
                index[i] = parentIndex;
            }
            var result = new List<(IEnumerable<Curve> profile, List<IEnumerable<Curve>> outerBoundaries)>();
            for (int i = loopList.Count - 1; i >= 0; i--)
            {
                var parent = index[i];
                // A nulled parent means that loop was used as a cut, so this loop sits inside a
                // hole and starts a new profile.
                if (parent < 0 || loopList[parent] == null)
                {
                    // this is the profile
                    var profile = loopList[i];
                    var cutProfiles = new List<IEnumerable<Curve>>();
                    for (int j = i - 1; j >= 0; j--)
                    {
                        if (index[j] != i || loopList[j] == null) continue;
                        // this is outer profile of the profile
                        cutProfiles.Add(loopList[j]);
                        // Nulling marks the child as used, which later lets its own children
                        // become profiles.
                        loopList[j] = null;
                    }
                    result.Add((profile, cutProfiles));
                }
            }
            return result;
        }
    }
}
