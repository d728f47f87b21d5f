/*
 * Labels every contour crossed by a line drawn between two picked points. The active view must be
 * a plan view, and labels use the default text note type. Each loop pass makes sure the view has a
 * sketch plane so PickPoint works. It then picks a start and an end, skips a pair that is too
 * close, and hands the segment to CreateContourLabelService in its own transaction. ESC at either
 * pick ends the command as succeeded.
 */
using Autodesk.Revit.Attributes;
using DA.IoC.Revit;
using Landscape.Contours.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Landscape.Contours;

/// <summary>
/// Labels every contour a line between two picked points crosses; ESC ends.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class CmdCreateContourLabelsAlongLine : IExternalCommand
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
            // The shared ContourLabelService is resolved from the bootstrapper's service provider.
            var sp = RevitAppBootStrapper<SMPApp>.TryInit(uiapp).ActiveServiceProvider;
            if (doc.ActiveView is not ViewPlan)
            {
                message = "Contour labels are placed in plan views.";
                return Result.Cancelled;
            }
            var settings = new CreateContourLabelSettings { TextTypeUniqueId = doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType))?.UniqueId };
            var service = new CreateContourLabelService(sp.GetRequiredService<ContourLabelService>());
            try
            {
                // Only ESC ends this loop: the OperationCanceledException from PickPoint is caught
                // below.
                while (true)
                {
                    // PickPoint needs a work plane; one through the view origin is made when the view has none.
                    if (doc.ActiveView.SketchPlane == null)
                    {
                        using var ts = new Transaction(doc, "Set Sketch plane");
                        ts.Start();
                        // The plane takes the view direction as normal and passes through the view
                        // origin. It is set in its own committed transaction because the picks run
                        // outside any transaction, so it stays in the model as a separate undo
                        // step.
                        doc.ActiveView.SketchPlane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(doc.ActiveView.ViewDirection, doc.ActiveView.Origin));
                        ts.Commit();
                    }
                    // ESC after the start pick but before the end pick ends the command with no
                    // label for that line.
                    var start = uidoc.Selection.PickPoint("Pick the start of a line across the contours");
                    var end = uidoc.Selection.PickPoint("Pick the end of the line");
                    // The same point picked twice makes no line: that pick is skipped.
                    if (start.IsTooClose(end)) continue;
                    using var t = new Transaction(doc, "Create Contour Labels");
                    t.Start();
                    // The service labels the contours that the segment from start to end crosses,
                    // all in this one transaction.
                    service.CreateContourLabel(doc, start, end, settings);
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
