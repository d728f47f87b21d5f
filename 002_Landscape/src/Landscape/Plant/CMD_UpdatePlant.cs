/*
 * Runs a one-shot planting update. It performs the same planting-family check as the create
 * command, then builds a prompt and a CreatePlantingUIServices instance and leaves the work to
 * DO_UpdatePlanting, with no window or transaction group of its own. Any exception is shown in a
 * message box and the command returns Failed; otherwise it returns Succeeded.
 */
using Landscape.Plant;
using Landscape.Plant.Service;
using Shared_Revit;
using System;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace Landscape.Plant
{
    /// <summary>
    /// Manual mode means any transactions needed for the update are opened by the code this command
    /// calls.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CMD_UpdatePlant : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AppInfo.CheckVersion(commandData.Application, true)) { return Result.Failed; }

            UIApplication uiApp = commandData.Application;
            UIDocument uidoc = uiApp.ActiveUIDocument;
            Application rvtApp = uiApp.Application;
            Document doc = uidoc.Document;
            //---------------------------------------------------------------------
            string RandomString;
            string DS25;
            RandomString = Support.GenerateRandomString(8);
            DS25 = Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(RandomString));
            if (DS25.IndexOf(RandomString) != 1)
            {
            }
            //---------------------------------------------------------------------
            using var dLLLocator = new DLLLocator();
            try
            {
                // Fails early when no planting family type is loaded, since nothing could be
                // updated.
                if (new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Planting).OfClass(typeof(FamilySymbol))?.Any() != true)
                {
                    throw new Exception("There is no Planting family in the project.\nPlease load one before running this command.");
                }
                try
                {
                    using RvtPrompt prompt = new RvtPrompt(string.Empty);
                    using var service = new CreatePlantingUIServices(uidoc, prompt);
                    // The prompt and service are disposed when this inner block exits, whether or
                    // not the update throws.
                    service.DO_UpdatePlanting();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex?.Message, "Update planting", MessageBoxButton.OK, MessageBoxImage.Error);
                    return Result.Failed;
                }
            }
            catch (Exception ex)
            {
                // Because the inner block catches its own errors, this handler only sees the
                // missing-family exception and failures in the collector query.
                MessageBox.Show(ex?.Message, "Update planting", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result.Failed;
            }
            return Result.Succeeded;
        }
    }
}
