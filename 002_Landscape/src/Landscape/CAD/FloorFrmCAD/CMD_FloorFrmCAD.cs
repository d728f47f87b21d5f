/*
 * Creates floors or toposolids from the curves of a CAD import. The import instance comes from the
 * current selection or a pick. The saved settings get fresh choice lists: the document's levels,
 * the CAD's layers, and slab types that depend on IsCreateToposolid. The dialog then edits the
 * same settings file. On OK, FloorFrmCADService runs with one shared progress window. Errors are
 * reported in that window, not to Revit.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DA.Common.SavedSettings;
using DA.IoC.Revit;
using DA.WPF;
using Landscape.CAD.FloorFrmCAD.CADReader;
using Landscape.CAD.FloorFrmCAD.Models;
using Landscape.CAD.FloorFrmCAD.Services;
using Landscape.CAD.FloorFrmCAD.ViewModels;
using Landscape.CAD.FloorFrmCAD.Views;

namespace Landscape.CAD.FloorFrmCAD
{
    [Transaction(TransactionMode.Manual)]
    public class CMD_FloorFrmCAD : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AppInfo.CheckVersion(commandData.Application, true))
                return Result.Cancelled;
            var ran = Support.GenerateRandomString(8);
            var token = Landscape.BQPM.BQPM.Instance.CheckLicense_V3(ran);
            var decrypt = Encryption_V3.Decrypt(token);

            var uiDoc = commandData.Application.ActiveUIDocument;
            var doc = uiDoc.Document;
            using var dlLocator = new DLLLocator();
            RevitAppBootStrapper<SMPApp>.TryInit(commandData.Application);

            // A preselected import instance skips the pick prompt; when several are selected, the
            // first one found is used and the rest are ignored.
            var importInstance = uiDoc.Selection.GetElementIds()
                ?.Select(x => doc.GetElement(x) as ImportInstance)
                .FirstOrDefault(x => x is not null);
            if (importInstance == null)
            {
                // The filter lets only import instances be picked. Any exception from the pick,
                // ESC included, ends the command as cancelled with nothing changed.
                try { importInstance = doc.GetElement(uiDoc.Selection.PickObject(ObjectType.Element, new CustomSelectionFilter(e => e is ImportInstance), "Select CAD object")) as ImportInstance; }
                catch (Exception) { return Result.Cancelled; }
            }
            if (importInstance == null)
                return Result.Cancelled;

            var ss = new SavedSettingsFile<FloorFrmCADSettings>(Landscape.Common.Constants.AppName);
            var settings = ss.Instance;
            // The choice lists are rebuilt from the document and the CAD on every run, before the
            // dialog reads them, so names saved from another document don't carry over.
            settings.AllLevels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Select(x => x.Name).ToList();
            // The second item of each curve pair fills the layer list. Blank names are dropped,
            // duplicates merged and the rest sorted: "B", "A", " ", "A" gives "A", "B".
            settings.AllLayers = new ImportInstanceReader(new[] { importInstance }).GetAllCurves()
                .Select(x => x.Item2).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();
            // The list follows the saved IsCreateToposolid as it stands now: toposolid types, or
            // floor types without foundation slabs, sorted by name.
            settings.AllSlabTypes = (settings.IsCreateToposolid
                    ? new FilteredElementCollector(doc).OfClass(typeof(ToposolidType)).Select(x => x.Name)
                    : new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().Where(x => !x.IsFoundationSlab).Select(x => x.Name))
                .OrderBy(x => x).ToList();

            // The view model gets the same settings file, so what the user chooses is in settings
            // when the service reads it below.
            var view = new FloorFrmCADView() { DataContext = new FloorFrmCADViewModel(new RevitContext(commandData), ss) };
            WPFUtils.AssignCurrentProcessAsOwner(view);
            // Any close other than a true dialog result cancels before anything is created.
            if (!(view.ShowDialog()).GetValueOrDefault())
                return Result.Cancelled;

            using ProgressInformation progress = new ProgressInformation(
                () => new Landscape.Common.Views.ProgressWindow(), title: $"Create {(settings.IsCreateToposolid ? "Toposolids" : "Floors")} from CAD");
            try
            {
                // The import reader, the loop-to-slab service and the command service all report
                // to the one progress window.
                var service = new FloorFrmCADService(new CADImportInstanceService2(progress), new ClosedLoopsToSlabService(progress), progress);
                if (settings.IsCreateToposolid)
                    service.CreateToposolids(importInstance, settings);
                else
                    service.CreateFloors(importInstance, settings);
            }
            catch (Exception ex)
            {
                // The error goes to the progress window and is not rethrown, so the command still
                // returns Succeeded.
                progress.UpdateProgress($"Error: \n {ex.Message}");
            }
            finally
            {
                // This runs in finally, so the progress window is finished whether creation
                // succeeded or failed.
                progress.Finish(true);
            }
            return Result.Succeeded;
        }
    }
}
