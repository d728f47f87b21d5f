/*
 * Revit external command that re-applies settings to existing infill slabs. Unlike creation, it
 * shows the settings dialog first, because those settings decide how slabs are chosen: every
 * infill slab in the document, or only those the user picks. A cancelled pick ends quietly as
 * Failed. Any other selection error is rethrown to the outer handler and shown in an error box.
 * InfillSlabCreationService.UpdateInfillSlab returns the slabs it could not update. Those are
 * selected in the active view and reported in a warning, yet the command still returns Succeeded
 * because the remaining slabs were processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DA.IoC.Core.Extensions;
using DA.IoC.Revit;
using Landscape.BQPM;
using Landscape.SubElement.InfillSlab.Models;
using Landscape.SubElement.InfillSlab.Services;
using Landscape.SubElement.InfillSlab.Views;

namespace Landscape.SubElement.InfillSlab
{
    [Transaction(TransactionMode.Manual)]
    public class CmdUpdateInfillFloor : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AppInfo.CheckVersion(commandData.Application, true))
            {
                return Result.Failed;
            }
            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument;
            var app = uiapp.Application;
            var doc = uidoc.Document;
            try
            {
                using (new DLLLocator(null))
                {
                    string random = Support.GenerateRandomString(8);
                    Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(random));

                    SMPApp smpApp = RevitAppBootStrapper<SMPApp>.TryInit(uiapp);

                    // No parameters are passed, so the dialog starts from its own defaults. Only
                    // an explicit OK (Result true) continues.
                    var result1 = smpApp.ActiveServiceProvider.ShowModal<UpdateInfillSlabWindow>(null, null, true);
                    if (result1 == null || result1.Result != true)
                    {
                        return Result.Failed;
                    }

                    var settings = result1.Parameters.GetValue<InfillSlabUpdateSettings>();

                    IList<CeilingAndFloor> infillSlabParams = null;
                    try
                    {
                        var selectionService = new SelectionService(uiapp);
                        // IsUpdateAll chooses between a document-wide search and an interactive
                        // pick in the active UI document.
                        infillSlabParams = settings.IsUpdateAll
                            ? selectionService.SelectAllInfillSlab(doc)
                            : selectionService.SelectInfillSlab(uidoc);
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return Result.Failed;
                    }
                    catch (Exception)
                    {
                        // Any other exception is rethrown unchanged, so the outer catch shows its
                        // message.
                        throw;
                    }

                    if (infillSlabParams == null || !infillSlabParams.Any())
                    {
                        return Result.Failed;
                    }

                    // A null or empty return means every slab was updated.
                    var invalids = new InfillSlabCreationService().UpdateInfillSlab(infillSlabParams, settings);
                    if (invalids != null && invalids.Any())
                    {
                        // The failed slabs are selected before the warning opens, so they stay
                        // highlighted for the user after it is dismissed.
                        uidoc.Selection.SetElementIds(invalids.Select(x => x.Id).ToArray());
                        MessageBox.Show("The selected infill slabs can not be updated because opening references have lost",
                            "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    return Result.Succeeded;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message ?? "", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return Result.Failed;
        }
    }
}
