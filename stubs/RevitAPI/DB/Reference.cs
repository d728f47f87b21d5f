// Stand-in for the host's API (Autodesk Revit 2025): a reference to an element or to a piece of its geometry.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Stable representations: "uid" (element), "uid:index:SURFACE|LINEAR" (a piece of geometry, by
    /// its index in the element's ReferencedGeometry), "linkUid:0:RVTLINK/inner" (in a link, inner
    /// being the reference's representation in the link document).
    /// </summary>
    public partial class Reference : APIObject
    {
        private const string LinkTag = ":0:RVTLINK/";

        public Reference(Element element) : this(element, null, null) { }

        /// <summary>
        /// A reference to a piece of element's geometry (a face, an edge, a curve), hit at globalPoint.
        /// </summary>
        internal Reference(Element element, GeometryObject geometryObject, XYZ globalPoint)
        {
            Element = element;
            ElementId = element.Id;
            GeometryObject = geometryObject;
            GlobalPoint = globalPoint;
            if (geometryObject != null && !element.ReferencedGeometry.Contains(geometryObject)) element.ReferencedGeometry.Add(geometryObject);
        }

        /// <summary>
        /// The same reference seen from the host document through linkInstance; globalPoint in host coordinates.
        /// </summary>
        internal static Reference InLink(Element linkInstance, Reference referenceInLink, XYZ globalPoint = null)
            => new Reference(linkInstance, referenceInLink.GeometryObject, globalPoint)
            {
                LinkedElementId = referenceInLink.ElementId,
                ReferenceInLink = referenceInLink,
            };

        internal Element Element { get; }

        internal GeometryObject GeometryObject { get; }

        internal Reference ReferenceInLink { get; private set; }

        public ElementId ElementId { get; internal set; }

        public ElementId LinkedElementId { get; internal set; } = ElementId.InvalidElementId;

        public XYZ GlobalPoint { get; internal set; }

        public Reference CreateReferenceInLink()
            => ReferenceInLink ?? throw new InvalidOperationException("The reference is not a reference to an element in a link.");

        public string ConvertToStableRepresentation(Document document)
        {
            var uniqueId = (document.GetElement(ElementId) ?? Element).UniqueId;
            if (ReferenceInLink != null) return uniqueId + LinkTag + ReferenceInLink.ConvertToStableRepresentation(ReferenceInLink.Element.Document);
            if (GeometryObject == null) return uniqueId;
            var kind = GeometryObject is Face || GeometryObject is Mesh ? "SURFACE" : "LINEAR";
            return $"{uniqueId}:{Element.ReferencedGeometry.IndexOf(GeometryObject)}:{kind}";
        }

        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            var link = representation.IndexOf(LinkTag, StringComparison.Ordinal);
            if (link >= 0)
            {
                var instance = document.GetElement(representation.Substring(0, link)) as RevitLinkInstance ?? throw Invalid();
                return InLink(instance, ParseFromStableRepresentation(instance.GetLinkDocument(), representation.Substring(link + LinkTag.Length)));
            }
            var parts = representation.Split(':');
            var element = document.GetElement(parts[0]) ?? throw Invalid();
            if (parts.Length == 1) return new Reference(element);
            if (parts.Length != 3 || !int.TryParse(parts[1], out var index) || index < 0 || index >= element.ReferencedGeometry.Count) throw Invalid();
            return new Reference(element, element.ReferencedGeometry[index], null);
        }

        private static Exceptions.ArgumentException Invalid() => new Exceptions.ArgumentException("The stable representation does not name a reference in this document.");
    }
}
