/*
 * Revit command that exports LandXML in two steps. It first shows ExportLandXMLView to collect the
 * export settings. Then it asks BaseElementsSelectionService for the elements whose surfaces are
 * written, and hands both to ExportLandXMLService. No transaction is opened here. A cancelled
 * dialog or a null selection returns Cancelled; any exception is shown in a message box and ends
 * as Failed.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using DA.IoC.Core.Extensions;
using DA.IoC.Revit;
using Landscape.Interoperability.LandXML.Models;
using Landscape.Interoperability.LandXML.Services;
using Landscape.Interoperability.LandXML.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Landscape.Interoperability.LandXML
{
    /// <summary>
    /// Exports the surfaces of the selected floors, roofs, toposolids or topography surfaces to LandXML.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdExportLandXML : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AppInfo.CheckVersion(commandData.Application, true))
            {
                return Result.Failed;
            }
            var uiapp = commandData.Application;
            using (new DLLLocator(null))
            {
                string random = Support.GenerateRandomString(8);
                Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(random));

                SMPApp smpApp = RevitAppBootStrapper<SMPApp>.TryInit(uiapp);
                try
                {
                    // The settings dialog comes first, so the user picks elements only after
                    // confirming the options.
                    var result = smpApp.ActiveServiceProvider.ShowModal<ExportLandXMLView>(null, null, true);
                    if (result?.Result != true)
                    {
                        return Result.Cancelled;
                    }

                    // A null result means the user left the selection, which is reported as
                    // Cancelled rather than Failed.
                    var baseElements = smpApp.ActiveServiceProvider.GetRequiredService<BaseElementsSelectionService>().SelectBaseElements();
                    if (baseElements == null)
                    {
                        return Result.Cancelled;
                    }

                    // The settings are taken from the dialog's result parameters by their type.
                    smpApp.ActiveServiceProvider.GetRequiredService<ExportLandXMLService>().ExportLandXML(baseElements, result.Parameters.GetValue<ExportLandXMLSettings>());
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // The exception's message is the only report; the command then falls through
                    // to Failed.
                    MessageBox.Show(ex.Message ?? "", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            return Result.Failed;
        }
    }
}
