using Autodesk.Revit.UI.Selection;

namespace Shared_Revit
{
    /// <summary>
    /// A pick filter made of delegates; a null delegate allows everything.
    /// </summary>
    public class CustomSelectionFilter : ISelectionFilter
    {
        private readonly Func<Element, bool> elementFilter;
        private readonly Func<Element, Reference, XYZ, bool> referenceFilter;
        private readonly Func<GeometryObject, bool> geometryFilter;

        // Revit asks AllowElement for the element under the cursor before AllowReference.
        private Element lastElement;

        // m_AllowDuplicates is accepted for the callers that pass it; no caller shows its meaning.
        public CustomSelectionFilter(Func<Element, bool> elementFilter = null,
            Func<Element, Reference, XYZ, bool> curveElementFilterfunc = null,
            Func<GeometryObject, bool> geometryObjectFilterAction = null,
            bool? m_AllowDuplicates = null)
        {
            this.elementFilter = elementFilter;
            referenceFilter = curveElementFilterfunc;
            geometryFilter = geometryObjectFilterAction;
        }

        public bool AllowElement(Element elem)
        {
            lastElement = elem;
            return elementFilter == null || elementFilter(elem);
        }

        public bool AllowReference(Reference reference, XYZ position)
            => (referenceFilter == null || referenceFilter(lastElement, reference, position))
            && (geometryFilter == null || geometryFilter(lastElement?.GetGeometryObjectFromReference(reference)));
    }
}
