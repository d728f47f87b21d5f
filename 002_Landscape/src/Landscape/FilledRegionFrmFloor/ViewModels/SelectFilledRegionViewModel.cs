/*
 * Lets the user select filled regions in the open Revit document from a WPF dialog. Each command
 * takes the dialog window as its parameter, hides it, and gathers filled regions with a
 * FilteredElementCollector using the class and filter that SelectionService exposes. Most commands
 * keep only regions that carry FilledRegionFrmFloorXD data. The two slab commands first have the
 * user pick slabs through SelectionService, then keep only regions whose stored host unique id
 * matches a picked slab. Matches replace the current Revit selection, and the window is closed in
 * a finally block. The only shared state is the UIDocument.
 */
using System;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.FilledRegionFrmFloor.Models;
using Landscape.FilledRegionFrmFloor.Services;

namespace Landscape.FilledRegionFrmFloor.ViewModels;

internal partial class SelectFilledRegionViewModel : ObservableObject
{
    /// <summary>
    /// Every command reads from this document and its Selection, and none of them reassigns it.
    /// </summary>
    private readonly UIDocument uidoc;

    public SelectFilledRegionViewModel(UIDocument uidoc)
    {
        this.uidoc = uidoc;
    }

    /// <summary>
    /// CommunityToolkit generates a SelectFRFromSlabsCommand property from this method, and the
    /// view binds to it and passes its window as the parameter.
    /// </summary>
    [RelayCommand]
    private void SelectFRFromSlabs(Window window)
    {
        // With no window there is nothing to hide or close, so the command does nothing.
        if (window is null)
        {
            return;
        }

        window.Hide(); // Revit throw when main window is busy.

        // The finally block closes the window on every path, including the early return on cancel
        // and both catch blocks, so the dialog is never left hidden.
        try
        {
            var selectionService = new SelectionService(uidoc);
            var selectedSlabs = selectionService.SelectSlabs();

            if (selectedSlabs is null or { Count: 0 })
            {
                // Returning here still runs the finally block, so the window closes.
                return; // User cancelled.
            }

            // Regions are matched to slabs by UniqueId through this set. For example, if slabs A
            // and B are picked, the set is {A, B}. A region whose stored host id is A passes, and
            // one whose stored id is C is dropped.
            var hostUIds = selectedSlabs.Select(x => x.UniqueId).ToHashSet();

            // The collector searches the whole document, so matching regions in any view are
            // selected. A region with no stored data has a null XD and is skipped.
            var filledRegionIds = new FilteredElementCollector(uidoc.Document)
                .WhereElementIsNotElementType()
                .OfClass(SelectionService.TypeOfFilledRegion)
                .WherePasses(SelectionService.FilledRegionFilter)
                .Select(x => (Element: x, XD: x.GetXData<FilledRegionFrmFloorXD>()))
                .Where(x => x.XD is not null && hostUIds.Contains(x.XD.HostElementUniqueId))
                .Select(x => x.Element.Id)
                .ToArray();

            // When nothing matches, the current selection is left as it was and only a notice is
            // shown.
            if (filledRegionIds.Length == 0)
            {
                MessageBox.Show("No valid filled regions found.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // This replaces whatever was selected before with exactly these regions.
                uidoc.Selection.SetElementIds(filledRegionIds);
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Ignore. Back to the window.
        }
        catch (Exception ex)
        {
            // Any other failure is shown to the user, and the finally block still closes the
            // window.
            MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            window.Close();
        }
    }

    [RelayCommand]
    private void SelectFRFromSlabsOnActiveView(Window window)
    {
        if (window is null)
        {
            return;
        }

        window.Hide(); // Revit throw when main window is busy.

        try
        {
            var selectionService = new SelectionService(uidoc);
            var selectedSlabs = selectionService.SelectSlabs();

            if (selectedSlabs is null or { Count: 0 })
            {
                return; // User cancelled.
            }

            // This differs from SelectFRFromSlabs only in passing the active view id, which limits
            // the collector to elements visible in that view.
            var activeViewId = uidoc.Document.ActiveView.Id;
            var hostUIds = selectedSlabs.Select(x => x.UniqueId).ToHashSet();

            var filledRegionIds = new FilteredElementCollector(uidoc.Document, activeViewId)
                .WhereElementIsNotElementType()
                .OfClass(SelectionService.TypeOfFilledRegion)
                .WherePasses(SelectionService.FilledRegionFilter)
                .Select(x => (Element: x, XD: x.GetXData<FilledRegionFrmFloorXD>()))
                .Where(x => x.XD is not null && hostUIds.Contains(x.XD.HostElementUniqueId))
                .Select(x => x.Element.Id)
                .ToArray();

            if (filledRegionIds.Length == 0)
            {
                MessageBox.Show("No valid filled regions found.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                uidoc.Selection.SetElementIds(filledRegionIds);
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Ignore. Back to the window.
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            window.Close();
        }
    }

    [RelayCommand]
    private void SelectFROnActiveView(Window window)
    {
        if (window is null)
        {
            return;
        }

        window.Hide(); // Revit throw when main window is busy.

        try
        {
            // No slabs are picked here. Every region in the active view that carries the stored
            // data is selected, whatever its host.
            var activeViewId = uidoc.Document.ActiveView.Id;

            var filledRegionIds = new FilteredElementCollector(uidoc.Document, activeViewId)
                .WhereElementIsNotElementType()
                .OfClass(SelectionService.TypeOfFilledRegion)
                .WherePasses(SelectionService.FilledRegionFilter)
                .Select(x => (Element: x, XD: x.GetXData<FilledRegionFrmFloorXD>()))
                .Where(x => x.XD is not null)
                .Select(x => x.Element.Id)
                .ToArray();

            if (filledRegionIds.Length == 0)
            {
                MessageBox.Show("No valid filled regions found.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                uidoc.Selection.SetElementIds(filledRegionIds);
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Ignore. Back to the window.
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            window.Close();
        }
    }

    [RelayCommand]
    private void SelectFRInProject(Window window)
    {
        if (window is null)
        {
            return;
        }

        window.Hide(); // Revit throw when main window is busy.

        try
        {
            // Unlike the other commands, this one does not read the stored data, so every filled
            // region that passes the filter is selected, including ones that were not made from a
            // floor.
            var filledRegionIds = new FilteredElementCollector(uidoc.Document)
                .WhereElementIsNotElementType()
                .OfClass(SelectionService.TypeOfFilledRegion)
                .WherePasses(SelectionService.FilledRegionFilter)
                .Select(x => x.Id)
                .ToArray();

            if (filledRegionIds.Length == 0)
            {
                MessageBox.Show("No valid filled regions found.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                uidoc.Selection.SetElementIds(filledRegionIds);
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // Ignore. Back to the window.
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            window.Close();
        }
    }

    [RelayCommand]
    private void Cancel(Window window)
    {
        // The null-conditional makes a null parameter a no-op.
        window?.Close();
    }
}
