/*
 * Lists the elements a CustomExporter reports for a 3D view, each paired with the transform of the
 * link it came from, then removes a fixed set of categories. VisibleElementContext receives the
 * export callbacks and records an element at every OnElementBegin. It tracks which document is
 * current, switching to the linked document and its transform between OnLinkBegin and OnLinkEnd.
 * It skips instance and face nodes, so no geometry is walked.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENBERA.Revit.ShadowFinder
{
  //***************************
  internal class VisibleElementCollector
    {
    /// <summary>
    /// Category ids compared with Category.Id.GetValue() in GetVisible3DElementsInView.
    /// </summary>
    private static readonly long[] IgnoreCategories = new[] {
        -2000240L,
        -2006020L,
        -2001352L,
        -2000899L,
        -2000994L,
        -2000026L,
        -2000898L,
        -2000999L,
        -2000997L,
        -2000897L,
        -2000996L,
        -2009609L,
        -2000500L,
      };
      public static List<(Element element, Transform transform)> GetVisibleElementsInView(View3D view)
        {
            Document doc = view.Document;
            // The context collects results during Export; they are read only after Export returns.
            VisibleElementContext context = new VisibleElementContext(doc);
            CustomExporter exporter = new CustomExporter(doc, context);
            List<ElementId> viewList = new List<ElementId> { view.Id };
            exporter.Export(viewList);
            // Host elements carry a null transform, and duplicate entries are not removed.
            return context.ElementInfos;
        }
      //------------------
      public static List<(Element element, Transform transform)> GetVisible3DElementsInView(View3D view)
      {
        var allElements = GetVisibleElementsInView(view);
        // Drops elements whose category id is in IgnoreCategories; an element with a null
        // Category is kept.
        var res = allElements.Where(x=> x.element.Category == null || !IgnoreCategories.Contains(x.element.Category.Id.GetValue())).ToList();
        return res;
      }
    }
    //----------------------------------------------------------------------------
    internal class VisibleElementContext : IExportContext
    {
        class DocumentSet
        {
            public Document Document { get; set; } = null;
            public Transform Transform { get; set; } = null;
        }
        private DocumentSet currentDocumentSet;
        private DocumentSet mainDocumentSet;
        private Stack<DocumentSet> documentSetStack = new Stack<DocumentSet>();
        public List<(Element element, Transform transform)> ElementInfos { get; set; }
        internal VisibleElementContext(Document doc)
        {
            // The main document uses a null transform, which marks elements that are not from a
            // link.
            mainDocumentSet = new DocumentSet() { Document = doc, Transform = null };
            currentDocumentSet = mainDocumentSet;
            ElementInfos = new List<(Element element, Transform transform)>();
        }
        public bool Start()
        {
            // Returning true lets the export start, and IsCanceled returning false lets it run to
            // the end.
            return true;
        }
        public void Finish()
        {
        }
        public bool IsCanceled()
        {
            return false;
        }
        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            return RenderNodeAction.Proceed;
        }
        public void OnViewEnd(ElementId elementId)
        {
        }
        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            // The element is looked up in the current document, so ids met inside a link resolve
            // against the linked document.
            Element element = currentDocumentSet.Document.GetElement(elementId);
            ElementInfos.Add((element, currentDocumentSet.Transform));
            return RenderNodeAction.Proceed;
        }
        public void OnElementEnd(ElementId elementId)
        {
        }
        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // Skip keeps the exporter out of instance geometry; the owning element has already
            // been recorded at OnElementBegin.
            return RenderNodeAction.Skip;
        }
        public void OnInstanceEnd(InstanceNode node)
        {
        }
        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            Document linkedDoc = node.GetDocument();
            Transform transform = node.GetTransform();
            // Elements inside a link are looked up in the linked document and carry the link
            // transform. Nested links are stacked, so OnLinkEnd returns to the enclosing
            // document.
            documentSetStack.Push(currentDocumentSet);
            currentDocumentSet = new DocumentSet() { Document = linkedDoc, Transform = transform };
            return RenderNodeAction.Proceed;
        }
        public void OnLinkEnd(LinkNode node)
        {
            // Falls back to the main document if the stack is empty.
            currentDocumentSet = documentSetStack.Count > 0 ? documentSetStack.Pop() : mainDocumentSet;
        }
        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            // Faces are skipped, because only elements and their transforms are collected.
            return RenderNodeAction.Skip;
        }
        public void OnFaceEnd(FaceNode node)
        {
        }
        public void OnRPC(RPCNode node)
        {
        }
        public void OnLight(LightNode node)
        {
        }
        public void OnMaterial(MaterialNode node)
        {
        }
        public void OnPolymesh(PolymeshTopology node)
        {
        }
    }
}
