// Stand-in for the host's API (Autodesk Revit 2025): type declarations not yet written out in their own files.
namespace Autodesk.Revit.DB.Architecture
{
    public class Railing : Element { 
}
namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : Element { 
}
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { 
}
