// Stand-in for the host's API (Autodesk Revit 2025): solids, faces and edges as data holders (planar faces work for real).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    // An edge of a face; its curve runs the way the face's loop does. The neighbouring face holds
    // a twin (reversed curve, same identity), so the two compare equal.
    public partial class Edge : GeometryObject
    {
        internal readonly Curve Curve;

        internal Edge(Curve curve) { Curve = curve; }

        public Reference Reference { get; internal set; }

        public Curve AsCurve() => Curve.Clone();

        // The same edge seen from the other face: reversed curve, one identity.
        internal Edge Twin() => new Edge(Curve.CreateReversed()) { Identity = Identity, Reference = Reference, GraphicsStyleId = GraphicsStyleId };
    }

    public partial class EdgeArray : APIObject, IEnumerable
    {
        internal readonly List<Edge> Items;

        internal EdgeArray(IEnumerable<Edge> edges) { Items = edges.ToList(); }

        public int Size => Items.Count;

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public partial class EdgeArrayArray : APIObject, IEnumerable
    {
        internal readonly List<EdgeArray> Items;

        internal EdgeArrayArray(IEnumerable<EdgeArray> loops) { Items = loops.ToList(); }

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public partial class FaceArray : APIObject, IEnumerable
    {
        internal readonly List<Face> Items;

        internal FaceArray(IEnumerable<Face> faces) { Items = faces.ToList(); }

        public int Size => Items.Count;

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    // A face bounded by edge loops: the outer one counter-clockwise about the outward normal, holes clockwise.
    public abstract partial class Face : GeometryObject
    {
        internal readonly List<List<Edge>> Loops;

        internal Face(IEnumerable<IEnumerable<Edge>> loops) { Loops = loops.Select(l => l.ToList()).ToList(); }

        public Reference Reference { get; internal set; }

        public bool OrientationMatchesSurfaceOrientation => true;

        public EdgeArrayArray EdgeLoops => new EdgeArrayArray(Loops.Select(l => new EdgeArray(l)));

        public IList<CurveLoop> GetEdgesAsCurveLoops() => Loops.Select(l => new CurveLoop(l.Select(e => e.AsCurve()))).ToList();

        public abstract double Area { get; }

        public abstract XYZ ComputeNormal(UV point);

        // Origin: the point at (u, v); BasisX, BasisY: the derivatives along u and v; BasisZ: the unit normal.
        public abstract Transform ComputeDerivatives(UV point);

        public abstract Mesh Triangulate();

        public bool IsInside(UV point) => IsInside(point, out _);

        // Whether (u, v) lies on the face, boundary included; the result holds the point when it does.
        public abstract bool IsInside(UV point, out IntersectionResult result);

        public SetComparisonResult Intersect(Curve curve) => Intersect(curve, out _);

        // Overlap: the curve meets the face at points (in the array: XYZPoint, UVPoint on the
        // face, Parameter on the curve); Subset: the curve lies in the face's plane over the face;
        // Disjoint: no contact (array null).
        public abstract SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results);

        // A transformed copy; edges take their new identities from ids so shared edges stay shared.
        internal abstract Face Transformed(Transform transform, Dictionary<object, object> ids);

        // This face's share of its solid's volume: ∫ x·n dA / 3 (divergence theorem).
        internal virtual double VolumeTerm
        {
            get
            {
                Mesh m = Triangulate();
                double v = 0;
                for (int t = 0; t < m.NumTriangles; t++)
                {
                    MeshTriangle tri = m.get_Triangle(t);
                    v += tri.get_Vertex(0).DotProduct(tri.get_Vertex(1).CrossProduct(tri.get_Vertex(2))) / 6;
                }
                return v;
            }
        }

        internal List<List<Edge>> TransformedLoops(Transform transform, Dictionary<object, object> ids)
        {
            bool flip = transform.HasReflection;
            return Loops.Select(loop =>
            {
                var edges = loop.Select(e =>
                {
                    Curve c = e.Curve.CreateTransformed(transform);
                    var ne = new Edge(flip ? c.CreateReversed() : c) { Reference = e.Reference, GraphicsStyleId = e.GraphicsStyleId };
                    ne.Identity = ids.TryGetValue(e.Identity, out object id) ? id : ids[e.Identity] = ne;
                    return ne;
                }).ToList();
                if (flip) edges.Reverse();
                return edges;
            }).ToList();
        }

        internal T CopyCommon<T>(T face) where T : Face
        {
            face.Reference = Reference;
            face.GraphicsStyleId = GraphicsStyleId;
            return face;
        }
    }

    // A planar face: P(u, v) = Origin + u·XVector + v·YVector, normal FaceNormal = XVector × YVector.
    public partial class PlanarFace : Face
    {
        internal readonly XYZ Origin, XVector, YVector, Normal;
        private List<List<UV>> polygons;

        // A face from edges already oriented (outer loop counter-clockwise about
        // normal, holes clockwise); pass twins to share edges with neighbours.
        internal PlanarFace(XYZ normal, IEnumerable<IEnumerable<Edge>> loops) : base(loops)
        {
            Normal = normal.Normalize();
            Origin = Loops[0][0].Curve.GetEndPoint(0);
            XVector = Plane.ArbitraryXAxis(Normal);
            YVector = Normal.CrossProduct(XVector);
        }

        // A face from planar loops with new edges. The largest loop is the outer one; loops are
        // reversed as needed so it runs counter-clockwise about the normal and the holes clockwise.
        // The normal defaults to the one about which the outer loop already runs counter-clockwise.
        internal static PlanarFace Create(IList<CurveLoop> loops, XYZ normal = null)
        {
            CurveLoop outer = loops.OrderByDescending(l => Math.Abs(CurveLoop.SignedArea(l.Curves))).First();
            XYZ n = normal?.Normalize() ?? CurveLoop.LoopNormal(outer.Curves);
            if (n.IsZeroLength()) throw new Exceptions.ArgumentException("The loops are degenerate.");
            return new PlanarFace(n, loops.Select(l => ((CurveLoop.SignedArea(l.Curves, n) > 0) != (l == outer) ? l.Reversed() : l).Curves.Select(c => new Edge(c))));
        }

        public XYZ FaceNormal => Normal;

        public override double Area => Loops.Sum(l => CurveLoop.SignedArea(l.Select(e => e.Curve).ToList(), Normal));

        internal override double VolumeTerm => Area * Normal.DotProduct(Origin) / 3;

        public override XYZ ComputeNormal(UV point) => Normal;

        public override Transform ComputeDerivatives(UV point) => new Transform(ToXYZ(point), XVector, YVector, Normal);

        internal XYZ ToXYZ(UV uv) => Origin + XVector * uv.U + YVector * uv.V;

        internal UV ToUV(XYZ p) { XYZ d = p - Origin; return new UV(d.DotProduct(XVector), d.DotProduct(YVector)); }

        // The loops tessellated into (u, v) polygons, each without its closing point.
        internal List<List<UV>> Polygons => polygons ?? (polygons = Loops.Select(l => l.SelectMany(e =>
        {
            IList<XYZ> t = e.Curve.Tessellate();
            return t.Take(t.Count - 1);
        }).Select(ToUV).ToList()).ToList());

        public override bool IsInside(UV point, out IntersectionResult result)
        {
            result = null;
            XYZ p = ToXYZ(point);
            bool inside = Loops.Any(l => l.Any(e => e.Curve.Distance(p) <= Curve.Tol));
            if (!inside)
            {
                foreach (List<UV> poly in Polygons)
                    for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                        if ((poly[i].V > point.V) != (poly[j].V > point.V)
                            && point.U < poly[j].U + (point.V - poly[j].V) * (poly[i].U - poly[j].U) / (poly[i].V - poly[j].V))
                            inside = !inside;
            }
            if (inside) result = new IntersectionResult { XYZPoint = p, UVPoint = point, Distance = 0 };
            return inside;
        }

        public override SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
            results = null;
            double F(double t) => (curve.P(t) - Origin).DotProduct(Normal);
            List<double> ts = curve is Line l && !l.Bound ? null : curve.TessParams();
            if (ts != null && ts.All(t => Math.Abs(F(t)) <= Curve.Tol))
                return ts.Any(t => IsInside(ToUV(curve.P(t)))) ? SetComparisonResult.Subset : SetComparisonResult.Disjoint;
            var roots = new List<double>();
            if (curve is Line line)
            {
                double dn = line.Dir.DotProduct(Normal);
                if (Math.Abs(dn) < 1e-12) return SetComparisonResult.Disjoint;
                double t = -(line.Base - Origin).DotProduct(Normal) / dn;
                if (line.FitParam(ref t)) roots.Add(t);
            }
            else
            {
                for (int i = 0; i + 1 < ts.Count; i++)
                {
                    double a = ts[i], b = ts[i + 1], fa = F(a), fb = F(b);
                    if (fa == 0) { roots.Add(a); continue; }
                    if (fa * fb > 0 || fb == 0 && i + 2 < ts.Count) continue;
                    for (int k = 0; k < 100 && b - a > 1e-15 * (1 + Math.Abs(a)); k++)
                    {
                        double m = (a + b) / 2, fm = F(m);
                        if (fa * fm <= 0) b = m; else { a = m; fa = fm; }
                    }
                    roots.Add((a + b) / 2);
                }
            }
            var hits = new List<IntersectionResult>();
            foreach (double t in roots)
            {
                XYZ p = curve.P(t);
                UV uv = ToUV(p);
                if (IsInside(uv) && !hits.Any(h => h.XYZPoint.DistanceTo(p) <= Curve.Tol))
                    hits.Add(new IntersectionResult { XYZPoint = p, UVPoint = uv, Parameter = t, Distance = 0 });
            }
            if (hits.Count == 0) return SetComparisonResult.Disjoint;
            results = new IntersectionResultArray(hits);
            return SetComparisonResult.Overlap;
        }

        public override Mesh Triangulate()
        {
            List<int> tris = PolygonTriangulation.Triangulate(Polygons, out List<UV> verts);
            return new Mesh(verts.Select(ToXYZ), tris, Normal);
        }

        internal override Face Transformed(Transform transform, Dictionary<object, object> ids) =>
            CopyCommon(new PlanarFace(transform.OfVector(Normal).Normalize(), TransformedLoops(transform, ids)));
    }

    // The side of an extrusion over a curve: P(u, v) = curve(u) + v·extrusion, v in [0, 1]; the
    // normal is ±curve′ × extrusion (the sign makes it point outward).
    public partial class RuledFace : Face
    {
        internal readonly Curve BaseCurve;
        internal readonly XYZ Extrusion;
        internal readonly double Sign;

        internal RuledFace(Curve baseCurve, XYZ extrusion, double sign, IEnumerable<IEnumerable<Edge>> loops) : base(loops)
        {
            BaseCurve = baseCurve; Extrusion = extrusion; Sign = sign;
        }

        public bool IsExtruded => true;

        public override double Area => BaseCurve.Integrate(u => BaseCurve.D1(u).CrossProduct(Extrusion).GetLength(), BaseCurve.T0, BaseCurve.T1);

        internal override double VolumeTerm =>
            Sign / 3 * BaseCurve.Integrate(u => BaseCurve.P(u).DotProduct(BaseCurve.D1(u).CrossProduct(Extrusion)), BaseCurve.T0, BaseCurve.T1);

        public override XYZ ComputeNormal(UV point) => BaseCurve.D1(point.U).CrossProduct(Extrusion).Normalize() * Sign;

        public override Transform ComputeDerivatives(UV point) =>
            new Transform(BaseCurve.P(point.U) + Extrusion * point.V, BaseCurve.D1(point.U), Extrusion, ComputeNormal(point));

        public override bool IsInside(UV point, out IntersectionResult result)
        {
            double u = point.U;
            bool inside = BaseCurve.FitParam(ref u) && point.V >= -1e-9 && point.V <= 1 + 1e-9;
            result = inside ? new IntersectionResult { XYZPoint = BaseCurve.P(point.U) + Extrusion * point.V, UVPoint = point } : null;
            return inside;
        }

        public override SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results) =>
            throw new NotSupportedException("Intersection with non-planar faces is not available in the stand-in.");

        public override Mesh Triangulate()
        {
            IList<XYZ> t = BaseCurve.Tessellate();
            var verts = t.Concat(t.Select(p => p + Extrusion)).ToList();
            var idx = new List<int>();
            int n = t.Count;
            for (int i = 0; i + 1 < n; i++)
            {
                int[] q = Sign > 0 ? new[] { i, i + 1, n + i + 1, i, n + i + 1, n + i } : new[] { i, n + i + 1, i + 1, i, n + i, n + i + 1 };
                idx.AddRange(q);
            }
            return new Mesh(verts, idx);
        }

        internal override Face Transformed(Transform transform, Dictionary<object, object> ids) =>
            CopyCommon(new RuledFace(BaseCurve.CreateTransformed(transform), transform.OfVector(Extrusion),
                transform.HasReflection ? -Sign : Sign, TransformedLoops(transform, ids)));
    }

    public partial class Solid : GeometryObject
    {
        internal readonly List<Face> FaceList;

        // A solid bounded by faces (outward normals); edges shared by two faces are twins.
        internal Solid(IEnumerable<Face> faces) { FaceList = faces.ToList(); }

        public FaceArray Faces => new FaceArray(FaceList);

        // Each edge once (the first face's copy of a shared edge).
        public EdgeArray Edges => new EdgeArray(FaceList.SelectMany(f => f.Loops.SelectMany(l => l)).Distinct());

        public double Volume => FaceList.Sum(f => f.VolumeTerm);

        public double SurfaceArea => FaceList.Sum(f => f.Area);
    }

    // Ear clipping of a polygon with holes, the holes first joined to the outer loop by bridges.
    internal static partial class PolygonTriangulation
    {
        private static double Cross(UV o, UV a, UV b) => (a.U - o.U) * (b.V - o.V) - (a.V - o.V) * (b.U - o.U);

        private static double Area(List<UV> poly)
        {
            double a = 0;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++) a += poly[j].U * poly[i].V - poly[i].U * poly[j].V;
            return a / 2;
        }

        // Triangles (index triples into verts, counter-clockwise) covering the
        // region inside the largest polygon and outside the others.
        internal static List<int> Triangulate(List<List<UV>> polygons, out List<UV> verts)
        {
            verts = new List<UV>();
            var loops = new List<List<int>>();
            foreach (List<UV> poly in polygons.Where(p => p.Count >= 3).OrderByDescending(p => Math.Abs(Area(p))))
            {
                bool outer = loops.Count == 0;
                var idx = Enumerable.Range(verts.Count, poly.Count).ToList();
                verts.AddRange(poly);
                if ((Area(poly) > 0) != outer) idx.Reverse();
                loops.Add(idx);
            }
            var tris = new List<int>();
            if (loops.Count == 0) return tris;
            List<int> ring = loops[0];
            var v = verts;
            foreach (List<int> hole in loops.Skip(1).OrderByDescending(h => h.Max(i => v[i].U)))
                ring = Bridge(ring, hole, loops, v);
            ClipEars(ring, v, tris);
            return tris;
        }

        private static bool SegmentsCross(UV a, UV b, UV c, UV d)
        {
            double d1 = Cross(a, b, c), d2 = Cross(a, b, d), d3 = Cross(c, d, a), d4 = Cross(c, d, b);
            return ((d1 > 1e-12 && d2 < -1e-12) || (d1 < -1e-12 && d2 > 1e-12)) && ((d3 > 1e-12 && d4 < -1e-12) || (d3 < -1e-12 && d4 > 1e-12));
        }

        // Joins hole to ring through the hole's rightmost
        // vertex and the nearest ring vertex whose connecting segment crosses no loop edge.
        private static List<int> Bridge(List<int> ring, List<int> hole, List<List<int>> loops, List<UV> v)
        {
            int hi = hole.IndexOf(hole.OrderByDescending(i => v[i].U).First());
            UV m = v[hole[hi]];
            var edges = new List<(UV, UV)>();
            foreach (List<int> l in loops.Skip(1).Append(ring))
                for (int i = 0; i < l.Count; i++) edges.Add((v[l[i]], v[l[(i + 1) % l.Count]]));
            int best = -1;
            double bestD = double.MaxValue;
            for (int r = 0; r < ring.Count; r++)
            {
                UV p = v[ring[r]];
                double d = p.DistanceTo(m);
                if (d >= bestD || edges.Any(e => SegmentsCross(m, p, e.Item1, e.Item2))) continue;
                best = r;
                bestD = d;
            }
            if (best < 0) best = 0;
            var res = ring.Take(best + 1).ToList();
            for (int k = 0; k <= hole.Count; k++) res.Add(hole[(hi + k) % hole.Count]);
            res.AddRange(ring.Skip(best));
            return res;
        }

        private static bool InTriangle(UV p, UV a, UV b, UV c) => Cross(a, b, p) >= -1e-12 && Cross(b, c, p) >= -1e-12 && Cross(c, a, p) >= -1e-12;

        private static void ClipEars(List<int> ring, List<UV> v, List<int> tris)
        {
            var r = new List<int>(ring);
            while (r.Count > 3)
            {
                int n = r.Count, ear = -1, convex = -1;
                for (int i = 0; i < n && ear < 0; i++)
                {
                    int a = r[(i + n - 1) % n], b = r[i], c = r[(i + 1) % n];
                    double cr = Cross(v[a], v[b], v[c]);
                    if (Math.Abs(cr) <= 1e-14) { ear = i; break; }
                    if (cr < 0) continue;
                    if (convex < 0) convex = i;
                    bool blocked = false;
                    for (int k = 0; k < n && !blocked; k++)
                    {
                        int q = r[k];
                        if (q == a || q == b || q == c) continue;
                        UV p = v[q];
                        if (p.DistanceTo(v[a]) < 1e-12 || p.DistanceTo(v[b]) < 1e-12 || p.DistanceTo(v[c]) < 1e-12) continue;
                        blocked = InTriangle(p, v[a], v[b], v[c]);
                    }
                    if (!blocked) ear = i;
                }
                if (ear < 0) ear = convex >= 0 ? convex : 0;
                int pa = r[(ear + n - 1) % n], pb = r[ear], pc = r[(ear + 1) % n];
                if (Math.Abs(Cross(v[pa], v[pb], v[pc])) > 1e-14) tris.AddRange(new[] { pa, pb, pc });
                r.RemoveAt(ear);
            }
            if (r.Count == 3 && Math.Abs(Cross(v[r[0]], v[r[1]], v[r[2]])) > 1e-14) tris.AddRange(r);
        }
    }
}
