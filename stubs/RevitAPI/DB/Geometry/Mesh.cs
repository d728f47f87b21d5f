// Stand-in for the host's API (Autodesk Revit 2025): triangle meshes and polylines.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's enum also has AtEachPoint, for one normal per vertex; this stub leaves it out, so
    /// its meshes only ever report one of these two values.
    /// </summary>
    public enum DistributionOfNormals
    {
        OnEachFacet = 1,
        OnePerFace = 2
    }

    public partial class Mesh : GeometryObject
    {
        internal readonly List<XYZ> Points;
        internal readonly List<int> Indices;
        private readonly List<XYZ> normals;

        // A mesh of vertices and triangles given as three vertex indices each
        // (counter-clockwise about the outward side). Normals: one for all when every triangle is
        // parallel or faceNormal is given (OnePerFace), else one per triangle (OnEachFacet).
        internal Mesh(IEnumerable<XYZ> vertices, IEnumerable<int> triangleIndices, XYZ faceNormal = null)
        {
            Points = vertices.ToList();
            Indices = triangleIndices.ToList();
            if (Indices.Count % 3 != 0 || Indices.Any(i => i < 0 || i >= Points.Count)) throw new ArgumentException("Bad triangle indices.");
            normals = Enumerable.Range(0, NumTriangles).Select(TriangleNormal).ToList();
            XYZ first = faceNormal ?? normals.FirstOrDefault(n => !n.IsZeroLength());
            if (faceNormal != null || first == null || normals.All(n => n.IsZeroLength() || n.IsAlmostEqualTo(first, 1e-9)))
            {
                DistributionOfNormals = DistributionOfNormals.OnePerFace;
                normals = new List<XYZ> { first ?? XYZ.BasisZ };
            }
            else DistributionOfNormals = DistributionOfNormals.OnEachFacet;
        }

        private XYZ TriangleNormal(int t)
        {
            XYZ a = Points[Indices[3 * t]], b = Points[Indices[3 * t + 1]], c = Points[Indices[3 * t + 2]];
            return (b - a).CrossProduct(c - a).Normalize();
        }

        public IList<XYZ> Vertices => Points.AsReadOnly();

        public int NumTriangles => Indices.Count / 3;

        public DistributionOfNormals DistributionOfNormals { get; }

        public MeshTriangle get_Triangle(int triangle)
        {
            if (triangle < 0 || triangle >= NumTriangles) throw new ArgumentOutOfRangeException(nameof(triangle));
            return new MeshTriangle(this, triangle);
        }

        // Normal idx: the only one (OnePerFace) or the triangle's (OnEachFacet).
        public XYZ GetNormal(int idx) => normals[idx];

        // A transformed copy; a reflection reverses the triangles so they keep facing outward.
        public Mesh get_Transformed(Transform transform)
        {
            bool flip = transform.HasReflection;
            var idx = new List<int>(Indices.Count);
            for (int t = 0; t < NumTriangles; t++)
            {
                idx.Add(Indices[3 * t]);
                idx.Add(Indices[3 * t + (flip ? 2 : 1)]);
                idx.Add(Indices[3 * t + (flip ? 1 : 2)]);
            }
            XYZ faceNormal = DistributionOfNormals == DistributionOfNormals.OnePerFace ? transform.OfVector(normals[0]).Normalize() : null;
            return new Mesh(Points.Select(transform.OfPoint), idx, faceNormal) { GraphicsStyleId = GraphicsStyleId };
        }
    }

    public partial class MeshTriangle : APIObject
    {
        private readonly Mesh mesh;
        private readonly int index;

        internal MeshTriangle(Mesh mesh, int index) { this.mesh = mesh; this.index = index; }

        public XYZ get_Vertex(int idx) => mesh.Points[(int)get_Index(idx)];

        public uint get_Index(int idx)
        {
            if (idx < 0 || idx > 2) throw new ArgumentOutOfRangeException(nameof(idx));
            return (uint)mesh.Indices[3 * index + idx];
        }
    }

    public partial class PolyLine : GeometryObject
    {
        private readonly List<XYZ> points;

        internal PolyLine(IEnumerable<XYZ> coordinates) { points = coordinates.ToList(); }

        public int NumberOfCoordinates => points.Count;

        public XYZ GetCoordinate(int index) => points[index];

        public IList<XYZ> GetCoordinates() => points.ToList();

        public PolyLine GetTransformed(Transform transform) => new PolyLine(points.Select(transform.OfPoint)) { GraphicsStyleId = GraphicsStyleId };
    }
}
