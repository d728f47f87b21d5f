/*
 * Converts polygon outlines between Revit points, CurveLoops and Clipper2 PathD form, and cleans
 * PathD outlines before grouping them into outer boundaries with their holes. GroupPaths drives
 * the main flow. SplitSelfTouchingPath breaks each path where a vertex lies within tolerance of a
 * non-adjacent edge; it first tries to push the vertex inward with GetInterpolatedVertex and
 * splits with CreateAndSmoothPathsAtIntersectionPoints only when that fails. The pieces are then
 * sorted by area and nested by point-in-polygon tests, and inner loops are nudged away from each
 * other and from their outer loop. Orientation everywhere follows GetArea's sign, and several
 * methods edit the PathD or list they are given in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZENBERA.Clipper2Lib;

namespace ZENBERA.Revit.ShadowFinder {
    #region Helpers
    static class Helpers {
        private const double closePointTolerance = 0.0005120529999999999;
        /// <summary>
        /// Tolerance on each component of the cross product when TryJoinParallelSegments decides
        /// that three points are collinear.
        /// </summary>
        private const double precision = 0.000001;

        /// <summary>
        /// Offset length for pushing a vertex inward is three times the tolerance; for example
        /// 0.000512053 gives about 0.00153616.
        /// </summary>
        private static readonly Func<double, double> movingDistanceFunction = (x) => x * 1.5 * 2;

        /// <summary>
        /// Builds a closed loop of bound lines from an ordered outline and returns null when fewer
        /// than three distinct points remain or the loop doesn't close. It works on a copy of the
        /// input, so the caller's list isn't changed.
        /// </summary>
        public static CurveLoop? PointsToCurveLoop(this IList<XYZ> sourcePoints) {

            var orderedPoints = TryJoinParallelSegments(sourcePoints.ToList());
            int orderedPointCount = orderedPoints.Count;




            // Seeding with the last point drops the first point when it coincides with the last,
            // so the wrap-around segment is checked too. The last point may be appended a second
            // time, and the trimming below removes it.
            var lastUnprocessedPoint = orderedPoints[orderedPointCount - 1];
            var realPoints = new List<XYZ>() { lastUnprocessedPoint };
            for(int i = 0; i < orderedPointCount; i++) {
                var point = orderedPoints[i];
                if(!point.IsTooClose2D(lastUnprocessedPoint)) {
                    realPoints.Add(point);
                    lastUnprocessedPoint = point;
                }
            }

            // Trailing points too close to the first one would make a degenerate closing segment,
            // so they are removed until the two ends are apart.
            while(realPoints.Count > 0 && realPoints[0].IsTooClose2D(realPoints[realPoints.Count - 1])) {
                realPoints.RemoveAt(realPoints.Count - 1);
            }


            if(realPoints.Count < 3) {
                return null;
            }


            var resultCurveLoop = new CurveLoop();
            // Starting from the last point makes the first line the closing segment, so
            // consecutive lines share endpoints in order.
            lastUnprocessedPoint = realPoints[realPoints.Count - 1];
            for(int i = 0; i < realPoints.Count; i++) {
                var point = realPoints[i];
                resultCurveLoop.Append(Line.CreateBound(lastUnprocessedPoint, point));
                lastUnprocessedPoint = point;
            }

            if(resultCurveLoop.IsOpen()) {
                return null;
            }
            return resultCurveLoop;
        }

        /// <summary>
        /// Removes in place each middle point whose incoming and outgoing segments are parallel
        /// (same or opposite direction, or zero length), treating the list as closed. It walks
        /// backward so removals don't shift unvisited indices, and the point at index 0 is never
        /// removed. Example (0,0),(1,0),(2,0),(2,1): at index 1 both segments are (1,0) and the
        /// cross product is zero, so (1,0) goes and (0,0),(2,0),(2,1) remains.
        /// </summary>
        public static List<XYZ> TryJoinParallelSegments(List<XYZ> points) {
            if(points.Count < 3) {
                return points;
            }
            // lastP holds the next kept point after the current one. It starts at index 0 for the
            // wrap-around and moves only when a point is kept, so a run of collinear points
            // collapses against the surviving neighbour.
            var lastP = points[0];

            for(int i = points.Count - 1; i >= 1; i--) {
                var currentP = points[i];
                var otherP = points[i - 1];
                var v1 = (currentP - otherP);
                var v2 = lastP - currentP;
                var cross = v1.CrossProduct(v2);

                if(cross.X.IsAlmostEqual(0, precision) && cross.Y.IsAlmostEqual(0, precision) && cross.Z.IsAlmostEqual(0, precision)) {
                    points.RemoveAt(i);
                } else {
                    lastP = points[i];
                }
            }
            return points;
        }

        public static PathD PointsTo2DPathD(this IEnumerable<XYZ> points) {
            // Flattens each point to an x,y pair; Z is discarded.
            return Clipper.MakePath((points.SelectMany<XYZ, double>((x) => new double[] { x.X, x.Y })).ToArray());
        }

        /// <summary>
        /// Transforms all eight corners and takes their axis-aligned extents, so a rotation yields
        /// a box that encloses the rotated one. Only Min and Max of the input are read, and the
        /// result keeps the default Transform.
        /// </summary>
        public static BoundingBoxXYZ TransformBoundingBox(BoundingBoxXYZ boundingBox, Transform transform) {
            XYZ min = boundingBox.Min;
            XYZ max = boundingBox.Max;

            var transformedPoints = new XYZ[]
            {
                min,
                new XYZ(min.X, max.Y, min.Z),
                new XYZ(max.X, max.Y, min.Z),
                new XYZ(max.X, min.Y, min.Z),
                new XYZ(min.X, min.Y, max.Z),
                new XYZ(min.X, max.Y, max.Z),
                max,
                new XYZ(max.X, min.Y, max.Z)
            }.Select(x => transform.OfPoint(x)).ToArray();

            var xMin = transformedPoints.Min(p => p.X);
            var yMin = transformedPoints.Min(p => p.Y);
            var zMin = transformedPoints.Min(p => p.Z);

            var xMax = transformedPoints.Max(p => p.X);
            var yMax = transformedPoints.Max(p => p.Y);
            var zMax = transformedPoints.Max(p => p.Z);

            return new BoundingBoxXYZ() {
                Min = new XYZ(xMin, yMin, zMin),
                Max = new XYZ(xMax, yMax, zMax)
            };
        }

        /// <summary>
        /// Reverses a clockwise path in place and returns the same instance; returns null for a
        /// degenerate path whose area is near zero.
        /// </summary>
        public static PathD? EnsureCounterClockwise(PathD path) {
            var area = GetArea(path);
            if(area.IsAlmostEqual(0, 0.000000001)) {
                return null;
            }

            if(area < 0) {
                // PathD is already in counter-clockwise order
                return path;
            } else {
                // PathD is in clockwise order, reverse it
                path.Reverse();
                return path;
            }
        }

        /// <summary>
        /// Uses the trapezoid form of the shoelace formula over edges from the previous point to
        /// the current one, pairing index 0 with the last point. The unit square
        /// (0,0),(1,0),(1,1),(0,1) gives a sum of -2 and an area of -1, so counter-clockwise is
        /// negative.
        /// </summary>
        public static double GetArea(PathD path) {
            double sum = 0;
            int j = path.Count - 1; // The index of the previous point

            for(int i = 0; i < path.Count; i++) {
                PointD pi = path[j];
                PointD pj = path[i];

                sum += (pj.x - pi.x) * (pj.y + pi.y);

                j = i; // Update the previous point index
            }

            return sum / 2.0; // Signed area, negative for counter-clockwise order
        }

        /// <summary>
        /// Returns each kept outer path with the paths directly nested in it, and modifies the
        /// input paths by splitting them. A path inside a path that was itself taken as an inner
        /// loop gets no group there and becomes an outer path of its own.
        /// </summary>
        public static List<(PathD, List<PathD>)> GroupPaths(PathsD paths, double tolerance = 0.0005120529999999999) {
            // Smallest area kept is half the square of the tolerance, about 1.31e-7 for the
            // default.
            var minArea = tolerance * tolerance / 2;


            List<PathD> allPaths = new List<PathD>();


            paths.ForEach(p => { SplitSelfTouchingPath(p, tolerance, ref allPaths); });

            // Descending area order puts every possible container before what it contains, which
            // the parent search relies on.
            var orderedPaths = allPaths.Select(x => (value: x, area: Math.Abs(GetArea(x))))
                .OrderByDescending(x => x.area)
                .Where(x => x.area > minArea) // Remove very small paths
                .Select(x => x.value).ToArray();

            // Nudges each inner loop away from every other inner loop, changing the loops in place
            // and returning the same list.
            List<PathD> TryStandardizeInnerLoops(List<PathD> innerLoops, double tolerance) {
                for(int i = 0; i < innerLoops.Count; i++) {
                    PathD currentLoop = innerLoops[i];
                    for(int j = 0; j < innerLoops.Count; j++) {
                        if(i == j) {
                            continue;
                        }
                        NudgePointsCloseToPath(ref currentLoop, innerLoops[j], tolerance);
                    }
                }
                return innerLoops;
            }
            var processed = new bool[orderedPaths.Length];
            var parentIndices = new int[orderedPaths.Length];

            // Index 0 is the largest path and has no possible parent, so its entry stays 0 and is
            // never read as a child.
            for(int i = orderedPaths.Length - 1; i >= 1; i--) {
                parentIndices[i] = -1; // Initialize parent index to -1
                var current = orderedPaths[i];

                // Searching from j = i - 1 downward tests the smallest larger paths first, so the
                // first container found is the closest enclosing one.
                for(int j = i - 1; j >= 0; j--) {
                    var parent = orderedPaths[j];

                    // Check if any point of the current path is inside the parent path
                    for(int k = 0; k < current.Count; k++) {
                        // Only the first point that is clearly inside or outside decides. Points
                        // on the parent's edge are skipped, so a path whose points all lie on that
                        // edge gets no parent from it.
                        var pointStatus = Clipper.PointInPolygon(current[k], parent, 6);
                        if(pointStatus == PointInPolygonResult.IsInside) {
                            // Find the immediate parent with the smallest area
                            parentIndices[i] = j;
                            break; // Exit the loop after finding the first immediate parent
                        } else if(pointStatus == PointInPolygonResult.IsOutside) {
                            break; // Exit the loop if the point is outside
                        }
                    }
                    if(parentIndices[i] != -1) {
                        break;
                    }
                }
            }
            var result = new List<(PathD outer, List<PathD> inners)>();
            // Ascending order visits a parent before its children. A path already taken as an
            // inner loop is skipped, so its own children stay unprocessed and later start their
            // own groups.
            for(int i = 0; i < orderedPaths.Length; i++) {
                if(processed[i]) continue;

                var pathD = orderedPaths[i];
                processed[i] = true;

                List<PathD> innerLoops = new List<PathD>();
                for(int j = i + 1; j < orderedPaths.Length; j++) {
                    if(!processed[j] && parentIndices[j] == i) {
                        innerLoops.Add(orderedPaths[j]);
                        processed[j] = true; // Mark as processed
                    }
                }

                // Without inner loops, just add the outer path
                if(innerLoops.Count > 0) {
                    var standardizedInnerLoops = TryStandardizeInnerLoops(innerLoops, tolerance);
                    for(int j = 0; j < standardizedInnerLoops.Count; j++) {
                        var innerLoop = standardizedInnerLoops[j];
                        // Also pushes inner-loop vertices that lie near the outer path's edges
                        // inward.
                        NudgePointsCloseToPath(ref innerLoop, pathD, tolerance);
                    }

                    result.Add((pathD, standardizedInnerLoops));
                } else {

                    result.Add((pathD, innerLoops));
                }
            }

            return result;
        }
        /// <summary>
        /// Adds to results the pieces of the path that have no vertex within tolerance of a
        /// non-adjacent edge. Consecutive near-equal points are removed first. Pieces with fewer
        /// than three points or near-zero area are dropped without being added, and the path is
        /// edited in place.
        /// </summary>
        internal static void SplitSelfTouchingPath(PathD path, double tolerance, ref List<PathD> results) {
            for(int i = path.Count - 1; i >= 0; i--) {
                var nextPoint = path.GetItemAt(i + 1);
                if(path[i].IsEqual(nextPoint, tolerance)) {
                    path.RemoveAt(i);
                }
            }
            if(path.Count < 3) {
                return;
            }

            if(GetArea(path).IsAlmostEqual(0, 0.000000001)) {
                return;
            }
            var movingDistance = movingDistanceFunction(tolerance);

            int startIndex = -1;
            int endIndex = -1;
            // Orientation is read once here and chooses which side GetInterpolatedVertex treats as
            // inward.
            var isLoopCounterClockWise = GetArea(path) < 0;

            var isResolved = false;
            // isResolved is set only when a touching can't be fixed by moving a vertex. A
            // successful move breaks only the edge loop, and scanning continues with the next
            // vertex.
            for(int a = 0; a < path.Count; a++) {
                var otherPoint = path[a];
                for(int i = 0; i < path.Count; i++) {
                    var i2 = i;
                    var i3 = i + 1;
                    var p1p = path.GetItemAt(ref i2);
                    var p2p = path.GetItemAt(ref i3);

                    // Edges that end at the tested vertex are always within tolerance of it, so
                    // they are skipped.
                    if(i2 == a || i3 == a) {
                        continue;
                    }

                    var stat = otherPoint.IsCloseToLine(p1p, p2p, tolerance, out var pointp);
                    if(stat != null) {
                        // First remedy is to push the touching vertex inward by the moving
                        // distance, keeping the move only if the point lands strictly inside the
                        // path.
                        var uv = GetInterpolatedVertex(path, a, isLoopCounterClockWise) * movingDistance;

                        var p = otherPoint.Add(uv);
                        if(Clipper.PointInPolygon(p, path, 6) == PointInPolygonResult.IsInside) {
                            path[a] = p; // Update target point with intersection point
                            break;
                        } else if(stat.Value == 0) {
                            startIndex = a;
                            endIndex = i2;
                        } else if(stat.Value == 1) {
                            startIndex = a;
                            endIndex = i3;
                        } else {
                            path.Insert(i3, pointp!);
                            endIndex = i3;
                            // The insertion can shift the touching vertex's index, so the vertex
                            // is looked up again by value.
                            startIndex = path.IndexOf(otherPoint);
                        }
                        // Second remedy is to push the other split point inward instead; the path
                        // is split only when this also fails.
                        uv = GetInterpolatedVertex(path, endIndex, isLoopCounterClockWise) * movingDistance;
                        p = path[endIndex].Add(uv);
                        if(Clipper.PointInPolygon(p, path, 6) == PointInPolygonResult.IsInside) {
                            path[endIndex] = p; // Update target point with intersection point
                            break;
                        }
                        isResolved = true;
                        break;
                    }
                }
                if(isResolved) {
                    break;
                }
            }
            if(isResolved) {
                // Both pieces are checked again recursively, since each may still touch itself.
                var segments = CreateAndSmoothPathsAtIntersectionPoints(path, startIndex, endIndex);
                if(segments.outerPath.Count >= 3) {
                    SplitSelfTouchingPath(segments.outerPath, tolerance, ref results);
                }
                if(segments.innerPath.Count >= 3) {
                    SplitSelfTouchingPath(segments.innerPath, tolerance, ref results);
                }
            } else {
                results.Add(path);
            }
        }

        /// <summary>
        /// Splits a closed path into two open vertex runs, from startIndex up to endIndex exclusive
        /// and from endIndex up to startIndex exclusive, wrapping past the end so each vertex lands
        /// in one piece only. Example with 6 points, start 4 and end 1: the pieces are 4,5,0 and
        /// 1,2,3. Equal indices give two empty pieces.
        /// </summary>
        internal static (PathD outerPath, PathD innerPath) CreateAndSmoothPathsAtIntersectionPoints(
            PathD originalPath, int startIndex, int endIndex) {

            var list = new List<PointD>();
            int i = startIndex;

            while(i != endIndex) {
                try {
                    list.Add(originalPath[i]);
                    i++;
                    if(i >= originalPath.Count) {
                        i = 0; // Wrap around to the beginning of the path
                    }
                } catch(Exception) {
                    throw;
                }
            }
            PathD outerPath = new PathD(list);


            list = new List<PointD>();
            i = endIndex;

            while(i != startIndex) {
                try {
                    list.Add(originalPath[i]);
                    i++;
                    if(i >= originalPath.Count) {
                        i = 0; // Wrap around to the beginning of the path
                    }
                } catch(Exception) {
                    throw;
                }
            }
            PathD innerPath = new PathD(list);


            return (outerPath, innerPath);
        }


        /// <summary>
        /// Moves each vertex of path that lies within tolerance of an edge of otherPath inward by
        /// the moving distance, but only when the moved point stays inside path; otherwise the
        /// vertex stays where it is. The PathD object is edited in place, and the ref variable is
        /// never reassigned.
        /// </summary>
        internal static void NudgePointsCloseToPath(ref PathD path, PathD otherPath, double tolerance) {
            var movingDistance = movingDistanceFunction(tolerance);

            for(int a = 0; a < path.Count; a++) {
                // Recomputed for each vertex because earlier moves change the path.
                var isLoopCounterClockWise = GetArea(path) < 0;

                var targetPoint = path[a];
                for(int i = 0; i < otherPath.Count; i++) {
                    var p1 = otherPath[i];
                    var p2 = otherPath.GetItemAt(i + 1);

                    var stat = path[a].IsCloseToLine(p1, p2, tolerance, out var intersectionPoint);
                    if(stat != null) {
                        var uv = GetInterpolatedVertex(path, a, isLoopCounterClockWise) * movingDistance;
                        var p = targetPoint.Add(uv);
                        if(PointInPolygonResult.IsInside == Clipper.PointInPolygon(p, path, 6)) {
                            path[a] = p; // Update target point with intersection point
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the unit vector perpendicular to the average direction of the incoming and
        /// outgoing edges at the vertex, on the loop's interior side: left of travel for
        /// counter-clockwise and right for clockwise. Example: on a counter-clockwise square at
        /// (1,0), between (0,0) and (1,1), the average is (0.707,0.707) and the result is
        /// (-0.707,0.707), pointing into the square.
        /// </summary>
        internal static UV GetInterpolatedVertex(PathD path, int vertexIndex, bool isLoopCounterClockWise) {
            var p1 = path.GetItemAt(vertexIndex - 1);
            var p2 = path.GetItemAt(vertexIndex);
            var p3 = path.GetItemAt(vertexIndex + 1);

            var inputNormal1 = new UV(p2.x - p1.x, p2.y - p1.y).Normalize();

            var inputNormal2 = new UV(p3.x - p2.x, p3.y - p2.y).Normalize();
            var interpolatedNormal = (inputNormal1 + inputNormal2).Normalize();

            if(!isLoopCounterClockWise) {
                return new UV(interpolatedNormal.V, -interpolatedNormal.U);
            } else {
                return new UV(-interpolatedNormal.V, interpolatedNormal.U);

            }
        }
    }
    #endregion Helpers
}
