/*
 * Ways closed loops become slabs: islands, inner slabs with openings, all loops, or outer loop
 * only.
 */
namespace Landscape.CAD.FloorFrmCAD.Models;

public enum SlabCreationBehaviourEnum
{
    Island,
    WithInnerSlabAndOpennings,
    AllLoops,
    OuterLoopOnly,
}
