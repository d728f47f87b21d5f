/*
 * A Revit command that picks a floor to change and then a reference floor. Inside one transaction
 * it turns on shape editing when needed and runs Solver on the pair. It commits when Solver
 * reports success. Otherwise it rolls back and warns, and the command returns Failed. A cancelled
 * pick returns Cancelled.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DA.IoC.Revit;

namespace Landscape.SubElement.MatchFloorEdge
{
    [Transaction(TransactionMode.Manual)]
    public class CmdMatchFloorEdge : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AppInfo.CheckVersion(commandData.Application, true))
            {
                return Result.Failed;
            }
            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument;
            var doc = uidoc.Document;
            using (new DLLLocator(null))
            {
                string random = Support.GenerateRandomString(8);
                Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(random));

                RevitAppBootStrapper<SMPApp>.TryInit(uiapp);
                try
                {
                    // Only non-foundation floors that have a slab shape editor can be picked,
                    // since the edit works through that editor.
                    var floor = (Floor)doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, new CustomSelectionFilter(e =>
                        e is Floor f && !f.FloorType.IsFoundationSlab && f.GetSlabShapeEditor() != null), "Select the floor whose edge to match"));
                    // Excluding the first floor's id stops the same floor being used as its own
                    // reference.
                    var referenceFloor = (Floor)doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, new CustomSelectionFilter(e =>
                        e is Floor && e.Id != floor.Id), "Select the reference floor"));

                    using var transaction = new Transaction(doc, "Match Floor Edge");
                    // Attached before Start so the transaction's failures go through the
                    // preprocessor.
                    FailurePreproccessor.Implement(transaction);
                    transaction.Start();
                    // Enabled first, so the floor's corners are matched too.
                    if (!floor.GetSlabShapeEditor().IsEnabled)
                    {
                        floor.GetSlabShapeEditor().Enable();
                        // Regenerating makes the newly enabled shape editing part of the model
                        // before Solver reads the floor.
                        doc.Regenerate();
                    }
                    if (new Solver(floor, referenceFloor, 0).IsSuccess)
                    {
                        transaction.Commit();
                        return Result.Succeeded;
                    }
                    // The rollback also undoes the Enable above, so a failed match leaves the
                    // floor as it was.
                    transaction.RollBack();
                    MessageBox.Show("The floor edge can not be matched to the reference floor", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message ?? "", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            return Result.Failed;
        }
    }
}
