/*
 * A Revit command that checks the version and bootstraps SMPApp. It then has the user pick the
 * host elements and shows the modal ShadowAnalysisView. After OK it starts ShadowAnalysisService
 * without waiting for it, passing the options from the dialog. Each picked element is paired with
 * a null transform. A cancelled pick or dialog returns Cancelled. Any other exception is shown in
 * a message box and the command returns Failed.
 */
using System.Threading;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Selection;
using DA.IoC.Core.Extensions;
using DA.IoC.Revit;
using Landscape.ShadowAnalysis.Models;
using Landscape.ShadowAnalysis.Services;
using Landscape.ShadowAnalysis.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Landscape.ShadowAnalysis
{
    /// <summary>
    /// Finds the shadow that the visible elements of a 3D view cast on the picked surfaces.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdShadowAnalysis : IExternalCommand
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

                // The returned app's ActiveServiceProvider resolves both the dialog and the
                // service below.
                SMPApp smpApp = RevitAppBootStrapper<SMPApp>.TryInit(uiapp);
                try
                {
                    // Host elements carry no transform.
                    var baseElements = uidoc.Selection.PickObjects(ObjectType.Element, null, "Select the surfaces to analyse")
                        .Select(x => (uidoc.Document.GetElement(x), (Transform)null)).ToList();
                    // Result is true only when the view model's OK closes the window with
                    // DialogResult true, and the options then travel in result.Parameters.
                    var result = smpApp.ActiveServiceProvider.ShowModal<ShadowAnalysisView>(null, null, true);
                    // A null result or a closed window both count as cancelling, so no analysis
                    // starts.
                    if (result?.Result != true)
                    {
                        return Result.Cancelled;
                    }

                    // Initialised with the current synchronisation context before the service is
                    // started.
                    ExternalEventUtility.Initialize(uiapp, SynchronizationContext.Current);
                    // Not awaited: its external-event steps run only after the command returns.
                    _ = smpApp.ActiveServiceProvider.GetRequiredService<ShadowAnalysisService>().ExecuteAsync(uidoc.Document, baseElements, result.Parameters.GetValue<ShadowAnalysisOptions>());
                    return Result.Succeeded;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Pressing Esc during PickObjects throws this Revit exception.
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
