/*
 * A Revit command that opens the tag arranger as a modeless window. The static
 * SharedStaticResources.IsRunning flag keeps it to one window at a time. The view model is
 * resolved from the app's service provider. Because there is no dialog host, the command calls the
 * view model's opened and closed hooks itself.
 */
using System.Threading;
using System.Windows;
using Autodesk.Revit.Attributes;
using DA.IoC.Revit;
using Landscape.TagArranger.Models;
using Landscape.TagArranger.ViewModels;
using Landscape.TagArranger.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Landscape.TagArranger
{
    /// <summary>
    /// Opens the modeless tag arranger; one window at a time.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdTagArranger : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AppInfo.CheckVersion(commandData.Application, true))
            {
                return Result.Failed;
            }
            // A second run while the window is open returns Cancelled without opening another.
            if (SharedStaticResources.IsRunning)
            {
                return Result.Cancelled;
            }
            var uiapp = commandData.Application;
            using (new DLLLocator(null))
            {
                string random = Support.GenerateRandomString(8);
                Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(random));

                SMPApp smpApp = RevitAppBootStrapper<SMPApp>.TryInit(uiapp);
                try
                {
                    // No scope: the window outlives this command. Closing it resets IsRunning.
                    SharedStaticResources.IsRunning = true;
                    // Initialised with the current synchronisation context before the window
                    // exists.
                    ExternalEventUtility.Initialize(uiapp, SynchronizationContext.Current);
                    var vm = smpApp.ActiveServiceProvider.GetRequiredService<TagArrangerViewModel>();
                    var view = new TagArrangerView { DataContext = vm };
                    // Called by hand because Show bypasses the dialog host that would call it;
                    // OnDialogClosed is wired to the window's Closed event.
                    vm.OnDialogOpened(null);
                    view.Closed += (s, e) => vm.OnDialogClosed();
                    WPFUtils.AssignCurrentProcessAsOwner(view);
                    view.Show();
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // Reset here so a failed start does not block every later run.
                    SharedStaticResources.IsRunning = false;
                    MessageBox.Show(ex.Message ?? "", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            return Result.Failed;
        }
    }
}
