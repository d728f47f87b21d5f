// Stand-in for the host's API (Autodesk Revit 2025): what the infill slab and simplify slab jobs add: read-only parameters, deleting shape points.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Parameter
    {
        // No stored parameter is read-only here.
        public bool IsReadOnly => false;
    }

    public partial class SlabShapeEditor
    {
        /// <summary>
        /// Removes a shape point that is not a corner, with the split lines ending at it.
        /// </summary>
        public void DeletePoint(SlabShapeVertex vertex)
        {
            Host.Document.EnsureModifiable();
            if (vertex == null || vertex.VertexType == SlabShapeVertexType.Corner || !Host.ShapeVertices.Remove(vertex))
                throw new Exceptions.ArgumentException("The vertex is not a removable shape vertex of this slab.");
            Host.ShapeCreases = Host.ShapeCreases.Where(c => c.Start != vertex && c.End != vertex).ToList();
        }
    }
}
