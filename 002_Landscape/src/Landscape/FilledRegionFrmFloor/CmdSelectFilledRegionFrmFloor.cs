/*
 * Opens a modal window for picking filled regions that carry the floor-derived storage data. The
 * command first checks that the storage schema exists and cancels with a message if it does not.
 * It then builds SelectFilledRegionViewModel on the active UI document and shows the window. Any
 * exception is shown in an error box and the command returns Cancelled.
 */
using DA.WPF;
using Landscape.FilledRegionFrmFloor.Services;
using Landscape.FilledRegionFrmFloor.ViewModels;
using Landscape.FilledRegionFrmFloor.Views;
using Serilog;
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Landscape.FilledRegionFrmFloor
{
    [Transaction(TransactionMode.Manual)]
    public class CmdSelectFilledRegionFrmFloor : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            string date = Support.GenerateRandomString(8);
            string result = BQPM.BQPM.Instance.CheckLicense_V3(date);
            if (Encryption_V3.Decrypt(result).IndexOf(date) == -1)
            {
            }

            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
            Document doc = uiDoc.Document;

            using (new DLLLocator(null))
            {
                var schema = SelectionService.GetXDataSchema();
                if (schema == null)
                {
                    message = "No valid filled regions in this project.";
                    return Result.Cancelled;
                }

                try
                {
                    SelectFilledRegionWindow win = new SelectFilledRegionWindow()
                    {
                        DataContext = new SelectFilledRegionViewModel(uiDoc),
                    };

                    WPFUtils.AssignCurrentProcessAsOwner(win);
                    win.ShowDialog();
                    // The dialog result is ignored, so closing the window in any way returns
                    // Succeeded.
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: \n " + ex.Message, "Select filled region", MessageBoxButton.OK, MessageBoxImage.Error);
                    return Result.Cancelled;
                }
            }
        }
    }
}
