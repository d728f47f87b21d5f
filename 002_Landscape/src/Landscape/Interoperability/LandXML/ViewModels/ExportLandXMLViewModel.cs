/*
 * View model for the LandXML export dialog. Its file path, unit and coordinate options read and
 * write the fields of a persisted settings instance directly. Browse fills the path from a save
 * dialog. OK requires a non-blank path, hands the settings back as the dialog result, saves them
 * to file and closes the window. A validation failure shows a warning box and leaves the dialog
 * open.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using DA.Common.SavedSettings;
using DA.IoC.Core.Dialogs;
using Microsoft.Win32;
using System;
using System.Windows;
using Landscape.Interoperability.LandXML.Models;

namespace Landscape.Interoperability.LandXML.ViewModels
{
    internal partial class ExportLandXMLViewModel : ObservableObject, IDialogAware
    {
        #region Fields

        private DialogResult dialogResult;

        private readonly SavedSettingsFile<ExportLandXMLSettings> savedSettings;
        /// <summary>
        /// Re-read on every access, so the property setters always write into whatever Instance
        /// currently holds; SetProperty with ref needs these settings members to be fields.
        /// </summary>
        private ExportLandXMLSettings settings => savedSettings.Instance;
        #endregion

        public ExportLandXMLViewModel(SavedSettingsFile<ExportLandXMLSettings> savedSettings)
        {
            this.savedSettings = savedSettings;
        }

        #region BUI Properties
        public string FilePath
        {
            get => settings.FilePath;
            set
            {
                // SetProperty assigns and raises PropertyChanged only when the new value differs
                // from the stored one.
                SetProperty(ref settings.FilePath, value);
            }
        }

        public bool IsMeter
        {
            get => settings.IsMeter;
            set
            {
                SetProperty(ref settings.IsMeter, value);
            }
        }

        public bool IsSharedCoordinate
        {
            get => settings.IsSharedCoordinate;
            set
            {
                SetProperty(ref settings.IsSharedCoordinate, value);
            }
        }
        #endregion

        [RelayCommand]
        private void Browse(Window window)
        {
            SaveFileDialog dlg = new SaveFileDialog()
            {
                OverwritePrompt = true,
                Filter = "LandXML (*.xml)|*.xml"
            };

            // ShowDialog returns a nullable bool, so canceling or closing the dialog leaves
            // FilePath unchanged.
            if (dlg.ShowDialog(window) != true)
            {
                return;
            }

            FilePath = dlg.FileName;
        }

        [RelayCommand]
        private void OK(Window window)
        {
            try
            {
                //validate items
                if (string.IsNullOrWhiteSpace(FilePath))
                {
                    throw new Exception("LandXML File path should not be empty");
                }

                // OnDialogClosed returns this value, so closing the window any other way leaves
                // dialogResult at its default.
                dialogResult = DialogResult.OK(settings);
                savedSettings.Save();
                window.DialogResult = true;
                window.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public DialogResult OnDialogClosed()
        {
            return dialogResult;
        }

        public void OnDialogOpened(IParameters parameters)
        {
            return;
        }
    }
}
