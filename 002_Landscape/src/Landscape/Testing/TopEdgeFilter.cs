/*
 * A selection filter accepts only edges that lie on upward-facing faces, both for host elements
 * and for elements inside linked models. AllowElement always returns true and records which host
 * element or link instance is under the cursor. AllowReference reads that recorded state, so it
 * relies on AllowElement being called first for the same element. Top-edge lists are cached for
 * the lifetime of the filter: host elements are keyed by their id text, and linked elements by
 * "%linkId%elementId".
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Landscape.Testing
{
    public class TopEdgeFilter : ISelectionFilter
	{
		/// <summary>
		/// After AllowElement, exactly one of linkIns and e is set and the other is null.
		/// </summary>
		private RevitLinkInstance linkIns;
		private Element e;
        /// <summary>
        /// A cache from element key to top edges, filled on first sight and never cleared.
        /// </summary>
        private Dictionary<string, IEnumerable<Edge>> topEdge = new Dictionary<string, IEnumerable<Edge>>();
		public bool AllowElement(Element elem)
		{
			if (elem is RevitLinkInstance)
			{
				linkIns = elem as RevitLinkInstance;
				e = null;
			}
			else
			{
				linkIns = null;
				e = elem;	
				// Host keys are the bare id text, so they cannot collide with link keys, which
				// start with '%'.
				string key = e.Id.GetValue().ToString();
				if(!this.topEdge.ContainsKey(key))
				{
					this.topEdge.Add(key, this.GetTopEdges(e));
				}
			}
			return true;
		}

		public bool AllowReference(Reference reference, XYZ position)
		{
			if (e != null)
			{
				// If the element was never cached, the reference is rejected.
				if(this.topEdge.TryGetValue(e.Id.GetValue().ToString(), out var topEdges))
				{
                    GeometryObject geo = e.GetGeometryObjectFromReference(reference);
                    Edge edg = geo as Edge;
                    if (edg != null)
                    {
                        if (topEdges == null) return false;
                        return topEdges.Any((Edge x) => x == edg);
                    }
                    return false;
                }
				return false;
			}
			// The link path applies only when the reference points at an element inside the linked
			// document.
			if (linkIns != null && reference.LinkedElementId != ElementId.InvalidElementId)
			{
				Element element = linkIns.GetLinkDocument().GetElement(reference.LinkedElementId);
				if (element == null)
				{
					return false;
				}
				string key = $"%{linkIns.Id.GetValue()}%{element.Id.GetValue()}";
				IEnumerable<Edge> topEdges = null;
				if (this.topEdge.ContainsKey(key))
				{
					topEdges = this.topEdge[key];
				}
				else
				{
					topEdges = this.GetTopEdges(element);
					this.topEdge.Add(key, topEdges);
				}
				// The reference is converted into one valid inside the link document before the
				// geometry lookup on the linked element.
				Reference referenceInLink = reference.CreateReferenceInLink();
				GeometryObject geo2 = element.GetGeometryObjectFromReference(referenceInLink);
				Edge edg2 = geo2 as Edge;
				if (edg2 != null)
				{
					if (topEdges == null)
						return false;

					return topEdges.Any((Edge x) => x == edg2);
				}
				return false;
			}
			return false;
		}

		/// <summary>
		/// GetTopEdges keeps faces whose normal at UV (0,0) has a positive Z and collects every
		/// edge of every loop on them. For a box, only the top face, with normal (0,0,1), passes;
		/// the sides (Z 0) and the bottom (Z -1) fail, so four edges are returned. Curved faces are
		/// judged only at that one parameter point.
		/// </summary>
		private IEnumerable<Edge> GetTopEdges(Element e)
		{
			List<Edge> edges = new List<Edge>();
			List<Solid> solids = GeometryUtil.GetAllSolids(e);
            if (solids == null)
            {
                // With no solids, the result is an empty sequence.
                return edges.Distinct();
            }
			var listFaceArray = solids
				.Select(x => x.Faces?.Cast<Face>()?.Where(f => 
                { 
                    var normal = f.ComputeNormal(UV.Zero);
                    if (normal == null)
                        return false;

                    return normal.Z > 0;
                }));
            if (listFaceArray == null)
            {
                return edges.Distinct();
            }
            var listUp = listFaceArray.ToList();
			listUp?.ForEach((IEnumerable<Face> faces) =>
			{
                foreach (Face face in faces)
				{
					var edgeLoops = face.EdgeLoops;
					foreach (EdgeArray edgeLoop in edgeLoops)
					{
                        edges.AddRange(edgeLoop.Cast<Edge>());
					}
				}
			});

            return edges.Distinct();
		}

    }
}
