/*
 * Revit external command that creates an infill slab. After the version and licence checks, it
 * asks the user to pick inner edge loops on a floor or slab, which may sit in a linked model. It
 * then shows a settings dialog seeded with the picked element and hands the element, its link
 * instance, the loops and the returned settings to InfillSlabCreationService. Any exception from
 * selection, the dialog or creation is shown in an error box, and the command reports Failed.
 */
using System;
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
    public class CmdCreateInfillFloor : IExternalCommand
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
            // The DLLLocator scope encloses both the try and the catch, so it is disposed on every
            // return path, including after an error box.
            using (new DLLLocator(null))
            {
                string random = Support.GenerateRandomString(8);
                Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(random));

                // The bootstrapped app supplies the service provider that opens the settings
                // dialog below.
                SMPApp smpApp = RevitAppBootStrapper<SMPApp>.TryInit(uiapp);
                try
                {
                    // The tuple holds the picked element, the link instance it came from and its
                    // edge loops. A null element, a null list or an empty list ends the command as
                    // Failed with no message.
                    var (selectedElement, selectedLinkInstance, list) = new SelectionService(uiapp).SelectInnerLoops();
                    if (selectedElement == null || list == null || !list.Any<EdgeLoop>())
                    {
                        return Result.Failed;
                    }

                    // The picked element is passed to the dialog under the key "SelectedElement".
                    // Only an explicit OK (Result true) continues, so closing or cancelling
                    // returns Failed.
                    var result1 = smpApp.ActiveServiceProvider.ShowModal<CreateInfillSlabWindow>(new DA.IoC.Core.Dialogs.DialogParameters(new (string, object)[]
                    {
                        ("SelectedElement", selectedElement)
                    }), null, true);
                    if (result1 == null || result1.Result != true)
                    {
                        return Result.Failed;
                    }

                    var settings = result1.Parameters.GetValue<InfillSlabCreationSettings>();
                    new InfillSlabCreationService().CreateInfillSlab(selectedLinkInstance, selectedElement as CeilingAndFloor, list, settings);
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // The ?? "" fallback means the box always gets non-null text.
                    MessageBox.Show(ex.Message ?? "", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            return Result.Failed;
        }

        private bool ElementFiltering(Element e)
        {
            return e is Floor
                || e is Toposolid;
        }
    }
}
