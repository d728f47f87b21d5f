/*
 * Holds one surface vertex: its location, its index and its SlabShapeVertexType, together with a
 * plan-view proximity test.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using System;

namespace Landscape.Common.Triangulation
{
    internal class MeshVertex
    {
        public XYZ Location { get; set; }
        public int Index { get; set; }
        public SlabShapeVertexType VertexType { get; set; } = SlabShapeVertexType.LockedHighPoint;

        public MeshVertex() { }
        /// <summary>
        /// Copies Location and Index only; VertexType keeps its default LockedHighPoint.
        /// </summary>
        public MeshVertex(MeshVertex source)
        {
            Location = source.Location;
            Index = source.Index;
        }

        /// <summary>
        /// Tests XY distance only. The caller supplies both the distance and its square, which must
        /// agree, and the per-axis checks skip the multiplication for distant points.
        /// </summary>
        public bool IsMatch2D(XYZ point, double minDistance, double minDistanceSquared)
        {
            double dist_x = Math.Abs(point.X - Location.X);
            double dist_y = Math.Abs(point.Y - Location.Y);
            return dist_x < minDistance && dist_y < minDistance && dist_x * dist_x + dist_y * dist_y < minDistanceSquared;
        }
        public override string ToString()
        {
            return string.Format("{0} - {1} - {2}", Index, VertexType, Location);
        }
    }
}
