/*
 * Pairs a Revit curve with the CAD layer it came from.
 */
using Autodesk.Revit.DB;

namespace Landscape.CAD.FloorFrmCAD.CADReader
{
    public class CADCurve
    {
        public Curve Curve { get; set; }
        public string Layer { get; set; }
    }
}
