/*
 * Runs an interactive planting session in Revit. A modeless plant window stays open while a loop
 * runs the action named by the view model's ActiveCommand and hands it to CreatePlantingUIServices
 * for picking or placing. Everything happens inside one TransactionGroup. When the loop ends, the
 * group is rolled back if vm.IsCancel is set. Otherwise the plant settings are written to the
 * document and the group is merged into one undo step. Errors are shown in message boxes and make
 * the command return Failed.
 */
using DA.WPF.Extensions;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.BQPM;
using Landscape.Plant.Model;
using Landscape.Plant.Service;
using Landscape.Plant.UI;
using Landscape.Plant.Settings;
using Shared_Revit;
using System;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace Landscape.Plant
{
    /// <summary>
    /// Manual mode lets this command open its own transaction group and transactions instead of
    /// Revit wrapping the call in one.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CMD_CreatePlant : IExternalCommand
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
            try
            {
                // Declared with using inside the outer try, so it stays alive for the whole
                // session and is disposed when that block exits.
                using var dLLLocator = new DLLLocator();
                // Stops before any window opens when no planting family type is loaded. The
                // exception goes to the outermost handler, which logs it, shows it and returns
                // Failed.
                if (new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Planting).OfClass(typeof(FamilySymbol))?.Any() != true)
                {
                    throw new Exception("There is no Planting family in the project.\nPlease load one before running this command.");
                }

                var vm = new CreatePlantViewModel(uidoc);
                // The predicate returns false for every element. The idle case uses this filter so
                // that its pick only waits for the user or for the window to change state.
                CustomSelectionFilter m_ElementSelectionFilter = new CustomSelectionFilter(e => false);
                // setup window
                var wd = new CreatePlantView() { DataContext = vm };
                // The Revit process becomes the window's owner, so the window stays tied to the
                // Revit main window.
                WPFUtils.AssignCurrentProcessAsOwner(wd);

                // Show rather than ShowDialog keeps the window modeless, so the loop below and
                // Revit's pick calls can run while it is open.
                wd.Show();
                // Places the window at the top left of the Revit application window, with offsets
                // 0 and 50.
                wd.SetPositionByOwner(Autodesk.Windows.ComponentManager.ApplicationWindow, System.Windows.HorizontalAlignment.Left, System.Windows.VerticalAlignment.Top, 0, 50);

                try
                {
                    using TransactionGroup transGr = new TransactionGroup(doc, "Create Plantings");
                    // Any transaction committed while the group is open, including the final "Set
                    // Data" one, can be undone or merged together when the session ends.
                    transGr.Start();
                    try
                    {
                        using RvtPrompt prompt = new RvtPrompt(string.Empty) { Topmost = false };
                        // The prompt and the service are disposed when this try block exits, which
                        // happens before the finally below decides between rollback and
                        // assimilate.
                        using var service = new CreatePlantingUIServices(uidoc, prompt);
                        // The prompt gets the same owner as the main window, so it stays above
                        // Revit rather than another app.
                        WPFUtils.AssignCurrentProcessAsOwner(prompt);
                        //process commands
                        while (true)
                        {
                            try
                            {
                                // Each pass runs one action. Every action case sets ActiveCommand
                                // back to None only after its service call returns normally, so
                                // the next pass falls back to the idle pick.
                                switch (vm.ActiveCommand)
                                {
                                    case enumActionType.None:
                                        {
                                            prompt.Show(vm.GetPrompt());
                                            // PickObject blocks until the user picks or cancels.
                                            // Escape throws OperationCanceledException, and the
                                            // handler below ends the session when ActiveCommand is
                                            // still None.
                                            uidoc.Selection.PickObject(ObjectType.Element, m_ElementSelectionFilter, "");
                                            // in case user selected something this command is triggered again with ActiveCommand equal none
                                            break;
                                        }

                                    case enumActionType.SelectFamilyInstace:
                                        try
                                        {
                                            // The window is hidden during the pick so it does not
                                            // cover the view. The finally shows it again even when
                                            // the service call throws.
                                            wd.Hide();
                                            prompt.Show(vm.GetPrompt());
                                            // The pick runs, and the command returns to None, only
                                            // when a plant item is active. With no active item,
                                            // ActiveCommand is left as it is.
                                            if (vm.ActivePlantItem is not null)
                                            {
                                                service.DO_SelectPlantInstance(vm);
                                                vm.ActiveCommand = enumActionType.None;
                                            }
                                        }
                                        catch (Exception) { throw; }
                                        finally
                                        {
                                            prompt.Hide();
                                            wd.Show();
                                        }
                                        break;
                                    case enumActionType.SelectHostElements:
                                        try
                                        {
                                            wd.Hide();
                                            prompt.Show(vm.GetPrompt());
                                            service.DO_SelectHostElements(vm);
                                            vm.ActiveCommand = enumActionType.None;
                                        }
                                        catch (Exception) { throw; }
                                        finally
                                        {
                                            prompt.Hide();
                                            wd.Show();
                                        }
                                        break;
                                    case enumActionType.PlaceAtPoint:
                                        try
                                        {
                                            wd.Hide();
                                            prompt.Show(vm.GetPrompt());
                                            // As in the other action cases, a throw skips the
                                            // reset to None, and the handler below performs that
                                            // reset instead.
                                            service.DO_PlacePlantByPoint(vm);
                                            vm.ActiveCommand = enumActionType.None;
                                        }
                                        catch (Exception) { throw; }
                                        finally
                                        {
                                            prompt.Hide();
                                            wd.Show();
                                        }
                                        break;
                                    case enumActionType.PlaceOnPath:
                                        try
                                        {
                                            wd.Hide();
                                            prompt.Show(vm.GetPrompt());
                                            service.DO_PlacePlantByPath(vm);
                                            vm.ActiveCommand = enumActionType.None;
                                        }
                                        catch (Exception) { throw; }
                                        finally
                                        {
                                            prompt.Hide();
                                            wd.Show();
                                        }
                                        break;
                                    case enumActionType.PlaceOnArea:
                                        try
                                        {
                                            wd.Hide();
                                            prompt.Show(vm.GetPrompt());
                                            service.DO_PlacePlantByArea(vm);
                                            vm.ActiveCommand = enumActionType.None;
                                        }
                                        catch (Exception) { throw; }
                                        finally
                                        {
                                            prompt.Hide();
                                            wd.Show();
                                        }
                                        break;
                                    case enumActionType.PlaceOnArea_Rotated:
                                        try
                                        {
                                            wd.Hide();
                                            prompt.Show(vm.GetPrompt());
                                            // Same as PlaceOnArea except that pRotation is true;
                                            // the two cases differ in nothing else.
                                            service.DO_PlacePlantByArea(vm, pRotation: true);
                                            vm.ActiveCommand = enumActionType.None;
                                        }
                                        catch (Exception) { throw; }
                                        finally
                                        {
                                            prompt.Hide();
                                            wd.Show();
                                        }
                                        break;
                                    default:
                                        // For example, an unknown enum value throws here while
                                        // ActiveCommand is not None, so the handler sets it to
                                        // None and the loop goes on idling rather than ending.
                                        throw new Exception($"{vm.ActiveCommand} not supported");
                                }
                            }
                            catch (Exception ex)
                            {
                                // Decides whether the session continues. A pending reset only
                                // clears its flag and loops again. A failure inside an action
                                // returns to idle. Only an exception raised while idle ends the
                                // loop.
                                if (vm.IsResetCommand)
                                {
                                    vm.IsResetCommand = false;
                                }
                                else if (vm.ActiveCommand != enumActionType.None)
                                {
                                    vm.ActiveCommand = enumActionType.None;
                                }
                                else
                                {
                                    // Escape during the idle pick is the normal way to finish, so
                                    // only other exceptions show a warning before the loop breaks.
                                    if (ex is not Autodesk.Revit.Exceptions.OperationCanceledException)
                                    {
                                        MessageBox.Show(ex?.Message, "Create Plantings", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                    finally
                    {
                        // IsCancel decides the fate of the whole session: either everything done
                        // since the group started is discarded, or all of it is kept.
                        if (vm.IsCancel)
                        {
                            transGr.RollBack();
                        }
                        else
                        {
                            // The settings are saved in their own transaction inside the group, so
                            // Assimilate folds them into the same undo entry as the placements.
                            doc.RunInTransaction("Set Data", () =>
                            {
                                doc.SetXData(vm.PlantInfoSettings);
                            });
                            // Assimilate merges every transaction committed in the group into one
                            // undo entry named after the group.
                            transGr.Assimilate();
                        }
                    }
                }
                catch (Exception ms)
                {
                    // The inner catch swallows loop errors, so this handler receives failures from
                    // starting the group or from the rollback, assimilate and settings write in
                    // the finally.
                    MessageBox.Show(ms?.Message, "Create", MessageBoxButton.OK, MessageBoxImage.Error);
                    return Result.Failed;
                }
                finally
                {
                    // The window is closed only if it is still visible. A window the user already
                    // closed is left alone.
                    if (wd is not null && wd.IsVisible)
                    {
                        // The hide and close are posted through the window's dispatcher at Input
                        // priority from a worker task that is not awaited, so Execute returns
                        // without waiting for the window to close.
                        Task.Run(() => wd.Dispatcher.Invoke(() => { wd.Hide(); wd.Close(); }, System.Windows.Threading.DispatcherPriority.Input)).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches the missing-family check and any failure while building the view model
                // or window, before the transaction group exists, and logs it through Serilog.
                Serilog.Log.Logger.Error(ex, "Error while creating plantings");
                MessageBox.Show(ex?.Message, "Create Plantings", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result.Failed;
            }
            // Reached both when the session was kept and when it was rolled back on cancel.
            return Result.Succeeded;
        }
    }
}
