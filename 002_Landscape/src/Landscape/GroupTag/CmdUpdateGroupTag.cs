/*
 * Revit command that reapplies the group tag options to planting group tags. After the version
 * check and license call, it starts the app container and takes the tags from the current
 * selection. If the selection holds no tags, it asks the user to pick planting tags instead. It
 * then shows GroupTagView modally with those tags and reads the drawn path and the options from
 * the dialog's result. Last, it passes them to GroupTaggingService.UpdateTags in one transaction.
 * Cancelling the pick or the dialog returns Cancelled; any other exception is shown in a message
 * box and ends as Failed.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Selection;
using DA.IoC.Core.Dialogs;
using DA.IoC.Core.Extensions;
using DA.IoC.Revit;
using Landscape.GroupTag.Models;
using Landscape.GroupTag.Services;
using Landscape.GroupTag.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Landscape.GroupTag
{
    /// <summary>
    /// Applies the dialog's options again to the selected (or picked) planting group tags.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdUpdateGroupTag : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // A failed version check stops the command before the container is started or any
            // dialog is shown.
            if (!AppInfo.CheckVersion(commandData.Application, true))
            {
                return Result.Failed;
            }
            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument;
            var doc = uidoc.Document;
            using (new DLLLocator(null))
            {
                string random = Support.GenerateRandomString(8);
                Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(random));

                SMPApp smpApp = RevitAppBootStrapper<SMPApp>.TryInit(uiapp);
                try
                {
                    // Elements in the selection that are not IndependentTag are dropped, so a
                    // mixed selection still works if it contains at least one tag.
                    var tags = uidoc.Selection.GetElementIds().Select(doc.GetElement).OfType<IndependentTag>().ToList();
                    if (tags.Count == 0)
                    {
                        // The filter admits only tags in the planting tags category, so the pick
                        // cannot return other annotation.
                        var filter = new CustomSelectionFilter(e => e is IndependentTag && e.Category?.Id.IsEquals(BuiltInCategory.OST_PlantingTags) == true);
                        tags = uidoc.Selection.PickObjects(ObjectType.Element, filter, "Pick planting group tags to update")
                            .Select(doc.GetElement).OfType<IndependentTag>().ToList();
                    }

                    // The scope stays open until Execute returns, so it covers both the dialog and
                    // the service call below.
                    using var scope = smpApp.NewScope();
                    var provider = smpApp.ActiveServiceProvider;
                    // The tags reach the dialog through its parameters under the key
                    // "SelectedTags".
                    var result = provider.ShowModal<GroupTagView>(new DialogParameters(new (string, object)[] { ("SelectedTags", tags) }), null, true);
                    if (result?.Result != true)
                    {
                        return Result.Cancelled;
                    }

                    // An empty path means none was drawn: the tags keep their stored paths.
                    var points = result.Parameters.GetValue<List<XYZ>>();
                    var options = result.Parameters.GetValue<GroupTagOptions>();
                    using var transaction = new Transaction(doc, "Update planting group tags");
                    transaction.Start();
                    // A single point counts as no path as well: only two or more points are passed
                    // on, otherwise null.
                    provider.GetRequiredService<GroupTaggingService>().UpdateTags(tags, options, points.Count > 1 ? points : null);
                    transaction.Commit();
                    return Result.Succeeded;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // PickObjects throws this exception when the user presses ESC, so an abandoned
                    // pick ends quietly as Cancelled instead of showing an error box.
                    return Result.Cancelled;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message ?? "", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            // Reached only after the general catch has shown its message, since every path through
            // the try returns.
            return Result.Failed;
        }
    }
}
