/*
 * A Revit command that shows the SimplifySlab options dialog first. It then picks the floors,
 * footprint roofs and toposolids whose shape editing is already on, and runs SimplifySlabService
 * on each one's editor in a single transaction. Cancelling the dialog or the pick returns
 * Cancelled. Other exceptions show a message box and return Failed.
 */
using System;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DA.IoC.Revit;
using Landscape.Common.Triangulation;
using Landscape.SubElement.SimplifySlab.UI;

namespace Landscape.SubElement.SimplifySlab
{
    [Transaction(TransactionMode.Manual)]
    public class CmdSimplifySlab : IExternalCommand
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
                    // Built directly rather than resolved, and kept so its Options can be read
                    // after the dialog closes.
                    var viewModel = new SimplifySlabViewModel(uiapp);
                    var view = new SimplifySlabView { DataContext = viewModel };
                    WPFUtils.AssignCurrentProcessAsOwner(view);
                    // A null or false dialog result ends the command before anything is picked.
                    if (view.ShowDialog() != true)
                    {
                        return Result.Cancelled;
                    }

                    // The ?. turns an element with no shape editor into a false match; elements
                    // without enabled shape editing cannot be picked.
                    var references = uidoc.Selection.PickObjects(ObjectType.Element, new CustomSelectionFilter(e =>
                        (e is Floor floor && !floor.FloorType.IsFoundationSlab && floor.GetSlabShapeEditor()?.IsEnabled == true) ||
                        (e is FootPrintRoof roof && roof.GetSlabShapeEditor()?.IsEnabled == true) ||
                        (e is Toposolid toposolid && toposolid.GetSlabShapeEditor()?.IsEnabled == true)), "Select floors / roofs / toposolids to simplify");

                    // One transaction for all elements: if any Simplify throws, the transaction is
                    // disposed without Commit and no element is changed.
                    using var transaction = new Transaction(doc, "Simplify Slab");
                    FailurePreproccessor.Implement(transaction);
                    transaction.Start();
                    var service = new SimplifySlabService();
                    foreach (var element in references.Select(doc.GetElement))
                    {
                        // The factory gives each element's SlabShapeEditor; the count of deleted
                        // points that Simplify returns is not used.
                        service.Simplify(SlabShapeElementFactory.Create(element).SlabShapeEditor, viewModel.Options);
                    }
                    transaction.Commit();
                    return Result.Succeeded;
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
