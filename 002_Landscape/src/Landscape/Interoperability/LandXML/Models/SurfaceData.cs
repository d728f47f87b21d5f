/*
 * Groups one named LandXML surface's break lines, each a list of coordinate arrays, with its
 * points and its boundary.
 */
using System.Collections.Generic;

namespace Landscape.Interoperability.LandXML.Models
{
    internal class SurfaceData
    {
        public string SurfaceName { get; set; }
        public IEnumerable<List<double[]>> BreakLines { get; set; }
        public IEnumerable<double[]> Points { get; set; }
        public SurfaceBoundary SurfaceBoundary { get; set; }
    }
}
