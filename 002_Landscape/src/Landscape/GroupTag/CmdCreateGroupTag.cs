/*
 * Runs the planting group tag command. After a version check it sets up the add-in's container and
 * opens a service scope. It then shows the options dialog and uses the selection service to gather
 * the start planting and the path. The tagging service creates the tag inside one transaction.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using DA.IoC.Core.Extensions;
using DA.IoC.Revit;
using Landscape.GroupTag.Models;
using Landscape.GroupTag.Services;
using Landscape.GroupTag.Views;
using Microsoft.Extensions.DependencyInjection;

namespace Landscape.GroupTag
{
    /// <summary>
    /// Tags a start planting and the plantings along a picked path with one tag, joined by arcs.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdCreateGroupTag : IExternalCommand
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
                    // One scope: the dialog and the selection service share the options.
                    using var scope = smpApp.NewScope();
                    var provider = smpApp.ActiveServiceProvider;
                    // A null result or an unconfirmed dialog ends the command before any selection
                    // begins.
                    var result = provider.ShowModal<GroupTagView>(null, null, true);
                    if (result?.Result != true)
                    {
                        return Result.Cancelled;
                    }

                    var options = result.Parameters.GetValue<GroupTagOptions>();
                    var selectionInfo = provider.GetRequiredService<GroupTagSelectionService>().StartSelecting();
                    // A null selection result ends as Cancelled and leaves the document unchanged.
                    if (selectionInfo == null)
                    {
                        return Result.Cancelled;
                    }

                    // The transaction starts only after the dialog and the selection are done, so
                    // the picking happens outside it.
                    using var transaction = new Transaction(uiapp.ActiveUIDocument.Document, "Create planting group tag");
                    transaction.Start();
                    provider.GetRequiredService<GroupTaggingService>().CreateTag(selectionInfo, options);
                    transaction.Commit();
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message ?? "", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            // Reached only after an exception has shown its message, since each path inside the
            // try returns.
            return Result.Failed;
        }
    }
}
