/*
 * Builds edge and vertex data for a surface, either from a triangulated Mesh or from the edges of
 * an element's top faces. From that data it derives flattened 2D lines, per-edge UV bounding boxes
 * and boundary edges. Every list is created lazily on first access. The derived lists are
 * projections of Edges, so Edges, Edge2Ds and EdgeBoundingBoxes are parallel lists indexed alike,
 * and LimitMeshEdges trims all three together. For elements, curved edges are tessellated by first
 * splitting at changes of turning direction and then dropping points whose deviation stays within
 * a tolerance.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using System;
using System.Collections.Generic;
using System.Linq;


namespace Landscape.Common.Triangulation
{
    internal class MeshInfo
    {
        private readonly Lazy<MeshVertexCollection> lazyVertices;
        private readonly Lazy<List<MeshEdge>> lazyEdges;
        private Lazy<List<Line>> lazyEdge2Ds;
        private Lazy<List<MeshEdge>> lazyBoundaryEdges;
        private Lazy<List<BoundingBoxUV>> lazyEdgeBoundingBoxes;
        private MeshVertexCollection vertices;
        private List<MeshEdge> edges;

        public MeshVertexCollection Vertices => lazyVertices.Value;
        public List<MeshEdge> Edges => lazyEdges.Value;
        public List<Line> Edge2Ds => lazyEdge2Ds.Value;
        public List<MeshEdge> BoundaryEdges => lazyBoundaryEdges.Value;
        public List<BoundingBoxUV> EdgeBoundingBoxes => lazyEdgeBoundingBoxes.Value;

        /// <summary>
        /// Mesh source: vertex indices follow the mesh's own vertex order, which is what the
        /// triangle indices read by GetEdges refer to.
        /// </summary>
        public MeshInfo(Mesh mesh, Transform transform = null)
        {
            lazyVertices = new Lazy<MeshVertexCollection>(() => new MeshVertexCollection(GetVertices(mesh, transform)));
            lazyEdges = new Lazy<List<MeshEdge>>(() => GetEdges(mesh));

            InitializeLazy();
        }

        public MeshInfo(Element element, Transform transform = null)
        {
            // Both lazies share one MeshInfoFromElement call. Whichever is forced first fills both
            // vertices and edges, and the null check keeps the second from repeating the
            // tessellation and building a separate vertex set that the edge indices would not
            // match.
            lazyVertices = new Lazy<MeshVertexCollection>(() =>
            {
                if (vertices == null)
                    MeshInfoFromElement(element, transform, out vertices, out edges);
                return vertices;
            });

            lazyEdges = new Lazy<List<MeshEdge>>(() =>
            {
                if (edges == null)
                    MeshInfoFromElement(element, transform, out vertices, out edges);
                return edges;
            });

            InitializeLazy();
        }

        /// <summary>
        /// Keeps only edges whose UV box intersects at least one of the given boxes; an empty list
        /// removes every edge. Reading EdgeBoundingBoxes and Edge2Ds here builds them over the
        /// untrimmed Edges first, so index i names the same edge in all three lists. BoundaryEdges
        /// is not trimmed if it was already read, but is built from the trimmed Edges if read
        /// afterwards.
        /// </summary>
        public void LimitMeshEdges(IList<BoundingBoxXYZ> boundingBoxes)
        {
            int edgeCount = Edges.Count;
            int bbCount = boundingBoxes.Count;
            // Walking backwards means RemoveAt only shifts entries that were already visited.
            for (int i = edgeCount - 1; i >= 0; i--)
            {
                var edgeBB = EdgeBoundingBoxes[i];
                var isIntersect = false;
                for (int j = 0; j < bbCount; j++)
                {
                    if (edgeBB.IsIntersect(boundingBoxes[j]))
                    {
                        isIntersect = true;
                        break;
                    }
                }

                if (isIntersect == false)
                {
                    // Removing at the same index in all three lists keeps them aligned.
                    EdgeBoundingBoxes.RemoveAt(i);
                    Edge2Ds.RemoveAt(i);
                    Edges.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// The per-axis checks reject distant points before the squared test. 6.76e-06 is 0.0026
        /// squared, which matches the default merge distance in MeshVertexCollection.
        /// </summary>
        private bool IsTwoPointClose2D(XYZ point, XYZ other)
        {
            double dist_x = Math.Abs(point.X - other.X);
            double dist_y = Math.Abs(point.Y - other.Y);
            return dist_x < 0.0026 && dist_y < 0.0026 && dist_x * dist_x + dist_y * dist_y < 6.76e-06;
        }
        private void InitializeLazy()
        {
            // Same rule as MeshEdge.IsBoundaryEdge.
            lazyBoundaryEdges = new Lazy<List<MeshEdge>>(() => Edges.Where(x => x.UsedCount == 1).ToList());
            // Edges are flattened to Z = 0. An edge whose ends lie within 0.0026 of each other in
            // XY gets null instead of a line, so its slot is kept and Edge2Ds stays index-aligned
            // with Edges; readers must expect null entries.
            lazyEdge2Ds = new Lazy<List<Line>>(() => Edges.Select(x =>
            {
                var startPoint = Vertices[x.StartVertexIndex].Location.ChangeElevation(0);
                var endPoint = Vertices[x.EndVertexIndex].Location.ChangeElevation(0);
                if (IsTwoPointClose2D(startPoint, endPoint))
                {
                    return null;
                }

                return Line.CreateBound(startPoint,endPoint);
            }).ToList());

            // One box per edge in Edges order, built from the edge's two end locations.
            lazyEdgeBoundingBoxes = new Lazy<List<BoundingBoxUV>>(() => Edges.Select(edge => XYZExtensions.CreateBoundingBoxUV(Vertices[edge.StartVertexIndex].Location, Vertices[edge.EndVertexIndex].Location)).ToList());
        }
        /// <summary>
        /// Collects every edge of the element's top-face loops and counts how often each Edge
        /// object appears; that count becomes the UsedCount of all segments cut from it, so an edge
        /// listed once is a boundary. Each curve is transformed if needed, tessellated to within
        /// 0.039, and its points become consecutive MeshEdges. End points go through AddPoint,
        /// which reuses a vertex within the merge distance so neighbouring edges join at a shared
        /// index. Interior points go through AddPointRange and always become new vertices.
        /// </summary>
        private void MeshInfoFromElement(Element element, Transform transform, out MeshVertexCollection vertices, out List<MeshEdge> meshEdges)
        {
            IEnumerable<Edge> edges = element.GetTopFaces().SelectMany(x =>
            {
                return x.EdgeLoops.Cast<EdgeArray>().SelectMany(ea => ea.Cast<Edge>());
            });

            vertices = new MeshVertexCollection();
            meshEdges = new List<MeshEdge>();

            foreach (KeyValuePair<Edge, int> keyValue in edges.GroupBy(x => x).ToDictionary(x => x.Key, x => x.Count()))
            {
                Curve curve = transform != null && transform != Transform.Identity ? keyValue.Key.AsCurve().CreateTransformed(transform) : keyValue.Key.AsCurve();
                var tessellatedPoints = Tessellate(curve, 0.039);

                var indexList = new List<int>();

                indexList.Add(vertices.AddPoint(tessellatedPoints[0], SlabShapeVertexType.LockedHighPoint));
                // Only the points between the two ends are added here; a two-point result has
                // none.
                if (tessellatedPoints.Count > 2)
                    indexList.AddRange(vertices.AddPointRange(tessellatedPoints.GetRange(1, tessellatedPoints.Count - 2), SlabShapeVertexType.LockedHighPoint));
                indexList.Add(vertices.AddPoint(tessellatedPoints[tessellatedPoints.Count - 1], SlabShapeVertexType.LockedHighPoint));

                // Example: indices [5, 9, 10, 2] yield edges 5-9, 9-10 and 10-2, all with the same
                // UsedCount.
                for (int i = 0; i < indexList.Count - 1; i++)
                {
                    meshEdges.Add(new MeshEdge() { StartVertexIndex = indexList[i], EndVertexIndex = indexList[i + 1], UsedCount = keyValue.Value});
                }
            }

        }
        /// <summary>
        /// Lines need no simplification. Other curves use Revit's own tessellation, which is split
        /// into runs that turn one way, and each run is simplified with the squared tolerance.
        /// Adjacent runs share their boundary point, so Skip(1) drops the copy at each join: runs
        /// p0..p4 and p4..p9 give p0..p9 with p4 only once.
        /// </summary>
        private List<XYZ> Tessellate(Curve curve, double maxDeviation)
        {
            if (curve is Line line)
            {
                return new List<XYZ>() { line.GetEndPoint(0), line.GetEndPoint(1) };
            }
            var tessellatedPoints = curve.Tessellate().ToList();

            var chopPointsByDirection = ChopPointsByDirection(tessellatedPoints);
            List<XYZ> reultPointList = null;
            double maxDeviation2 = maxDeviation * maxDeviation;

            foreach (var chopPoint in chopPointsByDirection)
            {
                var resultPoints = Tessellate(chopPoint, maxDeviation2);

                if (reultPointList == null)
                {
                    reultPointList = resultPoints;
                }
                else
                {
                    reultPointList.AddRange(resultPoints.Skip(1));
                }
            }

            return reultPointList;
        }
        /// <summary>
        /// Simplifies a polyline and always keeps its first and last points. From anchor k, the
        /// candidate end is next, and only the point midway between them by index is measured
        /// against the chord from the anchor to next. If it is within tolerance, the chord grows by
        /// two points; otherwise the last accepted end (pre) is kept and becomes the new anchor.
        /// Example with seven collinear points: next runs 2, 4, 6, every midpoint lies on the
        /// chord, and the result is points 0 and 6.
        /// </summary>
        private List<XYZ> Tessellate(List<XYZ> points, double maxDeviationSquared)
        {
            // With fewer than three points nothing can be dropped. A copy is returned, so AddRange
            // in the caller never alters the input run.
            if (points.Count < 3)
            {
                return points.ToList();
            }


            List<int> pts = new List<int>() { 0 };

            int k = 0;
            int pre = k + 1;
            int next = k + 2;

            XYZ start = points[k];

            while (next < points.Count)
            {
                XYZ nextPoint = points[next];

                int pos = (next + k) / 2;
                XYZ midPoint = points[pos];

                if (DistanceToSquared(midPoint, start, nextPoint) > maxDeviationSquared)
                {
                    pts.Add(pre);
                    start = points[pre];

                    k = pre;
                    pre = k + 1;
                    next = k + 2;
                }
                else
                {
                    pre = next;
                    next += 2;
                }

                // Once the candidate passes the end, the last point is appended unless the
                // previous step already kept it as the anchor.
                if (next >= points.Count)
                {
                    if (pts[pts.Count - 1] == points.Count - 1)
                        break;

                    pts.Add(points.Count - 1);
                    break;
                }
            }

            return pts.Select(x => points[x]).ToList();
        }
        /// <summary>
        /// Splits the points wherever the turn direction changes, so each run bends one way or is
        /// straight. For each interior point i, Side2dOfPoint gives the sign of the XY cross
        /// product, which says on which side of the line through i-1 and i the point i+1 lies;
        /// magnitudes below 1e-7 count as straight. A split index is added whenever that sign
        /// differs from the previous one, and the last index always closes the list. Example with
        /// six points and signs +, +, -, - at i = 1..4: the split falls at 3, giving runs 0..3 and
        /// 3..5, which share point 3.
        /// </summary>
        private List<List<XYZ>> ChopPointsByDirection(List<XYZ> points)
        {
            // Three or fewer points have at most one interior point, so there are no two signs to
            // compare.
            if (points.Count <= 3)
            {
                return new List<List<XYZ>>() { points };
            }

            List<int> pointIndices = new List<int> { 0 };
            var i = 1;
            var prevPointDirection = Side2dOfPoint(points[i + 1], points[i - 1], points[i]);
            if (Math.Abs(prevPointDirection) < 1e-7)
            {
                prevPointDirection = 0;
            }
            i++;
            while (i < points.Count - 1)
            {
                var sign = Side2dOfPoint(points[i + 1], points[i - 1], points[i]);
                if (Math.Abs(sign) < 1e-7)
                {
                    sign = 0;
                }

                if (prevPointDirection == 0)
                {
                    if (sign != 0)
                    {
                        pointIndices.Add(i);
                    }
                }
                else if (prevPointDirection < 0)
                {
                    if (sign >= 0)
                    {
                        pointIndices.Add(i);
                    }
                }
                else
                {
                    if (sign <= 0)
                    {
                        pointIndices.Add(i);
                    }
                }

                prevPointDirection = sign;
                i++;
            }

            if (pointIndices[pointIndices.Count - 1] != i)
            {
                pointIndices.Add(i);
            }


            var result = new List<List<XYZ>>();
            for (i = 0; i < pointIndices.Count - 1; i++)
            {
                result.Add(points.GetRange(pointIndices[i], pointIndices[i + 1] - pointIndices[i] + 1));
            }

            return result;
        }
        /// <summary>
        /// Uses X and Y only. Positive and negative results mean opposite sides, and zero means the
        /// points are collinear in plan.
        /// </summary>
        private double Side2dOfPoint(XYZ point, XYZ lineStart, XYZ lineEnd)
        {
            return (point.X - lineStart.X) * (lineEnd.Y - lineStart.Y) - (point.Y - lineStart.Y) * (lineEnd.X - lineStart.X);
        }
        private double DistanceToSquared(XYZ point, XYZ otherPoint)
        {
            var vx = point.X - otherPoint.X;
            var vy = point.Y - otherPoint.Y;
            var vz = point.Z - otherPoint.Z;

            return vx * vx + vy * vy + vz * vz;
        }
        /// <summary>
        /// Squared 3D distance to the segment rather than the infinite line. t is clamped to [0,
        /// 1], so a point beyond an end is measured to that end, and a zero-length segment is
        /// measured to its start.
        /// </summary>
        private double DistanceToSquared(XYZ point, XYZ lineStart, XYZ lineEnd)
        {
            var length = DistanceToSquared(lineStart, lineEnd);

            if (length == 0.0) return DistanceToSquared(point, lineStart);

            var t = Math.Max(0, Math.Min(1, (point - lineStart).DotProduct(lineEnd - lineStart) / length));
            var projection = lineStart + t * (lineEnd - lineStart);
            return DistanceToSquared(point, projection);
        }
        /// <summary>
        /// Drops Z to give plan coordinates.
        /// </summary>
        private UV XYZToUV(XYZ point)
        {
            return new UV(point.X, point.Y);
        }

        /// <summary>
        /// The counter starts at -1 and is pre-incremented, so indices run 0, 1, 2 in mesh order
        /// and match the indices MeshTriangle returns. Locations pass through the transform unless
        /// it is null or compares equal to Transform.Identity.
        /// </summary>
        internal static List<MeshVertex> GetVertices(Mesh meshObj, Transform meshTransform)
        {
            if (meshTransform == null || meshTransform == Transform.Identity)
            {
                int MeshVertex = -1;
                return meshObj.Vertices.Select(x => new MeshVertex
                {
                    Index = ++MeshVertex,
                    Location = x
                }).ToList();
            }
            else
            {
                int MeshVertex = -1;

                return meshObj.Vertices.Select(x => new MeshVertex
                {
                    Index = ++MeshVertex,
                    Location = meshTransform.OfPoint(x)
                }).ToList();
            }
        }
        /// <summary>
        /// Each triangle adds its three sides. An edge shared by two triangles becomes one MeshEdge
        /// with UsedCount 2, so edges with UsedCount 1 lie on the mesh boundary. Edges are listed
        /// in the order they are first seen.
        /// </summary>
        internal static List<MeshEdge> GetEdges(Mesh meshObj)
        {
            var edgeDict = new Dictionary<int, Dictionary<int, int>>();
            var edges = new List<MeshEdge>();

            for (var i = 0; i < meshObj.NumTriangles; i++)
            {
                MeshTriangle triangle = meshObj.get_Triangle(i);
                AddEdgeToList((int)triangle.get_Index(0), (int)triangle.get_Index(1), ref edgeDict, ref edges);
                AddEdgeToList((int)triangle.get_Index(1), (int)triangle.get_Index(2), ref edgeDict, ref edges);
                AddEdgeToList((int)triangle.get_Index(2), (int)triangle.get_Index(0), ref edgeDict, ref edges);
            }
            return edges;
        }
        /// <summary>
        /// Edges are keyed by (smaller, larger) index, so 3-7 and 7-3 hit the same entry and are
        /// stored as Start 3, End 7. The inner dictionary maps the larger index to the edge's
        /// position in the list. A new pair is appended with UsedCount 1; a repeat only increments
        /// that edge's count.
        /// </summary>
        private static void AddEdgeToList(int startVertexIndex, int endVertexIndex, ref Dictionary<int, Dictionary<int, int>> edgeDict, ref List<MeshEdge> edges)
        {
            var minIndex = Math.Min(startVertexIndex, endVertexIndex);
            var maxIndex = Math.Max(startVertexIndex, endVertexIndex);

            Dictionary<int, int> x;
            if (!edgeDict.ContainsKey(minIndex))
            {
                x = new Dictionary<int, int>();
                edgeDict.Add(minIndex, x);
            }
            else
            {
                x = edgeDict[minIndex];
            }

            int num;
            if (!x.ContainsKey(maxIndex))
            {
                edges.Add(new MeshEdge { StartVertexIndex = minIndex, EndVertexIndex = maxIndex, UsedCount = 1 });
                num = edges.Count - 1;
                x.Add(maxIndex, num);
                return;
            }
            else
            {
                num = x[maxIndex];
            }

            edges[num].UsedCount++;
        }
    }
}
