using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZENBERA.Revit;
using DA.WPF;
using Landscape.CAD.FamilyByBlock.ViewModels;
using Landscape.CAD.FamilyByBlock.Views;
using System.Windows;

namespace Landscape.CAD.FamilyByBlock
{
    [Transaction(TransactionMode.Manual)]
    public class CMD_FamilyByBlock : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            #region DEVELOPMENT ONLY
            #if !DEVELOPMENT
            if (!AppInfo.CheckVersion(commandData.Application, true))
                return Result.Cancelled;
            #endif
            #endregion
            #region Checking Bad Acc
            var ran = Support.GenerateRandomString(8);

            var token = Landscape.BQPM.BQPM.Instance.CheckLicense_V3(ran);
            var decrypt = Encryption_V3.Decrypt(token);
            #endregion

            var uiDoc = commandData.Application.ActiveUIDocument;
            var doc = uiDoc.Document;

            using var dlLocator = new DLLLocator();
            var importInstance = uiDoc.Selection.GetElementIds()
                ?.Select(x => doc.GetElement(x) as ImportInstance)
                .FirstOrDefault(x => x is not null);
            if (importInstance == null)
            {
                using (var logos = new Shared_Revit.RvtPrompt("Select CAD object"))
                {
                    try { importInstance = doc.GetElement(uiDoc.Selection.PickObject(ObjectType.Element, new CustomSelectionFilter(e => e is ImportInstance), "Select CAD object")) as ImportInstance; }
                    catch (Exception) { return Result.Cancelled; }
                }
            }
            if (importInstance == null)
                return Result.Cancelled;

            var vm = new FamilyByBlockViewModel(new RevitContext(commandData));
            vm.BlockInfos = importInstance
                .GetBlocks()
                .Select(x => x.Item1)
                .Distinct()
                .OrderBy(x => x)
                .ToList();
            if (!(vm.BlockInfos?.Count > 0))
            {
                MessageBox.Show("There is no block in the selected CAD", "Family by Block", MessageBoxButton.OK, MessageBoxImage.Information);
                return Result.Cancelled;
            }

            var view = new FamilyByBlockView()
            {
                DataContext = vm,
            };
            WPFUtils.AssignCurrentProcessAsOwner(view);

            if (!(view?.ShowDialog()).GetValueOrDefault())
                return Result.Cancelled;

            using ProgressInformation progress = new ProgressInformation(
                () => new Landscape.Common.Views.ProgressWindow(),
                title: $"Create Family from Block");

            try
            {
                Services.FamilyByBlockServices services = new(vm.Options, progress);

                using Transaction t = new Transaction(doc, "Family by Block");
                t.Start();
                services.Execute(importInstance);
                t.Commit();
            }
            catch (Exception ex)
            {
                progress.UpdateProgress($"Error: \n {ex.Message}");
            }
            finally
            {
                progress.Finish(true);
            }
            return Result.Succeeded;
        }
    }
}
