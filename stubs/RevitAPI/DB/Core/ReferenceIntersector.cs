// Stand-in for the host's API (Autodesk Revit 2025): ray casting against the model.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Holds only three members; Revit's enum also has Element, Edge and Curve targets.
    /// </summary>
    public enum FindReferenceTarget
    {
        Mesh = 1,
        Face = 4,
        All = 5,
    }

    public partial class ReferenceIntersector
    {
        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
        {
            Filter = filter;
            TargetType = targetType;
            View = view3d;
        }

        internal ElementFilter Filter { get; }

        internal FindReferenceTarget TargetType { get; }

        internal View3D View { get; }

        public bool FindReferencesInRevitLinks { get; set; }

        /// <summary>
        /// The hits of the ray from origin along direction (forward only) on the planar faces
        /// and meshes of the elements passing the filter, nearest first; with
        /// FindReferencesInRevitLinks, also on the elements passing it inside links. Elements
        /// whose geometry the stand-in does not model are skipped.
        /// </summary>
        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            XYZ dir = direction.Normalize();
            var hits = new List<ReferenceWithContext>();
            // View only supplies the document here: its visibility settings, section box and
            // hidden elements are ignored, whereas Revit finds only what the 3D view shows.
            foreach (Element element in View.Document.Elements.ToList())
            {
                if (element is RevitLinkInstance link)
                {
                    if (!FindReferencesInRevitLinks || link.GetLinkDocument() == null) continue;
                    Transform toHost = link.GetTotalTransform(), toLink = toHost.Inverse;
                    foreach (Element inner in link.GetLinkDocument().Elements.Where(Filter.PassesFilter).ToList())
                        foreach (var (piece, point, distance) in Hits(inner, toLink.OfPoint(origin), toLink.OfVector(dir)))
                            hits.Add(new ReferenceWithContext(Reference.InLink(link, new Reference(inner, piece, point), toHost.OfPoint(point)), distance));
                }
                else if (Filter.PassesFilter(element))
                    foreach (var (piece, point, distance) in Hits(element, origin, dir))
                        hits.Add(new ReferenceWithContext(new Reference(element, piece, point), distance));
            }
            return hits.OrderBy(h => h.Proximity).ToList();
        }

        private List<(GeometryObject piece, XYZ point, double distance)> Hits(Element element, XYZ origin, XYZ dir)
        {
            var hits = new List<(GeometryObject piece, XYZ point, double distance)>();
            GeometryElement geometry;
            try { geometry = element.get_Geometry(new Options { ComputeReferences = true }); }
            catch (NotImplementedException) { return hits; }
            if (geometry == null) return hits;
            void Add(GeometryObject piece, double t)
            {
                if (t >= 0 && !hits.Any(h => h.piece == piece && Math.Abs(h.distance - t) < 1e-9)) hits.Add((piece, origin + dir * t, t));
            }
            foreach (GeometryObject piece in Pieces(geometry))
            {
                if (piece is PlanarFace face && (TargetType & FindReferenceTarget.Face) != 0)
                {
                    double dn = dir.DotProduct(face.Normal);
                    if (Math.Abs(dn) < 1e-12) continue;
                    double t = (face.Origin - origin).DotProduct(face.Normal) / dn;
                    if (t >= 0 && face.IsInside(face.ToUV(origin + dir * t))) Add(face, t);
                }
                else if (piece is Mesh mesh && (TargetType & FindReferenceTarget.Mesh) != 0)
                {
                    for (int i = 0; i < mesh.NumTriangles; i++)
                    {
                        // Möller–Trumbore: barycentric (u, v) of the hit, t along the ray.
                        XYZ a = mesh.Points[mesh.Indices[3 * i]], e1 = mesh.Points[mesh.Indices[3 * i + 1]] - a, e2 = mesh.Points[mesh.Indices[3 * i + 2]] - a;
                        XYZ h = dir.CrossProduct(e2), s = origin - a, q = s.CrossProduct(e1);
                        double det = e1.DotProduct(h);
                        if (Math.Abs(det) < 1e-12) continue;
                        double u = s.DotProduct(h) / det, v = dir.DotProduct(q) / det;
                        if (u >= -1e-9 && v >= -1e-9 && u + v <= 1 + 1e-9) Add(mesh, e2.DotProduct(q) / det);
                    }
                }
            }
            return hits;
        }

        // The faces of solids and the meshes, instances opened up (in model coordinates).
        private static IEnumerable<GeometryObject> Pieces(IEnumerable<GeometryObject> objects) => objects.SelectMany(o =>
            o is Solid solid ? solid.FaceList
            : o is GeometryInstance instance ? Pieces(instance.GetInstanceGeometry())
            : o is GeometryElement element ? Pieces(element)
            : new[] { o });
    }

    public partial class ReferenceWithContext
    {
        private readonly Reference reference;

        internal ReferenceWithContext(Reference reference, double proximity)
        {
            this.reference = reference;
            Proximity = proximity;
        }

        public double Proximity { get; }

        public Reference GetReference() => reference;
    }
}
