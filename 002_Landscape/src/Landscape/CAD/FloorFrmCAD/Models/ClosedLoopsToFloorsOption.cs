/*
 * Holds the options for making floors from closed loops: creation behaviour, slab type, level and
 * level offset.
 */
using Autodesk.Revit.DB;

namespace Landscape.CAD.FloorFrmCAD.Models
{
    internal class ClosedLoopsToFloorsOption
    {
        public SlabCreationBehaviourEnum CreationBehaviour { get; set; }
        public ElementType SlabType { get; set; }
        public Level Level { get; set; }
        public double LevelOffset { get; set; }

    }
}
