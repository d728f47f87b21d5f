using Autodesk.Revit.UI.Selection;

namespace Shared_Revit
{
    /// <summary>
    /// Picks whose filter sees the element itself, also when it lies in a linked model.
    /// </summary>
    public class ExtendedSelection
    {
        private readonly UIDocument uidoc;

        public ExtendedSelection(UIDocument uidoc) { this.uidoc = uidoc; }

        /// <summary>
        /// A point on an element. With doc (the host document) the element may also lie in a link:
        /// the reference is then the link instance's, with LinkedElementId.
        /// </summary>
        public Reference PickObject(string prompt, Func<Element, bool> filter, Document doc = null)
            => doc == null
                ? uidoc.Selection.PickObject(ObjectType.PointOnElement, new CustomSelectionFilter(filter), prompt)
                : uidoc.Selection.PickObject(ObjectType.LinkedElement, LinkFilter(filter, doc), prompt);

        public IList<Reference> PickObjects(string prompt, Func<Element, bool> filter, Document doc, bool isUsingLink)
            => isUsingLink
                ? uidoc.Selection.PickObjects(ObjectType.LinkedElement, LinkFilter(filter, doc), prompt)
                : uidoc.Selection.PickObjects(ObjectType.Element, new CustomSelectionFilter(filter), prompt);

        // Revit offers a link instance as the element; the reference names the element in the link.
        private static CustomSelectionFilter LinkFilter(Func<Element, bool> filter, Document doc)
            => new CustomSelectionFilter(e => e is RevitLinkInstance || filter(e), (e, r, p) =>
            {
                var element = doc.GetElementAndLinkInstance(r, out _);
                return element != null && filter(element);
            });
    }
}
