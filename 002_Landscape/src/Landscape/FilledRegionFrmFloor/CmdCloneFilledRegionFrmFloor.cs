/*
 * Lets the user pick filled regions that carry FilledRegionFrmFloorXD storage data, choose target
 * views in a dialog, and recreate those regions in each chosen view. Execute checks the Revit
 * version and that the storage schema exists before showing any UI. It then runs selection, the
 * view dialog and the copy inside a DLLLocator scope. The copy itself goes to
 * FilledRegionFromFloorService, which reports to a progress window sized by the number of checked
 * views. CopyFilledRegion_OLD does the same job by hand: it rebuilds each region from its stored
 * host and opening elements through SolverByClipper inside one transaction.
 */
using Autodesk.Revit.DB;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.FilledRegionFrmFloor.Models;
using Landscape.FilledRegionFrmFloor.Services;
using Landscape.FilledRegionFrmFloor.ViewModels;
using Landscape.FilledRegionFrmFloor.Views;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using DA.WPF;
using Autodesk.Revit.DB.ExtensibleStorage;
using Landscape.Common.Views;

namespace Landscape.FilledRegionFrmFloor
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, so any model change must open
    /// its own, as CopyFilledRegion_OLD does.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdCloneFilledRegionFrmFloor : IExternalCommand
    {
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

            // A null schema ends the command with a message before any selection or dialog,
            // because no region can hold this data yet.
            var schema = SelectionService.GetXDataSchema();
            if (schema == null)
            {
                message = "No valid filled regions in this project.";
                return Result.Cancelled;
            }

            // All window and service work sits inside this using scope, so the locator is disposed
            // on every return path below.
            using (new DLLLocator(null))
            {
                ExtensibleStorageFilter storageFilter = new ExtensibleStorageFilter(schema.GUID);
                IList<FilledRegion> selectedElems;
                // Any exception during selection ends the command as Cancelled rather than Failed.
                try
                {
                    SelectionService svc = new SelectionService(uiDoc);
                    selectedElems = svc.SelectFilledRegions();
                }
                catch (Exception ex)
                {
                    return Result.Cancelled;
                }
                // A null or empty selection also cancels, so the view dialog only opens when there
                // is at least one region.
                if (selectedElems == null || (selectedElems.Any() == false))
                    return Result.Cancelled;

                CloneFilledRegionViewModel vm = new CloneFilledRegionViewModel(doc);
                CloneFilledRegionWindow form = new CloneFilledRegionWindow() { DataContext = vm };
                WPFUtils.AssignCurrentProcessAsOwner(form);
                // ShowDialog returns bool?, and only an explicit false cancels here; a null result
                // goes on to the copy.
                if (form.ShowDialog() == false)
                {
                    return Result.Cancelled;
                }

                // Only checked views are copied, and their count sets the progress maximum: for
                // example, 3 checked views give max 3.
                var views = vm.Views.Where(x => x.IsChecked).Select(x => x.Value).ToArray();
                using (var progressDia = new ProgressInformation(
                    () => new ProgressWindow(),
                    title: "Copy filled regions to other views",
                    max: views.Length, showCancel: true, showBackground: false))
                {
                    // A failure during the copy is written into the progress window instead of
                    // failing the command, so Execute still returns Succeeded. The finally block
                    // calls Finish(true) whether or not the copy threw.
                    FilledRegionFromFloorService svc = new FilledRegionFromFloorService(doc, progressDia);
                    try
                    {
                        svc.CopyFilledRegions(selectedElems, views, vm.Settings);
                    }
                    catch (Exception ex)
                    {
                        progressDia.UpdateProgress("\t ERROR: " + ex.Message);
                    }
                    finally
                    {
                        progressDia.Finish(true);
                    }
                }
                return Result.Succeeded;
            }
        }

        /// <summary>
        /// For each element it reads the stored data, resolves the host element, the filled region
        /// type and any opening elements that still exist, then builds one hatch per view.
        /// Everything runs in a single transaction, so a view that fails does not undo the views
        /// that succeeded.
        /// </summary>
        private void CopyFilledRegion_OLD(Document doc,
            List<Element> selectedElems, List<View> views,
            ProgressInformation progressDia)
        {
            Autodesk.Revit.DB.OverrideGraphicSettings foc = new Autodesk.Revit.DB.OverrideGraphicSettings();
            // This override is passed to CreateHatch only when the stored data asks for a
            // transparent background; otherwise null is passed.
            foc.SetSurfaceTransparency(100);
            using (Transaction tran = new Transaction(doc, "Copy Filled Regions"))
            {
                tran.Start();
                FilledRegionTypeSolver solver = new FilledRegionTypeSolver(doc);
                int total = 0;
                foreach (Element elem in selectedElems)
                {
                    progressDia.UpdateProgress($"Copying filled region {elem.Name} [{elem.Id.GetValue()}]\n");
                    Element hostElem = null;
                    List<Element> openingElems = null;
                    FilledRegionType filledRegionType = null;
                    FilledRegionFrmFloorXD preData = null;
                    try
                    {
                        preData = elem.GetXData<FilledRegionFrmFloorXD>();
                        // Missing data, a missing host or a missing type throws into the catch
                        // below, which logs the message and skips that element. That catch passes
                        // views.Count, the same total the per-view loop passes one step at a time.
                        if (preData == null)
                        {
                            throw new Exception("No valid information to create filled region in new view");
                        }
                        hostElem = doc.GetElement(preData.HostElementUniqueId);
                        if (hostElem == null)
                        {
                            throw new Exception($"Can not get source element [{preData.HostElementUniqueId}]. It may have been deleted.");
                        }

                        filledRegionType = solver.GetFilledRegionType(preData);
                        if (filledRegionType == null)
                        {
                            throw new Exception("Can not get Filled region type");
                        }

                        openingElems = new List<Element>();
                        // Openings that no longer resolve, or whose lookup throws, are dropped
                        // without a message, so the copy is still made without that cutout.
                        if (preData.OpeningElementUniqueIds != null && preData.OpeningElementUniqueIds.Count > 0)
                        {
                            foreach (var openingEleUniId in preData.OpeningElementUniqueIds)
                            {
                                try
                                {
                                    var openEle = doc.GetElement(openingEleUniId);
                                    if (openEle != null)
                                    {
                                        openingElems.Add(openEle);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        progressDia.UpdateProgress($"\t>>ERROR: " + ex.Message, views.Count);
                        continue;
                    }
                    try
                    {
                        foreach (var destView in views)
                        {
                            progressDia.UpdateProgress($"  >> Copying to view {destView.ViewType} - {destView.Name} [{destView.Id.GetValue()}]", 1);
                            try
                            {
                                SolverByClipper hatchBoundarySolver = new SolverByClipper(hostElem, openingElems, destView);
                                var filledRegion = hatchBoundarySolver.CreateHatch(doc, filledRegionType, preData.IsBackgroundTransparent ? foc : null);
                                // The same preData object is reused for every view, so
                                // ViewUniqueId is overwritten before each SetXData and each copy
                                // records its own view.
                                preData.ViewUniqueId = destView.UniqueId;
                                filledRegion.SetXData(preData);
                                progressDia.UpdateProgress($"\t  >> Copied successfully.");
                                // total counts only successful view copies. The final message
                                // compares it with selectedElems.Count * views.Count, for example
                                // 2 regions × 3 views = 6 attempts.
                                total++;
                            }
                            catch (Exception ex)
                            {
                                progressDia.UpdateProgress($"\t  >> ERROR: " + ex.Message);
                            }
                        }
                    }
                    catch (Exception ex) { }
                }
                // The commit runs once after all elements, since per-element and per-view errors
                // are caught inside the loop.
                tran.Commit();
                progressDia.UpdateProgress($"Done: {total}/{selectedElems.Count * views.Count} have been coppied");
            }
        }
    }
}
