using Autodesk.Revit.DB;
using System.Linq;

namespace Landscape.SubElement.SimplifySlab
{
    /// <summary>
    /// Deletes the shape points of a slab that lie too close to another one (SimplifyOptions).
    /// </summary>
    internal class SimplifySlabService
    {
        /// <summary>
        /// Of each close pair the other point goes when it may, else this one; returns the number of
        /// points deleted.
        /// </summary>
        public int Simplify(SlabShapeEditor editor, SimplifyOptions options)
        {
            var splitLineEnds = editor.SlabShapeCreases.Cast<SlabShapeCrease>().Where(x => x.CreaseType == SlabShapeCreaseType.UserDrawn)
                .SelectMany(x => x.EndPoints.Cast<SlabShapeVertex>()).Select(x => x.Position).ToList();
            var vertices = editor.SlabShapeVertices.Cast<SlabShapeVertex>().Select(x => new SlabVertex
            {
                Position = x.Position,
                Type = x.VertexType,
                SlabShapeVertex = x,
                IsOnSplitLine = splitLineEnds.Any(p => p.IsAlmostEqualTo(x.Position)),
            }).ToList();
            for (int i = 0; i < vertices.Count; i++)
            {
                for (int j = i + 1; j < vertices.Count && !vertices[i].IsRemoved; j++)
                {
                    if (vertices[j].IsRemoved) continue;
                    var canRemoveThis = vertices[i].CanBeRemoved(vertices[j], options, out var canRemoveOther);
                    if (canRemoveOther) vertices[j].IsRemoved = true;
                    else if (canRemoveThis) vertices[i].IsRemoved = true;
                }
            }
            var removed = vertices.Where(x => x.IsRemoved).ToList();
            removed.ForEach(x => editor.DeletePoint(x.SlabShapeVertex));
            return removed.Count;
        }
    }
}
