// Stand-in for the host's API (Autodesk Revit 2025): a reference to an element or to a piece of its geometry.
namespace Autodesk.Revit.DB
{
    public class Reference : APIObject
    {
        public Reference(Element element) { ElementId = element.Id; }

        public ElementId ElementId { get; internal set; }
    }
}
