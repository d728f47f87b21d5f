// Stand-in for the host's API (Autodesk Revit 2025): geometry elements and instances, solid creation and the kernels that stay plain.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        internal readonly List<GeometryObject> Objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects) { Objects = objects.ToList(); }

        public IEnumerator<GeometryObject> GetEnumerator() => Objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // A transformed copy of g. Identities map through ids,
        // so objects shared in the source (edges of neighbouring faces) stay shared in the copy.
        // References and graphics styles are kept.
        internal static GeometryObject Transformed(GeometryObject g, Transform t, Dictionary<object, object> ids)
        {
            GeometryObject r;
            switch (g)
            {
                case Curve c: r = c.CreateTransformed(t); ((Curve)r).Reference = c.Reference; break;
                case Solid s: r = new Solid(s.FaceList.Select(f => f.Transformed(t, ids))); break;
                case Face f: r = f.Transformed(t, ids); break;
                case Mesh m: r = m.get_Transformed(t); break;
                case PolyLine p: r = p.GetTransformed(t); break;
                case GeometryInstance gi: r = new GeometryInstance(t.Multiply(gi.InstanceTransform), gi.SymbolGeometry, gi.SymbolId, gi.Document); break;
                case GeometryElement ge: r = new GeometryElement(ge.Objects.Select(o => Transformed(o, t, ids))); break;
                default: throw new NotSupportedException("Cannot transform " + g.GetType().Name + ".");
            }
            r.GraphicsStyleId = g.GraphicsStyleId;
            r.Identity = ids.TryGetValue(g.Identity, out object id) ? id : ids[g.Identity] = r;
            return r;
        }
    }

    public partial class GeometryInstance : GeometryObject
    {
        internal readonly Transform InstanceTransform;
        internal readonly GeometryElement SymbolGeometry;
        internal readonly ElementId SymbolId;
        internal readonly Document Document;
        private GeometryElement instanceGeometry;

        // An instance of symbolGeometry (in the symbol's coordinates) placed by
        // transform; symbolId is the element the symbol geometry
        // belongs to (a family symbol, or an import's block element).
        internal GeometryInstance(Transform transform, GeometryElement symbolGeometry, ElementId symbolId, Document document)
        {
            InstanceTransform = new Transform(transform);
            SymbolGeometry = symbolGeometry;
            SymbolId = symbolId ?? ElementId.InvalidElementId;
            Document = document;
        }

        public Transform Transform => new Transform(InstanceTransform);

        public GeometryElement GetSymbolGeometry() => SymbolGeometry;

        // The symbol geometry in model coordinates; the same objects on every call. Nested
        // instances carry the combined transform.
        public GeometryElement GetInstanceGeometry() =>
            instanceGeometry ?? (instanceGeometry = (GeometryElement)GeometryElement.Transformed(SymbolGeometry, InstanceTransform, new Dictionary<object, object>()));

        public SymbolGeometryId GetSymbolGeometryId() => new SymbolGeometryId(SymbolId);

        public Document GetDocument() => Document;
    }

    public partial class SymbolGeometryId
    {
        internal SymbolGeometryId(ElementId symbolId) { SymbolId = symbolId; }

        public ElementId SymbolId { get; }
    }

    public static partial class SolidUtils
    {
        // A transformed copy; edges shared between faces stay shared.
        public static Solid CreateTransformed(Solid solid, Transform transform) =>
            (Solid)GeometryElement.Transformed(solid, transform, new Dictionary<object, object>());

        /// <summary>
        /// IsValidForTessellation always throws NotSupportedException in this stub, whereas Revit
        /// returns whether the solid or shell can be tessellated. TessellateSolidOrShell below also
        /// always throws, whereas Revit returns the triangulation.
        /// </summary>
        public static bool IsValidForTessellation(Solid solidOrShell) =>
            throw new NotSupportedException("Solid tessellation is not available in the stand-in.");

        public static TriangulatedSolidOrShell TessellateSolidOrShell(Solid solidOrShell, SolidOrShellTessellationControls controls) =>
            throw new NotSupportedException("Solid tessellation is not available in the stand-in.");
    }

    public static partial class GeometryCreationUtilities
    {
        // A prism: the planar profile loops (the largest is the outer one; holes inside it) swept
        // along extrusionDir by extrusionDist. Faces: bottom,
        // top, then one side per profile curve (planar on lines, ruled on other curves); faces
        // meeting at an edge hold twins of one edge.
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops == null || profileLoops.Count == 0 || profileLoops.Any(l => l.Count == 0))
                throw new Exceptions.ArgumentException("No profile loops.");
            if (!(extrusionDist > 0)) throw new Exceptions.ArgumentException("The extrusion distance must be positive.");
            XYZ dir = extrusionDir.Normalize();
            if (dir.IsZeroLength()) throw new Exceptions.ArgumentException("The extrusion direction is a zero-length vector.");
            if (profileLoops.Any(l => l.IsOpen())) throw new Exceptions.ArgumentException("A profile loop is not closed.");
            CurveLoop outer = profileLoops.OrderByDescending(l => Math.Abs(CurveLoop.SignedArea(l.Curves))).First();
            XYZ nb = CurveLoop.LoopNormal(outer.Curves);
            if (nb.IsZeroLength()) throw new Exceptions.ArgumentException("The profile is degenerate.");
            if (nb.DotProduct(dir) < 0) nb = nb.Negate();
            if (nb.DotProduct(dir) < 1e-9) throw new Exceptions.ArgumentException("The extrusion direction lies in the profile plane.");
            XYZ o = outer.Curves[0].GetEndPoint(0);
            if (profileLoops.SelectMany(l => l.Curves).SelectMany(c => c.Tessellate()).Any(p => Math.Abs((p - o).DotProduct(nb)) > 1e-6))
                throw new Exceptions.ArgumentException("The profile loops are not coplanar.");
            XYZ vec = dir * extrusionDist;
            Transform up = Transform.CreateTranslation(vec);
            var bottom = new List<List<Edge>>();
            var top = new List<List<Edge>>();
            var sides = new List<Face>();
            foreach (CurveLoop loop in profileLoops)
            {
                // Outer loop counter-clockwise about nb, holes clockwise: the material lies left of each curve.
                List<Curve> curves = ((CurveLoop.SignedArea(loop.Curves, nb) > 0) != (loop == outer) ? loop.Reversed() : loop).Curves;
                int n = curves.Count;
                var low = curves.Select(c => new Edge(c)).ToList();
                var high = curves.Select(c => new Edge(c.CreateTransformed(up))).ToList();
                var rise = curves.Select(c => new Edge(Line.CreateBound(c.GetEndPoint(0), c.GetEndPoint(0) + vec))).ToList();
                bottom.Add(low.Select(e => e.Twin()).Reverse().ToList());
                top.Add(high);
                for (int i = 0; i < n; i++)
                {
                    var edges = new[] { low[i], rise[(i + 1) % n], high[i].Twin(), rise[i].Twin() };
                    sides.Add(curves[i] is Line line
                        ? new PlanarFace(line.Direction.CrossProduct(vec), new[] { edges })
                        : (Face)new RuledFace(curves[i], vec, 1, new[] { edges }));
                }
            }
            return new Solid(new Face[] { new PlanarFace(nb.Negate(), bottom), new PlanarFace(nb, top) }.Concat(sides));
        }

        /// <summary>
        /// These three creation methods (blend, revolution, sweep) always throw
        /// NotSupportedException in this stub, whereas Revit builds and returns the solid. Only
        /// CreateExtrusionGeometry above produces a Solid here.
        /// </summary>
        public static Solid CreateBlendGeometry(CurveLoop profileLoop1, CurveLoop profileLoop2, ICollection<VertexPair> vertexPairs) =>
            throw new NotSupportedException("Blends are not available in the stand-in.");

        public static Solid CreateRevolvedGeometry(Frame coordinateFrame, IList<CurveLoop> profileLoops, double startAngle, double endAngle) =>
            throw new NotSupportedException("Revolutions are not available in the stand-in.");

        public static Solid CreateSweptGeometry(CurveLoop sweepPath, int pathAttachmentCrvIdx, double pathAttachmentParam, IList<CurveLoop> profileLoops) =>
            throw new NotSupportedException("Sweeps are not available in the stand-in.");
    }

    public enum BooleanOperationsType
    {
        Union = 0,
        Difference = 1,
        Intersect = 2
    }

    public static partial class BooleanOperationsUtils
    {
        /// <summary>
        /// ExecuteBooleanOperation always throws NotSupportedException in this stub, whereas Revit
        /// computes the union, difference or intersection of the two solids.
        /// </summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType) =>
            throw new NotSupportedException("Solid booleans are not available in the stand-in.");
    }

    public partial class VertexPair
    {
        internal VertexPair() { }
    }

    public partial class SolidOrShellTessellationControls
    {
        public double LevelOfDetail { get; set; } = -1;
    }

    // Only TessellateSolidOrShell, which the stand-in lacks, makes the three below.
    public partial class TriangleInShellComponent
    {
        private TriangleInShellComponent() { }

        public int VertexIndex0 { get; }
        public int VertexIndex1 { get; }
        public int VertexIndex2 { get; }
    }

    public partial class TriangulatedShellComponent
    {
        private TriangulatedShellComponent() { }

        public int TriangleCount { get; }

        public TriangleInShellComponent GetTriangle(int triangleIndex) => throw new NotSupportedException();

        public XYZ GetVertex(int vertexIndex) => throw new NotSupportedException();
    }

    public partial class TriangulatedSolidOrShell
    {
        private TriangulatedSolidOrShell() { }

        public int ShellComponentCount { get; }

        public TriangulatedShellComponent GetShellComponent(int component) => throw new NotSupportedException();
    }

    public partial class ExtrusionAnalyzer
    {
        private ExtrusionAnalyzer() { }

        /// <summary>
        /// ExtrusionAnalyzer.Create always throws NotSupportedException in this stub, and so does
        /// GetExtrusionBase, whereas Revit analyses the solid against the plane and direction.
        /// </summary>
        public static ExtrusionAnalyzer Create(Solid solid, Plane plane, XYZ direction) =>
            throw new NotSupportedException("Extrusion analysis is not available in the stand-in.");

        public Face GetExtrusionBase() => throw new NotSupportedException("Extrusion analysis is not available in the stand-in.");
    }
}
