// Stand-in for the host's API (Autodesk Revit 2025): the bounding box of curve elements (contour lines, curves that split slabs).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class CurveElement
    {
        /// <summary>
        /// The box of the curve's tessellation.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.Of(GeometryCurve.Tessellate());
    }

    public partial class BoundingBoxXYZ
    {
        /// <summary>
        /// The box of the points.
        /// </summary>
        internal static BoundingBoxXYZ Of(IList<XYZ> points) => new BoundingBoxXYZ
        {
            Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
            Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
        };
    }
}
