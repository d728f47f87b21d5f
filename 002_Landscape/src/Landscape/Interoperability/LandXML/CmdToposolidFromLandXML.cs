/*
 * Revit command that creates toposolids from a LandXML file. It shows SurfaceFromLandXMLView
 * modally and passes the SurfaceFromLandXMLSettings from its result to
 * SurfaceFromLandXMLService.CreateSurfaces. A cancelled dialog returns Cancelled; any exception,
 * including one raised inside the service, is shown in a message box and ends as Failed.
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
    /// Creates toposolids from the point groups and surfaces of a LandXML file.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdToposolidFromLandXML : IExternalCommand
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
                    // Only the dialog is shown here; the file and its options come back in the
                    // result parameters.
                    var result = smpApp.ActiveServiceProvider.ShowModal<SurfaceFromLandXMLView>(null, null, true);
                    if (result?.Result != true)
                    {
                        return Result.Cancelled;
                    }

                    // The service opens its own transactions and shows the summary.
                    smpApp.ActiveServiceProvider.GetRequiredService<SurfaceFromLandXMLService>().CreateSurfaces(result.Parameters.GetValue<SurfaceFromLandXMLSettings>());
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // Errors from the dialog or from the service's own transactions end up here as
                    // a message box, and the command returns Failed.
                    MessageBox.Show(ex.Message ?? "", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            return Result.Failed;
        }
    }
}
