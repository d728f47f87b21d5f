/*
 * Working copy of a slab shape vertex used during simplification. It carries its position, vertex
 * type, whether it lies on a split line, a removed flag and the Revit vertex it wraps.
 * CanBeRemoved compares two nearby vertices and reports which of them may be dropped under the
 * given SimplifyOptions.
 */
using Autodesk.Revit.DB;
using DA.Common;
using System;

namespace Landscape.SubElement.SimplifySlab
{
    internal class SlabVertex
    {
        public XYZ Position { get; set; }

        public bool IsOnSplitLine { get; set; }

        public SlabShapeVertexType Type { get; set; } = SlabShapeVertexType.Corner;

        public bool IsRemoved { get; set; } = false;

        public bool CanBeRemoved(SlabVertex other, SimplifyOptions options, out bool canRemoveOther)

        {
            canRemoveOther = false;

            var dx = Math.Abs(Position.X - other.Position.X);
            var dy = Math.Abs(Position.Y - other.Position.Y);
            // A cheap per-axis check rejects far pairs before the squared distance is computed.
            // With HorizontalDistance 1 and HorizontalDistanceSquare 1, dx 0.8 and dy 0.8 pass
            // here but fail below, because 0.64 + 0.64 = 1.28.
            if (dx > options.HorizontalDistance || dy > options.HorizontalDistance) return false;
            if (dx * dx + dy * dy > options.HorizontalDistanceSquare) return false;
            // The Z gap is checked only when this option is set; a gap above ElevationDifference
            // then keeps both vertices.
            if (options.IsIgnoreOnElevationDifference)
            {
                if (Math.Abs(Position.Z - other.Position.Z) > options.ElevationDifference)
                    return false;
            }

            // Corner vertices are never removable, and split-line vertices only when
            // IsRemovePointOnSplitLine is set. The same rule is applied to both vertices, so the
            // caller can choose which of the pair to drop.
            canRemoveOther = other.Type != SlabShapeVertexType.Corner
                && (options.IsRemovePointOnSplitLine || !other.IsOnSplitLine);

            return Type != SlabShapeVertexType.Corner
                && (options.IsRemovePointOnSplitLine || !IsOnSplitLine);
        }

        public SlabShapeVertex SlabShapeVertex { get; set; }
    }
}
