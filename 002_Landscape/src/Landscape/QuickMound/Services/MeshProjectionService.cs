/*
 * Flattens one or more meshes into a triangle list once, at construction, and answers vertical
 * projections against it. Each query point is matched to the first triangle whose bounding box and
 * 2D outline contain its XY, then projected along Z onto that triangle. A point with no match
 * leaves null in its result slot.
 */
using Autodesk.Revit.DB;
using ZENBERA.Revit.ShadowFinder;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.QuickMound.Services
{
    internal class MeshProjectionService
    {
        private List<DATriangle> triangles;

        public MeshProjectionService(Mesh mesh)
        {
            triangles = TrianglesFromMesh(mesh).ToList();
        }

        public MeshProjectionService(IEnumerable<Mesh> meshes)
        {
            triangles = meshes.SelectMany(mesh => TrianglesFromMesh(mesh)).ToList();
        }

        /// <summary>
        /// This is enumerated lazily. The constructors materialise it with ToList, so each mesh is
        /// read once.
        /// </summary>
        private IEnumerable<DATriangle> TrianglesFromMesh(Mesh mesh)
        {
            return Enumerable
                .Range(0, mesh.NumTriangles)
                .Select(x =>
                {
                    var tri = mesh.get_Triangle(x);
                    var p1 = tri.get_Vertex(0);
                    var p2 = tri.get_Vertex(1);
                    var p3 = tri.get_Vertex(2);

                    // This is the cross product of two edges. Zero length means collinear or
                    // repeated vertices, and such a triangle has no plane to project onto, so it
                    // is dropped.
                    var normal = (p2 - p1).CrossProduct(p3 - p2);
                    if (normal.IsZeroLength())
                    {
                        return null;
                    }
                    return new DATriangle(p1, p2, p3, normal.Normalize());
                })
                .Where(x => x != null);
        }

        public XYZ[] ProjectPoints(IList<XYZ> points)
        {
            // The result has one slot per input, in the same order, so callers index it by input
            // position.
            var result = new XYZ[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                var point = points[i];
                // The bounding-box test filters triangles before IsPointInside2D runs. Every
                // triangle is scanned for each point, so cost grows with points times triangles.
                var item = triangles.Where(x => IsPoint2DInside(x.BoundingBox, point)).FirstOrDefault(x => x.IsPointInside2D(point));
                if (item != null)
                {
                    result[i] = item.Project(point, XYZ.BasisZ);
                }
            }

            return result;
        }

        private bool IsPoint2DInside(BoundingBoxXYZ boundingBox, XYZ pointXY)
        {
            // Only X and Y are compared, and each bound also accepts a near-equal value, so a
            // point on a box edge counts as inside.
            return (pointXY.X <= boundingBox.Max.X
                                                    || GeometryUtil.IsAlmostEqual(pointXY.X, boundingBox.Max.X, 0.01))
                                                    && (pointXY.X >= boundingBox.Min.X
                                                    || GeometryUtil.IsAlmostEqual(pointXY.X, boundingBox.Min.X, 0.01))
                                                    && (pointXY.Y <= boundingBox.Max.Y
                                                    || GeometryUtil.IsAlmostEqual(pointXY.Y, boundingBox.Max.Y, 0.01))
                                                    && (pointXY.Y >= boundingBox.Min.Y
                                                    || GeometryUtil.IsAlmostEqual(pointXY.Y, boundingBox.Min.Y, 0.01));
        }
    }
}
