/*
 * Picks the wrapper class from the element's runtime type, checking floor, then footprint roof,
 * then topography surface. The optional link instance is handed on unchanged, and any other
 * element type throws.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using System;

namespace Landscape.Common
{
    public class TriangulatedElementFactory
    {
        public static ITriangulatedElementWrapper CreateNew(Element element, RevitLinkInstance linkIns)
        {
            if (element is null) throw new ArgumentNullException("Element can not be null");

            if (element is Floor floor) return new TriangulatedFloorWrapper(floor, linkIns);
            if (element is FootPrintRoof roof) return new TriangulatedRoofWrapper(roof, linkIns);
            if (element is TopographySurface topo) return new TopographySurfaceWrapper(topo, linkIns);

            // The message carries the runtime type name so callers can see what was rejected.
            throw new Exception($"{element.GetType()} is not supported");
        }

    }
}
