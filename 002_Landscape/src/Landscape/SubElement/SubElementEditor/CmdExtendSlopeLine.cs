/*
 * Revit command that extends a grade, measured between two picked points, across a floor or
 * footprint roof by adding chained split lines to its slab shape editor. After the element is
 * picked and its editor enabled, a start and an end point define a slope in percent. Each further
 * pick is moved to continue that slope from the previous end point, and a line is added between
 * the two. Every line commits in its own transaction inside one group that is assimilated when
 * picking ends. PickAPoint turns each pick into a point on the element.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZENBERA.Revit.TransientGraphics;
using DA.WPF.Extensions;
using Shared_Revit;
using System;
using System.Linq;
using System.Windows;
using Element = Autodesk.Revit.DB.Element;

namespace Landscape.SubElement.SubElementEditor
{
    [Transaction(TransactionMode.Manual)]
    public class CmdExtendSlopeLine : IExternalCommand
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
            try
            {
                // The group merges each per-line transaction into a single undo step when
                // assimilated.
                using (var transGroup = new TransactionGroup(doc, "Extend slope"))
                {
                    transGroup.Start();

                    using var tracker = new ActiveUIViewTracker(uiapp);
                    using var tsm = new TransientGraphicsManager(uiapp, tracker);


                    using (var prompt = new RvtPrompt(""))
                    {
                        try
                        {
                            string text = "Select floor/roof to edit elevation:";
                            prompt.Show(text);
                            // Accepts floors and footprint roofs that return a slab shape editor;
                            // toposolids are not offered here.
                            var ref2 = uidoc.Selection.PickObject(ObjectType.Element, new CustomSelectionFilter(e =>
                            (e is Floor floor && floor.GetSlabShapeEditor() != null) || (e is FootPrintRoof roof && roof.GetSlabShapeEditor() != null)),
                                text);
                            var slabShapeWrapper = new SlabShapeWrapper(doc.GetElement(ref2));
                            // An invalid wrapper ends the command as cancelled before anything is
                            // changed.
                            if(!slabShapeWrapper.IsValidObject) return Result.Cancelled;
                            
                            // Lines can only be added once the editor is enabled, so it is enabled
                            // in its own transaction first.
                            if (!slabShapeWrapper.SlabShapeEditor.IsEnabled)
                            {
                                using var trans = new Transaction(doc, "Enable SlabShapeEditor");
                                trans.Start();
                                slabShapeWrapper.SlabShapeEditor.Enable();
                                trans.Commit();
                            }
                            //Get Max Elevation of floor
                            BoundingBoxXYZ bb = null;
                            bb = slabShapeWrapper.BaseElement.get_BoundingBox(null); 
                            var maxElevation = bb?.Max.Z ?? 0;

                            XYZ startPoint = null;
                            XYZ endPoint = null;
                            double slope = 0;

                            text = "Pick Start Point of reference line";
                            prompt.Show(text);
                            startPoint = PickAPoint(uidoc, text, slabShapeWrapper.BaseElement);
                            // A null point means the plan-view projection missed the element;
                            // returning Failed with message reports the reason back to Revit.
                            if (startPoint == null)
                            {
                                message = "Start point does not lie inside element in plan view";
                                return Result.Failed;
                            }

                            text = "Pick End Point of reference line";
                            prompt.Show(text);
                            endPoint = PickAPoint(uidoc, text, slabShapeWrapper.BaseElement);
                            if (endPoint == null)
                            {
                                message = "End point does not lie inside element in plan view";
                                return Result.Failed;
                            }

                            // The reference line stays visible as an arrow while further points
                            // are picked.
                            tsm.AddArrow(Line.CreateBound(startPoint, endPoint));

                            // Only the horizontal distance counts. For example, a start at
                            // (0,0,10) and an end at (20,0,11) give a distance of 20 and a slope
                            // of (11-10)*100/20 = 5 percent.
                            var distance = new XYZ(endPoint.X - startPoint.X, endPoint.Y - startPoint.Y, 0).GetLength();
                            // Points that coincide in plan, including a vertically stacked pair,
                            // would divide by zero, so the command fails instead.
                            if (Math.Abs(distance) < 0.00001)
                            {
                                message = "Can not get slope from Start point and End point";
                                return Result.Failed;
                            }
                            slope = (endPoint.Z - startPoint.Z) * 100 / distance;

                            // The loop has no exit of its own. It ends when a pick throws, as on
                            // Esc, and the empty catch below absorbs that, so the group is
                            // assimilated and the lines already added are kept.
                            while (true)
                            {
                                text = $"Pick New Point on the selected floor";
                                prompt.Show(text);
                                var pt = PickAPoint(uidoc, text, slabShapeWrapper.BaseElement);
                                // A pick whose projection misses the element is skipped without
                                // moving endPoint.
                                if (pt != null)
                                {
                                    // The elevation is derived from endPoint and the fixed slope,
                                    // so each new segment continues the same grade.
                                    pt = GeometryUtil.GetNewPointBySlope(endPoint, slope, pt);

                                    tsm.AddArrow(Line.CreateBound(endPoint, pt));

                                    using (var trans = new Transaction(doc, "Add line"))
                                    {
                                        trans.Start();
                                        slabShapeWrapper.AddLine(endPoint,pt);

                                        trans.Commit();
                                    }
                                    // The next segment starts where this one ended, giving a
                                    // chained polyline of split lines.
                                    endPoint = pt;
                                }
                            }
                        }
                        catch (Exception ex) { }
                    }
                    transGroup.Assimilate();
                }
            }
            catch (Exception ex)
            {
                // Errors that escape the pick sequence are reported, and the command is cancelled.
                MessageBox.Show(ex.Message ?? "", "Extend Slope Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result.Cancelled;
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// Returns a point on elem. In a 3D view this is a surface pick restricted to elem;
        /// elsewhere it is a free pick projected vertically onto elem, and null after a message
        /// when the projection misses.
        /// </summary>
        private XYZ PickAPoint(UIDocument uidoc,  string prompt, Element elem)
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
                if (doc.ActiveView.SketchPlane == null)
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
