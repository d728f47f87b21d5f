// Stand-in for the host's API (Autodesk Revit 2025): the bounding box of curve elements (contour lines, curves that split slabs).
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class CurveElement
    {
        /// <summary>
        /// The box of the curve's tessellation.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var points = GeometryCurve.Tessellate();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }
    }
}
