// Stand-in for the host's API (Autodesk Revit 2025): the custom exporter, which walks a view's visible elements through an export context.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction
    {
        Proceed = 0,
        Skip = 1,
    }

    public interface IExportContext
    {
        bool Start();

        void Finish();

        bool IsCanceled();

        RenderNodeAction OnViewBegin(ViewNode node);

        void OnViewEnd(ElementId elementId);

        RenderNodeAction OnElementBegin(ElementId elementId);

        void OnElementEnd(ElementId elementId);

        RenderNodeAction OnInstanceBegin(InstanceNode node);

        void OnInstanceEnd(InstanceNode node);

        RenderNodeAction OnLinkBegin(LinkNode node);

        void OnLinkEnd(LinkNode node);

        RenderNodeAction OnFaceBegin(FaceNode node);

        void OnFaceEnd(FaceNode node);

        void OnRPC(RPCNode node);

        void OnLight(LightNode node);

        void OnMaterial(MaterialNode node);

        void OnPolymesh(PolymeshTopology node);
    }

    public partial class ViewNode
    {
        internal ViewNode() { }
    }

    public partial class GroupNode
    {
        private readonly Transform transform;

        internal GroupNode(Transform transform) { this.transform = transform; }

        public Transform GetTransform() => transform;
    }

    public partial class InstanceNode : GroupNode
    {
        internal InstanceNode(Transform transform) : base(transform) { }
    }

    public partial class LinkNode : GroupNode
    {
        private readonly Document document;

        internal LinkNode(Document document, Transform transform) : base(transform) { this.document = document; }

        public Document GetDocument() => document;
    }

    public partial class FaceNode
    {
        internal FaceNode() { }
    }

    public partial class LightNode
    {
        internal LightNode() { }
    }

    public partial class MaterialNode
    {
        internal MaterialNode() { }
    }

    public partial class RPCNode
    {
        internal RPCNode() { }
    }

    public partial class PolymeshTopology
    {
        internal PolymeshTopology() { }
    }

    /// <summary>
    /// Export(viewIds) calls Start; per view OnViewBegin, then for each visible element
    /// OnElementBegin … OnElementEnd (a link instance nests OnLinkBegin, the linked document's
    /// visible elements and OnLinkEnd), then OnViewEnd; finally Finish. No geometry nodes (faces,
    /// instances, meshes, materials) are sent. The End calls follow a Skip too (inferred).
    /// </summary>
    public partial class CustomExporter
    {
        private readonly Document document;
        private readonly IExportContext context;

        public CustomExporter(Document document, IExportContext context)
        {
            this.document = document;
            this.context = context;
        }

        public void Export(IList<ElementId> viewIds)
        {
            var views = viewIds.Select(id => document.GetElement(id) as View
                ?? throw new Exceptions.ArgumentException($"{id} is not a view of the document.")).ToList();
            if (!context.Start()) return;
            foreach (var view in views)
            {
                if (context.IsCanceled()) break;
                // The ViewNode sent here is empty in this stub, unlike Revit's, whose view node
                // tells the context which view is being exported and gives its camera.
                if (context.OnViewBegin(new ViewNode()) == RenderNodeAction.Proceed)
                    ExportElements(document, view.Id);
                context.OnViewEnd(view.Id);
            }
            context.Finish();
        }

        private void ExportElements(Document doc, ElementId viewId)
        {
            // Link instances, and the view's elements that have a category and geometry.
            foreach (var element in new FilteredElementCollector(doc, viewId).Where(e => e is RevitLinkInstance || e.Category != null && e.get_Geometry(new Options()) != null).ToList())
            {
                if (context.IsCanceled()) return;
                if (context.OnElementBegin(element.Id) == RenderNodeAction.Proceed
                    && element is RevitLinkInstance link && link.GetLinkDocument() is Document linkDocument)
                {
                    var node = new LinkNode(linkDocument, link.GetTotalTransform());
                    if (context.OnLinkBegin(node) == RenderNodeAction.Proceed)
                        ExportElements(linkDocument, ElementId.InvalidElementId);
                    context.OnLinkEnd(node);
                }
                context.OnElementEnd(element.Id);
            }
        }
    }
}
