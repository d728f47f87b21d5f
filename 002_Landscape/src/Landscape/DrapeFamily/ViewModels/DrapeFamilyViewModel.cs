/*
 * Backs a WPF dialog for placing draped families, where each bound property reads and writes
 * fields of one saved settings instance. Lengths are shown in the user's unit and stored in
 * internal units. Host category checkboxes are restored from the saved list in the constructor.
 * The offset parameter choice is filled in when the dialog opens. OK validates the settings,
 * writes the selected categories back, returns the settings as the dialog result, saves them and
 * closes the window.
 */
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
    internal partial class DrapeFamilyViewModel : ObservableObject, IDialogAware
    {
        /// <summary>
        /// Limit in internal length units, compared against the stored tolerance and converted only
        /// for the warning text.
        /// </summary>
        private const double maxTolerance = 3.0;

        private readonly IUnitConverter unitConverter;
        private DialogResult dialogResult;
        private readonly SavedSettingsFile<DrapeFamilySettings> savedSettings;
        /// <summary>
        /// Parameter names supplied through OnDialogOpened.
        /// </summary>
        private List<string> _AllOffsetParameters;
        private DrapeFamilySettings Settings => savedSettings.Instance;

        public DrapeFamilyViewModel(IUnitConverter unitConverter, SavedSettingsFile<DrapeFamilySettings> savedSettings)
        {
            this.unitConverter = unitConverter;
            this.savedSettings = savedSettings;
            // A null or empty saved list marks every category. Otherwise only saved categories are
            // marked. ValidateSettings can store an empty list when hosts are picked by hand, so
            // the next dialog reopens with all categories marked.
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

        public double Offset
        {
            get => unitConverter.LengthFromInternal(Settings.Offset);
            set => SetProperty(ref Settings.Offset, unitConverter.LengthToInternal(value));
        }

        public bool IsOffsetFromParam
        {
            get => Settings.IsOffsetFromParam;
            set => SetProperty(ref Settings.IsOffsetFromParam, value);
        }

        public string OffsetParameterName
        {
            get => Settings.OffsetParameterName;
            set => SetProperty(ref Settings.OffsetParameterName, value);
        }

        public List<string> AllOffsetParameters
        {
            get => _AllOffsetParameters;
            set => SetProperty(ref _AllOffsetParameters, value);
        }

        public double Tolerance
        {
            get => unitConverter.LengthFromInternal(Settings.Tolerance);
            set
            {
                // Math.Abs stores a negative entry as positive. The warning fires only when
                // crossing the limit from below, and the value is stored anyway: old 1.0 to new
                // 4.0 warns, but old 4.0 to new 5.0 does not.
                var newSettingTolerance = unitConverter.LengthToInternal(Math.Abs(value));
                if (Settings.Tolerance < maxTolerance && newSettingTolerance > maxTolerance)
                    MessageBox.Show($"Tolerance should be less than {unitConverter.LengthFromInternal(maxTolerance)} to ensure level accuracy", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);

                SetProperty(ref Settings.Tolerance, newSettingTolerance);
            }
        }

        /// <summary>
        /// DetectHost and SelectHost are two views of one flag. Setting either to false does
        /// nothing, so only the option being switched on changes the flag.
        /// </summary>
        public bool DetectHost
        {
            get => Settings.DetectHost;
            set
            {
                if (value)
                    Settings.DetectHost = true;
                OnPropertyChanged();
            }
        }

        public bool SelectHost
        {
            get => !Settings.DetectHost;
            set
            {
                if (value)
                    Settings.DetectHost = false;
                OnPropertyChanged();
            }
        }

        public bool DetectHostInLinkedProject
        {
            get => Settings.DetectHostInLinkedProject;
            set => SetProperty(ref Settings.DetectHostInLinkedProject, value);
        }

        public BuiltInCategoryWrapper[] AllCategories => Models.Constants.ValidHostCategories;

        [RelayCommand]
        private void OK(Window window)
        {
            if (window is null)
                return;

            try
            {
                // If validation fails, the message is shown and the window stays open, with
                // nothing saved and no result set.
                ValidateSettings();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // ValidateSettings has already copied the category selection into Settings, so the
            // saved file and the returned result both include it.
            dialogResult = DialogResult.OK(Settings);
            savedSettings.Save();
            window.DialogResult = true;
            window.Close();
        }

        [RelayCommand]
        private void Cancel(Window window)
        {
            if (window is null)
                return;

            // Cancel neither saves nor assigns dialogResult, so OnDialogClosed returns whatever
            // was last stored.
            window.DialogResult = false;
            window.Close();
        }

        public bool CanCloseDialog() => true;

        public DialogResult OnDialogClosed() => dialogResult;

        public void OnDialogOpened(IParameters parameters)
        {
            // The saved name is read before the list is replaced. An exact, case-sensitive match
            // is kept, else the first name is used, and an empty list gives null. With saved
            // "Height": ["A","Height"] keeps "Height", while ["A","B"] gives "A".
            var savedSelectedParam = OffsetParameterName;
            AllOffsetParameters = parameters.GetValue<List<string>>();
            OffsetParameterName = AllOffsetParameters.FirstOrDefault(x => string.Equals(x, savedSelectedParam)) ?? AllOffsetParameters.FirstOrDefault();
        }

        private void ValidateSettings()
        {
            // Categories are required only in detect mode. In select mode an empty selection
            // passes and is stored as an empty list.
            if (DetectHost)
            {
                if (AllCategories.Count(x => x.IsSelected) == 0)
                    throw new Exception("Please select at least one category to detect host elements");
            }

            Settings.Categories = AllCategories.Where(x => x.IsSelected).Select(x => x.BuiltInCategory).ToList();
        }
    }
}
