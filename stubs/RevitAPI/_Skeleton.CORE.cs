// Stand-in for the host's API (Autodesk Revit 2025): type declarations not yet written out in their own files.
namespace Autodesk.Revit.ApplicationServices
{
    public class Application { 
}
namespace Autodesk.Revit.Attributes
{
    public class TransactionAttribute { 
}
namespace Autodesk.Revit.DB
{
    public class AddInId { 
}
namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs { 
}
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class ExtensibleStorageFilter : ElementFilter { public override bool PassesFilter(Element element) => throw new System.NotImplementedException(); 
}
