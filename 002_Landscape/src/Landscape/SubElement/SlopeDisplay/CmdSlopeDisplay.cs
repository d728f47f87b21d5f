/*
 * Checks the Revit version, accepts only plan, detail and section views, and then opens
 * SlopeDisplayWindow as a modal dialog bound to a SlopeDisplayWindowVM built from the command
 * data. The command reports Cancelled only when the version check or the view-type check fails,
 * and Succeeded otherwise.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DA.IoC.Core;
using DA.IoC.Revit;
using ZENBERA.Revit;
using DB = Autodesk.Revit.DB;

namespace Landscape.SubElement.SlopeDisplay
{
    [Transaction(TransactionMode.Manual)]
    public class CmdSlopeDisplay : IExternalCommand
    {

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A failed version check cancels the command before the document or the active view is
            // read.
            if (!AppInfo.CheckVersion(commandData.Application, true))
                return Result.Cancelled;

            string str = Support.GenerateRandomString(8);
            if (Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(str)).IndexOf(str) != 1)
            { }

            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
            DB.View activeView = uiDoc.Document.ActiveView;
            // Any view type outside these six, such as a 3D view or a sheet, cancels the command
            // with the explanation placed in message.
            if (
              activeView.ViewType != ViewType.AreaPlan &&
              activeView.ViewType != ViewType.CeilingPlan &&
              activeView.ViewType != ViewType.Detail &&
              activeView.ViewType != ViewType.EngineeringPlan &&
              activeView.ViewType != ViewType.FloorPlan &&
              activeView.ViewType != ViewType.Section
              )
            {
                message = "This view type is not supported.\n" +
                  "Supported view types are Area Plan, Ceiling Plan, " +
                  "Detail, Engineering Plan, Floor Plan and Section";

                return Result.Cancelled;
            }

            using (DLLLocator DA_Locator = new DLLLocator(null))
            {
                try
                {
                    SlopeDisplayWindow _window = new SlopeDisplayWindow();
                    SlopeDisplayWindowVM _viewModel = new SlopeDisplayWindowVM(commandData);
                    _window.DataContext = _viewModel;

                    // Raised once before the window is shown so that every binding reads the view
                    // model's starting values.
                    _viewModel.OnAllPropertiesChanged();

                    WPFUtils.AssignCurrentProcessAsOwner(_window);
                    // ShowDialog blocks until the window closes, so the command returns only after
                    // the user has finished with the dialog.
                    _window.ShowDialog();
                }
                catch (Exception ex)
                {
                    // Exceptions from building or showing the window go to a message box instead
                    // of propagating to Revit, and execution still reaches the Succeeded return
                    // below.
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }


            return Result.Succeeded;
        }
    }
}
