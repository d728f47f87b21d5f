/*
 * Lets the user pick a floor, footprint roof or toposolid and the top boundary edges to change,
 * then runs a loop in which each further pick supplies reference curves that are passed, with the
 * view model's options, to an EditEdgeElevationServices built from that element and those edges.
 * The WPF options window is shown modelessly, and the pick loop runs through ExternalEventUtility.
 * Every applied pick is its own transaction inside one transaction group, which is rolled back
 * when the view model reports cancel and assimilated otherwise. Closing the window unhooks its
 * handler, sends key 27 to the Revit window and terminates ExternalEventUtility.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DA.Common;
using DA.WPF.Extensions;
using ZENBERA.Revit.TransientGraphics;
using Landscape.Common;
using Landscape.Common.Triangulation;
using Landscape.SubElement.EditEdgeElevation.UI;
using Landscape.SubElement.EditEdgeSlope.UI;
using Serilog;
using Shared_Revit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Category = Autodesk.Revit.DB.Category;
namespace Landscape.SubElement.EditEdgeElevation
{
    /// <summary>
    /// Manual mode is needed because the command opens its own Transaction and TransactionGroup
    /// instead of running inside one supplied by Revit.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CMD_EditEdgeElevation : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            #region Init
            if(!AppInfo.CheckVersion(commandData.Application, true))
            {
                return Result.Cancelled;
            }
            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument;
            var app = uiapp.Application;
            var doc = uidoc.Document;

            var random_str = Support.GenerateRandomString(8);
            if (Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(random_str)).IndexOf(random_str) != 1)
            {
            }
            #endregion
            using var tdll1 = new DLLLocator(dllPath: null);
            #region Precheck
            Element slab = null;
            ISlabShapeElement slabShapeElement = null;
            var selectedEdges = new List<Curve>();

            using (var prompt = new RvtPrompt())
            {
                var message1 = "Select Toposolid / Floor / Roof to edit its edge elevation";
                prompt.Show(message: message1);
                try
                {
                    // Only floors that are not foundation slabs, footprint roofs and toposolids
                    // that return a slab shape editor can be picked; a cancelled pick throws, and
                    // the command ends as Cancelled.
                    var selection = uidoc.Selection.PickObject(ObjectType.Element, new CustomSelectionFilter(new Func<Element, bool>(e =>
                    {
                        if (e is Floor floor && !floor.FloorType.IsFoundationSlab && floor.GetSlabShapeEditor() != null)
                        {
                            return true;
                        }
                        if (e is FootPrintRoof roof && roof.GetSlabShapeEditor() != null)
                        {
                            return true;
                        }
                        if (e is Toposolid toposolid && toposolid.GetSlabShapeEditor() != null)
                        {
                            return true;
                        }

                        return false;
                    }), m_AllowDuplicates: false), message1);
                    slab = doc.GetElement(selection);
                }
                catch (Exception)
                {
                    return Result.Cancelled;
                }

                // Created before the edge pick so the second prompt can name the element type; the
                // same object is later handed to the service.
                slabShapeElement = SlabShapeElementFactory.Create(slab);

                // Computed once and captured by the geometry filter below, so only top boundary
                // edges of this one element can be picked.
                var topEdges = GetTopBoundaryEdges(slab);

                var message2 = $"Select boundary edge on selected {slabShapeElement.GetBaseElementName()} to edit elevation (ESC to change all boundaries' elevation)";

                prompt.Show(message: message2);

                try
                {
                    // PointOnElement references are resolved back to Edge objects, nulls and
                    // repeats are dropped, and the rest become curves. If the pick throws, the
                    // empty catch leaves selectedEdges as the empty list it started as.
                    selectedEdges = uidoc.Selection
                        .PickObjects(ObjectType.PointOnElement,
                            new CustomSelectionFilter(
                                new Func<Element, bool>(e => e.Id.IsEquals(slab.Id)),
                                curveElementFilterfunc: null,
                                geometryObjectFilterAction: new Func<GeometryObject, bool>(go => go is Edge edge && topEdges?.Contains(edge) == true),
                                m_AllowDuplicates: false),
                            message2)
                        ?.Select(x => slab.GetGeometryObjectFromReference(x) as Edge)
                        ?.Where(x => x != null)
                        ?.Distinct()
                        ?.Select(x => x.AsCurve())
                        ?.ToList();
                }
                catch (Exception)
                {
                }

                // An empty or failed pick falls back to every top boundary edge, as the prompt
                // promises; only if that also finds nothing does the command stop.
                if (!(selectedEdges?.Count > 0))
                {
                    selectedEdges = GetTopBoundaryEdges(slab)?.Select(x => x.AsCurve()).ToList();

                    if (!(selectedEdges?.Count > 0))
                    {
                        MessageBox.Show("Can not get boundary of the selected object", "", MessageBoxButton.OK, MessageBoxImage.Error);
                        return Result.Cancelled;
                    }
                }
            }
            #endregion

            // Show is modeless, so Execute returns while the window stays open and the loop keeps
            // running through ExternalEventUtility.
            var vm = new EditEdgeElevationViewModel(new RevitContext(commandData));
            var wd = new EditEdgeElevationView()
            {
                DataContext = vm
            };
            wd.Closed += Window_Closed;
            WPFUtils.AssignCurrentProcessAsOwner(wd);
            wd.Show();

            wd.SetPositionByOwner(Process.GetCurrentProcess().MainWindowHandle,
                HorizontalAlignment.Center, VerticalAlignment.Top,
                xoffset: 0, yoffset: 30);
            // Initialized with the current SynchronizationContext before Run is called, since Run
            // depends on that setup.
            ExternalEventUtility.Initialize(uiapp, SynchronizationContext.Current);
            ExternalEventUtility.Run(() =>
            {
                Log.Information("Edge elevation: Start Tool");
                try
                {
                    using var tdll3 = new DLLLocator(dllPath: null);
                    vm.Prompt = vm.GetPrompt();
                    using var prompt = new RvtPrompt();
                    // Groups every per-pick transaction so the whole session either becomes one
                    // undo step through Assimilate or is discarded through RollBack.
                    using var transactionGroup = new TransactionGroup(doc, "Edit edge elevation");
                    transactionGroup.Start();

                    using (var activeUIViewTracker = new ActiveUIViewTracker(uiapp))
                    using (var tgm = new TransientGraphicsManager(uiapp, activeUIViewTracker, null))
                    {
                        var service = new EditEdgeElevationServices(tgm, slabShapeElement, selectedEdges);
                        // The loop has no normal exit: it ends only in the catch block, when an
                        // exception occurs while IsResetCommand is not set.
                        while (true)
                        {
                            try
                            {
                                List<Curve> edges = null;

                                if (vm.IsByEdge)
                                {
                                    vm.Prompt = vm.GetPrompt();
                                    prompt.Show(vm.Prompt);
                                    var selection = uidoc.Selection.PickObject(ObjectType.PointOnElement,
                                        new CustomSelectionFilter(
                                            geometryObjectFilterAction: go => go is Edge or Curve),
                                        vm.Prompt);

                                    var selectedObject = selection.GetGeometryObject(doc);

                                    if (selectedObject is Edge or Curve)
                                    {
                                        // For a pick in a linked model the reference resolves to
                                        // the RevitLinkInstance, so its total transform maps the
                                        // edge or curve into host coordinates; host picks use the
                                        // identity transform.
                                        var transform = selection.LinkedElementId != ElementId.InvalidElementId ?
                                            (doc.GetElement(selection) as RevitLinkInstance).GetTotalTransform() : Transform.Identity;

                                        edges = new List<Curve>
                                        {
                                            ((selectedObject as Edge)?.AsCurve() ?? selectedObject as Curve)
                                                .CreateTransformed(transform)
                                        };
                                    }
                                }
                                else
                                {
                                    vm.Prompt = vm.GetPrompt();
                                    prompt.Show(vm.Prompt);
                                    var selection = uidoc.Selection.PickObject(ObjectType.PointOnElement,
                                        new CustomSelectionFilter(
                                            geometryObjectFilterAction: go => go is Face or Mesh),
                                        vm.Prompt);

                                    // In face mode, the boundary of the whole picked element is
                                    // used, through the same top boundary rule as the edited
                                    // element.
                                    if (selection.LinkedElementId == ElementId.InvalidElementId)
                                    {
                                        var topEdgesTmp = GetTopBoundaryEdges(doc.GetElement(selection));
                                        edges = topEdgesTmp?.Select(x => x.AsCurve()).ToList();
                                    }
                                    else
                                    {
                                        // On a linked pick GetElement returns the link instance,
                                        // so the real element is looked up in the link document by
                                        // LinkedElementId and its curves are moved into host
                                        // coordinates.
                                        var revitLink = doc.GetElement(selection) as RevitLinkInstance;
                                        var transform = revitLink.GetTotalTransform();
                                        var topEdgesTmp = GetTopBoundaryEdges(revitLink.GetLinkDocument().GetElement(selection.LinkedElementId));
                                        edges = topEdgesTmp?.Select(x => x.AsCurve().CreateTransformed(transform)).ToList();
                                    }

                                    // With no boundary found, the user is warned and asked again
                                    // without opening a transaction.
                                    if (!(edges?.Count > 0))
                                    {
                                        MessageBox.Show("Can not get boundary of the selected object", "", MessageBoxButton.OK, MessageBoxImage.Warning);
                                        continue;
                                    }
                                }

                                // Each applied pick gets its own transaction, so a failure inside
                                // Execute only loses that one pick's changes.
                                using var trans = new Transaction(doc, "Edit Elevation");
                                FailurePreproccessor.Implement(trans, null);
                                trans.Start();
                                service.Execute(vm.Options, edges);
                                vm.Prompt = "";
                                prompt.Show(vm.Prompt);
                                trans.Commit();
                            }
                            catch (Exception ex)
                            {
                                // A set IsResetCommand turns the exception into a restart: the
                                // flag is cleared and the loop prompts again, using whatever mode
                                // the view model now holds.
                                if (vm.IsResetCommand)
                                {
                                    vm.IsResetCommand = false;
                                    continue;
                                }
                                // Cancellation ends the loop silently, while any other error is
                                // shown first; both break, and the group is then still assimilated
                                // unless IsCancel is set.
                                if (!(ex is Autodesk.Revit.Exceptions.OperationCanceledException))
                                    MessageBox.Show(ex?.Message, "Edit Edge Elevation", MessageBoxButton.OK, MessageBoxImage.Error);
                                break;
                            }
                        }
                    }
                    if (vm.IsCancel)
                    {
                        Log.Information("Edge elevation: Start Roll back");
                        transactionGroup.RollBack();
                        Log.Information("Edge elevation: End Roll back");
                    }
                    else
                    {
                        Log.Information("Edge elevation: Start Commit");
                        transactionGroup.Assimilate();
                        Log.Information("Edge elevation: End commit");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex?.Message, "Edit Edge Elevation", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    if (wd != null)
                    {
                        Log.Information("Edge elevation: About to trigger closing window");
                        // The window is closed by posting to its own Dispatcher from a background
                        // task, so the handler does not wait for the close.
                        Task.Run(() =>
                        {
                            Log.Information("Edge elevation: Trigger closing window");
                            wd.Dispatcher.InvokeAsync(() =>
                            {
                                Log.Information("Edge elevation: Close window");
                                // Close raises Closed, which runs Window_Closed and terminates
                                // ExternalEventUtility.
                                wd.Hide();
                                wd.Close();
                                Log.Information("Edge elevation: End closing window");
                            }, DispatcherPriority.Input);
                            Log.Information("Edge elevation: End Trigger closing window");
                        }).ConfigureAwait(false);
                        Log.Information("Edge elevation: End About to trigger closing window");
                    }
                }


                Log.Information("Edge elevation: End Tool");
            });
            // Returned right after scheduling the loop, so it does not reflect whether the edit
            // was applied or rolled back.
            return Result.Succeeded;
        }
        private void Window_Closed(object sender, EventArgs e)
        {
            Log.Information("Edge elevation: Window_Closed Start");
            if (sender is not Window wd)
                return;
            // Unsubscribed first so this teardown runs only once for the window.
            wd.Closed -= Window_Closed;
            SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, 27);
            ExternalEventUtility.Terminate();
            Log.Information("Edge elevation: Window_Closed End");
        }
        /// <summary>
        /// Collects edges from every loop of every face whose normal at UV (0,0) has positive Z,
        /// then keeps only edges that occur exactly once by ==. For example, when a top surface is
        /// split into two upward faces, their shared seam is added twice and dropped, while the
        /// outer ring stays. A curved face is judged only by its normal at that one point. With no
        /// solids the result is an empty list, not null.
        /// </summary>
        private List<Edge> GetTopBoundaryEdges(Element e)
        {
            var topEdges = new List<Edge>();
            var solids = GeometryUtil.GetAllSolids(e);
            solids?
               .Select(x => x.Faces?.Cast<Face>()?.Where(f => f.ComputeNormal(UV.Zero)?.Z > 0))
               ?.ToList()
               ?.ForEach(faces =>
               {
                   foreach (Face face in faces)
                   {
                       foreach (EdgeArray loop in face.EdgeLoops)
                           topEdges.AddRange(loop.Cast<Edge>());
                   }
               });

            var topBoundaryEdges = topEdges?.Where(x => topEdges?.Count(edge => edge == x) == 1)?.ToList();

            return topBoundaryEdges;
        }
    }
}
