/*
 * Backs a WPF dialog that lists a Revit document's plan and section views as checkable items and
 * lets the user filter, check and confirm them. The constructor builds the item list once and
 * wraps it in a default collection view whose filter reads FilterString. Each change to
 * FilterString rebuilds a wildcard regex, or clears it, and refreshes that view. Checking an item
 * inside the current multi-selection copies its state to the other selected items, and the
 * isUpdating flag keeps that copying from re-entering itself or running during the bulk check
 * commands.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using DA.Common.SavedSettings;
using DA.WPF.ViewModel;

using Landscape.FilledRegionFrmFloor.Models;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;

using Autodesk.Revit.DB;

namespace Landscape.FilledRegionFrmFloor.ViewModels;

internal partial class CloneFilledRegionViewModel : ObservableObject
{
    #region Properties

    /// <summary>
    /// Exposes the loaded settings object, which OK persists through savedSettings.Save().
    /// </summary>
    public CloneFilledRegionSettings Settings => savedSettings.Instance;

    public List<MultiSelectCheckableItem<View>> Views
    {
        get => _Views;
        set
        {
            _Views = value;
            OnPropertyChanged(nameof(Views));
        }
    }

    public MultiSelectCheckableItem<View> SelectedView
    {

        get => _SelectedView;
        set
        {
            _SelectedView = value;
            OnPropertyChanged(nameof(SelectedView));
        }
    }

    public string FilterString
    {
        get => _FilterString;
        set
        {
            SetProperty(ref _FilterString, value);
            // Only '*' or '?' switch to regex matching; plain text is matched as a
            // case-insensitive substring in ItemFilter.
            if (FilterString != null
                && (FilterString.Contains('*') || FilterString.Contains('?')))
            {
                var stringBuilder = new StringBuilder();
                // Translates wildcards character by character, e.g. "Lev*1" becomes "Lev.*1" and
                // "A?" becomes "A.+" ('?' matches one or more characters). The pattern has no
                // anchors, so it can match anywhere in the display name.
                foreach (char c in FilterString)
                {
                    switch (c)
                    {
                        case '.':
                            stringBuilder.Append("\\.");
                            break;
                        case '*':
                            stringBuilder.Append(".*");
                            break;
                        case '?':
                            stringBuilder.Append(".+");
                            break;
                        default:
                            stringBuilder.Append(Regex.Escape(c.ToString()));
                            break;
                    }
                }
                regex = new Regex(stringBuilder.ToString(), RegexOptions.IgnoreCase);
            }
            else
            {
                regex = null;
            }
            // Re-runs ItemFilter over every item so the list reflects the new text immediately.
            ViewsCollection.Refresh();
        }
    }

    public ICollectionView ViewsCollection { get; private set; }
    #endregion

    #region Fields
    private readonly Document doc;
    private readonly SavedSettingsFile<CloneFilledRegionSettings> savedSettings = new("Site Modeller Pro");
    private List<MultiSelectCheckableItem<View>> _Views;
    private MultiSelectCheckableItem<View> _SelectedView;
    private Regex regex;
    private string _FilterString;
    /// <summary>
    /// Set while this class changes IsChecked itself, so CheckableItem_PropertyChanged ignores
    /// those changes instead of cascading.
    /// </summary>
    private bool isUpdating;
    #endregion

    public CloneFilledRegionViewModel(Document doc)
    {
        this.doc = doc;
        ImplementData();
    }

    private void ImplementData()
    {
        // Keeps only area, floor, ceiling, engineering plans and sections from all View elements
        // in the document.
        IEnumerable<View> Views = new FilteredElementCollector(doc)
                            .OfClass(typeof(View))
                            ?.Cast<View>()
                            ?.Where(x => x.ViewType == ViewType.AreaPlan
                                      || x.ViewType == ViewType.FloorPlan
                                      || x.ViewType == ViewType.CeilingPlan
                                      || x.ViewType == ViewType.Section
                                      || x.ViewType == ViewType.EngineeringPlan);

        var sortedItems = new List<MultiSelectCheckableItem<View>>();

        if (Views != null && Views.Count() > 0)
        {
            // Groups the list by view type, then alphabetical by name within each type.
            Views = Views.OrderBy(x => x.ViewType).ThenBy(x => x.Name);
            var activeViewId = doc.ActiveView.Id.GetValue();
            foreach (var element in Views)
            {
                // Views that cannot be printed are left out of the list entirely.
                if (!element.CanBePrinted) continue;
                // The display text is "<ViewType> - <Name>", e.g. "FloorPlan - Level 1", which is
                // also the text the filter searches.
                var item = new MultiSelectCheckableItem<View>(element, $"{element.ViewType} - {element.Name}");
                // Each item is wired to the handler that spreads check changes across the
                // selection.
                item.PropertyChanged += CheckableItem_PropertyChanged;
                sortedItems.Add(item);
            }
        }

        this.Views = sortedItems;

        // The filter is attached to the default view of this list, so any other binding to the
        // same list sees the same filtering.
        ViewsCollection = CollectionViewSource.GetDefaultView(this.Views);
        ViewsCollection.Filter = ItemFilter;
    }

    private bool ItemFilter(object obj)
    {
        // An empty or whitespace-only filter shows every item.
        if (string.IsNullOrWhiteSpace(FilterString))
            return true;

        if (obj is not MultiSelectCheckableItem<View> view)
            return false;

        if (regex == null)
        {
            return view.DisplayName.IndexOf(FilterString, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        return regex.IsMatch(view.DisplayName);
    }

    private void CheckableItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (isUpdating)
            return;

        if (e.PropertyName == nameof(MultiSelectCheckableItem<View>.IsChecked))
        {
            // Only reacts when the item whose check changed is itself selected; checking an
            // unselected item leaves the others untouched.
            if (sender is MultiSelectCheckableItem<View> item && item.IsSelected)
            {
                try
                {
                    // Setting isUpdating before the loop matters because each otherItem.IsChecked
                    // assignment raises PropertyChanged back into this handler.
                    isUpdating = true;
                    bool isChecked = item.IsChecked;
                    foreach (MultiSelectCheckableItem<View> otherItem in Views
                        .Where(x => x != item && x.IsSelected))
                    {
                        otherItem.IsChecked = isChecked;
                    }
                }
                catch (System.Exception)
                {
                    throw;
                }
                finally
                {
                    isUpdating = false;
                }
            }
        }
    }

    [RelayCommand]
    private void CheckAll()
    {
        try
        {
            isUpdating = true;
            // Enumerating ViewsCollection rather than Views limits the change to items that pass
            // the current filter.
            foreach (MultiSelectCheckableItem<View> item in ViewsCollection.OfType<MultiSelectCheckableItem<View>>())
            {
                item.IsChecked = true;
            }
        }
        catch (System.Exception)
        {
            throw;
        }
        finally
        {
            isUpdating = false;
        }
    }

    [RelayCommand]
    private void CheckNone()
    {
        try
        {
            isUpdating = true;
            foreach (MultiSelectCheckableItem<View> item in ViewsCollection.OfType<MultiSelectCheckableItem<View>>())
            {
                item.IsChecked = false;
            }
        }
        catch (System.Exception)
        {
            throw;
        }
        finally
        {
            isUpdating=false;
        }
    }

    [RelayCommand]
    private void CheckSelected()
    {
        try
        {
            isUpdating = true;
            // Targets items that are both visible through the filter and selected.
            foreach (MultiSelectCheckableItem<View> item in ViewsCollection.OfType<MultiSelectCheckableItem<View>>()
                .Where(x => x.IsSelected))
            {
                item.IsChecked = true;
            }
        }
        catch (System.Exception)
        {
            throw;
        }
        finally
        {
            isUpdating = false;
        }
    }

    [RelayCommand]
    private void UncheckSelected()
    {
        try
        {
            isUpdating = true;
            // Unchecks items that are both visible through the filter and selected.
            foreach (MultiSelectCheckableItem<View> item in ViewsCollection.OfType<MultiSelectCheckableItem<View>>()
                .Where(x => x.IsSelected))
            {
                item.IsChecked = false;
            }
        }
        catch (System.Exception)
        {
            throw;
        }
        finally
        {
            isUpdating = false;
        }
    }


    [RelayCommand]
    private void OK(Window window)
    {
        if (window == null) return;
        // A selected view is enough to proceed. Only when nothing is selected must at least one
        // view be checked, in any item, including those hidden by the filter.
        if (SelectedView == null)
        {
            if (!Views.Any(x => x.IsChecked))
            {
                MessageBox.Show("Please check at least one view to start", "Wanring",MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        // Settings are saved before the dialog closes with a true result, so a cancelled dialog
        // never writes them.
        savedSettings.Save();
        window.DialogResult = true;
        window.Close();
        
    }

    [RelayCommand]
    private void Cancel(Window window)
    {
        // Closes without saving settings and reports a false dialog result.
        if (window == null) return;
        window.DialogResult = false;
        window.Close();
    }
}
