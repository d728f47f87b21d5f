/*
 * Runs the interactive slope-wall editing session through a callback given to
 * ExternalEventUtility.Run. Start puts the selected walls into the scoped wall list, binds the
 * view model to the window, opens a transaction group and temporarily overrides the graphics of
 * the walls in the active view. It then loops on the view model's ActionType, and each action
 * prompts a pick whose result edits the profile through WallProfilesManager. A cancelled pick
 * lands in the outer catch: OK applies the profiles with ApplyWallProfileService and assimilates
 * the group, Cancel rolls the group back, and anything else continues the loop. The window is
 * closed at the end, whatever the outcome.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI.Selection;
using Landscape.Common.Services;
using Landscape.WallEditor.SlopeWall.Models;
using Landscape.WallEditor.SlopeWall.ViewModels;
using Landscape.WallEditor.SlopeWall.Views;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Landscape.WallEditor.SlopeWall.Services
{
    internal class EditWallService
    {
        public EditWallService()
        {
        }

        public void Start(SMPApp revitApp, SlopeWallEditorView window, List<Wall> selectedWalls)
        {
            ExternalEventUtility.Run(() =>
            {
                using var locator = new DLLLocator();
                // The scope is created before ActiveServiceProvider is used below and is disposed
                // when the callback returns.
                using var scope = revitApp.NewScope();

                {
                    {
                        // copy selected walls
                        var activeWalls = revitApp.ActiveServiceProvider.GetRequiredService<List<Wall>>();
                        // The list resolved from the provider is cleared and refilled in place
                        // rather than replaced, so every holder of that same instance sees the
                        // current selection.
                        activeWalls.Clear();
                        activeWalls.AddRange(selectedWalls);

                        // prepare window
                        var viewModel = revitApp.ActiveServiceProvider.GetRequiredService<SlopeWallEditorViewModel>();
                        window.DataContext = viewModel;

                        var uiDoc = revitApp.UIApplication.ActiveUIDocument;
                        var doc = uiDoc.Document;

                        // The one prompt is reused, and each step changes its text through Show.
                        using var p = new Shared_Revit.RvtPrompt("", false);

                        // Collects every transaction made during the session, including the "Edit
                        // wall" transaction from Apply. Assimilate merges them into one undo step
                        // and RollBack discards them.
                        using var transGr = new TransactionGroup(doc, "SlopeWall");
                        transGr.Start();

                        try
                        {
                            // The overrides last only for this using block, so they are removed
                            // when the loop ends or throws.
                            using (var service = new TemporaryOverrideGraphicInViewService(doc.ActiveView, activeWalls, 50))
                            {
                                viewModel.ReEvaluateProfileEditMode();
                                // Leaves only through the breaks for OK and Cancel, or through an
                                // exception rethrown to the outer catch.
                                while (true)
                                {
                                    try
                                    {
                                        switch (viewModel.ActionType)
                                        {
                                            case ActionTypeEnum.None:
                                                p.Show("Select a grip, or chose an action to edit wall profile");
                                                // The filter rejects every element, so this pick can
                                                // never succeed. It waits until it is cancelled, and
                                                // the outer catch then reads whatever ActionType
                                                // holds at that moment.
                                                uiDoc.Selection.PickObject(
                                                    ObjectType.Element,
                                                    new CustomSelectionFilter(e => false));
                                                break;
                                            case ActionTypeEnum.AddTopPoint:
                                                // ActionType is reset before picking, so a value set
                                                // while the pick waits, such as OK, is seen on the
                                                // next pass through the switch.
                                                viewModel.ActionType = ActionTypeEnum.None;
                                                try
                                                {
                                                    p.Show("Pick a point to add to top profile");
                                                    var reference = uiDoc.Selection.PickObject(ObjectType.PointOnElement, "Pick a point to add to top profile");
                                                    // The new point from the manager becomes the active
                                                    // point.
                                                    var newPoint = viewModel.WallProfilesManager.AddTopProfilePoint(reference.GlobalPoint);
                                                    viewModel.ActivePoint = newPoint;
                                                }
                                                catch (OperationCanceledException)
                                                {
                                                }
                                                catch (Exception ex)
                                                {
                                                    MessageBox.Show("Can not add point:\n" + ex.Message, "Add top point", MessageBoxButton.OK, MessageBoxImage.Warning);
                                                }
                                                break;
                                            case ActionTypeEnum.AddBottomPoint:
                                                viewModel.ActionType = ActionTypeEnum.None;
                                                try
                                                {
                                                    p.Show("Pick a point to add to bottom profile");
                                                    var reference = uiDoc.Selection.PickObject(ObjectType.PointOnElement, "Pick a point to add to bottom profile");
                                                    var newPoint = viewModel.WallProfilesManager.AddBottomProfilePoint(reference.GlobalPoint);
                                                    viewModel.ActivePoint = newPoint;
                                                }
                                                catch (OperationCanceledException)
                                                {
                                                }
                                                catch (Exception ex)
                                                {
                                                    MessageBox.Show("Can not add point:\n" + ex.Message, "Add bottom point", MessageBoxButton.OK, MessageBoxImage.Warning);
                                                }
                                                break;
                                            case ActionTypeEnum.Delete:
                                                // Delete only resets ActionType here, and no pick
                                                // takes place in this loop.
                                                viewModel.ActionType = ActionTypeEnum.None;
                                                break;
                                            case ActionTypeEnum.RefElevation:
                                                viewModel.ActionType = ActionTypeEnum.None;
                                                try
                                                {
                                                    // Without an active point nothing is picked and the
                                                    // action simply ends.
                                                    if (viewModel.IsPointActive)
                                                    {
                                                        p.Show("Pick a point to refer its elevation");
                                                        var reference = uiDoc.Selection.PickObject(ObjectType.PointOnElement, "Pick a point to refer its elevation");
                                                        // The new elevation is the picked Z plus the
                                                        // vertical offset setting. For example, Z 12.0 with
                                                        // an offset of 0.5 gives 12.5.
                                                        viewModel.ActivePoint.Elevation = reference.GlobalPoint.Z + viewModel.Settings.VerticalOffset;
                                                    }
                                                }
                                                catch (OperationCanceledException)
                                                {
                                                }
                                                catch (Exception ex)
                                                {
                                                    MessageBox.Show("Can not reference point:\n" + ex.Message, "Reference elevation", MessageBoxButton.OK, MessageBoxImage.Warning);
                                                }
                                                break;
                                            case ActionTypeEnum.RefLocation:
                                                viewModel.ActionType = ActionTypeEnum.None;
                                                try
                                                {
                                                    if (viewModel.IsPointActive)
                                                    {
                                                        p.Show("Pick a point to refer its location");
                                                        var reference = uiDoc.Selection.PickObject(ObjectType.PointOnElement, "Pick a point to refer its location");
                                                        // The picked point is reduced to the station of the
                                                        // closest location along the manager's path.
                                                        var station = viewModel.WallProfilesManager.GetClosestLocationStation(reference.GlobalPoint);
                                                        viewModel.ActivePoint.Station = station;
                                                    }
                                                }
                                                catch (OperationCanceledException)
                                                {
                                                }
                                                catch (Exception ex)
                                                {
                                                    MessageBox.Show("Can not reference point:\n" + ex.Message, "Reference location", MessageBoxButton.OK, MessageBoxImage.Warning);
                                                }
                                                break;
                                            default:
                                                // OK or Cancel chosen during a pick is handed to the
                                                // command handling below.
                                                if (viewModel.ActionType == ActionTypeEnum.OK || viewModel.ActionType == ActionTypeEnum.Cancel)
                                                    throw new OperationCanceledException();
                                                // Any other value is dropped, and the next pass
                                                // waits in the None pick.
                                                viewModel.ActionType = ActionTypeEnum.None;
                                                break;
                                        }
                                    }
                                    catch (OperationCanceledException)
                                    {
                                        // Apply runs inside the still-open group, so its changes
                                        // are merged with the rest when the group is assimilated.
                                        if (viewModel.ActionType == ActionTypeEnum.OK)
                                        {
                                            revitApp.ActiveServiceProvider.GetRequiredService<ApplyWallProfileService>().Apply();
                                            transGr.Assimilate();
                                            break;
                                        }
                                        else if (viewModel.ActionType == ActionTypeEnum.Cancel)
                                        {
                                            transGr.RollBack();
                                            break;
                                        }
                                        // Any other cancellation, such as Escape during the None
                                        // pick, restarts the loop, so Escape alone does not end
                                        // the session.
                                        continue;
                                    }
                                    catch (Exception)
                                    {
                                        throw;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors from the loop or from Apply are shown with their stack trace,
                            // and the group is not assimilated in that case.
                            MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "Slope Wall", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        finally
                        {
                            if (window is not null)
                            {
                                // Closing is queued on the window's own dispatcher, because a WPF
                                // window can only be closed from its own thread. Setting window to
                                // null changes the captured variable.
                                Task.Run(() =>
                                {
                                    window.Dispatcher.InvokeAsync(() =>
                                    {
                                        window.Close();
                                        window = null;
                                    }, DispatcherPriority.Input);
                                }).ConfigureAwait(false);
                            }
                        }
                    }
                }

            });
        }
    }
}
