/*
 * A Revit command that checks the version, bootstraps the app and picks one floor or toposolid
 * through SelectionService. It then picks a chain of connected curves and has SplitSlabService
 * split the slab while a progress window shows. A cancelled pick ends with Cancelled. Any other
 * exception shows a message box and ends with Failed.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using DA.IoC.Revit;
using Landscape.Common.Views;
using Landscape.Slab.SplitSlab.Services;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Landscape.Slab.SplitSlab
{
    /// <summary>
    /// Splits a floor or toposolid along a chain of joined model or detail lines.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdSplitSlabByCurves : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AppInfo.CheckVersion(commandData.Application, true))
            {
                return Result.Failed;
            }
            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument;
            using (new DLLLocator(null))
            {
                string random = Support.GenerateRandomString(8);
                Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(random));

                // Called for its initialisation only; the services below are built directly, not
                // resolved.
                RevitAppBootStrapper<SMPApp>.TryInit(uiapp);
                try
                {
                    var selection = new SelectionService(uidoc);
                    var slab = selection.SelectASlab();
                    // Materialised so the selection is complete before the progress window opens.
                    var curves = selection.SelectConnectedCurves().ToList();
                    // Disposed when the try block ends, including when the split throws;
                    // Finish(true) runs only after a successful split.
                    using var progress = new ProgressInformation(() => new ProgressWindow(), "Split slab");
                    new SplitSlabService(uidoc.Document, progress).SplitSlabByCurves(slab, curves);
                    progress.Finish(true);
                    return Result.Succeeded;
                }
                catch (OperationCanceledException)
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
