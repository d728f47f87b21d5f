/*
 * Turns a set of polygon loops into outer loops, each paired with the inner loops it directly
 * contains, after merging and cleaning them. Execute unions the input with Clipper and runs every
 * result loop through FixOverlappingSegments, which merges near-equal neighbours and removes thin
 * back-and-forth spikes. It then runs TryFixingSelfIntersectingPath, which pushes pinched vertices
 * apart or splits the loop at the pinch, and groups the loops by containment. Each group is
 * snapped so that near-coincident edges share vertices, then unioned, cleaned and grouped again.
 * Snapping and splitting edit PathD lists in place, and the single tolerance passed through every
 * step decides what counts as touching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZENBERA.Clipper2Lib;
using DA.Common.Services;

namespace ZENBERA.Revit.ShadowFinder
{
    internal class PathsGroupingService
    {
        /// <summary>
        /// Defaults for the tolerance and the Clipper decimal precision, used when the constructor
        /// is given no values.
        /// </summary>
        private const double closePointTolerance = 0.002560265;
        private const int clipperPrecision = 6;

        /// <summary>
        /// Execute reads this new PathsD only through the first union, so the caller's loops are
        /// not edited.
        /// </summary>
        private readonly PathsD paths;
        private readonly int initialUnionClipperPrecision;
        private readonly double tolerance;
        /// <summary>
        /// Keyed by path; the factory marks a path whose signed area from Helpers.GetArea is
        /// negative, and SnapSegments hands that flag to PoinOnPathInfo as the path's orientation.
        /// </summary>
        private readonly MemoryCache<PathD, bool> cache_PathCCW;

        public PathsGroupingService(IEnumerable<PathD> paths, int initialUnionClipperPrecision = clipperPrecision, double tolerance = closePointTolerance)
        {
            this.paths = new PathsD(paths);
            this.initialUnionClipperPrecision = initialUnionClipperPrecision;
            this.tolerance = tolerance;
            this.cache_PathCCW = new MemoryCache<PathD, bool>(x => Helpers.GetArea(x) < 0);
        }

        /// <summary>
        /// Returns one tuple per outer loop, holding that loop and its inner loops. Snapping and
        /// the second union run per group, so a single group from the first grouping can come back
        /// as several groups.
        /// </summary>
        public List<(PathD, List<PathD>)> Execute()
        {
            // A NonZero union merges overlapping input loops into outer boundaries and holes,
            // given as separate paths and rounded to initialUnionClipperPrecision decimal places.
            var p = Clipper.Union(paths, null, FillRule.NonZero, initialUnionClipperPrecision);

            List<PathD> allPaths = new List<PathD>();

            // Loops that FixOverlappingSegments returns as null, because they have fewer than
            // three vertices or almost zero area, are dropped. TryFixingSelfIntersectingPath adds
            // the loop, or the pieces it splits it into, to allPaths, or adds nothing if the loop
            // degenerates.
            foreach (var x in p.Select(x=>FixOverlappingSegments(x, tolerance)).Where(x=>x!=null))
            {
                TryFixingSelfIntersectingPath(x, tolerance, ref allPaths);
            }

            // See Group_MainLoop_InnerLoops for how loops nested more than one level deep are
            // placed.
            var q = Group_MainLoop_InnerLoops(allPaths, tolerance);

            List<(PathD, List<PathD>)> result = new List<(PathD, List<PathD>)>();

            foreach (var (main, inners) in q)
            {
                // Snapping edits the PathD objects in place, so main and the entries of inners
                // change as well. The ref locals only carry the same references.
                PathD new_main = main;
                for (int j = 0; j < inners.Count; j++)
                {
                    var inner = inners[j];
                    SnapSegments(ref new_main, ref inner, tolerance);
                }

                // Each pair of inner loops is snapped once, so holes that lie close together also
                // end up with shared vertices before the union.
                for (int i = 0; i < inners.Count - 1; i++)
                {
                    var innerA = inners[i];
                    for (int j = i + 1; j < inners.Count; j++)
                    {
                        var innerB = inners[j];
                        SnapSegments(ref innerA, ref innerB, tolerance);
                    }
                }

                // A union of the snapped loops, at 6 decimal places, joins shapes that now share
                // vertices. Its output goes through the same cleanup and grouping as the first
                // pass, and every group it yields is appended.
                var t = Clipper.Union(new PathsD(new[] { new_main }.Concat(inners)), null, FillRule.NonZero, 6);

                // Reset so that each group's second pass starts only from that group's own union.
                allPaths = new List<PathD>();

                foreach (var x in t.Select(x => FixOverlappingSegments(x, tolerance)).Where(x => x != null))
                {
                    TryFixingSelfIntersectingPath(x, tolerance, ref allPaths);
                }

                {
                    var s = Group_MainLoop_InnerLoops(allPaths, tolerance);
                    result.AddRange(s);
                }
            }

            return result;
        }

        /// <summary>
        /// Compares every edge of path_A with every edge of path_B, wrapping from the last vertex
        /// to the first. When two contact points within tolerance describe an overlap along a
        /// stretch, each contact point is written to both paths as the midpoint between the point
        /// and its projection. Count is read on every pass, so edges created by insertions are
        /// visited too.
        /// </summary>
        private void SnapSegments(ref PathD path_A, ref PathD path_B, double tolerance)
        {
            var isPathA_CCW = this.cache_PathCCW.Get(path_A);
            var isPathB_CCW = this.cache_PathCCW.Get(path_B);

            for (int i = 0; i < path_A.Count; i++)
            {
                for (int j = 0; j < path_B.Count; j++)
                {
                    var A0_Index = i;
                    var A1_Index = GetIndex(path_A, i + 1);

                    var A0 = path_A[A0_Index];
                    var A1 = path_A[A1_Index];

                    var B0_Index = j;
                    var B1_Index = GetIndex(path_B, j + 1);

                    var B0 = path_B[B0_Index];
                    var B1 = path_B[B1_Index];

                    List<PointSegmentIntersectionInfo> intersections = new List<PointSegmentIntersectionInfo>();
                    // The ends of the A edge are tested first. Their A factor is fixed at 0 or 1,
                    // and the B factor is where the projection falls along B0→B1.
                    if (A0.IsCloseToLine(from: B0, to: B1, tolerance, out PointD A0_Proj) is double B_f1)
                    {
                        intersections.Add(new PointSegmentIntersectionInfo(PointOnPathA: new PoinOnPathInfo(PathA: path_A, IsPathA_CCW: isPathA_CCW, A0_Index: A0_Index, A1_Index: A1_Index, A_factor: 0),
                                                                           PointOnPathB: new PoinOnPathInfo(PathA: path_B, IsPathA_CCW: isPathB_CCW, A0_Index: B0_Index, A1_Index: B1_Index, A_factor: B_f1),
                                                                           (A0_Proj.Add(A0).Multiply(0.5))
                                                        ));
                    }

                    if (A1.IsCloseToLine(from: B0, to: B1, tolerance, out PointD A1_Proj) is double B_f2)
                    {
                        intersections.Add(new PointSegmentIntersectionInfo(PointOnPathA: new PoinOnPathInfo(PathA: path_A, IsPathA_CCW: isPathA_CCW, A0_Index: A0_Index, A1_Index: A1_Index, A_factor: 1),
                                                                           PointOnPathB: new PoinOnPathInfo(PathA: path_B, IsPathA_CCW: isPathB_CCW, A0_Index: B0_Index, A1_Index: B1_Index, A_factor: B_f2),
                                                                           (A1_Proj.Add(A1).Multiply(0.5))
                                        ));
                    }

                    // When both ends of A lie on B, the overlap is fully described, so the ends of
                    // B are not tested.
                    if (intersections.Count == 2)
                    {
                        SnapPointsOnPaths(intersections);
                    }
                    else
                    {
                        // Otherwise the ends of B are tested against the A edge. One A end and one
                        // B end touching, or both B ends touching, can give the two points of a
                        // partial overlap.
                        if (B0.IsCloseToLine(from: A0, to: A1, tolerance, out PointD B0_Proj) is double A_f1)
                            intersections.Add(new PointSegmentIntersectionInfo(PointOnPathA: new PoinOnPathInfo(PathA: path_A, IsPathA_CCW: isPathA_CCW, A0_Index: A0_Index, A1_Index: A1_Index, A_factor: A_f1),
                                                                           PointOnPathB: new PoinOnPathInfo(PathA: path_B, IsPathA_CCW: isPathB_CCW, A0_Index: B0_Index, A1_Index: B1_Index, 0),
                                                                           (B0_Proj.Add(B0).Multiply(0.5))
                                        ));

                        if (B1.IsCloseToLine(from: A0, to: A1, tolerance, out PointD B1_Proj) is double A_f2)
                            intersections.Add(new PointSegmentIntersectionInfo(PointOnPathA: new PoinOnPathInfo(PathA: path_A, IsPathA_CCW: isPathA_CCW, A0_Index: A0_Index, A1_Index: A1_Index, A_factor: A_f2),
                                                                           PointOnPathB: new PoinOnPathInfo(PathA: path_B, IsPathA_CCW: isPathB_CCW, A0_Index: B0_Index, A1_Index: B1_Index, 1),
                                                                           (B1_Proj.Add(B1).Multiply(0.5))
                                        ));

                        // A shared endpoint can be found from both sides, each time reporting the
                        // same pair of factors, such as (0, 0). Dropping the copy lets the count
                        // come out at exactly 2.
                        RemoveDuplicatedIntersections(ref intersections);

                        // A single contact, such as a crossing or a corner touch, or three or more
                        // contacts, leaves both paths unchanged.
                        if (intersections.Count == 2)
                        {
                            SnapPointsOnPaths(intersections);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A point on Index0 is written first, and the rest in descending factor order, so an
        /// insertion at Index1 does not shift an index that a later write relies on; on the closing
        /// edge Index1 is 0, where an insertion shifts every vertex.
        /// </summary>
        private void SnapPointsOnPaths(List<PointSegmentIntersectionInfo> intersections)
        {
            // Example on edge 3→4 with factors 1 and 0.4: writing index 4 first and then inserting
            // at 4 leaves the updated old vertex at 5. Inserting first would push that vertex to
            // 5, and the later write at 4 would overwrite the inserted point.
            foreach (var x in intersections.OrderBy(x => x.PointOnPathA.Factor != 0).ThenByDescending(x => x.PointOnPathA.Factor))
            {
                x.PointOnPathA.SetPoint(x.Point);
            }

            // Path B is written in its own order, since the same contact points carry different
            // factors on B than on A.
            foreach (var x in intersections.OrderBy(x => x.PointOnPathB.Factor != 0).ThenByDescending(x => x.PointOnPathB.Factor))
            {
                x.PointOnPathB.SetPoint(x.Point);
            }
        }

        /// <summary>
        /// Entries are compared by their two factors only. The inner loop runs backwards so that
        /// RemoveAt does not skip the next entry, and the first of each set of equal entries is
        /// kept.
        /// </summary>
        private void RemoveDuplicatedIntersections(ref List<PointSegmentIntersectionInfo> intersections)
        {
            for (int i = 0; i < intersections.Count - 1; i++)
            {
                var A = intersections[i];
                for (int j = intersections.Count - 1; j >= i+1; j--)
                {
                    if (A.Equals(intersections[j]))
                    {
                        intersections.RemoveAt(j);
                    }
                }
            }
        }

        /// <summary>
        /// One contact point on one path: the edge Index0→Index1 and the factor along it, where the
        /// code treats 0 and 1 as the two endpoints.
        /// </summary>
        private class PoinOnPathInfo
        {
            public PathD Path { get; set; }

            public bool Is_CCW { get; set; }

            public int Index0 { get; set; }

            public int Index1 { get; set; }

            public double Factor { get; set; }

            public PoinOnPathInfo(PathD PathA, bool IsPathA_CCW, int A0_Index, int A1_Index, double A_factor)
            {
                this.Path = PathA;
                this.Is_CCW = IsPathA_CCW;
                this.Index0 = A0_Index;
                this.Index1 = A1_Index;
                this.Factor = A_factor;
            }

            /// <summary>
            /// A factor of 0 or 1 overwrites that endpoint vertex. Any other factor inserts a new
            /// vertex at Index1 and returns true because the path has grown. On the closing edge
            /// Index1 is 0, so the vertex goes to the front of the list, which still lies between
            /// the last and the first vertex.
            /// </summary>
            public bool SetPoint(PointD intersectionPoint)
            {
                if (this.Factor == 0)
                {
                    this.Path[Index0] = intersectionPoint;
                    return false;
                }
                else if (this.Factor == 1)
                {
                    this.Path[Index1] = intersectionPoint;
                    return false;
                }
                else
                {
                    this.Path.Insert(Index1, intersectionPoint);
                    return true;
                }
            }

            public PointD? TryMovePointInward(PointD intersectionPoint, double movingDistance)
            {
                PointD vector;
                if (this.Factor == 0)
                {
                    vector = this.Path.FindInwardBisectorVector(Index0, Is_CCW);
                }
                else if (this.Factor == 1)
                {
                    vector = this.Path.FindInwardBisectorVector(Index1, Is_CCW);
                }
                else
                {
                    vector = Path[Index1].Subtract(Path[Index0]).GetPerpendicularVector(Is_CCW).Normalize();
                }

                var movedPlace = intersectionPoint.Add(vector.Multiply(movingDistance));

                var sbRes = Clipper.PointInPolygon(movedPlace, this.Path, 2);
                if (sbRes == PointInPolygonResult.IsOutside)
                    return default(PointD?);

                if (this.Factor == 0)
                {
                    this.Path[Index0] = movedPlace;
                    return movedPlace;
                }
                else if (this.Factor == 1)
                {
                    this.Path[Index1] = movedPlace;
                    return movedPlace;
                }
                else
                {
                    this.Path.Insert(Index1, movedPlace);
                    return movedPlace;
                }
            }
        }

        /// <summary>
        /// One contact between two edges: where it falls on each path, and the single point written
        /// to both.
        /// </summary>
        private class PointSegmentIntersectionInfo
        {
            public PoinOnPathInfo PointOnPathA { get; set; }

            public PoinOnPathInfo PointOnPathB { get; set; }

            public PointD Point { get; set; }

            public PointSegmentIntersectionInfo(PoinOnPathInfo PointOnPathA, PoinOnPathInfo PointOnPathB, PointD midPoint)
            {
                this.PointOnPathA = PointOnPathA;
                this.PointOnPathB = PointOnPathB;
                this.Point = midPoint;
            }

            /// <summary>
            /// Only the two factors are compared, which is enough within one edge pair, where both
            /// entries refer to the same two edges.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                var otherPointSegment = obj as PointSegmentIntersectionInfo;
                if (otherPointSegment == null)
                    return false;

                return this.PointOnPathA.Factor == otherPointSegment.PointOnPathA.Factor
                    && this.PointOnPathB.Factor == otherPointSegment.PointOnPathB.Factor;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// Loops are ranked by absolute area, largest first, and loops no larger than tolerance²/2
        /// are dropped; with tolerance 0.01 that limit is 0.00005. A loop that contains another has
        /// the larger area, so each loop only checks the loops ranked before it.
        /// </summary>
        private List<(PathD MainPath, List<PathD> Inners)> Group_MainLoop_InnerLoops(List<PathD> allPaths, double tolerance)
        {
            var minArea = tolerance * tolerance / 2;
            var pathsOrdered = allPaths
                .Select(x => (x, area: Math.Abs(Helpers.GetArea(x)))).Where(x => x.area > minArea)
                .OrderByDescending(x => x.area).Select(x => x.x)
                .ToArray();

            // set marks loops already placed in a group. The map holds each loop's smallest
            // container, or -1 if there is none. Entry 0 is never a candidate inner loop, and its
            // value is never read.
            bool[] set = new bool[pathsOrdered.Length];
            int[] map_innersToMain_indexes = new int[pathsOrdered.Length];

            // For each loop, the search walks larger loops from the nearest in size outward. The
            // first containing loop found, the smallest, wins. Only the first vertex that is not on
            // the boundary decides the result.
            for (int i = pathsOrdered.Length - 1; i >= 1; i--)
            {
                map_innersToMain_indexes[i] = -1;
                var inner = pathsOrdered[i];
                for (int j = i - 1; j >= 0; j--)
                {
                    var main = pathsOrdered[j];

                    for (int k = 0; k < inner.Count; k++)
                    {
                        // IsOn means the vertex lies on main's boundary, so the next vertex is
                        // tried. If every vertex lies on the boundary, this main is passed over.
                        var p = Clipper.PointInPolygon(inner[k], main, 6);
                        if (p == PointInPolygonResult.IsInside)
                        {
                            map_innersToMain_indexes[i] = j;
                            break;
                        }
                        else if (p == PointInPolygonResult.IsOutside)
                        {
                            break;
                        }
                    }
                    if (map_innersToMain_indexes[i] != -1)
                        break;
                }
            }

            List<(PathD, List<PathD>)> results = new List<(PathD MainPath, List<PathD> Inners)>();
            for (int i = 0; i < pathsOrdered.Length; i++)
            {
                if (!set[i])
                {
                    var main = pathsOrdered[i];
                    set[i] = true;
                    List<PathD> inners = new List<PathD>();
                    for (int j = i + 1; j < pathsOrdered.Length; j++)
                    {
                        if (set[j] == false && map_innersToMain_indexes[j] == i)
                        {
                            inners.Add(pathsOrdered[j]);
                            set[j] = true;
                        }
                    }
                    results.Add((main, inners));
                }
            }

            return results;
        }

        private (PathD, List<PathD>) FixOverLappingSegments((PathD, List<PathD>) group, double tolerance) 
        {
            var res0 = FixOverlappingSegments(group.Item1, tolerance);
            if (res0 == null)
                return (res0, null);

            var res1 = group.Item2.Select(x=>FixOverlappingSegments(x, tolerance)).Where(x=>x != null).ToList();

            return (res0, res1);
        }

        /// <summary>
        /// Works on a copy, so the input path is left unchanged. Returns null when fewer than three
        /// vertices remain after merging near-equal neighbours, or when the area is almost zero.
        /// </summary>
        PathD FixOverlappingSegments(PathD path, double tolerance)
        {
            PathD new_path0 = new PathD(path);

            // Runs backwards, so that RemoveAt only shifts vertices that have already been
            // checked.
            for (int i = new_path0.Count - 1; i >= 0; i--)
            {
                var p1 = new_path0.GetItemAt(i + 1);

                if (new_path0[i].IsEqual(p1, tolerance))
                {
                    new_path0.RemoveAt(i);
                }
            }

            if (new_path0.Count < 3)
                return null;

            var area = Helpers.GetArea(new_path0);

            if (area.IsAlmostEqual(0))
                return null;

            // Each vertex and the next two form a corner A0, A1, A2. When A0 lies close to A1→A2,
            // or A2 lies close to A0→A1, the edges fold back over each other and A1 is a spike
            // tip, so A1 is removed and the surviving end moves to a midpoint.
            for (int i0 = new_path0.Count - 1; i0 >= 0; i0--)
            {
                // Removing up to two vertices, possibly wrapped ones at 0 and 1, can shrink the
                // list below i0. For example, with 5 vertices and i0 = 4, dropping indexes 0 and 1
                // leaves 3, so i0 = 3 is skipped.
                if (i0 >= new_path0.Count)
                    continue;

                var A0_Index = i0;
                var A1_Index = GetIndex(new_path0, i0 + 1);
                var A2_Index = GetIndex(new_path0, i0 + 2);

                var A0 = new_path0[A0_Index];
                var A1 = new_path0[A1_Index];
                var A2 = new_path0[A2_Index];

                List<int> indexes_to_remove = new List<int>();
                if (A0.IsCloseToLine(from: A1, to: A2, tolerance, out PointD A0_Proj) is double B_f1)
                {
                    if (B_f1 == 0)
                    {
                        new_path0[A0_Index] = A0.Add(A1).Multiply(0.5);
                        indexes_to_remove.Add(A1_Index);
                    }
                    else if (B_f1 == 1)
                    {
                        // Factor 1 means A0 lies on A2, so the path runs out to A1 and straight
                        // back. A0 takes the midpoint of A0 and A2, and both A1 and A2 are
                        // removed.
                        new_path0[A0_Index] = A0.Add(A2).Multiply(0.5);
                        indexes_to_remove.Add(A1_Index);
                        indexes_to_remove.Add(A2_Index);
                    }
                    else
                    {
                        new_path0[A0_Index] = A0.Add(A0_Proj).Multiply(0.5);
                        indexes_to_remove.Add(A1_Index);
                    }
                }
                else if (A2.IsCloseToLine(from: A0, to: A1, tolerance, out PointD A2_Proj) is double A_f2)
                {//A2 is near segment AO--> A1
                    if (A_f2 == 0)
                    {
                        //A2 is near A0
                        new_path0[A0_Index] = A0.Add(A2).Multiply(0.5);
                        indexes_to_remove.Add(A2_Index);
                        indexes_to_remove.Add(A1_Index);
                    }
                    else if (A_f2 == 1)
                    {
                        //A2 is near A1
                        new_path0[A2_Index] = A2.Add(A1).Multiply(0.5);
                        indexes_to_remove.Add(A1_Index);
                    }
                    else
                    {
                        new_path0[A2_Index] = A2.Add(A2_Proj).Multiply(0.5);
                        indexes_to_remove.Add(A1_Index);
                    }
                }

                if (indexes_to_remove.Count > 0)
                {
                    // Descending order keeps a lower index valid after a higher one is removed,
                    // including when A1 or A2 wrapped to 0 or 1.
                    foreach (var i in indexes_to_remove.OrderByDescending(x => x))
                        new_path0.RemoveAt(i);
                }
            }
            return new_path0;
        }

        /// <summary>
        /// Wraps an index into 0..Count-1 by adding or subtracting Count until it fits; with 5
        /// items, 7 becomes 2 and -1 becomes 4.
        /// </summary>
        int GetIndex<T>(IList<T> list, int index)
        {
            if (index < 0)
            {
                do { index = list.Count + index; }
                while (index < 0);
                return index;
            }
            else if (index >= list.Count)
            {
                do { index = index - list.Count; }
                while (index >= list.Count);
                return index;
            }
            else
                return index;
        }

        /// <summary>
        /// Unlike FixOverlappingSegments, this edits path in place. It looks for a vertex within
        /// tolerance of an edge not attached to it, where the loop pinches. It first tries to move
        /// that vertex, then its contact point on the edge, inward. If neither move lands inside
        /// the loop, it splits the loop at the pinch and recurses on both pieces. A loop with fewer
        /// than three vertices or almost zero area is dropped without being added to results.
        /// </summary>
        private void TryFixingSelfIntersectingPath(PathD path, double tolerance, ref List<PathD> results)
        {
            for (int i = path.Count - 1; i >= 0; i--)
            {
                var p1 = path.GetItemAt(i + 1);

                if (path[i].IsEqual(p1, tolerance))
                {
                    path.RemoveAt(i);
                }
            }

            if (path.Count < 3)
                return;

            var area = Helpers.GetArea(path);

            if (area.IsAlmostEqual(0))
                return;


            int v0_index = -1;
            int v1_index = -1;
            bool areIntersecting = false;
            bool area_is_neg = area < 0;

            // 1.1 × tolerance, for example 0.011 when the tolerance is 0.01.
            double movingDistance = tolerance * 1.1;

            for (int i = 0; i < path.Count; i++)
            {
                var p0 = path[i];
                for (int j = 0; j < path.Count; j++)
                {
                    var A0_Index = j;
                    var A1_Index = j + 1;

                    var A0 = path.GetItemAt(ref A0_Index);
                    var A1 = path.GetItemAt(ref A1_Index);

                    // Edges that start or end at vertex i are skipped, since a vertex always lies
                    // on its own edges.
                    if (A0_Index != i && A1_Index != i)
                    {
                        if (p0.IsCloseToLine(from: A0, to: A1, tolerance, out PointD point_on_segment) is double B_f1)
                        {
                            var mid_point = p0.Add(point_on_segment).Multiply(0.5);

                            {
                                // Vertex i is first placed at the midpoint between itself and its
                                // projection, then tried along the inward bisector. If the moved
                                // point is inside, the pinch is opened and the scan moves on to
                                // the next vertex.
                                path[i] = mid_point.Multiply(1);
                                p0 = path[i];

                                var vector = path.FindInwardBisectorVector(i, area_is_neg).Multiply(movingDistance);
                                var p0_moved = p0.Add(vector);

                                var sbRes = Clipper.PointInPolygon(p0_moved, path, 6);
                                if (sbRes == PointInPolygonResult.IsInside)
                                {
                                    path[i] = p0_moved;
                                    break;
                                }
                            }

                            // Otherwise the contact point on the edge becomes a vertex at the same
                            // midpoint. For factor 0 or 1 an endpoint is overwritten. On the
                            // closing edge the new vertex is appended, so no index shifts. On any
                            // other edge it is inserted at A1_Index, which moves vertex i up by
                            // one when i is at or after A1_Index.
                            v0_index = i;
                            if (B_f1 == 0)
                            {
                                v1_index = A0_Index;
                                path[A0_Index] = mid_point;
                            }
                            else if (B_f1 == 1)
                            {
                                v1_index = A1_Index;
                                path[A1_Index] = mid_point;
                            }
                            else if (A1_Index == 0)
                            {
                                path.Add(mid_point);
                                v1_index = path.Count - 1;
                                v0_index = i;
                            }
                            else
                            {
                                path.Insert(A1_Index, mid_point);
                                v1_index = A1_Index;
                                v0_index = i < A1_Index ? i : i + 1;
                            }


                            //fix v1_index - to be moved inward
                            var vector1 = path.FindInwardBisectorVector(v1_index, area_is_neg).Multiply(movingDistance);
                            var p1_moved = path[v1_index].Add(vector1);

                            var sbRes1 = Clipper.PointInPolygon(p1_moved, path, 6);
                            if (sbRes1 == PointInPolygonResult.IsInside)
                            {
                                path[v1_index] = p1_moved;
                                break;
                            }

                            // Neither vertex could be moved inside, so v0 and v1 now coincide at
                            // the midpoint and the loop is split there.
                            areIntersecting = true;
                            break;
                        }
                    }
                }
                if (areIntersecting)
                    break;
            }

            if (areIntersecting)
            {

                // Each piece keeps one of the two coincident vertices. Pieces with fewer than
                // three vertices are dropped, and the rest are checked again for further pinches.
                var (path1, path2) = SplitPath(path, v0_index, v1_index);

                if (path1.Count >= 3)
                    TryFixingSelfIntersectingPath(path1, tolerance, ref results);

                if (path2.Count >= 3)
                    TryFixingSelfIntersectingPath(path2, tolerance, ref results);
            }
            else
            {
                results.Add(path);
            }

        }

        /// <summary>
        /// Walks forward from startIndex, wrapping at the end, and collects vertices up to but not
        /// including endIndex. It then does the same from endIndex back to startIndex. Example: 6
        /// vertices with start 1 and end 4 give [1, 2, 3] and [4, 5, 0]. An index outside the path
        /// throws on the indexer, and the exception is logged and rethrown.
        /// </summary>
        private (PathD, PathD) SplitPath(PathD originalPath, int startIndex, int endIndex)
        {
            List<PointD> points = new List<PointD>();
            int i = startIndex;
            while (i != endIndex)
            {
                try
                {
                    points.Add(originalPath[i]);
                    i++;
                    if (i >= originalPath.Count)
                    {
                        i = 0;
                    }
                }
                catch (System.Exception ex)
                {
                    Serilog.Log.Logger.Error(ex, "Can not split loop");
                    throw;
                }
            }
            var path1 = new PathD(points);

            points = new List<PointD>();
            i = endIndex;
            while (i != startIndex)
            {
                try
                {

                    points.Add(originalPath[i]);
                    i++;
                    if (i >= originalPath.Count)
                    {
                        i = 0;
                    }
                }
                catch (System.Exception ex)
                {
                    Serilog.Log.Logger.Error(ex, "Can not split loop");
                    throw;
                }
            }

            var path2 = new PathD(points);
            return (path1, path2);
        }
    }
}
