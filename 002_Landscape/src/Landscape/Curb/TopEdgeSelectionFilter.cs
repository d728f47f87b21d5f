/*
 * Limits interactive picking to edges of upward-facing faces, on host elements or, when allowed,
 * on elements inside linked models. AllowElement records which element or link instance is under
 * the cursor and caches that element's top edges. AllowReference then accepts an edge only if it
 * is in that cache, so it relies on AllowElement having run first. SetFixedElement restricts
 * picking to a single element until RemoveFixedElement or Reset clears the flag.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Landscape.Curb
{
    public class TopEdgeSelectionFilter : ISelectionFilter
    {
        private RevitLinkInstance? linkIns;
        private Element? e;
        private readonly Func<Element, bool>? Filter;
        private readonly bool IsAllowLink;
        private bool IsFixedElement;
        /// <summary>
        /// Keys are the element id for host elements and "%linkId%elementId" for linked ones, so
        /// equal ids from different documents don't collide.
        /// </summary>
        private Dictionary<string, IEnumerable<Edge>?> topEdges = new Dictionary<string, IEnumerable<Edge>?>();

        public TopEdgeSelectionFilter(Func<Element, bool>? filter = null, bool isAllowLink = false)
        {
            Filter = filter;
            IsAllowLink = isAllowLink;
        }

        public bool AllowElement(Element elem)
        {
            if (elem is RevitLinkInstance)
            {
                // Links are refused when linked picking is off or when picking is pinned to a
                // fixed element.
                if (!IsAllowLink || IsFixedElement)
                {
                    return false;
                }

                linkIns = elem as RevitLinkInstance;
                // Clearing e sends the next AllowReference call into the linked-element branch.
                e = null;
            }
            else
            {
                if (Filter != null && !Filter(elem))
                {
                    return false;
                }

                linkIns = null;
                // With a fixed element, only that element passes and the cache is not touched.
                if (IsFixedElement)
                {
                    if (e!.Id.IsEquals(elem.Id))
                    {
                        return true;
                    }
                    return false;
                }
                
                e = elem;
                string key = $"{e.Id.GetValue()}";
                if (!topEdges.ContainsKey(key))
                {
                    topEdges.Add(key, GetTopEdgesFromElement(e));
                }
            }

            return true;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            if (e is not null)
            {
                if (topEdges.TryGetValue(e.Id.GetValue().ToString(), out var topEdge))
                {
                    if (e.GetGeometryObjectFromReference(reference) is Edge edge)
                    {
                        // The edge is accepted only if it is among the cached top edges of the
                        // current element; a null cache entry gives false.
                        return topEdge?.Any(x => x == edge) == true;
                    }
                }
            }
            else if (linkIns is not null && reference.LinkedElementId != ElementId.InvalidElementId)
            {
                var linkDoc = linkIns.GetLinkDocument();
                var element = linkDoc.GetElement(reference.LinkedElementId);
                if (element is null)
                {
                    return false;
                }

                if (Filter != null && !Filter(element))
                {
                    return false;
                }

                string key = $"%{linkIns.Id.GetValue()}%{element.Id.GetValue()}";
                IEnumerable<Edge>? topEdge = null;
                if (topEdges.ContainsKey(key))
                {
                    topEdge = topEdges[key];
                }
                else
                {
                    topEdge = GetTopEdgesFromElement(element);
                    topEdges.Add(key, topEdge);
                }

                // The host-side reference is converted into one valid inside the link document so
                // it resolves against the linked element's geometry.
                Reference linkReference = reference.CreateReferenceInLink();
                if (element.GetGeometryObjectFromReference(linkReference) is Edge edge)
                {
                    return topEdge?.Any(x => x == edge) == true;
                }
            }

            return false;
        }

        /// <summary>
        /// A face counts as upward when its normal at UV(0,0) has a positive Z; a flat roof face
        /// gives Z = 1, and curved faces are judged only at that one sample. Edges shared by
        /// neighbouring top faces appear once after Distinct.
        /// </summary>
        private IEnumerable<Edge>? GetTopEdgesFromElement(Element e)
        {
            var edges = new List<Edge>();
            var solids = e.GetAllSolids();
            if (solids is null)
            {
                return edges;
            }
            
            var faces = solids
                .Select(x => x.Faces?.Cast<Face>()?.Where(f => f.ComputeNormal(UV.Zero)?.Z > 0))
                .ToList();

            if (faces is null)
            {
                return edges;
            }
            
            faces.ForEach(faces =>
            {
                foreach (var item in faces!)
                {
                    foreach (var item1 in item.EdgeLoops!)
                    {
                        edges.AddRange(((EdgeArray)item1!).Cast<Edge>());
                    }
                }
            });

            return edges.Distinct();
        }
        
        /// <summary>
        /// The whole cache is cleared and rebuilt for the fixed element only.
        /// </summary>
        public void SetFixedElement(Element e)
        {
            IsFixedElement = true;
            linkIns = null;
            this.e = e;
            topEdges.Clear();
            string key = $"{e.Id.GetValue()}";
            topEdges.Add(key, GetTopEdgesFromElement(e));
        }

        public void RemoveFixedElement(Element e)
        {
            // Only the flag is cleared; e keeps the previous element until AllowElement or Reset
            // replaces it.
            IsFixedElement = false;
        }

        /// <summary>
        /// Uses the host key format, so it returns or fills the same cache entry that AllowElement
        /// uses for host elements.
        /// </summary>
        public IEnumerable<Edge>? GetTopEdges(Element e)
        {
            string key = $"{e.Id.GetValue()}";
            if (topEdges.ContainsKey(key))
            {
                return topEdges[key];
            }

            var temp = GetTopEdgesFromElement(e);
            topEdges.Add(key, temp);
            return temp;
        }

        public void Reset()
        {
            // The cached edges are kept, so elements seen earlier are not recomputed.
            IsFixedElement = false;
            linkIns = null;
            e = null;
        }
    }
}
