/*
 * Runs the update command for draped instances. It first gathers the draped instances already
 * selected and passes them to the dialog. The dialog's update action then decides which instances
 * are used: every draped instance in the document, a fresh pick, or the preselection.
 * DrapeFamilyService redrapes them in one transaction, and the progress window gets two steps per
 * instance. Cancelling, or ending with no instances, returns Cancelled, and an exception shows its
 * message and returns Failed.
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
    /// Drapes family instances again onto their recorded hosts: all of them, picked ones or the selected ones.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdUpdateDrapedFamily : IExternalCommand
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

                SMPApp smpApp = RevitAppBootStrapper<SMPApp>.TryInit(uiapp);
                try
                {
                    // The preselection is read before the dialog so the dialog can show it, and it
                    // is the fallback for any other update action.
                    var preselected = SelectionService.GetPreselectedDrapedFamilyInstances(uidoc);
                    var result = smpApp.ActiveServiceProvider.ShowModal<UpdateDrapedFamilyView>(new DialogParameters(new (string, object)[]
                    {
                        ("Preselected", preselected.ToList())
                    }), null, true);
                    if (result?.Result != true)
                    {
                        return Result.Cancelled;
                    }

                    var settings = result.Parameters.GetValue<DrapeFamilySettings>();
                    // UpdateAll collects every draped instance in the document, SelectToUpdate
                    // asks the user to pick, and any other value reuses the preselection.
                    var instances = settings.UpdateAction switch
                    {
                        UpdateActionEnum.UpdateAll => SelectionService.GetAllDrapedFamilyInstances(uidoc),
                        UpdateActionEnum.SelectToUpdate => SelectionService.GetDrapedFamilyInstances(uidoc),
                        _ => preselected,
                    };
                    // For example, an empty preselection with the fallback action ends here
                    // without opening a transaction.
                    if (instances == null || instances.Count == 0)
                    {
                        return Result.Cancelled;
                    }

                    // For example, 5 instances give 10 progress steps, one for each projection and
                    // one for each move.
                    using var progress = new ProgressInformation(() => new ProgressWindow(), "Update draped family", 2 * instances.Count);
                    using var transaction = new Transaction(uidoc.Document, "Update draped family");
                    transaction.Start();
                    // No hosts are passed here, unlike the drape command, so each instance is
                    // redraped onto the host it already records.
                    new DrapeFamilyService(new UnitConverter(uiapp)).UpdateDrapedFamilyInstances(instances, settings, progress);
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
