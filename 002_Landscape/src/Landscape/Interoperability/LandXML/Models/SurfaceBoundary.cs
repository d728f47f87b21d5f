/*
 * Boundary of a LandXML surface: its SurfBndType, an edge-trim flag that defaults to true, and its
 * points as coordinate arrays.
 */
using System.Collections.Generic;

namespace Landscape.Interoperability.LandXML.Models
{
    internal class SurfaceBoundary
    {
        public SurfBndType BoundaryType { get; set; }
        public bool EdgeTrim { get; set; } = true;
        public bool IsPoint2D { get; set; }
        public IList<double[]> BoundaryPoints { get; set; }
    }
}
