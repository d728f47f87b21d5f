/*
 * Sets contour elevations through a modeless options window and a pick loop that reads the
 * window's state on every pass. In single mode each picked planar model curve gets an elevation at
 * the picked point. In multiple mode points build up a polyline, and ESC applies SetMultiple to
 * the contours it crosses. All work runs inside one transaction group. The group becomes one undo
 * step, or is rolled back when the window cancels. Window flags decide what an ended pick means:
 * restart, apply, or stop.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Selection;
using DA.IoC.Revit;
using DA.WPF.Extensions;
using Landscape.Contours.Services;
using Landscape.Contours.UI;
using Microsoft.Extensions.DependencyInjection;

namespace Landscape.Contours;

/// <summary>
/// Gives a picked contour chain, or the chains a picked polyline crosses, an elevation.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class CmdSetContourElevation : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        if (!AppInfo.CheckVersion(commandData.Application, true))
        {
            return Result.Cancelled;
        }
        UIApplication uiapp = commandData.Application;
        UIDocument uidoc = uiapp.ActiveUIDocument;
        Document doc = uidoc.Document;
        using (new DLLLocator(null))
        {
            string random = Support.GenerateRandomString(8);
            string input = Encryption_V3.Decrypt(Landscape.BQPM.BQPM.Instance.CheckLicense_V3(random));
            if (input.IndexOf(random) != 1)
            {
            }
            var sp = RevitAppBootStrapper<SMPApp>.TryInit(uiapp).ActiveServiceProvider;

            // The window is shown with Show, not ShowDialog, so the user can change options while
            // a pick is running. The loop reads the view model's flags after each pick ends.
            var vm = new SetContourElevationViewModel(new RevitContext(commandData));
            var view = new SetContourElevationWindow { DataContext = vm };
            view.AssignCurrentProcessAsOwner();
            view.Show();
            // Places the window centred over Revit's main window, 30 units below its top edge.
            view.SetPositionByOwner(Process.GetCurrentProcess().MainWindowHandle, HorizontalAlignment.Center, VerticalAlignment.Top, 0, 30);
            var contourService = sp.GetRequiredService<ContourService>();
            var service = new SetContourElevationService(contourService, sp.GetRequiredService<ContourLabelService>());
            try
            {
                // Every transaction below, the sketch plane ones included, belongs to this group.
                // Assimilate merges them into one undo item; RollBack undoes them all.
                using var tg = new TransactionGroup(doc, "Set Contour Elevation");
                tg.Start();
                // Holds the polyline being picked in multiple mode. It lives across loop passes
                // until ESC, a reset or an applied polyline clears it.
                var points = new List<XYZ>();
                while (true)
                {
                    try
                    {
                        // The mode is read on every pass, so a change made in the window takes
                        // effect at the next pick.
                        if (vm.IsSingle)
                        {
                            vm.Prompt = "Pick a contour";
                            // Only model curves that ContourService judges planar can be picked.
                            var r = uidoc.Selection.PickObject(ObjectType.PointOnElement, new CustomSelectionFilter(e => e is ModelCurve mc && contourService.IsModelCurvePlanar(mc)), vm.Prompt);
                            using var t = new Transaction(doc, "Set Contour Elevation");
                            t.Start();
                            // The contour gets its elevation at the clicked point on the curve.
                            service.CreateSingle(vm.Options, doc.GetElement(r) as ModelCurve, r.GlobalPoint);
                            t.Commit();
                        }
                        else
                        {
                            // PickPoint needs a work plane; one through the view origin is made when the view has none.
                            if (doc.ActiveView.SketchPlane == null)
                            {
                                using var t = new Transaction(doc, "Set Sketch plane");
                                t.Start();
                                doc.ActiveView.SketchPlane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(doc.ActiveView.ViewDirection, doc.ActiveView.Origin));
                                t.Commit();
                            }
                            vm.Prompt = "Pick points of a line across the contours, ESC to finish";
                            // Each pass adds one point, and the polyline grows until a pick
                            // throws.
                            points.Add(uidoc.Selection.PickPoint(vm.Prompt));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A reset request wins over everything else, whatever the exception.
                        // Pending points are dropped without applying, and picking starts again.
                        if (vm.IsResetCommand)
                        {
                            vm.IsResetCommand = false;
                            points.Clear();
                            continue;
                        }
                        // Errors other than ESC are shown and the loop goes on, keeping any points
                        // already picked.
                        if (ex is not Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            MessageBox.Show(ex.Message, "Set Contour Elevation", MessageBoxButton.OK, MessageBoxImage.Error);
                            continue;
                        }
                        // ESC ends a polyline; with nothing pending, or from Apply/Cancel, it ends the command.
                        bool isPending = points.Count > 0;
                        // Only a polyline of two or more points is applied, and never on cancel.
                        // Three points then ESC applies SetMultiple; one point then ESC applies
                        // nothing.
                        if (points.Count >= 2 && !vm.IsCancel)
                        {
                            using var t = new Transaction(doc, "Set Contour Elevation");
                            t.Start();
                            service.SetMultiple(vm.Options, points, doc);
                            t.Commit();
                        }
                        points.Clear();
                        // isPending was read before the clear. ESC with points pending ends only
                        // that polyline; ESC with none ends the command; IsClosing ends it either
                        // way. In single mode points stays empty, so ESC always ends the command.
                        if (vm.IsClosing || !isPending)
                        {
                            break;
                        }
                    }
                }
                // Cancel rolls back everything done in the group: earlier contours, polylines and
                // sketch planes.
                if (vm.IsCancel)
                {
                    tg.RollBack();
                }
                else
                {
                    tg.Assimilate();
                }
            }
            catch (Exception ex)
            {
                // This catches exceptions outside the inner try, such as ones from starting or
                // finishing the group.
                MessageBox.Show(ex.Message, "Set Contour Elevation", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (view.IsVisible)
                {
                    // The window is closed on its own dispatcher from a task that is not awaited,
                    // so Execute returns without waiting. Closing disposes the view model through
                    // the window's Closed handler.
                    Task.Run(() => view.Dispatcher.Invoke(() => { view.Hide(); view.Close(); }, DispatcherPriority.Input)).ConfigureAwait(false);
                }
            }
        }
        return Result.Succeeded;
    }
}
