/*
 * A grid sample point that holds a plan location, an optional projected surface height and a
 * working Z, and turns its distance from the mound into a preview colour.
 */
using Autodesk.Revit.DB;
using System;
using SysMath = System.Math;
namespace Landscape.QuickMound.Models
{
    internal class GridPoint
    {
        public UV Location { get; set; }
        public double? OriginalZ { get; set; }
        public double Z { get; set; }
        public double DistanceToMound { get; set; }
        public GridLine ParentGridLine { get; set; }
        public double Parameter { get; set; }
        public GridPointType PointType { get; set; }

        public XYZ GetXYZ() => new XYZ(Location.U, Location.V, Z);

        public ColorWithTransparency GetColor(double radius)
        {
            // t is 0 at the mound and 1 at the radius. Distance 1 with radius 2 gives t 0.5, so
            // red and green both round to 128.
            var t = DistanceToMound / radius;
            var r = (uint)SysMath.Round(byte.MaxValue * (1 - t));
            var g = (uint)SysMath.Round(byte.MaxValue * t);
            var b = (uint)0;
            var a = (uint)0;
            return new ColorWithTransparency(r, g, b, a);
        }
    }
}
