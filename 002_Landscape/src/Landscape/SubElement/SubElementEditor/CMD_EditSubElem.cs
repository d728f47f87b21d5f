/*
 * Revit command that lets the user pick a floor, footprint roof or toposolid, then repeatedly pick
 * points to add shape points or split lines to its slab shape editor. Execute first picks the
 * element and enables its shape editor if needed. It then shows a modeless window whose view model
 * supplies the mode flags (point or line, continuous or pair, offset or slope), which the pick
 * loop reads on every pass. Each edit commits in its own transaction inside one transaction group,
 * and the group is rolled back or assimilated at the end. The window is closed asynchronously on
 * its dispatcher when the loop ends.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZENBERA.Revit.TransientGraphics;
using DA.WPF.Extensions;
using Landscape.Common;
using Landscape.Common.Triangulation;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Landscape.SubElement.SubElementEditor
{
    /// <summary>
    /// Manual mode is needed because the command opens its own transaction group and per-edit
    /// transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CMD_EditSubElem : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AppInfo.CheckVersion(commandData.Application)) return Result.Cancelled;
            UIApplication uiapp = commandData.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application application = uiapp.Application;
            Document doc = uidoc.Document;

            string uniqueId = Support.GenerateRandomString(8);
            string encryptedString = Landscape.BQPM.BQPM.Instance.CheckLicense_V3(uniqueId);
            var decryptedString = Encryption_V3.Decrypt(encryptedString);

            using (new DLLLocator())
            {
                ISlabShapeElement slab = null;
                // The prompt exists only for the element pick and is disposed before the editing
                // window appears.
                using (var prompt = new Shared_Revit.RvtPrompt(""))
                {

                    string text = "Select a Toposolid / Floor / Roof to edit sub elements";
                    prompt.Show(text);
                    try
                    {
                        // Only floors that are not foundation slabs, footprint roofs and
                        // toposolids that return a slab shape editor can be picked.
                        var pickedRef = uidoc.Selection.PickObject(ObjectType.Element, new CustomSelectionFilter(e =>
                        (e is Floor floor && !floor.FloorType.IsFoundationSlab && floor.GetSlabShapeEditor() != null) ||
                        (e is FootPrintRoof roof && roof.GetSlabShapeEditor() != null) ||
                        e is Toposolid topoSolid && topoSolid.GetSlabShapeEditor() != null), text);

                        var element = doc.GetElement(pickedRef);
                        // The factory wraps the element behind ISlabShapeElement, so the loop
                        // below can add points and lines without knowing the concrete element
                        // type.
                        slab = SlabShapeElementFactory.Create(element);
                        // Points and lines can only be added once the editor is enabled; the
                        // regeneration inside the same transaction updates the geometry before the
                        // first point pick.
                        if (!slab.SlabShapeEditor.IsEnabled)
                        {
                            doc.RunInTransaction("Enable SSE", () =>
                            {
                                slab.SlabShapeEditor.Enable();
                                doc.Regenerate();
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure during this pick, including Esc, ends the command as
                        // cancelled before the window is created.
                        return Result.Cancelled;
                    }
                }

                // The view model is the link between the window and the loop: the loop writes
                // Prompt for display and reads the mode flags, offset and slope on each pass.
                var viewModel = new SubElementViewModel(new RevitContext(commandData));

                var wd = new EditSubElemSameFloorWindow
                {
                    DataContext = viewModel
                };
                wd.AssignCurrentProcessAsOwner();
                // Show rather than ShowDialog keeps the window modeless, so Revit picking works
                // while it stays open.
                wd.Show();

                //set position of Prompt on Revit window
                wd.SetPositionByOwner(Process.GetCurrentProcess().MainWindowHandle,
                     System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Top, 0, 30); //add a Revit ribbon height of 30
                try
                {


                    var prompt = "";
                    viewModel.Prompt = prompt;
                    viewModel.IsReady = true;

                    // Grouping the per-edit transactions lets the whole session become one undo
                    // step when assimilated, or vanish when rolled back.
                    using (var transScope = new TransactionGroup(doc, "Edit Sub Elem"))
                    {
                        transScope.Start();

                        // ptBasePoint carries over between passes: null means the next pass must
                        // first pick a reference point, and non-null means it goes straight to the
                        // next point.
                        XYZ ptBasePoint = null, pt = null;
                        //Show Transient graphics
                        using var tracker = new ActiveUIViewTracker(uiapp);
                        using var tsm = new TransientGraphicsManager(uiapp, tracker);
                       

                        while (true)
                        {
                            try
                            {
                                viewModel.Prompt = "";
                                if (ptBasePoint == null)
                                {
                                    viewModel.Prompt = "Pick a reference point (linked element is supported) (ESC to finish)";
                                    // The filter accepts every element, so the reference point may
                                    // lie on any surface, including a linked one; a null result
                                    // just restarts the loop.
                                    ptBasePoint = uidoc.Selection.PickObject(ObjectType.PointOnElement, new CustomSelectionFilter(e => true, null, null, null), viewModel.Prompt)?.GlobalPoint;
                                    if (ptBasePoint == null) continue;
                                    tsm.Add(ptBasePoint);
                                }


                                // The wording says roof for any base element that is not a Floor,
                                // toposolids included.
                                viewModel.Prompt =  $"Pick next point on the selected {(slab.BaseElement is Floor ? "floor" : "roof")} (ESC to finish)";
                                // This pick is restricted to the selected base element.
                                pt = uidoc.Selection.PickObject(ObjectType.PointOnElement, new CustomSelectionFilter(e => e.Id.IsEquals(slab.BaseElement.Id)), viewModel.Prompt)?.GlobalPoint;


                                if (pt == null) continue;

                                // The picked Z is replaced. In offset mode the point sits at the
                                // reference elevation plus OffsetInternal: for example, base Z 10
                                // with offset 0.5 gives Z 10.5, whatever the surface height at
                                // that spot. In slope mode, GetNewPointBySlope derives Z from the
                                // base point, the slope and the picked position.
                                if (!viewModel.IsBySlope)
                                    pt = new XYZ(pt.X, pt.Y, ptBasePoint.Z + viewModel.OffsetInternal);
                                else
                                    pt = GeometryUtil.GetNewPointBySlope(ptBasePoint, viewModel.Slope, pt);

                                // IsAddPoint chooses between a single shape point at pt and a
                                // split line from the base point to pt.
                                if (viewModel.IsAddPoint)
                                {
                                    using var trans = new Transaction(doc, "Add point");
                                    // The failure preprocessor is attached before Start, so
                                    // failures raised by this edit go through it.
                                    FailurePreproccessor.Implement(trans);
                                    trans.Start();
                                    slab.AddPoint(pt);
                                    trans.Commit();
                                }
                                else
                                {
                                    using var trans = new Transaction(doc, "Add line");
                                    FailurePreproccessor.Implement(trans);
                                    trans.Start();
                                    slab.AddLine(ptBasePoint, pt);
                                    trans.Commit();
                                }

                                // Continuous mode chains edits, because the new point becomes the
                                // next base (lines A-B, then B-C). Pair mode clears the base, so
                                // the next pass asks for a fresh reference point. With neither
                                // flag set, the base stays and successive edits fan out from one
                                // point.
                                if (viewModel.IsByContinuos)
                                {
                                    tsm.Clear();
                                    ptBasePoint = pt;
                                    tsm.Add(ptBasePoint);
                                }
                                else if (viewModel.IsByPair)
                                {
                                    tsm.Clear();
                                    ptBasePoint = null;
                                }

                            }
                            catch (Exception ex)
                            {
                                // If IsResetCommand is set when a pick throws, the loop does not
                                // end: it drops the base point and markers, clears the flag and
                                // starts over.
                                if (viewModel.IsResetCommand)
                                {
                                    ptBasePoint = null;
                                    tsm.Clear();
                                    viewModel.IsResetCommand = false;
                                    continue; ;
                                }
                                // Esc raises OperationCanceledException and ends the loop
                                // silently; any other exception is shown first.
                                if (!(ex is Autodesk.Revit.Exceptions.OperationCanceledException))
                                    MessageBox.Show(ex?.Message, "Edit sub element", MessageBoxButton.OK, MessageBoxImage.Warning);
                                break;
                            }

                        }

                        // IsCancel decides whether every edit made during the session is kept or
                        // discarded.
                        if (viewModel.IsCancel) transScope.RollBack();
                        else transScope.Assimilate();



                    }



                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex?.Message, "Edit sub element", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // The close is queued on the window's dispatcher from a background task, so
                    // Execute returns without waiting; the window's Closed handler then disposes
                    // the view model.
                    Task.Run(() =>
                    {
                        // run this on UI(dispather) thread without waiting (fire and forget).
                        wd.Dispatcher.Invoke(() =>
                        {
                            wd.Hide();
                            wd.Close();
                        }, System.Windows.Threading.DispatcherPriority.Input);
                    }).ConfigureAwait(false);
                }

            }

            // Succeeded is returned even when the group was rolled back or an error was shown.
            return Result.Succeeded;
        }

        /// <summary>
        /// In a 3D view, the point comes from a surface pick restricted to elem. In other views, a
        /// free point is picked and projected vertically onto elem, and the method returns null,
        /// after a message, when the projection misses.
        /// </summary>
        private XYZ PickAPoint(UIDocument uidoc, string prompt, Element elem)
        {
            var doc = uidoc.Document;
            XYZ pt = null;
            if (doc.ActiveView is View3D)
            {
                pt = new ExtendedSelection(uidoc).PickObject(prompt, e => e.Id.IsEquals(elem.Id)).GlobalPoint;
            }
            else
            {
                // PickPoint needs a work plane; when the view has none, one is created through the
                // view origin, normal to the view direction.
                if (doc.ActiveView.SketchPlane== null)
                {
                    using (var trans = new Transaction(doc, "Set Sketch plane"))
                    {
                        trans.Start();
                        doc.ActiveView.SketchPlane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(doc.ActiveView.ViewDirection, doc.ActiveView.Origin));
                        trans.Commit();
                    }
                }

                pt = uidoc.Selection.PickPoint(prompt);
                // Check point on selection element 
                pt = elem.GetVerticalProjectionToElement(pt);
                if (pt == null)
                {
                    MessageBox.Show("Selected point is not within the selected element on plan view", "Edit sub element", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            return pt;
        }
    }
}
