/*
 * Runs the drape command. After a version check it sets up the add-in's service container and has
 * the user pick family instances. It then shows a dialog offering the parameters those instances
 * share and, unless the settings ask for host detection, has the user pick host elements.
 * DrapeFamilyService does the drape in one transaction, with a progress window sized from the
 * instance count. An empty pick or a dismissed dialog ends as Cancelled, and an exception shows
 * its message and ends as Failed.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using DA.IoC.Core.Dialogs;
using DA.IoC.Core.Extensions;
using DA.IoC.Revit;
using Landscape.Common.Views;
using Landscape.DrapeFamily.Models;
using Landscape.DrapeFamily.Services;
using Landscape.DrapeFamily.Views;

namespace Landscape.DrapeFamily
{
    /// <summary>
    /// Drapes the selected family instances onto the surfaces above or below them.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdDrapeFamily : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A failed version check returns Failed before any container or dialog is set up.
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

                SMPApp smpApp = RevitAppBootStrapper<SMPApp>.TryInit(uiapp);
                try
                {
                    var instances = SelectionService.SelectFamilyInstances(uidoc);
                    // With no instances picked, the command stops before any dialog opens.
                    if (instances == null || instances.Count == 0)
                    {
                        return Result.Cancelled;
                    }

                    // The dialog offers the offset parameters the instances share.
                    var result = smpApp.ActiveServiceProvider.ShowModal<DrapeFamilyView>(new DialogParameters(new (string, object)[]
                    {
                        ("Parameters", ParameterService.GetValidParameters(instances))
                    }), null, true);
                    // A null result and a dialog closed without confirming both count as a cancel.
                    if (result?.Result != true)
                    {
                        return Result.Cancelled;
                    }

                    var settings = result.Parameters.GetValue<DrapeFamilySettings>();
                    // With DetectHost on, hosts stays null and the service is left to find the
                    // hosts itself.
                    var hosts = settings.DetectHost ? null : SelectionService.SelectHostElements(uidoc);
                    // For null, hosts?.Count == 0 is false, so detection mode passes on and only
                    // an empty host pick cancels.
                    if (hosts?.Count == 0)
                    {
                        return Result.Cancelled;
                    }

                    // Each instance makes two steps: its projection and its move.
                    using var progress = new ProgressInformation(() => new ProgressWindow(), "Drape family", 2 * instances.Count);
                    using var transaction = new Transaction(uidoc.Document, "Drape family");
                    // If the service throws, Commit is skipped and disposing the started
                    // transaction rolls back every move.
                    transaction.Start();
                    new DrapeFamilyService(new UnitConverter(uiapp)).DrapeFamilyInstances(instances, settings, hosts, progress);
                    transaction.Commit();
                    progress.Finish(true);
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message ?? "", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            // Reached only after an exception, since each path inside the try returns.
            return Result.Failed;
        }
    }
}
