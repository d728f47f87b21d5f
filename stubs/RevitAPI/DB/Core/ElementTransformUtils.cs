// Stand-in for the host's API (Autodesk Revit 2025): moving, rotating, mirroring and copying elements.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Delegates to the element's MoveBy/RotateBy/MirrorBy/CopyBy, which element kinds override.
    /// </summary>
    public static partial class ElementTransformUtils
    {
        private static Element Get(Document document, ElementId elementId)
        {
            document.EnsureModifiable();
            return document.GetElement(elementId) ?? throw new Exceptions.ArgumentException("The element does not exist in the document.");
        }

        public static bool CanMirrorElement(Document document, ElementId elementId) => document.GetElement(elementId) != null;

        public static ICollection<ElementId> CopyElement(Document document, ElementId elementId, XYZ translation)
            => Get(document, elementId).CopyBy(translation);

        /// <summary>
        /// Makes a mirrored copy, as Revit 2025 does.
        /// </summary>
        public static void MirrorElement(Document document, ElementId elementId, Plane plane)
            => document.GetElement(Get(document, elementId).CopyBy(XYZ.Zero).First()).MirrorBy(plane);

        public static void MoveElement(Document document, ElementId elementId, XYZ translation) => Get(document, elementId).MoveBy(translation);

        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle) => Get(document, elementId).RotateBy(axis, angle);
    }
}
