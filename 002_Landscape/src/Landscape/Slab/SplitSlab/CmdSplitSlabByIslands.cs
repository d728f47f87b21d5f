/*
 * A Revit command that checks the version, bootstraps the app and picks several floors or
 * toposolids. It hands them to SplitSlabService, which splits each one by its sketch islands while
 * a progress window shows. A cancelled pick returns Cancelled. Other exceptions show a message box
 * and return Failed.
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
    /// Splits each selected floor or toposolid into one element per island of its sketch.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdSplitSlabByIslands : IExternalCommand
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

                // Called for its initialisation only; SelectionService and SplitSlabService are
                // built directly.
                RevitAppBootStrapper<SMPApp>.TryInit(uiapp);
                try
                {
                    var selection = new SelectionService(uidoc);
                    var slabs = selection.SelectSlabs();
                    // The using declaration disposes the window even when the split throws, while
                    // Finish(true) runs only on success.
                    using var progress = new ProgressInformation(() => new ProgressWindow(), "Split slabs");
                    new SplitSlabService(uidoc.Document, progress).SplitSlabsByIsland(slabs);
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
