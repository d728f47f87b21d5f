/*
 * Backs the WPF dialog for updating draped families, binding directly to fields of the same saved
 * settings type used when placing them. The constructor restores host category checkboxes from the
 * saved list, treating none as all. OnDialogOpened toggles between two button groups depending on
 * whether any family instances were passed in. Each confirming command validates the settings,
 * then records which update action was chosen, returns the settings as the dialog result, saves
 * them and closes the window. Cancel closes without saving.
 */
using Autodesk.Revit.DB;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using DA.Common.SavedSettings;
using DA.IoC.Core.Dialogs;

using Landscape.DrapeFamily.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Landscape.DrapeFamily.ViewModels
{
    internal partial class UpdateDrapedFamilyViewModel : ObservableObject, IDialogAware
    {
        /// <summary>
        /// Limit in internal length units. Unlike the placement dialog, exceeding it blocks
        /// confirmation rather than only warning.
        /// </summary>
        private const double maxTolerance = 3.0;

        private readonly IUnitConverter unitConverter;
        private DialogResult dialogResult;
        private readonly SavedSettingsFile<DrapeFamilySettings> savedSettings;
        private DrapeFamilySettings Settings => savedSettings.Instance;

        /// <summary>
        /// Marks every category when the saved list is null or empty, otherwise only those saved.
        /// </summary>
        public UpdateDrapedFamilyViewModel(IUnitConverter unitConverter, SavedSettingsFile<DrapeFamilySettings> savedSettings)
        {
            this.unitConverter = unitConverter;
            this.savedSettings = savedSettings;
            if (Settings.Categories == null || !Settings.Categories.Any())
            {
                foreach (var item in AllCategories)
                {
                    item.IsSelected = true;
                }
            }
            else
            {
                foreach (var item in AllCategories)
                {
                    item.IsSelected = Settings.Categories.Contains(item.BuiltInCategory);
                }
            }
        }

        public string LengthUnitSymbol => unitConverter.LengthUnitSymbol;

        public bool UpdateOffset
        {
            get => Settings.UpdateOffset;
            set => SetProperty(ref Settings.UpdateOffset, value);
        }

        /// <summary>
        /// Offset is shown in the user's length unit and stored in internal units.
        /// </summary>
        public double Offset
        {
            get => unitConverter.LengthFromInternal(Settings.Offset);
            set => SetProperty(ref Settings.Offset, unitConverter.LengthToInternal(value));
        }

        public double Tolerance
        {
            get => unitConverter.LengthFromInternal(Settings.Tolerance);
            // Math.Abs turns a negative entry positive. The limit is not checked here but at
            // confirmation in ValidateSettings.
            set => SetProperty(ref Settings.Tolerance, unitConverter.LengthToInternal(Math.Abs(value)));
        }

        public bool DetectHostWhenUpdate
        {
            get => Settings.DetectHostWhenUpdate;
            set => SetProperty(ref Settings.DetectHostWhenUpdate, value);
        }

        public bool DetectHostInLinkedProject
        {
            get => Settings.DetectHostInLinkedProject;
            set => SetProperty(ref Settings.DetectHostInLinkedProject, value);
        }

        public BuiltInCategoryWrapper[] AllCategories => Models.Constants.ValidHostCategories;

        /// <summary>
        /// SelectionVisibility and PreselectionVisibility are set as a pair by OnDialogOpened, and
        /// exactly one is Visible at a time.
        /// </summary>
        public Visibility SelectionVisibility
        {
            get => _SelectionVisibility;
            set => SetProperty(ref _SelectionVisibility, value);
        }

        public Visibility PreselectionVisibility
        {
            get => _PreselectionVisibility;
            set => SetProperty(ref _PreselectionVisibility, value);
        }

        /// <summary>
        /// UpdateAll, SelectToUpdate and UpdateSelected run the same sequence and differ only in
        /// the UpdateAction they record.
        /// </summary>
        [RelayCommand]
        private void UpdateAll(Window window)
        {
            if (window is null)
                return;

            try
            {
                ValidateSettings();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // UpdateAction is set only after validation passes, so the saved settings and result
            // carry the action of the button that actually closed the dialog.
            Settings.UpdateAction = UpdateActionEnum.UpdateAll;
            dialogResult = DialogResult.OK(Settings);
            savedSettings.Save();
            window.DialogResult = true;
            window.Close();
        }

        [RelayCommand]
        private void SelectToUpdate(Window window)
        {
            if (window is null)
                return;

            try
            {
                ValidateSettings();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Records the choice to pick elements after the dialog closes.
            Settings.UpdateAction = UpdateActionEnum.SelectToUpdate;
            dialogResult = DialogResult.OK(Settings);
            savedSettings.Save();
            window.DialogResult = true;
            window.Close();
        }

        [RelayCommand]
        private void UpdateSelected(Window window)
        {
            if (window is null)
                return;

            try
            {
                ValidateSettings();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Records the choice to update the elements passed in when the dialog opened.
            Settings.UpdateAction = UpdateActionEnum.UpdateSelected;
            dialogResult = DialogResult.OK(Settings);
            savedSettings.Save();
            window.DialogResult = true;
            window.Close();
        }

        [RelayCommand]
        private void Cancel(Window window)
        {
            // A null window leaves the dialog open and changes nothing.
            if (window is null)
                return;

            // Cancel skips Save, so edits made in the dialog stay only in the in-memory settings
            // instance.
            window.DialogResult = false;
            window.Close();
        }

        public bool CanCloseDialog() => true;

        public DialogResult OnDialogClosed() => dialogResult;

        private Visibility _SelectionVisibility;
        private Visibility _PreselectionVisibility;

        public void OnDialogOpened(IParameters parameters)
        {
            // A null or empty list shows the selection group. Any instances show the preselection
            // group. Hidden, unlike Collapsed, keeps the hidden group's layout space.
            var selectedElems = parameters.GetValue<List<FamilyInstance>>();
            if (selectedElems == null || !selectedElems.Any())
            {
                SelectionVisibility = Visibility.Visible;
                PreselectionVisibility = Visibility.Hidden;
            }
            else
            {
                SelectionVisibility = Visibility.Hidden;
                PreselectionVisibility = Visibility.Visible;
            }
        }

        private void ValidateSettings()
        {
            // The check is strictly greater than, so exactly 3.0 internal units is accepted. The
            // message shows the limit in display units.
            if (Settings.Tolerance > maxTolerance)
                throw new Exception($"Tolerance should be less than {unitConverter.LengthFromInternal(maxTolerance)} to ensure level accuracy");

            // Categories are required only when hosts are detected during update. Otherwise an
            // empty selection is stored as an empty list.
            if (DetectHostWhenUpdate)
            {
                if (AllCategories.Count(x => x.IsSelected) == 0)
                    throw new Exception("Please select at least one category to detect host elements");
            }

            Settings.Categories = AllCategories.Where(x => x.IsSelected).Select(x => x.BuiltInCategory).ToList();
        }
    }
}
