/*
 * Marks a loop-boolean node as normal or as an intersection.
 */
namespace ZENBERA.Revit.Geometry.LoopsBoolean
{
    internal enum NodeType { Normal, Intersection }
}
