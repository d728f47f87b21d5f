/*
 * Revit command that sets new elevations for existing shape vertices of a floor or roof that fall
 * inside rectangles the user draws. Only elements whose slab shape editor is already enabled can
 * be picked. A modeless window's view model supplies the elevation mode and value, which are read
 * again for every rectangle. Each rectangle commits in its own transaction inside one group. The
 * group is rolled back when the view model reports cancel and assimilated otherwise, and the
 * window is closed on every exit path.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZENBERA.Revit.TransientGraphics;
using DA.WPF.Extensions;
using Landscape.Common;
using Shared_Revit;
using System;
using System.Linq;
using System.Windows;
using Element = Autodesk.Revit.DB.Element;

namespace Landscape.SubElement.SubElementEditor
{
    [Transaction(TransactionMode.Manual)]
    public class CmdModifySubElements : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AppInfo.CheckVersion(commandData.Application)) return Result.Cancelled;

            string uniqueId = Support.GenerateRandomString(8);
            string encryptedString = Landscape.BQPM.BQPM.Instance.CheckLicense_V3(uniqueId);
            var decryptedString = Encryption_V3.Decrypt(encryptedString);

            UIApplication uiapp = commandData.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application application = uiapp.Application;
            Autodesk.Revit.DB.Document doc = uidoc.Document;
            var activeView = doc.ActiveView;

            try
            {
                string prompt = "Select a floor/roof to modify subelement";
               
               

                SlabShapeWrapper slabShapeWrapper = null;
                using (var _ = new RvtPrompt(prompt, true))
                {
                    try
                    {
                        // An already enabled editor is required, since this command only works on
                        // existing vertices; RoofBase admits any roof type that has one.
                        var ref2 = uidoc.Selection.PickObject(ObjectType.Element,
                            new CustomSelectionFilter(e => 
                            (e is Floor floor && floor.GetSlabShapeEditor()?.IsEnabled == true) || 
                            (e is RoofBase roof && roof.GetSlabShapeEditor()?.IsEnabled == true)), prompt);
                        slabShapeWrapper = new SlabShapeWrapper(doc.GetElement(ref2.ElementId));
                        // An invalid wrapper cancels the command before the window is shown.
                        if (!slabShapeWrapper.IsValidObject) 
                            return Result.Cancelled;
                        
                    }
                    catch (Exception ex)
                    { return Result.Cancelled; }
                }


                //Show form
                var viewModel = new ModifySubElementsViewModel(new RevitContext(commandData));
 
                var wd = new ModifySubElementsWindow
                {
                    DataContext = viewModel
                };
                // Shown modeless, so rectangle picks can run while the elevation settings stay
                // editable.
                wd.Show();

                try
                {
                    BoundingBoxXYZ bb = null;
                    double elevation = 0;
                    using (var transGroup = new TransactionGroup(doc, "Modify subelements"))
                    {
                        transGroup.Start();
                        try
                        {

                            //Show Transient graphics
                            using var tracker = new ActiveUIViewTracker(uiapp);
                            using var tsm = new TransientGraphicsManager(uiapp, tracker);

                           

                            // Repeats until PickBox throws, normally on Esc. The empty catch turns
                            // that into a normal end, so the finally block below decides between
                            // rollback and assimilate.
                            while (true)
                            {
                                prompt = "Draw a rectangle to modify subelements inside (ESC to finish)";
                                viewModel.Prompt = prompt;
                                var box = uidoc.Selection.PickBox(PickBoxStyle.Crossing, prompt);

                                // Min and Max are reordered per axis so the box is valid whichever
                                // way the rectangle was dragged; both corners are placed at Z 0.
                                bb = new BoundingBoxXYZ();
                                bb.Min = new XYZ(Math.Min(box.Min.X, box.Max.X),
                                    Math.Min(box.Min.Y, box.Max.Y), 0);
                                bb.Max = new XYZ(Math.Max(box.Min.X, box.Max.X),
                                    Math.Max(box.Min.Y, box.Max.Y),0);


                                using var trans = new Transaction(doc, "Modify subelements");

                                FailurePreproccessor.Implement(trans);
                                trans.Start();

                                foreach (SlabShapeVertex slabShapeVertex in slabShapeWrapper.SlabShapeEditor.SlabShapeVertices)
                                {
                                    if (bb.IsPoint2DInside(slabShapeVertex.Position))
                                    {

                                        // In relative mode ElevationInternal is added to the
                                        // vertex's own Z: a vertex at 12.0 with a value of 0.5
                                        // gets 12.5. Otherwise the value is absolute, used as is
                                        // for the Internal base point type, or passed through
                                        // GetInternalElevation with a flag for the Shared type.
                                        elevation = viewModel.IsRelativeElevation ? slabShapeVertex.Position.Z + viewModel.ElevationInternal :
                                            (viewModel.ElevationType == BasePointTypeEnum.Internal ? viewModel.ElevationInternal : doc.GetInternalElevation(viewModel.ElevationInternal, viewModel.ElevationType== BasePointTypeEnum.Shared));

                                        // The point keeps the vertex's plan position and takes
                                        // only the computed elevation.
                                        var pt = new XYZ(slabShapeVertex.Position.X, slabShapeVertex.Position.Y, elevation);
                                        slabShapeWrapper.SlabShapeEditor.AddPoint(pt);

                                        // Each changed vertex gets a transient marker 0.1 above
                                        // it, labelled with X and Y to two decimals; markers are
                                        // not cleared between rectangles.
                                        var txt = pt.X.ToString("0.00") + "-" + pt.Y.ToString("0.00");
                                        tsm.Add(pt.ChangeElevation(pt.Z + 0.1), null, null, null, txt);
                                    }
                                }
                                trans.Commit();
                            }

                        }
                        catch (Exception ex) { }
                        finally
                        {
                            // IsCancel decides whether all rectangles' changes are discarded or
                            // merged into one undo step.
                            if(viewModel.IsCancel) transGroup.RollBack();
                            else transGroup.Assimilate();

                        }
                    }

                    // Reached after the group is finished, whichever way the loop ended.
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex?.Message, "Modify sub element", MessageBoxButton.OK, MessageBoxImage.Error);
                    return Result.Cancelled;
                }
                finally
                {
                    // Runs on every path out of the inner try, including the successful return.
                    wd.Close();
                }
                
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex?.Message, "Modify sub element", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result.Cancelled;
            }
        }
    }
}
