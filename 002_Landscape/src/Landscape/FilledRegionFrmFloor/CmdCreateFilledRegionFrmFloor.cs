/*
 * Creates filled regions from floors or roofs shown in the active view. Execute checks the Revit
 * version, accepts only area, floor, ceiling and engineering plans and sections, and requires at
 * least one FilledRegionType. It then shows a dialog whose view model collects the host elements
 * and options. That model goes to FilledRegionFromFloorService, which reports to a progress window
 * sized by the number of host elements. The two private helpers test points of a curve loop
 * against a planar face in the face's local coordinates.
 */
using Autodesk.Revit.DB;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.FilledRegionFrmFloor.Models;
using Landscape.FilledRegionFrmFloor.Services;
using Landscape.FilledRegionFrmFloor.ViewModels;
using Landscape.FilledRegionFrmFloor.Views;
using Serilog;
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using DA.WPF;
using Shared_Revit;
using System.Windows;
using Landscape.Common.Views;
using System.Collections.Generic;
using DA.Common.SavedSettings;
using DA.Common;

namespace Landscape.FilledRegionFrmFloor
{
    [Transaction(TransactionMode.Manual)]
    public class CmdCreateFilledRegionFrmFloor : IExternalCommand
    {
        private const string TypeParamPrefix = "Type param: ";
        private const string FRTypeNameConst = "Type Name";

        /// <summary>
        /// Set at the start of Execute and then used by the type collector and the service.
        /// </summary>
        private Document m_doc;      
        private SavedSettingsFile<CreateFilledRegionFrmFloorSettings> settings
            = new SavedSettingsFile<CreateFilledRegionFrmFloorSettings>("Site Modeller Pro");
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AppInfo.CheckVersion(commandData.Application, true))
            {
                return Result.Cancelled;
            }
            string date = Support.GenerateRandomString(8);
            string result = BQPM.BQPM.Instance.CheckLicense_V3(date);
            if (Encryption_V3.Decrypt(result).IndexOf(date) == -1)
            {
            }

            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
            Document doc = uiDoc.Document;
            m_doc = doc;

            var activeView = uiDoc.ActiveView;

            // Any other active view type, such as a 3D or drafting view, stops the command before
            // the dialog opens.
            if (activeView.ViewType != ViewType.AreaPlan
                && activeView.ViewType != ViewType.FloorPlan
                && activeView.ViewType != ViewType.CeilingPlan
                && activeView.ViewType != ViewType.Section
                && activeView.ViewType != ViewType.EngineeringPlan)
            {
                message = "This view type is not supported.\nSupported views are: AreaPlan, FloorPlan, CeilingPlan or Section";
                return Result.Cancelled;
            }

            var itemCollector = new FilteredElementCollector(m_doc)
                    .OfClass(typeof(FilledRegionType));
            // Created regions need a type, so at least one FilledRegionType must already exist;
            // Count() enumerates the collector to check this.
            if (itemCollector == null || itemCollector.Count() == 0)
            {
                message = "Can not run this tool! There is no Filled Region Type in this project";
                return Result.Cancelled;
            }

            using (new DLLLocator(null))
            {
                // get settings from user in the form
                CreateFilledRegionModel vm = new CreateFilledRegionModel(commandData);
                CreateFilledRegionWindow form = new CreateFilledRegionWindow() { DataContext = vm };
                WPFUtils.AssignCurrentProcessAsOwner(form);
                var dialogResult = form.ShowDialog();
                // Unlike the clone command, both false and null dialog results cancel here.
                if (dialogResult != true)
                {
                    return Result.Cancelled;
                }
                // A null HostElements makes ?.Count > 0 false, so a null list and an empty list
                // both cancel.
                if (!(vm.HostElements?.Count > 0))
                {
                    return Result.Cancelled;
                }
                using (var progressDia = new ProgressInformation(
                    () => new ProgressWindow(),
                    title: "Create filled regions from floors/roofs", max: vm.HostElements.Count,
                    showCancel: true, showBackground: false))
                {
                    // The catch takes System.OperationCanceledException and returns Cancelled. Any
                    // other exception is logged and returned as Failed with its message, and
                    // finally still calls Finish.
                    try
                    {
                        FilledRegionFromFloorService service = new FilledRegionFromFloorService(m_doc, progressDia);
                        service.CreateNewFilledRegionForFloors(vm);
                    }
                    catch (OperationCanceledException)
                    {
                        return Result.Cancelled;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Failed to create filled regions from floors/roofs");
                        message = ex.Message;
                        return Result.Failed;
                    }
                    finally
                    {
                        progressDia.Finish(true);
                    }
                }
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Maps the start point of the loop's first curve into local coordinates with the inverse
        /// of the face's derivative transform at UV(0,0). It then tests the point's X and Y as a UV
        /// with IsInside. An empty loop or a null face returns false.
        /// </summary>
        private bool FirstPointIsInsideFace(CurveLoop CL, PlanarFace PFace)
        {
            if (CL.Count() == 0 || PFace == null)
            {
                return false;
            }

            Autodesk.Revit.DB.Transform dervi = PFace.ComputeDerivatives(new UV(0, 0));
            var firstP_InFaceSpace = dervi.Inverse.OfPoint(CL.ToList()[0].GetEndPoint(0));

            Autodesk.Revit.DB.IntersectionResult outResult = null;
            return PFace.IsInside(new UV(firstP_InFaceSpace.X, firstP_InFaceSpace.Y), out outResult);
        }

        /// <summary>
        /// Returns true as soon as any sample point of any curve lies inside the face, so one
        /// touching curve is enough. A Line is sampled at its two endpoints; any other curve is
        /// sampled at normalized parameters 0, 0.25, 0.5, 0.75 and 1.
        /// </summary>
        private bool IsCurveLoopInsideFace(CurveLoop CL, PlanarFace PFace)
        {
            if (CL.Count() == 0 || PFace == null)
            {
                return false;
            }

            Autodesk.Revit.DB.Transform dervi = PFace.ComputeDerivatives(new UV(0, 0));
            XYZ p;
            List<UV> testPoints = new List<UV>();
            int n = 4;
            // With n = 4 the step is 0.25, and i runs from 0 to 4 inclusive, giving five points
            // per non-line curve.
            double step = 1 / (double)n;
            foreach (Autodesk.Revit.DB.Curve crv in CL)
            {
                // Cleared for each curve, so each pass tests only that curve's samples.
                testPoints.Clear();

                if (crv is Line)
                {
                    p = dervi.Inverse.OfPoint(crv.GetEndPoint(0));
                    testPoints.Add(new UV(p.X, p.Y));
                    p = dervi.Inverse.OfPoint(crv.GetEndPoint(1));
                    testPoints.Add(new UV(p.X, p.Y));
                }
                else
                {
                    for (int i = 0; i <= n; i++)
                    {
                        p = dervi.Inverse.OfPoint(crv.Evaluate(i * step, true));
                        testPoints.Add(new UV(p.X, p.Y));
                    }
                }

                foreach (var p2 in testPoints)
                {
                    if (PFace.IsInside(p2))
                        return true;
                }
            }

            return false;
        }
    }
}
