// Stand-in for the host's API (Autodesk Revit 2025): how a parameter stores its value.
namespace Autodesk.Revit.DB
{
    public enum StorageType
    {
        Integer = 1,
        Double,
        String,
        ElementId,
    }
}
