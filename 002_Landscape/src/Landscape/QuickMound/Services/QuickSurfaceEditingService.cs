/*
 * Runs the interactive mound session inside one transaction group, so the session's edits become a
 * single undo step. Start dims every element in the active view, shows the settings window, and
 * then loops. In each pass the user picks a point on an editable floor or toposolid, that point is
 * projected onto the element's mesh to seed the view model's mound, and a second pick that accepts
 * nothing keeps the session waiting. That pick ends in an exception, after which the view model's
 * IsApplyChanges and IsSkip flags decide whether to apply the grid heights, discard the preview or
 * leave the loop. On exit the stored overrides are restored and the window is closed through its
 * dispatcher.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZENBERA.Revit;
using ZENBERA.Revit.TransientGraphics;
using DA.WPF;
using DA.WPF.Extensions;
using Landscape.QuickMound.Models;
using Landscape.QuickMound.Services;
using Landscape.QuickMound.ViewModels;
using Landscape.QuickMound.Views;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using static Landscape.QuickMound.ViewModels.QuickMoundViewModel;
using Cursor = System.Windows.Input.Cursor;

namespace Landscape.QuickMound.Services
{
    internal class QuickSurfaceEditingService
    {
        private readonly UIApplication uiApp;
        private readonly QuickMoundView view;
        private readonly QuickMoundViewModel viewModel;
        private readonly TransientGraphicsManager transientGraphics;

        private UIDocument uiDocument => uiApp.ActiveUIDocument;
        private Document document => uiDocument.Document;
        private const double closeDistance = 0.06;
        private const double closeDistanceSquared = 0.0036;
        /// <summary>
        /// Holds each element's original override, captured before dimming, so
        /// ResetGraphicsOverride can write it back.
        /// </summary>
        private List<(ElementId Id, OverrideGraphicSettings Setting)> storedGraphicsOverride = new List<(ElementId Id, OverrideGraphicSettings Setting)>();

        public QuickSurfaceEditingService(
            UIApplication uiApp,
            QuickMoundView view,
            QuickMoundViewModel viewModel,
            TransientGraphicsManager transientGraphicsManager)
        {
            this.uiApp = uiApp;
            this.view = view;
            this.viewModel = viewModel;
            view.DataContext = this.viewModel;
            this.transientGraphics = transientGraphicsManager;
        }

        public void Start()
        {
            UIDocument uidoc = this.uiDocument;
            // Assimilate at the end merges the transactions started inside this group into one
            // undo item named Smooth.
            using (var transGroup = new TransactionGroup(uidoc.Document, "Smooth"))
            {
                transGroup.Start();
                try
                {
                    string promptElementString = null;
                    SetGraphicsOverride();

                    PrepareView();

                    using (var statusbar = new Shared_Revit.RvtPrompt("", false))
                    {
                        while (true)
                        {
                            // Both are reset each pass, so a failed pass never reuses the previous
                            // surface or mound point.
                            ElementSurfaceService elementSurface = null;
                            XYZ moundPoint = null;
                            try
                            {
                                promptElementString = GetPromptElementString();
                                statusbar.Show(promptElementString);
                                var selectedReference = uidoc.Selection.PickObject(
                                    ObjectType.PointOnElement,
                                    new CustomSelectionFilter(e => IsValidElement(e)),
                                    promptElementString);

                                elementSurface = new ElementSurfaceService(document.GetElement(selectedReference));
                                // Projects the picked point along Z onto the element's mesh to get
                                // the surface elevation. Null means no triangle lies under the
                                // point, and the user is asked to pick again.
                                moundPoint = elementSurface.MeshProjectionService.ProjectPoints(new[] { selectedReference.GlobalPoint })[0];
                                if (moundPoint == null)
                                {
                                    MessageBox.Show("Can not get the elevation at picked point", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                                    continue;
                                }
                                viewModel.SetNewMound(moundPoint, elementSurface);
                                statusbar.Hide();
                                // The filter rejects every element, so this pick cannot return a
                                // reference. It keeps the prompt active until it throws, and the
                                // catch below then reads the view model flags.
                                var jigSurfacePoint = uidoc.Selection.PickObject(ObjectType.PointOnElement, new CustomSelectionFilter(e => false));
                            }
                            catch (Exception ex)
                            {
                                // Apply is checked first, then skip, and only with neither flag
                                // set does a cancel end the loop. Each flag is cleared before
                                // continuing, so the next pass starts fresh.
                                if (viewModel.IsApplyChanges)
                                {
                                    viewModel.IsApplyChanges = false;
                                    transientGraphics.Clear();
                                    ApplyToSurface(moundPoint, viewModel.GridService, viewModel.ElevationCalculator, viewModel.Settings);
                                    continue;
                                }
                                if (viewModel.IsSkip)
                                {
                                    viewModel.IsSkip = false;
                                    transientGraphics.Clear();
                                    continue;
                                }
                                // A cancel with no flag set ends the session quietly. Any other
                                // error is shown and also ends it.
                                if (ex is Autodesk.Revit.Exceptions.OperationCanceledException)
                                {
                                    break;
                                }
                                MessageBox.Show($"{ex.Message}\n{ex.StackTrace}", "Surface Edit", MessageBoxButton.OK, MessageBoxImage.Warning);
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"{ex.Message}\n{ex.StackTrace}", "Surface Edit Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Runs on every exit path of the try, so the dimmed view is restored even
                    // after an error.
                    ResetGraphicsOverride();
                    if (this.view.Visibility == Visibility.Visible)
                    {
                        Log.Logger.Information("Mound: about to close");
                        // The close is queued through a background task onto the view's dispatcher
                        // and is not awaited. Start therefore continues and assimilates the group
                        // without waiting for the window to close.
                        Task.Run(() =>
                         {
                             this.view.Dispatcher.Invoke(() =>
                            {
                                Log.Logger.Information("Mound: Window closing");
                                view.Hide();
                                view.Close();
                                Log.Logger.Information("Mound: Window closed");
                                return;

                            }, DispatcherPriority.Normal);
                            return;

                        }).ConfigureAwait(false);
                        Log.Logger.Information("Mound: end");
                    }
                }
                transGroup.Assimilate();
            }
        }

        private bool IsValidElement(Element e)
        {
            // && binds tighter than ||. A floor qualifies when it is not a foundation slab and has
            // a slab shape editor, while a toposolid needs only a slab shape editor.
            return e is Floor floor && !floor.FloorType.IsFoundationSlab && floor.GetSlabShapeEditor() != null
                || e is Toposolid toposolid && toposolid.GetSlabShapeEditor() != null;
        }

        private string GetPromptElementString()
        {
            return "Pick a point on toposolid/floor to edit";
        }

        private void PrepareView()
        {
            view.AssignCurrentProcessAsOwner();
            view.Show();
            view.SetPositionByOwner(Process.GetCurrentProcess().MainWindowHandle, HorizontalAlignment.Center, VerticalAlignment.Top, xoffset: 0, yoffset: 40);
        }

        private void SetGraphicsOverride()
        {
            var doc = this.document;
            var view = doc.ActiveView;
            using (var trans = new Transaction(doc, "Prepare Graphics"))
            {
                trans.Start();
                // Collects every non-type element in the active view and sets 50 percent surface
                // transparency on a copy of its current override. The original override is kept
                // for restoring.
                storedGraphicsOverride = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .OfType<Element>()
                    .Select(x =>
                    {
                        try
                        {
                            var originalOverride = view.GetElementOverrides(x.Id);
                            var newOverride = new OverrideGraphicSettings(originalOverride);
                            newOverride.SetSurfaceTransparency(50);
                            view.SetElementOverrides(x.Id, newOverride);
                            return (Id: x.Id, Setting: originalOverride);
                        }
                        catch (Exception) { }
                        // When an element's override cannot be read or set, the lambda yields a
                        // default tuple with null Id and Setting, which the Where drops.
                        return default;
                    }).Where(x => x.Id != null || x.Setting != null)
                    .ToList();
                trans.Commit();
            }
        }

        private void ResetGraphicsOverride()
        {
            var doc = this.document;
            var view = doc.ActiveView;
            using (var trans = new Transaction(doc, "Reset Graphics"))
            {
                trans.Start();
                // A failure for one element is ignored, so the remaining elements are still
                // restored.
                foreach ((var id, var setting) in storedGraphicsOverride)
                {
                    try
                    {
                        view.SetElementOverrides(id, setting);
                    }
                    catch (Exception) { }
                }
                trans.Commit();
            }
        }

        private void ApplyToSurface(XYZ moundPoint, GridService gridService, ElevationCalculator elevationCalculator, QuickMoundSettings settings)
        {
            try
            {
                // Applying the window's current spacing may clear the grid caches. In that case
                // ActivePoints rebuilds and reprojects before it is used.
                gridService.SetSpacing(settings.GridSpacing);

                // Points whose projection found no triangle have no OriginalZ and are left out.
                var points = gridService.ActivePoints.Where(x => x.OriginalZ.HasValue).ToList();

                gridService.ElementSurfaceService.ApplyPoints(points, elevationCalculator, settings, moundPoint);
            }
            catch (Exception ex)
            {
                // The error is shown and not rethrown, so the pick loop continues with the next
                // mound.
                MessageBox.Show($"Error while apply changes:\n{ex.Message}\n{ex.StackTrace}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
