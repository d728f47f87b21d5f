/*
 * Represents an undirected edge between two vertex indices and counts how many faces or triangles
 * use it, so that edges used only once can be picked out as boundaries; equality and hashing
 * ignore direction.
 */
using System;

namespace Landscape.Common.Triangulation
{
    internal class MeshEdge : IEquatable<MeshEdge>
    {
        public int StartVertexIndex { get; set; }
        public int EndVertexIndex { get; set; }
        public int UsedCount { get; set; }
        public bool IsBoundaryEdge
        {
            // A count of 1 means exactly one face or triangle contributed this edge.
            get => UsedCount == 1;
        }

        public bool Equals(MeshEdge other)
        {
            return (StartVertexIndex == other.StartVertexIndex && EndVertexIndex == other.EndVertexIndex) ||
                (StartVertexIndex == other.EndVertexIndex && EndVertexIndex == other.StartVertexIndex);
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var edge = obj as MeshEdge;
            return edge != null && Equals(edge);
        }
        public override int GetHashCode()
        {
            // The product is the same in either order, so A-B and B-A hash alike, as the
            // direction-free Equals requires.
            return StartVertexIndex * EndVertexIndex * 397;
        }
        public override string ToString()
        {
            return string.Format("{0} - {1}", StartVertexIndex, EndVertexIndex);
        }
    }
}
