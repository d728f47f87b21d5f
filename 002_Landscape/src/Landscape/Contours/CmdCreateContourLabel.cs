/*
 * Places contour labels one picked point at a time. The active view must be a plan view. New
 * labels use the document's default text note type. A loop picks points on model curves carrying
 * contour data and passes each one to CreateContourLabelService. Every label is made in its own
 * transaction. ESC from the pick ends the loop and the command succeeds.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Selection;
using DA.IoC.Revit;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Contours.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Landscape.Contours;

/// <summary>
/// Labels a contour at each picked point; ESC ends.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class CmdCreateContourLabel : IExternalCommand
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
            // The bootstrapper's service provider supplies the shared ContourLabelService below.
            var sp = RevitAppBootStrapper<SMPApp>.TryInit(uiapp).ActiveServiceProvider;
            // Outside a plan view the command stops before picking and gives the reason in
            // message.
            if (doc.ActiveView is not ViewPlan)
            {
                message = "Contour labels are placed in plan views.";
                return Result.Cancelled;
            }
            // The default text note type may not exist; then TextTypeUniqueId is null.
            var settings = new CreateContourLabelSettings { TextTypeUniqueId = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType))?.UniqueId };
            var service = new CreateContourLabelService(sp.GetRequiredService<ContourLabelService>());
            var contourFilter = typeof(ContourXData).GetExtensibleStorageFilter();
            try
            {
                // The loop has no exit except the OperationCanceledException that ESC raises in
                // PickObject. Labels placed before ESC stay, each as its own undo step.
                while (true)
                {
                    // A PointOnElement pick gives the point clicked on the curve, and the service
                    // places the label from it.
                    var r = uidoc.Selection.PickObject(ObjectType.PointOnElement, new CustomSelectionFilter(e => e is ModelCurve && contourFilter.PassesFilter(e)), "Pick a point on a contour");
                    using var t = new Transaction(doc, "Create Contour Label");
                    t.Start();
                    service.CreateContourLabel(doc, r, settings);
                    t.Commit();
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
            }
        }
        return Result.Succeeded;
    }
}
