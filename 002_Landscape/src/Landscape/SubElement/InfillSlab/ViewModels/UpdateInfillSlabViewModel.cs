/*
 * Backs the dialog that updates existing infill slabs, binding the offset and the update-offset
 * switch straight to a saved settings file. Each button command ends the dialog. The two update
 * commands set IsUpdateAll to tell the caller whether to update only the selection or all slabs,
 * save the settings, and return OK with the settings object. Cancel returns a false result without
 * saving. OnDialogClosed just returns whatever the last command stored.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DA.Common.SavedSettings;
using DA.IoC.Core;
using DA.IoC.Core.Dialogs;
using Landscape.SubElement.InfillSlab.Models;
using System.Windows;
using System.Windows.Input;

namespace Landscape.SubElement.InfillSlab.ViewModels
{
    internal class UpdateInfillSlabViewModel_DesignTime : UpdateInfillSlabViewModel
    {
        public UpdateInfillSlabViewModel_DesignTime() : base(null, null, null)
        {
        }
    }
    internal class UpdateInfillSlabViewModel : BaseViewModel, IDialogAware
    {
        private readonly Document doc;
        private readonly IUnitConverter uConvert;
        private readonly SavedSettingsFile<InfillSlabUpdateSettings> settings;
        private DialogResult dialogResult;

        public string LengthUnitSymbol => uConvert.LengthUnitSymbol;

        public bool IsUpdateOffset
        {
            get => settings.Instance.IsUpdateOffset;
            set
            {
                settings.Instance.IsUpdateOffset = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Shown in the display length unit and stored in internal units, converted through
        /// uConvert on every get and set.
        /// </summary>
        public double Offset
        {
            get => uConvert.LengthFromInternal(settings.Instance.Offset);
            set
            {
                settings.Instance.Offset = uConvert.LengthToInternal(value);
                OnPropertyChanged();
            }
        }


        public ICommand CMD_UpdateSelected { get; set; }
        public ICommand CMD_UpdateAll { get; set; }
        public ICommand CMD_Cancel { get; set; }

        public UpdateInfillSlabViewModel(UIApplication uiApp, IUnitConverter unitConverter, SavedSettingsFile<InfillSlabUpdateSettings> settings)
        {
            doc = uiApp.ActiveUIDocument.Document;
            uConvert = unitConverter;
            this.settings = settings;
            InitCommands();
        }

        private void InitCommands()
        {
            // IsUpdateAll is set before Save, so both the stored settings and the returned object
            // carry the chosen scope.
            CMD_UpdateSelected = new RelayCommand<Window>(
                p => p != null,
                p =>
                {
                    settings.Instance.IsUpdateAll = false;
                    settings.Save();
                    dialogResult = DialogResult.OK(settings.Instance);
                    p.DialogResult = true;
                    p.Close();
                });

            CMD_UpdateAll = new RelayCommand<Window>(
                p => p != null,
                p =>
                {
                    settings.Instance.IsUpdateAll = true;
                    settings.Save();
                    dialogResult = DialogResult.OK(settings.Instance);
                    p.DialogResult = true;
                    p.Close();
                });

            CMD_Cancel = new RelayCommand<Window>(
                p => p != null,
                p =>
                {
                    // Settings are not saved here, so edits made before cancelling are not written
                    // to the file.
                    dialogResult = new DialogResult() { Result = false };
                    p.DialogResult = false;
                    p.Close();
                });
        }

        public bool CanCloseDialog() => true;

        public DialogResult OnDialogClosed() => dialogResult;

        public void OnDialogOpened(IParameters parameters)
        {
        }
    }
}
