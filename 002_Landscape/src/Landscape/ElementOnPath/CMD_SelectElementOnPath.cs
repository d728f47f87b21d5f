/*
 * Selects all family instances that the service reports as sharing a session GUID with one
 * instance made by the path placement tool. It first checks that the storage schema for the
 * placement data exists in the project. It then takes the first element in the current selection
 * that is a family instance carrying that data, or otherwise asks the user to pick one through a
 * filter that admits only such instances. The current selection is then replaced with the
 * service's result.
 */
using Autodesk.Revit.Attributes;
using ExtensibleStorageExtension.SimpleXData;
using System;
using System.Linq;
using System.Windows;
using Shared_Revit;
using Landscape.ElementOnPath.Services;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using DA.Common.SavedSettings;

namespace Landscape.ElementOnPath
{
    [TransactionAttribute(TransactionMode.Manual)]
    public class CMD_SelectElementOnPath : IExternalCommand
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

                var uiDoc = commandData.Application.ActiveUIDocument;
                var doc = uiDoc.Document;

                // Without a registered schema no element can carry the data, so the user is told
                // and no pick is requested.
                if (SimpleXDataExtension.LookupSchema<ElementOnPathXData>() == null)
                {
                    MessageBox.Show("There is no objects created by this Family Instance On Path command in this project.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                    return Result.Cancelled;
                }
                FamilyInstance selected = null;
                // The as cast yields null for elements that are not family instances, and those
                // elements, plus ones without data, are skipped. A mixed selection still works if
                // any element qualifies.
                if (uiDoc.Selection.GetElementIds().Count > 0) selected = uiDoc.Selection.GetElementIds()?.Select(id => doc.GetElement(id) as FamilyInstance)?.FirstOrDefault(e => e != null && e.GetXData<ElementOnPathXData>() != null);
                if (selected == null)
                {
                    // PickObject throws when the user cancels the pick; the catch leaves selected
                    // null, so the command returns Cancelled below.
                    try
                    {
                        const string msg = "Pick a family instance created by 'Family Instance on Path' tool";
                        using (new RvtPrompt(msg, true))
                        {
                            var reference = uiDoc.Selection.PickObject(ObjectType.Element,
                                new CustomSelectionFilter(
                                    e => e is FamilyInstance && e.GetXData<ElementOnPathXData>() != null), msg);
                            selected = doc.GetElement(reference) as FamilyInstance;
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
                if (selected == null) return Result.Cancelled;
                else
                {
                    var service = new ElementOnPathServices(new RevitContext(commandData));
                    var foundFamilyInstances = service.GetFamilyInstancesWithSameSessionGUID(selected);
                    // The null-conditional makes a null list compare false, so both null and empty
                    // results return Cancelled and leave the selection unchanged.
                    if (foundFamilyInstances?.Count > 0)
                    {
                        uiDoc.Selection.SetElementIds(foundFamilyInstances.Select(e => e.Id).ToArray());
                        return Result.Succeeded;
                    }
                    else return Result.Cancelled;
                }
            }
        }
    }
}
