/*
 * Lets the user choose floors, footprint roofs, toposolids and topography surfaces as base
 * elements and wraps each one in an IBaseElement through BaseElementFactory. If the current
 * selection holds any matching element, that selection is used at once with no prompt. Otherwise a
 * pick loop runs. It shows a prompt with a running count and highlights each pick with transient
 * graphics. Picking an element a second time drops it, and the loop ends when the pick is canceled
 * with ESC. Picks can come from linked models, so each chosen element keeps its link instance.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZENBERA.Revit.TransientGraphics;
using Landscape.Common.Triangulation;
using Shared_Revit;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.Interoperability.LandXML.Services
{
    class BaseElementsSelectionService
    {
        private readonly UIApplication uiapp;

        public BaseElementsSelectionService(UIApplication uiapp)
        {
            this.uiapp = uiapp;
        }

        /// <summary>
        /// Uses the current selection if it holds valid elements, otherwise picks elements
        /// until the pick operation is canceled
        /// </summary>
        /// <returns>Null if nothing is picked or collected</returns>
        public IList<IBaseElement> SelectBaseElements()
        {
            //build a selection filter to filter only floors, footprint roofs, toposolids and topography surfaces
            var uidoc = uiapp.ActiveUIDocument;
            // The filter reuses IsValidElement, so interactive picking accepts the same four
            // element types as the preselection check.
            CustomSelectionFilter selectionFilter =
                new((e) => { return IsValidElement(e); });
            // Preselected ids are resolved in the host document only, so these elements reach the
            // factory without a link instance. Non-matching elements in the selection are dropped
            // silently: a selection of a wall and a floor yields just the floor.
            List<Element> preSelection =
                uidoc
                    .Selection
                    .GetElementIds()
                    .Select(uidoc.Document.GetElement)
                    .Where(IsValidElement)
                    .ToList();

            // Any single matching preselected element skips picking entirely.
            if (preSelection != null && preSelection.Any())
            {
                return
                    preSelection
                    .Select(x => BaseElementFactory.Create(x))
                    .ToArray();
            }

            string pickInstruction = "";
            // Keyed by element UniqueId, then "-", then the link instance UniqueId, which is empty
            // for host elements. The same element reached through two different link instances is
            // therefore two separate entries.
            Dictionary<string, (Element, RevitLinkInstance)> selectedElements = new();
            using ActiveUIViewTracker actViewTrkr =
                new(uiapp);
            using TransientGraphicsManager tm =
                new(uiapp, actViewTrkr);
            using RvtPrompt rvtPrompt = new("");
            while (true)
            {
                try
                {
                    var pickCount = selectedElements.Count;
                    pickInstruction = pickCount == 0 ? "Select slab/topo to export" : $"Select slab/topo to export ({pickCount} selected), press ESC to finish";
                    rvtPrompt.Show(pickInstruction);
                    // PickObject throws OperationCanceledException when the user presses ESC,
                    // which is the only normal way out of the loop.
                    Reference reference = uidoc.Selection.PickObject(ObjectType.Element, selectionFilter);
                    Element element = uidoc.Document.GetElementAndLinkInstance(reference, out RevitLinkInstance linkInstance);
                    string eleLinkUniqId = element.UniqueId + "-" + linkInstance?.UniqueId;

                    // A repeat pick acts as a toggle, removing both the entry and its highlight
                    // under the same key.
                    if (selectedElements.ContainsKey(eleLinkUniqId))
                    {
                        selectedElements.Remove(eleLinkUniqId);
                        tm.Remove(eleLinkUniqId);
                    }
                    else
                    {
                        selectedElements.Add(eleLinkUniqId, (element, linkInstance));
                        // Linked elements are drawn with the link's total transform so the
                        // highlight appears where the link places them; host elements pass a null
                        // transform.
                        tm.Add(element, null, linkInstance?.GetTotalTransform(), eleLinkUniqId, null);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Leaving the loop ends the using scope, which disposes the prompt, graphics
                    // manager and view tracker when the method returns.
                    break;
                }
                catch (Exception)
                {
                    throw;
                }
            }

            // When nothing was picked the method returns null rather than an empty list.
            if (selectedElements.Count == 0)
            {
                return null;
            }
            return selectedElements.Values.Select(x => BaseElementFactory.Create(x.Item1, x.Item2)).ToList();
        }

        /// <summary>
        /// Uses type tests, so subclasses of these four types also pass.
        /// </summary>
        private bool IsValidElement(Element e)
        {
            return
                e is Floor ||
                e is FootPrintRoof ||
                e is Toposolid ||
                e is TopographySurface;
        }
    }
}
