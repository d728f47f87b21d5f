/*
 * Chooses the base-element implementation for a Revit element, passing the optional link instance
 * through. Toposolids, floors and footprint roofs become SlabBase; topography surfaces become
 * TopographyBase. Any other element, including null, which matches no type pattern, raises
 * NotSupportedException.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

using System;

namespace Landscape.Common.Triangulation
{
    class BaseElementFactory
    {
        public static IBaseElement Create(Element element, RevitLinkInstance linkInstance = null)
        {
            switch (element)
            {
                case Toposolid toposolid:
                    return new SlabBase(toposolid, linkInstance);
                case TopographySurface topographySurface:
                    return new TopographyBase(topographySurface, linkInstance);
                case Floor floor:
                    return new SlabBase(floor, linkInstance);
                case FootPrintRoof footPrintRoof:
                    return new SlabBase(footPrintRoof, linkInstance);
            }
            throw new NotSupportedException($"{element} is not supported as base object");
        }
    }
}
