/*
 * Runs the Revit command that refreshes filled regions against floors or slabs. It first requires
 * an extensible storage schema from SelectionService and at least one FilledRegionType in the
 * document. It then asks in UpdateFilledRegionWindow whether to update a selection or every valid
 * region. The chosen regions and slabs go to FilledRegionFromFloorService while a cancellable
 * progress window is open. With manual transaction mode no transaction is opened for the command,
 * so any model change has to be wrapped by the code it calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Landscape.Common.Views;
using Landscape.FilledRegionFrmFloor.Services;
using Landscape.FilledRegionFrmFloor.Views;

namespace Landscape.FilledRegionFrmFloor
{
    [Transaction(TransactionMode.Manual)]
    public class CmdUpdateFilledRegionFrmFloor : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            string license_code = Support.GenerateRandomString(8);
            _ = Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(license_code)).IndexOf(license_code);

            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
            Document doc = uiDoc.Document;

            // Everything after this point runs inside the DLLLocator scope, which is disposed on
            // every return path, including the early cancels.
            using (new DLLLocator())
            {
                var schema = SelectionService.GetXDataSchema();
                if (schema == null)
                {
                    message = "No valid filled regions in this project.";
                    return Result.Cancelled;
                }

                var filledRegionTypes = new FilteredElementCollector(doc)?.OfClass(typeof(FilledRegionType));
                if (filledRegionTypes == null || !filledRegionTypes.Any())
                {
                    message = "Can not run this tool! There is no Filled Region Type in this project";
                    return Result.Cancelled;
                }
                
                var updateForm = new UpdateFilledRegionWindow();
                updateForm.AssignCurrentProcessAsOwner();
                // ShowDialog returns a nullable bool: false from the cancel button gives !false =
                // true, and null gives null ?? true = true, so only an explicit true result
                // continues.
                if (!updateForm.ShowDialog() ?? true)
                {
                    return Result.Cancelled;
                }

                var filter = new ExtensibleStorageFilter(schema.GUID);

                try
                {
                    var selectionService = new SelectionService(uiDoc);
                    (var filledRegions, var slabs) = GetFilledRegionsToUpdate();
                    (IList<FilledRegion> regions, IList<Element> slabs) GetFilledRegionsToUpdate()
                    {
                        // Update all yields every valid filled region and no slabs; otherwise the
                        // user's pick may hold regions, slabs or both.
                        return !updateForm.IsUpdateAll
                            ? selectionService.SelectFilledRegionsOrSlabs()
                            : (selectionService.GetAllValidFilledRegions(), null);
                    }

                    // Work continues when either list has items; a null list counts as empty here.
                    if (filledRegions is not { Count: > 0 } && slabs is not { Count: > 0 })
                    {
                        System.Windows.MessageBox.Show("No valid filled regions found", "Information", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        return Result.Cancelled;
                    }

                    // The progress total counts filled regions only, not slabs.
                    var total = filledRegions.Count;
                    using (var pi = new DA.WPF.ProgressInformation(
                               () => new ProgressWindow(), "Update filled regions",
                               total, true, cancellable: true))
                    {
                        try
                        {
                            var service = new FilledRegionFromFloorService(doc, pi);
                            service.UpdateFilledRegions(filledRegions, slabs);
                        }
                        catch (Exception e)
                        {
                            // Errors in the update are written to the progress window instead of a
                            // message box, and the finally block still finishes the progress so
                            // the window closes.
                            pi.UpdateProgress("    Error when updating filled regions: " + e.Message + ".");
                        }
                        finally
                        {
                            pi.UpdateProgress("Done.");
                            pi.UpdateProgress("");
                            pi.Finish(true);
                        }
                    }

                    return Result.Succeeded;
                }
                catch (Exception e)
                {
                    // Reached by failures outside the update itself, such as during selection.
                    System.Windows.MessageBox.Show($"Error: \n {e.Message}", "Update filled region", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return Result.Cancelled;
                }
            }
        }
    }
}
