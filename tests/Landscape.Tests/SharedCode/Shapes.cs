using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ZENBERA.Revit.Geometry.LoopsBoolean;

namespace Landscape.Tests.SharedCode
{
    /// <summary>
    /// Closed polylines for the geometry tests.
    /// </summary>
    internal static class Shapes
    {
        public static List<Curve> Polygon(params (double x, double y)[] corners)
            => corners.Select((c, i) => (Curve)Line.CreateBound(new XYZ(c.x, c.y, 0), new XYZ(corners[(i + 1) % corners.Length].x, corners[(i + 1) % corners.Length].y, 0))).ToList();

        /// <summary>
        /// An axis-aligned rectangle, clockwise in plan (a solid loop for the loop booleans).
        /// </summary>
        public static List<Curve> Rectangle(double x0, double y0, double x1, double y1)
            => Polygon((x0, y0), (x0, y1), (x1, y1), (x1, y0));

        public static Loop Loop(double x0, double y0, double x1, double y1) => new Loop(Rectangle(x0, y0, x1, y1));
    }
}
