/*
 * Runs interactive picks in the active document. One path picks a floor or toposolid, possibly
 * linked, and then chooses among its openings. Other paths pick or gather existing infill slabs,
 * recognized by InfillSlabXData storage. SelectInnerLoops works in two stages: it picks the host
 * and collects its inner edge loops, then repeats edge picks that toggle whole loops with
 * transient highlights. Pressing Esc ends that stage; if nothing was picked by then, every opening
 * is chosen. The two slab queries share one rule: Floor or Toposolid instances carrying data under
 * the schema.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using ZENBERA.Revit.TransientGraphics;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.SubElement.InfillSlab.Models;
using Shared_Revit;
using System;
using System.Collections.Generic;
using System.Linq;
using OErrors = Autodesk.Revit.Exceptions.OperationCanceledException;
using SelectionType = Autodesk.Revit.UI.Selection.ObjectType;
using MsgBox = System.Windows.MessageBox;
using Landscape.Common.Services;
using Autodesk.Revit.UI.Selection;
namespace Landscape.SubElement.InfillSlab.Services;

internal class SelectionService
{
    private readonly UIApplication uiapp;
    private readonly UIDocument uidoc;
    private readonly Document doc;
    public SelectionService(UIApplication uiApplication)
    {
        uiapp = uiApplication;
        uidoc = uiapp.ActiveUIDocument;
        doc = uidoc.Document;
    }

    /// <summary>
    /// Returns default, with all three parts null, when the host pick fails or the host has no
    /// openings.
    /// </summary>
    public (Element element, RevitLinkInstance linkins, List<EdgeLoop> edgeLoop) SelectInnerLoops()
    {
        Element element = null;
        RevitLinkInstance linkins = null;
        List<EdgeLoop> edgeLoop = null;

        // These using declarations dispose the prompt, the view tracker and the graphics manager
        // on every return path.
        using var prompt = new RvtPrompt("", false);
        using var tracker = new ActiveUIViewTracker(uiapp);
        using var tGManager = new TransientGraphicsManager(uiapp, tracker, new TransientGraphicsDisplayOptions(true));
        {
            var msg = string.Empty;
            try
            {
                msg = "Select floor / toposolid to create infill slab from openings (linked element is supported)";
                prompt.Show(msg);
                var reference = uidoc.Selection.PickObject(SelectionType.PointOnElement, new CustomSelectionFilter(e => ElementFiltering(e)), msg);
                element = doc.GetElementAndLinkInstance(reference, out linkins);
            }
            catch
            {
                return default;
            }

            // Groups are flattened so each loop has one index; that index is reused as the
            // highlight group id.
            var innerEdgeLoops = ElementEdgeLoopService.GetInnerEdgeLoopsGroups(element, linkins)
                .SelectMany(x => x).ToList();
            // `is not true` also covers a null result.
            if (innerEdgeLoops?.Any() is not true)
            {
                MsgBox.Show($"Can not find any opening on {element.Name}", "Warning", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return default;
            }

            try
            {
                edgeLoop = new();
                var msgNo = $"Select openings to create infill {(element is Floor ? "floors" : "toposolids")} (ESC to select ALL)";
                var msgYes = "Select openings, pick again to deselect (ESC to finish)";
                Func<Element, bool> elementFilter = e => true;
                // Only edges belonging to one of the found inner loops can be picked; any element
                // passes.
                var edgeFilter = new CustomSelectionFilter(elementFilter,
                    geometryObjectFilterAction: go => go is Edge edge
                     && innerEdgeLoops.SelectMany(edgeloop => edgeloop.EdgeInfos.Select(edgeInfo => edgeInfo.Edge))
                     .Any(x => x == edge)
                );

                // This loop has no exit condition; only the exception PickObject throws on Esc
                // leaves it.
                while (true)
                {
                    msg = (edgeLoop.Count == 0) ? msgNo : msgYes;
                    prompt.Show(msg);
                    var reference = uidoc.Selection.PickObject(SelectionType.PointOnElement, edgeFilter, msg);
                    var selectedEdge = reference.GetGeometryObject(doc) as Edge;

                    var index = innerEdgeLoops.FindIndex(edgeLoop => edgeLoop.EdgeInfos.Any(edgeInfo => edgeInfo.Edge == selectedEdge));
                    var selectedEdgeloop = innerEdgeLoops[index];

                    // Picking any edge of an already chosen loop deselects the whole loop and
                    // removes its highlight group.
                    if (edgeLoop.Contains(selectedEdgeloop))
                    {
                        tGManager.RemoveGroup(index.ToString());
                        edgeLoop.Remove(selectedEdgeloop);
                    }
                    else
                    {
                        edgeLoop.Add(selectedEdgeloop);

                        var groupId = index.ToString();
                        foreach (var edgeInfo in selectedEdgeloop.EdgeInfos)
                        {
                            // Each edge of the loop is highlighted under the loop's group id, so
                            // one RemoveGroup call clears them all.
                            tGManager.Add(edgeInfo.Curve, groupId: groupId);
                        }
                    }
                }
            }
            catch (OErrors)
            {
                // Example: three openings found and none picked before Esc, so all three loops are
                // returned.
                if (edgeLoop.Count == 0)
                {
                    edgeLoop.AddRange(innerEdgeLoops);
                }
            }

            return (element, linkins, edgeLoop);
        }
    }

    /// <summary>
    /// Throws when no schema is obtained instead of returning an empty list.
    /// </summary>
    public IList<CeilingAndFloor> SelectAllInfillSlab(Document doc)
    {
        var schema = typeof(InfillSlabXData).GetSchema();
        if (schema == null)
        {
            throw new Exception("No infill slab to update");
        }

        var classFilter = new LogicalOrFilter(new ElementClassFilter(typeof(Floor)), new ElementClassFilter(typeof(Toposolid)));
        var extStorageFilter = new ExtensibleStorageFilter(schema.GUID);
        var infillSlabs = new FilteredElementCollector(doc).WhereElementIsNotElementType()
            .WherePasses(extStorageFilter)
            .WherePasses(classFilter)
            .Cast<CeilingAndFloor>()
            .Where(x => x is not null)
            .ToArray();

        return infillSlabs;
    }

    public IList<CeilingAndFloor> SelectInfillSlab(UIDocument uidoc)
    {
        var schema = typeof(InfillSlabXData).GetSchema();
        if (schema == null)
        {
            throw new Exception("No infill slab to update");
        }

        var extStorageFilter = new ExtensibleStorageFilter(schema.GUID);
        var infillSlabFilter = new LogicalOrFilter(new ElementClassFilter(typeof(Floor)), new ElementClassFilter(typeof(Toposolid)));
        var elementFilter = new LogicalAndFilter(extStorageFilter, infillSlabFilter);

        var msg = "Select infill floor / toposolid";
        using var prompt = new RvtPrompt(msg, true);

        // The same storage-and-class filter is applied inside the picker, so only infill slabs can
        // be chosen.
        var selectionFilter = new CustomSelectionFilter(e => elementFilter.PassesFilter(e), null, null, false);

        // Cancelling this multi-pick is not caught here and reaches the caller.
        var selectedSlabs = uidoc.Selection.PickObjects(SelectionType.Element, selectionFilter, msg)
            .Select(uidoc.Document.GetElement)
            .Cast<CeilingAndFloor>()
            .Where(x => x is not null)
            .ToArray();

        return selectedSlabs;
    }

    /// <summary>
    /// Used only for the host pick in SelectInnerLoops.
    /// </summary>
    private bool ElementFiltering(Element e) => e is Floor or Toposolid;
}
