// Stand-in for the host's API (Autodesk Revit 2025): derived slab solids (floors, toposolids, footprint roofs) and the plan triangulation behind them and topography.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A triangulation in plan (X, Y; Z rides along): seeded from polygons or a convex hull, points
    /// inserted with Delaunay flips, constraint edges recovered by flipping (Sloan), border edges kept.
    /// </summary>
    internal sealed partial class PlanTriangulation
    {
        internal readonly List<XYZ> Points;
        private readonly List<int[]> tris = new List<int[]>();
        private readonly Dictionary<(int, int), int> edges = new Dictionary<(int, int), int>();
        private readonly HashSet<(int, int)> fixedEdges = new HashSet<(int, int)>();
        internal readonly HashSet<int> Used = new HashSet<int>();
        private const double OnTol = 1e-6;

        internal PlanTriangulation(List<XYZ> points) { Points = points; }

        internal IEnumerable<int[]> Triangles => tris.Where(t => t != null);

        private static double Orient(XYZ a, XYZ b, XYZ c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        internal static double PlanDistance(XYZ a, XYZ b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        // The distance of c left of a→b (negative on the right).
        private double Left(int a, int b, int c) => Orient(Points[a], Points[b], Points[c]) / Math.Max(PlanDistance(Points[a], Points[b]), 1e-300);

        private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

        private void Add(int a, int b, int c)
        {
            if (Orient(Points[a], Points[b], Points[c]) < 0) (b, c) = (c, b);
            int i = tris.Count;
            tris.Add(new[] { a, b, c });
            edges[(a, b)] = edges[(b, c)] = edges[(c, a)] = i;
            Used.Add(a); Used.Add(b); Used.Add(c);
        }

        private int[] Remove(int i)
        {
            var t = tris[i];
            for (int k = 0; k < 3; k++) edges.Remove((t[k], t[(k + 1) % 3]));
            tris[i] = null;
            return t;
        }

        private int Third(int i, int a, int b) => tris[i].First(v => v != a && v != b);

        /// <summary>
        /// Seeds with the triangles of polygons given as point-index loops (the largest is the outer
        /// one); nearly collinear loop points are left out here, to be inserted afterwards.
        /// </summary>
        internal void Seed(List<List<int>> loops)
        {
            var ids = new Dictionary<UV, int>();
            var polygons = loops.Select(loop => loop.Where((p, k) =>
            {
                XYZ a = Points[loop[(k + loop.Count - 1) % loop.Count]], b = Points[p], c = Points[loop[(k + 1) % loop.Count]];
                return Math.Abs(Orient(a, b, c)) > 1e-9 * PlanDistance(a, b) * PlanDistance(b, c);
            }).Select(p =>
            {
                var uv = new UV(Points[p].X, Points[p].Y);
                ids[uv] = p;
                return uv;
            }).ToList()).ToList();
            var triangles = PolygonTriangulation.Triangulate(polygons, out var verts);
            for (int k = 0; k + 2 < triangles.Count; k += 3) Add(ids[verts[triangles[k]]], ids[verts[triangles[k + 1]]], ids[verts[triangles[k + 2]]]);
        }

        /// <summary>
        /// Adds point p where it lies (splitting a triangle or an edge); false when it is outside or
        /// on an existing point (within 1e-6 in plan).
        /// </summary>
        internal bool Insert(int p)
        {
            XYZ q = Points[p];
            for (int i = 0; i < tris.Count; i++)
            {
                var t = tris[i];
                if (t == null) continue;
                int on = -1;
                bool inside = true;
                for (int k = 0; k < 3 && inside; k++)
                {
                    XYZ a = Points[t[k]], b = Points[t[(k + 1) % 3]];
                    double d = Orient(a, b, q) / PlanDistance(a, b);
                    if (d < -OnTol) inside = false;
                    else if (d <= OnTol) on = k;
                }
                if (!inside) continue;
                if (t.Any(v => PlanDistance(Points[v], q) <= OnTol)) return false;
                var stack = new Stack<(int, int)>();
                Remove(i);
                if (on < 0)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        Add(t[k], t[(k + 1) % 3], p);
                        stack.Push((t[k], t[(k + 1) % 3]));
                    }
                }
                else
                {
                    int a = t[on], b = t[(on + 1) % 3], c = t[(on + 2) % 3];
                    Add(a, p, c); Add(p, b, c);
                    stack.Push((b, c)); stack.Push((c, a));
                    if (edges.TryGetValue((b, a), out int j))
                    {
                        int d = Third(j, b, a);
                        Remove(j);
                        Add(b, p, d); Add(p, a, d);
                        stack.Push((a, d)); stack.Push((d, b));
                    }
                    if (fixedEdges.Remove(Key(a, b))) { fixedEdges.Add(Key(a, p)); fixedEdges.Add(Key(p, b)); }
                }
                Legalize(stack);
                return true;
            }
            return false;
        }

        private double Angle(int at, int a, int b)
        {
            XYZ o = Points[at], u = Points[a] - o, v = Points[b] - o;
            return Math.Atan2(Math.Abs(u.X * v.Y - u.Y * v.X), u.X * v.X + u.Y * v.Y);
        }

        // Flips a→b (between (a, b, c) and (b, a, d)) to c→d when the quad is strictly convex.
        private bool TryFlip(int a, int b, out int c, out int d)
        {
            c = d = -1;
            if (fixedEdges.Contains(Key(a, b)) || !edges.TryGetValue((a, b), out int i) || !edges.TryGetValue((b, a), out int j)) return false;
            c = Third(i, a, b);
            d = Third(j, b, a);
            if (Left(a, d, c) <= 1e-9 || Left(d, b, c) <= 1e-9) return false;
            Remove(i); Remove(j);
            Add(a, d, c); Add(d, b, c);
            return true;
        }

        private void Legalize(Stack<(int, int)> stack)
        {
            while (stack.Count > 0)
            {
                var (a, b) = stack.Pop();
                if (fixedEdges.Contains(Key(a, b)) || !edges.TryGetValue((a, b), out int i) || !edges.TryGetValue((b, a), out int j)) continue;
                if (Angle(Third(i, a, b), a, b) + Angle(Third(j, b, a), b, a) <= Math.PI + 1e-9 || !TryFlip(a, b, out int c, out int d)) continue;
                stack.Push((a, d)); stack.Push((d, b)); stack.Push((b, c)); stack.Push((c, a));
            }
        }

        internal void LegalizeAll() => Legalize(new Stack<(int, int)>(edges.Keys));

        /// <summary>
        /// Makes u–v an edge that flips leave alone, split at points on it; given up when it
        /// would cross a border or another constraint.
        /// </summary>
        internal void Constrain(int u, int v)
        {
            if (u == v) return;
            for (int guard = 0; guard < 100 + 10 * edges.Count; guard++)
            {
                if (edges.ContainsKey((u, v)) || edges.ContainsKey((v, u)))
                {
                    fixedEdges.Add(Key(u, v));
                    return;
                }
                XYZ pu = Points[u], pv = Points[v];
                double length = PlanDistance(pu, pv);
                int w = Used.Where(x => x != u && x != v && Math.Abs(Left(u, v, x)) <= OnTol)
                    .Select(x => (x, f: ((Points[x].X - pu.X) * (pv.X - pu.X) + (Points[x].Y - pu.Y) * (pv.Y - pu.Y)) / (length * length)))
                    .Where(x => x.f > 0 && x.f < 1).OrderBy(x => x.f).Select(x => x.x).DefaultIfEmpty(-1).First();
                if (w >= 0)
                {
                    Constrain(u, w);
                    Constrain(w, v);
                    return;
                }
                var crossing = edges.Keys.Where(e => e.Item1 < e.Item2 || !edges.ContainsKey((e.Item2, e.Item1)))
                    .Where(e => Left(u, v, e.Item1) * Left(u, v, e.Item2) < 0 && Left(e.Item1, e.Item2, u) * Left(e.Item1, e.Item2, v) < 0).ToList();
                if (crossing.Count == 0 || crossing.Any(e => fixedEdges.Contains(Key(e.Item1, e.Item2)) || !edges.ContainsKey((e.Item2, e.Item1)))) return;
                if (!crossing.Any(e => TryFlip(e.Item1, e.Item2, out _, out _))) return;
            }
        }

        /// <summary>
        /// The height at (x, y) on the triangles, or null outside them.
        /// </summary>
        internal double? HeightAt(XYZ point)
        {
            foreach (var t in Triangles)
            {
                XYZ a = Points[t[0]], b = Points[t[1]], c = Points[t[2]];
                double area = Orient(a, b, c), wa = Orient(b, c, point) / area, wb = Orient(c, a, point) / area, wc = 1 - wa - wb;
                double tol = -OnTol * Math.Max(Math.Max(PlanDistance(a, b), PlanDistance(b, c)), PlanDistance(c, a)) / area;
                if (wa >= tol && wb >= tol && wc >= tol) return wa * a.Z + wb * b.Z + wc * c.Z;
            }
            return null;
        }

        /// <summary>
        /// The indices of the convex hull's corners, counter-clockwise (points within
        /// ShortCurveTolerance in plan count once); ArgumentException for fewer than three not on one line.
        /// </summary>
        internal static List<int> ConvexHull(IList<XYZ> points)
        {
            var order = Enumerable.Range(0, points?.Count ?? 0).Where(i => points[i] != null).OrderBy(i => points[i].X).ThenBy(i => points[i].Y).ToList();
            var hull = new List<int>();
            for (int pass = 0; pass < 2; pass++, order.Reverse())
            {
                int start = hull.Count;
                foreach (int i in order)
                {
                    if (hull.Count > start && PlanDistance(points[hull[hull.Count - 1]], points[i]) <= Curve.ShortCurveTolerance) continue;
                    while (hull.Count >= start + 2 && Orient(points[hull[hull.Count - 2]], points[hull[hull.Count - 1]], points[i]) <= 1e-12) hull.RemoveAt(hull.Count - 1);
                    hull.Add(i);
                }
                if (hull.Count > start) hull.RemoveAt(hull.Count - 1);
            }
            if (hull.Count < 3 || Math.Abs(Enumerable.Range(0, hull.Count).Sum(k => Orient(points[hull[0]], points[hull[k]], points[hull[(k + 1) % hull.Count]]))) < 1e-9)
                throw new Exceptions.ArgumentException("At least three points not on one line are needed.");
            return hull;
        }

        /// <summary>
        /// The Delaunay triangulation of the points in plan (a point on an earlier one in plan is left out).
        /// </summary>
        internal static PlanTriangulation Delaunay(IList<XYZ> points)
        {
            var hull = ConvexHull(points);
            var triangulation = new PlanTriangulation(points.ToList());
            for (int k = 1; k + 1 < hull.Count; k++) triangulation.Add(hull[0], hull[k], hull[k + 1]);
            for (int i = 0; i < points.Count; i++)
                if (points[i] != null && !triangulation.Used.Contains(i)) triangulation.Insert(i);
            triangulation.LegalizeAll();
            return triangulation;
        }
    }

    public partial class HostObject
    {
        /// <summary>
        /// Vertices closer than this in plan are one vertex; a point this close to the boundary is on it.
        /// </summary>
        internal const double PlanTolerance = Curve.ShortCurveTolerance;

        private (HostObject owner, string key, GeometryElement geometry, bool referenced) geometryCache;

        internal Level HostLevel => Document?.GetElement(LevelId) as Level;

        internal Parameter HeightOffsetParameter => get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM) ?? get_Parameter(BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM);

        /// <summary>
        /// The top of the unedited slab: the level's project elevation plus the height offset.
        /// </summary>
        internal double ShapeBase => (HostLevel?.ProjectElevation ?? 0) + (HeightOffsetParameter?.AsDouble() ?? 0);

        internal double Thickness => Document?.GetElement(TypeId) is HostObjAttributes type
            ? type.Structure.GetWidth()
            : get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0;

        /// <summary>
        /// The profile's loops (sketch loops, then the loops of openings cut into this host) with
        /// each curve following the previous one, at z = 0; null without a profile sketch.
        /// </summary>
        internal List<List<Curve>> PlanLoops(bool withOpenings = true)
        {
            if (!(Document?.GetElement(ProfileSketchId) is Sketch sketch)) return null;
            var loops = sketch.Loops();
            if (withOpenings)
                foreach (var opening in Document.Elements.OfType<Opening>().Where(o => o.HostId == Id))
                    if (Document.GetElement(opening.SketchId) is Sketch cut) loops.AddRange(cut.Loops());
            return loops.Select(loop =>
            {
                var chain = new List<Curve>();
                foreach (var curve in loop.Select(c => c.GeometryCurve))
                {
                    var flat = curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, -curve.GetEndPoint(0).Z)));
                    var end = chain.LastOrDefault()?.GetEndPoint(1);
                    chain.Add(end == null || flat.GetEndPoint(0).DistanceTo(end) <= flat.GetEndPoint(1).DistanceTo(end) ? flat : flat.CreateReversed());
                }
                return chain;
            }).ToList();
        }

        /// <summary>
        /// Inside the loops in plan (even-odd over their tessellations), boundary excluded.
        /// </summary>
        internal static bool InsidePlan(List<List<Curve>> loops, XYZ point)
        {
            bool inside = false;
            foreach (var polygon in loops.Select(l => l.SelectMany(c => c.Tessellate().Skip(1)).ToList()))
                for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
                    if ((polygon[i].Y > point.Y) != (polygon[j].Y > point.Y)
                        && point.X < polygon[j].X + (point.Y - polygon[j].Y) * (polygon[i].X - polygon[j].X) / (polygon[i].Y - polygon[j].Y))
                        inside = !inside;
            return inside;
        }

        /// <summary>
        /// One solid, rebuilt when the profile, level, offset, thickness or shape changed and else
        /// the same objects (so edges picked earlier still compare equal). With ComputeReferences,
        /// faces and edges carry references to this element (twins share one).
        /// </summary>
        public override GeometryElement get_Geometry(Options options)
        {
            var loops = PlanLoops() ?? throw new NotImplementedException($"Geometry of a {GetType().Name} without a profile sketch.");
            double top = ShapeBase, thickness = Thickness;
            bool shaped = ShapeEnabled && ShapeVertices.Count > 0;
            var builder = new System.Text.StringBuilder(FormattableString.Invariant($"{top:R} {thickness:R} {shaped}"));
            foreach (var loop in loops)
            {
                builder.Append('|');
                foreach (var c in loop)
                    foreach (var p in new[] { c.GetEndPoint(0), c.Evaluate(0.5, true) })
                        builder.Append(FormattableString.Invariant($" {p.X:R},{p.Y:R}"));
            }
            if (shaped)
            {
                foreach (var v in ShapeVertices) builder.Append(FormattableString.Invariant($" v{v.X:R},{v.Y:R},{v.Offset:R}"));
                foreach (var c in ShapeCreases) builder.Append($" c{ShapeVertices.IndexOf(c.Start)},{ShapeVertices.IndexOf(c.End)}");
            }
            var key = builder.ToString();
            lock (this)
            {
                if (geometryCache.owner != this || geometryCache.key != key)
                {
                    var solid = shaped ? ShapedSolid(loops, top, thickness) : PrismSolid(loops, top, thickness);
                    geometryCache = (this, key, new GeometryElement(new GeometryObject[] { solid }), false);
                }
                if (options?.ComputeReferences == true && !geometryCache.referenced)
                {
                    // Made once per geometry; a fresh list keeps the reference constructor's look-up short.
                    var held = ReferencedGeometry;
                    ReferencedGeometry = new List<GeometryObject>();
                    var faces = geometryCache.geometry.OfType<Solid>().SelectMany(x => x.FaceList).ToList();
                    foreach (var face in faces) face.Reference = new Reference(this, face, null);
                    foreach (var group in faces.SelectMany(f => f.Loops.SelectMany(l => l)).GroupBy(e => e))
                    {
                        var reference = new Reference(this, group.Key, null);
                        foreach (var edge in group) edge.Reference = reference;
                    }
                    held.AddRange(ReferencedGeometry);
                    ReferencedGeometry = held;
                    geometryCache.referenced = true;
                }
                return geometryCache.geometry;
            }
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (PlanLoops(false) == null) return base.get_BoundingBox(view);
            return BoundingBoxXYZ.Of(get_Geometry(new Options()).OfType<Solid>().SelectMany(s => s.FaceList).SelectMany(f => f.Loops.SelectMany(l => l))
                .SelectMany(e => e.Curve.Tessellate()).ToList());
        }

        /// <summary>
        /// The point of the top surface straight above or below point, or null outside the slab in plan.
        /// </summary>
        internal XYZ TopPointAt(XYZ point)
        {
            foreach (var face in get_Geometry(new Options()).OfType<Solid>().SelectMany(s => s.FaceList).OfType<PlanarFace>().Where(f => f.Normal.Z > 1e-9))
            {
                XYZ n = face.Normal, o = face.Origin;
                var onPlane = new XYZ(point.X, point.Y, o.Z - (n.X * (point.X - o.X) + n.Y * (point.Y - o.Y)) / n.Z);
                if (face.IsInside(face.ToUV(onPlane))) return onPlane;
            }
            return null;
        }

        private static Solid PrismSolid(List<List<Curve>> loops, double top, double thickness)
        {
            if (thickness < Curve.ShortCurveTolerance)
                return new Solid(new[] { PlanarFace.Create(loops.Select(l => new CurveLoop(l.Select(c => c.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, top)))))).ToList(), XYZ.BasisZ) });
            var bottom = Transform.CreateTranslation(new XYZ(0, 0, top - thickness));
            return GeometryCreationUtilities.CreateExtrusionGeometry(loops.Select(l => new CurveLoop(l.Select(c => c.CreateTransformed(bottom)))).ToList(), XYZ.BasisZ, thickness);
        }

        /// <summary>
        /// The shape-edited solid: the loops (arcs tessellated) with the vertices on them, the
        /// interior vertices, triangulated in plan with the creases kept (Delaunay elsewhere) into
        /// planar top triangles; a flat bottom thickness below the lowest top point (floors and
        /// roofs: below the base when that is lower); vertical sides. A loop point with no vertex takes its height along the loop
        /// between the vertices on it, or from the vertices' surface when its loop has none.
        /// </summary>
        private Solid ShapedSolid(List<List<Curve>> loops, double top, double thickness)
        {
            var outer = loops.OrderByDescending(l => Math.Abs(CurveLoop.SignedArea(l, XYZ.BasisZ))).First();
            loops = loops.Select(l => (CurveLoop.SignedArea(l, XYZ.BasisZ) > 0) == (l == outer) ? l : l.AsEnumerable().Reverse().Select(c => c.CreateReversed()).ToList()).ToList();
            var position = ShapeVertices.ToDictionary(v => v, v => v.Position);
            var points = new List<XYZ>();
            var vertexIndex = new Dictionary<SlabShapeVertex, int>();
            var loopIndices = new List<List<int>>();
            PlanTriangulation surface = null;
            double SurfaceHeight(XYZ p)
            {
                try { surface = surface ?? PlanTriangulation.Delaunay(position.Values.ToList()); } catch (Exceptions.ArgumentException) { }
                return surface?.HeightAt(p) ?? position.Values.OrderBy(v => PlanTriangulation.PlanDistance(v, p)).First().Z;
            }
            foreach (var loop in loops)
            {
                // Items (curve, parameter, point, vertex): the tessellation points, then the vertices on the curves.
                var items = loop.SelectMany((c, k) => { var ts = c.TessParams(); return ts.Take(ts.Count - 1).Select(t => (k, t, p: c.Evaluate(t, false), v: (SlabShapeVertex)null)); }).ToList();
                foreach (var vertex in ShapeVertices.Where(v => !vertexIndex.ContainsKey(v)))
                {
                    var flat = new XYZ(vertex.X, vertex.Y, 0);
                    int near = items.FindIndex(i => i.v == null && PlanTriangulation.PlanDistance(i.p, flat) <= PlanTolerance);
                    if (near >= 0) items[near] = (items[near].k, items[near].t, items[near].p, vertex);
                    else
                    {
                        var hit = loop.Select((c, k) => (k, r: c.Project(flat))).OrderBy(h => h.r.Distance).First();
                        if (hit.r.Distance > PlanTolerance) continue;
                        if (!items.Any(i => PlanTriangulation.PlanDistance(i.p, hit.r.XYZPoint) <= PlanTolerance)) items.Add((hit.k, hit.r.Parameter, hit.r.XYZPoint, vertex));
                    }
                    vertexIndex[vertex] = -1;
                }
                items = items.OrderBy(i => i.k).ThenBy(i => i.t).ToList();
                // Heights: the vertices', else linear in plan length between the loop's neighbouring vertices.
                var known = Enumerable.Range(0, items.Count).Where(n => items[n].v != null).ToList();
                double Run(int from, int to)
                {
                    double s = 0;
                    for (int m = from; m != to; m = (m + 1) % items.Count) s += PlanTriangulation.PlanDistance(items[m].p, items[(m + 1) % items.Count].p);
                    return s;
                }
                var indices = new List<int>();
                for (int n = 0; n < items.Count; n++)
                {
                    double z;
                    if (items[n].v != null) z = position[items[n].v].Z;
                    else if (known.Count == 0) z = SurfaceHeight(items[n].p);
                    else
                    {
                        int before = known.Where(m => m < n).DefaultIfEmpty(known.Last()).Last(), after = known.Where(m => m > n).DefaultIfEmpty(known[0]).First();
                        double toHere = Run(before, n), total = toHere + Run(n, after), zb = position[items[before].v].Z;
                        z = total > 0 ? zb + (position[items[after].v].Z - zb) * toHere / total : zb;
                    }
                    if (items[n].v != null) vertexIndex[items[n].v] = points.Count;
                    indices.Add(points.Count);
                    points.Add(new XYZ(items[n].p.X, items[n].p.Y, z));
                }
                loopIndices.Add(indices);
            }
            foreach (var vertex in ShapeVertices.Where(v => !vertexIndex.ContainsKey(v) && InsidePlan(loops, position[v])))
            {
                vertexIndex[vertex] = points.Count;
                points.Add(position[vertex]);
            }
            var triangulation = new PlanTriangulation(points);
            triangulation.Seed(loopIndices);
            for (int i = 0; i < points.Count; i++)
                if (!triangulation.Used.Contains(i)) triangulation.Insert(i);
            foreach (var crease in ShapeCreases)
                if (vertexIndex.TryGetValue(crease.Start, out int a) && vertexIndex.TryGetValue(crease.End, out int b) && triangulation.Used.Contains(a) && triangulation.Used.Contains(b))
                    triangulation.Constrain(a, b);
            triangulation.LegalizeAll();

            // A loop point i has its bottom twin points.Count + i.
            double bottomZ = (this is Toposolid ? points.Min(p => p.Z) : Math.Min(top, points.Min(p => p.Z))) - thickness;
            XYZ At(int i) => i < points.Count ? points[i] : new XYZ(points[i - points.Count].X, points[i - points.Count].Y, bottomZ);
            var edgeMap = new Dictionary<(int, int), Edge>();
            Edge E(int a, int b) => edgeMap.TryGetValue((b, a), out var e) ? e.Twin() : edgeMap[(a, b)] = new Edge(Line.CreateBound(At(a), At(b)));
            var faces = triangulation.Triangles.Select(t => (Face)new PlanarFace((At(t[1]) - At(t[0])).CrossProduct(At(t[2]) - At(t[0])), new[] { new[] { E(t[0], t[1]), E(t[1], t[2]), E(t[2], t[0]) } })).ToList();
            if (thickness < Curve.ShortCurveTolerance) return new Solid(faces);
            int Low(int i) => points.Count + i;
            foreach (var loop in loopIndices)
                for (int k = 0; k < loop.Count; k++)
                {
                    int a = loop[k], b = loop[(k + 1) % loop.Count];
                    faces.Add(new PlanarFace(new XYZ(points[b].Y - points[a].Y, points[a].X - points[b].X, 0), new[] { new[] { E(Low(a), Low(b)), E(Low(b), b), E(b, a), E(a, Low(a)) } }));
                }
            faces.Add(new PlanarFace(XYZ.BasisZ.Negate(), loopIndices.Select(loop => Enumerable.Range(0, loop.Count).Reverse().Select(k => E(Low(loop[(k + 1) % loop.Count]), Low(loop[k]))).ToList())));
            return new Solid(faces);
        }
    }
}
