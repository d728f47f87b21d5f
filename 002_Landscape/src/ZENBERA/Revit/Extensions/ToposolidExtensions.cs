/*
 * Gets a toposolid's type element; null when it is missing or not a ToposolidType.
 */
namespace ZENBERA.Revit.Extensions;

public static class ToposolidExtensions
{
    public static ToposolidType GetToposolidType(this Toposolid toposolid)
        => toposolid.Document.GetElement(toposolid.GetTypeId()) as ToposolidType;
}
