/*
 * Runs the Revit command that builds or edits a toposurface from picked points, edges, curves or
 * chains of connected model curves. Execute first asks for an existing toposurface, then shows a
 * modeless options window and loops over picks until the user cancels. The picks run in the mode
 * the view model currently holds and are handed to TopoByEdgeServices. The work sits in one
 * transaction group that is rolled back or merged at the end. GetConnectedCurveElements gathers a
 * chain of touching model curves for the curve-chain mode, and PickAPoint picks a point on an
 * element that depends on the view type.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZENBERA.Revit.TransientGraphics;
using ExtensibleStorageExtension;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.BQPM;
using Landscape.TopoByEdge.UI;
using Shared_Revit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Document = Autodesk.Revit.DB.Document;
using Edge = Autodesk.Revit.DB.Edge;
using Element = Autodesk.Revit.DB.Element;
using View3D = Autodesk.Revit.DB.View3D;

namespace Landscape.TopoByEdge
{
    [Transaction(TransactionMode.Manual)]
    public class CMD_TopoByEdge : IExternalCommand
    {
        #region IExternalCommand Members Implementation

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // When the version check fails, the command stops with Cancelled before touching the
            // document.
            if (!AppInfo.CheckVersion(commandData.Application, true))
            {
                return Result.Cancelled;
            }

            UIApplication uiapp = commandData.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application app = uiapp.Application;
            Document doc = uidoc.Document;
            using (DLLLocator l = new DLLLocator())
            {
                string randomString1 = Support.GenerateRandomString(8);
                if (Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(randomString1)).IndexOf(randomString1) != 1)
                {
                }

                TopographySurface topoElem = null;
                using (RvtPrompt prompter = new RvtPrompt("", false))
                {
                    // Pressing ESC here makes PickObject throw, and the empty catch swallows it.
                    // topoElem then stays null and is passed to TopoByEdgeServices as null.
                    string prompt = $"Select a toposurface to edit, ESC to create new toposurface";
                    prompter.Show(prompt);
                    try
                    {
                        topoElem = doc.GetElement
                            (uidoc.Selection.PickObject
                                (ObjectType.Element,
                                new CustomSelectionFilter
                                (e => e is TopographySurface, null, null, false),
                                prompt))
                            as TopographySurface;
                    }
                    catch (Exception)
                    {
                    }
                }

                TopoByEdgeViewModel viewmodel = new TopoByEdgeViewModel(new RevitContext(commandData));
                // The window is shown modeless with Show, so picking in Revit can go on while the
                // user changes options. The loop reads IsByPoint, IsByEdge and Options afresh on
                // every pass.
                TopoByEdgeView view = new TopoByEdgeView() { DataContext = viewmodel };
                view.Show();
                try
                {
                    // Every transaction the services commit during the loop belongs to this group.
                    // At the end the group is either rolled back as a whole or merged into a
                    // single undo item.
                    using (TransactionGroup tsg = new TransactionGroup(doc, "Topo from Edge"))
                    {
                        tsg.Start();
                        using (ActiveUIViewTracker tracker = new ActiveUIViewTracker(uiapp))
                        using (TransientGraphicsManager graphicsManager = new TransientGraphicsManager(uiapp, tracker))
                        {
                            TopoByEdgeServices commandServiecs = new TopoByEdgeServices(doc, graphicsManager, topoElem);
                            ExtensibleStorageFilter schemaFilter = null;
                            while (true)
                            {
                                // The schema lookup is retried on every pass until it returns a
                                // schema. Picks made before then use a null filter, which lets
                                // every element through.
                                if (schemaFilter == null)
                                {
                                    var schema = SimpleXDataExtension.GetSchema(typeof(TransientGraphicsXData));
                                    if (schema != null)
                                    {
                                        schemaFilter = new ExtensibleStorageFilter(schema.GUID);
                                    }
                                }
                                try
                                {
                                    viewmodel.Prompt = "";
                                    // Only one pick happens per pass, and the mode decides which
                                    // one. After each Execute call the loop goes round again for
                                    // the next pick.
                                    if (viewmodel.IsByPoint)
                                    {
                                        viewmodel.Prompt = viewmodel.GetPrompt();
                                        // The filter rejects elements that carry
                                        // TransientGraphicsXData, so the preview graphics can't be
                                        // picked, and it accepts only edges or curves. Only the
                                        // picked world point is passed on.
                                        XYZ p = uidoc.Selection.PickObject
                                            (ObjectType.PointOnElement,
                                            new CustomSelectionFilter
                                            (e => schemaFilter == null || !schemaFilter.PassesFilter(e),
                                            geometryObjectFilterAction: go => go is Edge || go is Curve),
                                            viewmodel.Prompt)
                                            ?.GlobalPoint;
                                        commandServiecs.Execute(viewmodel.Options, p);
                                    }
                                    else if (viewmodel.IsByEdge)
                                    {
                                        viewmodel.Prompt = viewmodel.GetPrompt();
                                        Reference p = uidoc.Selection.PickObject
                                            (ObjectType.PointOnElement,
                                            new CustomSelectionFilter
                                            (e => schemaFilter == null || !schemaFilter.PassesFilter(e),
                                            geometryObjectFilterAction: go => go is Edge || go is Curve),
                                            viewmodel.Prompt);
                                        var geo = p.GetGeometryObject(doc);
                                        // An invalid LinkedElementId means the pick was in the
                                        // host document. Otherwise the reference points to an
                                        // element inside a Revit link.
                                        if (p.LinkedElementId == ElementId.InvalidElementId)
                                        {
                                            // A picked curve element is passed as a whole element.
                                            // A bare edge or curve is passed as geometry together
                                            // with the reference's stable string.
                                            if (doc.GetElement(p) is CurveElement curveElem)
                                            {
                                                commandServiecs.Execute(viewmodel.Options, new[] { curveElem });
                                            }
                                            else if (geo is Edge edge)
                                            {
                                                commandServiecs.Execute(viewmodel.Options, edge.AsCurve(), p.ConvertToStableRepresentation(doc));
                                            }
                                            else if (geo is Curve curve)
                                            {
                                                commandServiecs.Execute(viewmodel.Options, curve, p.ConvertToStableRepresentation(doc));
                                            }
                                        }
                                        else
                                        {
                                            RevitLinkInstance linkInstance = doc.GetElement(p) as RevitLinkInstance;
                                            Element linkedElem = linkInstance.GetLinkDocument().GetElement(p.LinkedElementId);
                                            // Geometry from a link is in the link's own
                                            // coordinates. The total transform moves the edge or
                                            // curve into host coordinates before it is passed on.
                                            // Linked curve elements go as they are, with the link
                                            // instance passed so the services can place them.
                                            Transform transform = linkInstance.GetTotalTransform();
                                            if (linkedElem is CurveElement curveElem)
                                            {
                                                commandServiecs.Execute(viewmodel.Options, new[] { curveElem }, linkInstance);
                                            }
                                            else if (geo is Edge edge)
                                            {
                                                commandServiecs.Execute(viewmodel.Options, edge.AsCurve().CreateTransformed(transform), p.ConvertToStableRepresentation(doc));
                                            }
                                            else if (geo is Curve curve)
                                            {
                                                commandServiecs.Execute(viewmodel.Options, curve.CreateTransformed(transform), p.ConvertToStableRepresentation(doc));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        viewmodel.Prompt = viewmodel.GetPrompt();
                                        // In the third mode only model curves can be picked. The
                                        // picked curve seeds a chain of touching curves, and the
                                        // whole chain is sent in one call.
                                        Reference p = uidoc.Selection.PickObject
                                            (ObjectType.PointOnElement,
                                            new CustomSelectionFilter
                                            (e => e is ModelCurve),
                                            viewmodel.Prompt);
                                        if (p.LinkedElementId == ElementId.InvalidElementId)
                                        {
                                            CurveElement curveElem = doc.GetElement(p) as CurveElement;
                                            List<CurveElement> curveelems =
                                                GetConnectedCurveElements(doc, curveElem);
                                            commandServiecs.Execute(viewmodel.Options, curveelems);
                                        }
                                        else
                                        {
                                            RevitLinkInstance linkInstance = doc.GetElement(p) as RevitLinkInstance;
                                            Document linkDoc = linkInstance.GetLinkDocument();
                                            CurveElement curveElem = linkDoc.GetElement(p.LinkedElementId) as CurveElement;
                                            List<CurveElement> curveelems =
                                                GetConnectedCurveElements(linkDoc, curveElem);
                                            commandServiecs.Execute(viewmodel.Options, curveelems, linkInstance);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // An exception raised while the view model has IsResetCommand
                                    // set is not an exit. The flag is cleared and the loop starts
                                    // a new pick, which may be in a different mode.
                                    if (viewmodel.IsResetCommand)
                                    {
                                        viewmodel.IsResetCommand = false;
                                        continue;
                                    }
                                    else
                                    {
                                        // ESC during a pick throws OperationCanceledException. It
                                        // ends the loop without a message, while any other
                                        // exception shows a warning and then ends the loop.
                                        if (e is not Autodesk.Revit.Exceptions.OperationCanceledException)
                                        {
                                            MessageBox.Show(e?.Message, "Edit sub element", MessageBoxButton.OK, MessageBoxImage.Warning);
                                        }
                                        break;
                                    }
                                }
                            }

                        }
                        // IsCancel from the window decides whether everything done in the session
                        // is discarded or kept as one undo step.
                        if (viewmodel.IsCancel)
                        {
                            tsg.RollBack();
                        }
                        else
                        {
                            tsg.Assimilate();
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e?.Message, "Topo from edge", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    if (view != null && view.IsVisible)
                    {
                        // The window is closed through its dispatcher on a background task that is
                        // not awaited, so Execute returns without waiting for the close.
                        Task.Run(() => view.Dispatcher.Invoke(() => { view.Hide(); view.Close(); }, DispatcherPriority.Input)).ConfigureAwait(false);
                    }
                }
            }
            // Succeeded is returned even after an error was shown or the group was rolled back.
            return Result.Succeeded;
        }

        /// <summary>
        /// Grows a chain from the seed curve by tracking its two free ends in point1 and point2.
        /// Only bound model curves in doc are candidates, because GetEndPoint needs a bound curve.
        /// The returned list starts with the seed and then holds curves in the order they were
        /// found. Because the chain grows at either end, the list is not necessarily in path order.
        /// </summary>
        private List<CurveElement> GetConnectedCurveElements(Document doc, CurveElement curveElem)
        {
            List<CurveElement> curveElems = new FilteredElementCollector(doc)
                .OfClass(typeof(CurveElement))
                .Where(x => x is ModelCurve curve && curve.GeometryCurve.IsBound)
                .Cast<CurveElement>()
                .ToList();
            var point1 = curveElem.GeometryCurve.GetEndPoint(0);
            var point2 = curveElem.GeometryCurve.GetEndPoint(1);
            // The seed is removed so it can't match its own endpoints.
            curveElems.RemoveAll(x => x.Id.IsEquals(curveElem.Id));
            var candidateCurves = new List<CurveElement>() { curveElem };
            for (int i = 0; i < curveElems.Count; i++)
            {
                var curve = curveElems[i];
                var point3 = curve.GeometryCurve.GetEndPoint(0);
                var point4 = curve.GeometryCurve.GetEndPoint(1);
                bool isFind = false;
                // At most one end is extended per curve, because point1 is tested before point2.
                // For example, with seed (0,0,0)-(10,0,0) and candidate (10,0,0)-(10,5,0), point2
                // matches point3 and moves to (10,5,0).
                if (point1.IsAlmostEqualTo(point3))
                {
                    point1 = point4;
                    isFind = true;
                }
                else if (point1.IsAlmostEqualTo(point4))
                {
                    point1 = point3;
                    isFind = true;
                }
                else if (point2.IsAlmostEqualTo(point3))
                {
                    point2 = point4;
                    isFind = true;
                }
                else if (point2.IsAlmostEqualTo(point4))
                {
                    point2 = point3;
                    isFind = true;
                }
                // A matched curve is moved into the chain, and i = -1 restarts the scan at index 0
                // after the increment. Curves skipped earlier can then match the new end. The loop
                // ends after a full pass with no match, so at a junction only the first curve
                // found is followed.
                if (isFind)
                {
                    candidateCurves.Add(curveElems[i]);
                    curveElems.RemoveAt(i);
                    i = -1;
                }
            }
            return candidateCurves;
        }

        /// <summary>
        /// In a 3D view the point is picked directly on elem, because the predicate accepts only
        /// that element's id. In other views the point is picked on the work plane and then
        /// projected vertically onto elem's faces.
        /// </summary>
        private XYZ PickAPoint(
           UIDocument uidoc,
           string prompt,
           Element elem)
        {
            Document doc = uidoc.Document;
            XYZ pickPoint = null;
            if (doc.ActiveView is View3D)
            {
                pickPoint = new ExtendedSelection(uidoc).PickObject
                    (prompt, e => e.Id.IsEquals(elem.Id))
                    .GlobalPoint;
            }
            else
            {
                // sketch plane
                if (doc.ActiveView.SketchPlane is null)
                {
                    using var tsv = new Transaction(doc, "Set Sketch plane");
                    tsv.Start();
                    doc.ActiveView.SketchPlane = SketchPlane.Create(doc,
                        Plane.CreateByNormalAndOrigin(doc.ActiveView.ViewDirection, doc.ActiveView.Origin));
                    tsv.Commit();
                }
                pickPoint = uidoc.Selection.PickPoint(prompt);
                pickPoint = elem.GetVerticalProjectionToElement(pickPoint, FindReferenceTarget.Face, true);
                // When the vertical projection misses elem, the user is told, and null is returned
                // to the caller.
                if (pickPoint is null)
                {
                    _ = MessageBox.Show
                            ($"Selected point is not within the selected element on plan view",
                             "Edit sub element", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            return pickPoint;
        }
    }
    #endregion
}
