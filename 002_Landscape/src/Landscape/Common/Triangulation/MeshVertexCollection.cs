/*
 * Keeps an ordered list of vertices. Those created from points, by AddPoint or by AddPointRange
 * get an Index equal to their list position, which lets callers pass an Index to the indexer.
 * AddPoint merges a new point into a nearby vertex in plan, and SlabShapeVertexType decides
 * whether that vertex is reused unchanged, retyped or moved. AddPointRange appends without
 * merging, and GetVertex looks points up with the same plan tolerance.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using Landscape.FloorByTopo.Services;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.Common.Triangulation
{
    internal class MeshVertexCollection : IEnumerable<MeshVertex>
    {
        private readonly double minDistanceBetweenPoints;
        private readonly double minDistanceBetweenPointsSquared;
        private List<MeshVertex> vertices;

        /// <summary>
        /// The merge distance is never below 0.0026, whatever is passed; its square is stored for
        /// IsMatch2D.
        /// </summary>
        public MeshVertexCollection(double minDistanceBetweenPoints = 0.0026)
        {
            this.minDistanceBetweenPoints =  Math.Max(0.0026, minDistanceBetweenPoints);
            minDistanceBetweenPointsSquared = this.minDistanceBetweenPoints * this.minDistanceBetweenPoints;
            vertices = new List<MeshVertex>() ;
        }
        public MeshVertexCollection(IEnumerable<XYZ> points, double minDistanceBetweenPoints = 0.0026)
        {
            this.minDistanceBetweenPoints = Math.Max(0.0026, minDistanceBetweenPoints);
            minDistanceBetweenPointsSquared = this.minDistanceBetweenPoints * this.minDistanceBetweenPoints;
            int count = 0;
            vertices = points.Select(x => new MeshVertex
            {
                Location = x,
                Index = count++
            }).ToList();
        }
        /// <summary>
        /// Vertices are taken as given, Index included, so each Index must equal its position for
        /// indexer lookups by Index to work.
        /// </summary>
        public MeshVertexCollection(IEnumerable<MeshVertex> vertexList, double minDistanceBetweenPoints = 0.0026)
        {
            this.minDistanceBetweenPoints = Math.Max(0.0026, minDistanceBetweenPoints);
            minDistanceBetweenPointsSquared = this.minDistanceBetweenPoints * this.minDistanceBetweenPoints;
            vertices = vertexList.ToList();
        }

        public MeshVertex this[int index]
        {
            get => vertices[index];
        }
        public int Count
        {
            get => vertices.Count;
        }

        /// <summary>
        /// Scans all vertices for those within the merge distance in XY and takes the nearest. If
        /// there is none, the point is appended and its new index returned. A LockedHighPoint
        /// request reuses the nearby vertex as it is. Otherwise, a vertex at almost the same XY
        /// takes the new type unless it is a LockedPoint. A nearby but distinct vertex is moved to
        /// the point and retyped when it is a LockedHighPoint, or when it is a LockedLowPoint
        /// meeting a LockedPoint; in every other case it is reused unchanged.
        /// </summary>
        public int AddPoint(XYZ point, SlabShapeVertexType pointType = SlabShapeVertexType.LockedHighPoint)
        {
            var minDistanceSquaredVertex = this.Where(x => x.IsMatch2D(point, minDistanceBetweenPoints, minDistanceBetweenPointsSquared))
            .Select(x => (x, point.Distance2dToSquared(x.Location)))
            .OrderBy(x => x.Item2)
            .Select(x => x.x)
            .FirstOrDefault();

            if (minDistanceSquaredVertex == null)
            {
                var meshVertex = new MeshVertex()
                {
                    Location = point,
                    Index = this.Count,
                    VertexType = pointType
                };
                vertices.Add(meshVertex);
                return meshVertex.Index;
            }

            if (pointType == SlabShapeVertexType.LockedHighPoint)
                return minDistanceSquaredVertex.Index;

            // Z is zeroed on both sides, so only plan position decides, using the tolerance
            // IsAlmostEqualTo applies by default.
            var sameLocationVertex = new XYZ(point.X, point.Y, 0).IsAlmostEqualTo(new XYZ(minDistanceSquaredVertex.Location.X, minDistanceSquaredVertex.Location.Y, 0))
                ? minDistanceSquaredVertex : null;
            if (sameLocationVertex != null)
            {
                if (sameLocationVertex.VertexType != SlabShapeVertexType.LockedPoint)
                    sameLocationVertex.VertexType = pointType;
                return sameLocationVertex.Index;
            }

            if (minDistanceSquaredVertex.VertexType == SlabShapeVertexType.LockedHighPoint ||
                (minDistanceSquaredVertex.VertexType == SlabShapeVertexType.LockedLowPoint && pointType == SlabShapeVertexType.LockedPoint))
            {
                minDistanceSquaredVertex.Location = point;
                minDistanceSquaredVertex.VertexType = pointType;
                return minDistanceSquaredVertex.Index;
            }

            return minDistanceSquaredVertex.Index;
        }
        /// <summary>
        /// Appends every point as a new vertex, even one that lies on an existing vertex, and
        /// returns the new indices in input order, continuing from the current Count.
        /// </summary>
        public List<int> AddPointRange(IList<XYZ> points, SlabShapeVertexType pointType = SlabShapeVertexType.LockedHighPoint)
        {
            var count = vertices.Count;
            var addedVertices = points.Select(x => new MeshVertex
            {
                Location = x,
                Index = count++,
                VertexType = pointType
            }).ToArray();

            vertices.AddRange(addedVertices);

            return addedVertices.Select(x => x.Index).ToList();
        }

        /// <summary>
        /// Returns the first vertex in list order within the merge distance in XY, which is not
        /// necessarily the nearest, or null when no vertex is that close.
        /// </summary>
        public MeshVertex GetVertex(XYZ point)
        {
            var vertex = this.FirstOrDefault(x => x.IsMatch2D(point, minDistanceBetweenPoints, minDistanceBetweenPointsSquared));
            if (vertex == null)
            {
                return null;
            }

            return vertex;
        }

        public IEnumerator<MeshVertex> GetEnumerator()
        {
            return vertices.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return vertices.GetEnumerator();
        }
    }
}
