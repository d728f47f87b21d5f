/*
 * Deletes contour labels. The user picks labels, contours or both in one selection, and the pick
 * filter admits only elements carrying the matching extensible storage data. Both kinds are then
 * handed to ClearContourLabelService inside a single transaction, so the whole clear is one undo
 * step. ESC during the pick cancels with nothing changed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Selection;
using DA.IoC.Revit;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Contours.Services;

namespace Landscape.Contours;

/// <summary>
/// Deletes the picked contour labels and the labels of the picked contours.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class CmdClearContourLabel : IExternalCommand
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
            RevitAppBootStrapper<SMPApp>.TryInit(uiapp);
            // Each filter is built from the schema GUID alone, so it works even before the schema
            // is loaded. It passes an element that holds an entity of that schema.
            var labelFilter = typeof(ContourLabelXData).GetExtensibleStorageFilter();
            var contourFilter = typeof(ContourXData).GetExtensibleStorageFilter();
            List<Element> picked;
            try
            {
                // Only text notes with label data and model curves with contour data can be
                // picked; any other element is refused by the filter.
                picked = uidoc.Selection.PickObjects(ObjectType.Element,
                    new CustomSelectionFilter(e => e is TextNote && labelFilter.PassesFilter(e) || e is ModelCurve && contourFilter.PassesFilter(e)),
                    "Select contour labels or contours").Select(doc.GetElement).ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // ESC in the multi-pick ends the command as cancelled before any transaction
                // starts.
                return Result.Cancelled;
            }
            var service = new ClearContourLabelService();
            // One transaction covers both calls, so labels and contours are cleared together and
            // undone together.
            using var t = new Transaction(doc, "Clear Contour Labels");
            t.Start();
            service.ClearContourLabel(picked.OfType<TextNote>());
            service.ClearContourLabel(picked.OfType<ModelCurve>());
            t.Commit();
        }
        return Result.Succeeded;
    }
}
