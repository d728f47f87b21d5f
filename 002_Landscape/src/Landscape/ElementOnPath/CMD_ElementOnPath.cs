/*
 * Runs the command that places family instances along paths or edits an existing placed set. After
 * a version check and a license request it shows a modal dialog bound to a view model. The view
 * model carries the user's choices and the settings kept in a named settings file. If the dialog
 * is confirmed, a service does the placement or the edit inside one transaction that the command
 * opens itself.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using DA.Common.SavedSettings;
using Landscape.ElementOnPath.UI;
using Landscape.ElementOnPath.Services;
using System.Windows;
using System.Linq;

namespace Landscape.ElementOnPath
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, so the one below is required
    /// for any change.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public class CMD_ElementOnPath : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AppInfo.CheckVersion(commandData.Application))
                return Result.Cancelled;

            using (var dllLocator = new DLLLocator())
            {
                var randomString = Support.GenerateRandomString(8);
                var license = Landscape.BQPM.BQPM.Instance.CheckLicense_V3(randomString);
                var key = Encryption_V3.Decrypt(license);
                key.IndexOf(randomString);

                var doc = commandData.Application.ActiveUIDocument.Document;

                var savedSettings = new SavedSettingsFile<ElementOnPathUISettings>("Site Modeller Pro");
                var revitContext = new RevitContext(commandData);
                var viewModel = new ElementOnPathViewModel(revitContext, savedSettings);
                var view = new ElementOnPathView() { DataContext = viewModel };
                // Any result other than true, including closing the window, ends the command
                // before a transaction exists, leaving the document untouched.
                if (view.ShowDialog() != true) return Result.Cancelled;

                var service = new ElementOnPathServices(revitContext);
                using (Transaction trans = new Transaction(doc, "Place Family"))
                {
                    trans.Start();

                    // Selected curves take priority: if any exist, new instances are placed and an
                    // existing object is ignored. With neither, the transaction commits with no
                    // changes.
                    if (viewModel.SelectedCurves?.Count > 0) service.PlaceNewFamilyInstancesOnPath(viewModel.SelectedCurves.Select(x => x.GeometryCurve), viewModel.Settings.Options, viewModel.Settings.IsJoinCurves);
                    else if (viewModel.ExistingObject != null) service.EditFamilyInstancesOnPath(viewModel.ExistingObject, viewModel.Settings.Options);

                    trans.Commit();
                }
            }

            return Result.Succeeded;
        }
    }
}
