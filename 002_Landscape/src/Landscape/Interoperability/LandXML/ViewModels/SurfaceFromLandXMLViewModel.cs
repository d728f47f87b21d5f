/*
 * View model for creating toposolids from a LandXML file. It lists the file's point groups and
 * surfaces as selectable data items, shown grouped, and lets the user pick a toposolid type and a
 * base point type. The path, type, base point and chosen items all live in a persisted settings
 * instance. Changing the path rereads the file and rebuilds the items, restoring earlier choices
 * by name. OK checks that at least one item and a type are selected, stores the chosen items,
 * saves the settings and closes with them as the result.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DA.Common.SavedSettings;
using DA.IoC.Core.Dialogs;
using ZENBERA.LandXML.Services;
using Landscape.Common.Triangulation;
using Landscape.Interoperability.LandXML.Models;
using Landscape.Interoperability.LandXML.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using ZENBERA.LandXML.Models;
using Landscape.Common;

namespace Landscape.Interoperability.LandXML.ViewModels
{
    internal partial class SurfaceFromLandXMLViewModel : ObservableObject, IDialogAware
    {
        #region Fields
        private readonly LandXMLReaderService landXMLReaderService;
        private readonly SavedSettingsFile<SurfaceFromLandXMLSettings> savedSettings;
        private SurfaceFromLandXMLSettings settings => savedSettings.Instance;
        private readonly IUnitConverter unitConverter;
        private DialogResult dialogResult;
        #endregion

        public string WindowTitle { get; set; } = "Toposolid from LandXML";

        public SurfaceFromLandXMLViewModel(UIApplication uiApp, LandXMLReaderService landXMLReaderService, 
            SavedSettingsFile<SurfaceFromLandXMLSettings> savedSettings, IUnitConverter unitConverter) 
        {
            this.landXMLReaderService = landXMLReaderService;
            this.savedSettings = savedSettings;
            this.unitConverter = unitConverter;

            // Assigning through the setter checks the saved type against the names in the active
            // document, which are sorted alphabetically.
            AllToposolidTypes = new FilteredElementCollector(uiApp.ActiveUIDocument.Document)
                .OfClass(typeof(ToposolidType))
                .OfType<ToposolidType>()
                .Select(x => x.Name).OrderBy(x => x).ToList();

            // Grouping is added to the default view of DataItems by the items' GroupingName
            // property, guarded in case the view cannot group.
            var cvs = CollectionViewSource.GetDefaultView(DataItems);

            if (cvs.CanGroup)
            {
                cvs.GroupDescriptions.Add(new PropertyGroupDescription("GroupingName"));
            }
            // Builds the initial list from the path remembered in settings, so reopening the
            // dialog shows the last file.
            ReloadDataItems();
        }

        #region BUI Properties

        private List<string> _AllToposolidTypes;

        public List<string> AllToposolidTypes
        {
            get => _AllToposolidTypes;
            set
            {
                // A saved type that no longer exists is replaced by the first name; for example, a
                // missing saved type falls back to the alphabetically first type. An empty list
                // gives null, which OK later rejects.
                if (value != null && !value.Contains(SelectedToposolidType))
                {
                    SelectedToposolidType = value.FirstOrDefault();
                }

                SetProperty(ref _AllToposolidTypes, value);
            }
        }

        public string SelectedToposolidType
        {
            get => settings.ToposolidType;
            set
            {
                SetProperty(ref settings.ToposolidType, value);
            }
        }

        /// <summary>
        /// The three flags work as a radio group over one enum. A false assignment is ignored
        /// because the option turning true already changes the shared value.
        /// </summary>
        public bool IsSharedCoordinate
        {
            get => settings.BasePointType == BasePointTypeEnum.Shared;
            set
            {
                if (value)
                {
                    SetProperty(ref settings.BasePointType, BasePointTypeEnum.Shared);
                    NotifyBasePointTypeChanged();
                }
            }
        }

        public bool IsProjectCoordinate
        {
            get => settings.BasePointType == BasePointTypeEnum.Project;
            set
            {
                if (value)
                {
                    SetProperty(ref settings.BasePointType, BasePointTypeEnum.Project);
                    NotifyBasePointTypeChanged();
                }
            }
        }
        public bool IsInternalCoordinate
        {
            get => settings.BasePointType == BasePointTypeEnum.Internal;
            set
            {
                if (value)
                {
                    SetProperty(ref settings.BasePointType, BasePointTypeEnum.Internal);
                    NotifyBasePointTypeChanged();
                }
            }
        }

        /// <summary>
        /// All three are raised so the option that was true before rereads as false in the view.
        /// </summary>
        private void NotifyBasePointTypeChanged()
        {
            OnPropertyChanged(nameof(IsSharedCoordinate));
            OnPropertyChanged(nameof(IsProjectCoordinate));
            OnPropertyChanged(nameof(IsInternalCoordinate));
        }

        /// <summary>
        /// Plain auto-property that raises no change notification.
        /// </summary>
        public bool IsToposurface { get; set; }

        public string FilePath
        {
            get => settings.FilePath;
            set
            {
                SetProperty(ref settings.FilePath, value);
                // Reloads even when SetProperty saw no change, so assigning the same path rereads
                // the file.
                ReloadDataItems();
            }
        }

        private void ReloadDataItems()
        {
            DataItems.Clear();
            // A missing or blank path leaves the list empty.
            if (!File.Exists(settings.FilePath))
            {
                return;
            }

            ZENBERA.LandXML.Models.Document document = landXMLReaderService.ReadLandXML(settings.FilePath);
            // "All Points" is offered only when the file has point data, followed by one item per
            // point group in name order.
            if (document.PointsData != null)
            {
                DataItems.Add(new SurfaceDataSourceItem() { Name = "All Points", IsSurfaceData = false });
                foreach (
                    var item in
                    document
                            .PointsData
                            .PointGroups
                            .Select(x => x.Name)
                            .OrderBy(x => x)
                    )
                {
                    DataItems.Add(new SurfaceDataSourceItem() { Name = item, IsSurfaceData = false });
                }
            }

            if (document.Surfaces.Count > 0)
            {
                //filter for at least three points
                foreach (var item in
                        document
                            .Surfaces.Where(x => x.Definition.Pnts?.Count >= 3)
                            .Select(x => x.name)
                            .OrderBy(x => x)
                        )
                {
                    DataItems.Add(new SurfaceDataSourceItem() { Name = item, IsSurfaceData = true });
                }
            }

            //check previously selected items
            if (settings.SelectedItems?.Any() != true)
            {
                CheckAllItems();
                return;
            }

            // Items are matched by name alone, so a point group and a surface sharing a saved name
            // are both checked.
            foreach (var dataItem in DataItems)
            {
                dataItem.IsSelected =
                    settings.SelectedItems.Any(x => string.Equals(x.Name, dataItem.Name));
            }

            // If none of the saved names exist in this file, the method falls back to checking
            // all.
            if (DataItems.Where(x => x.IsSelected).Any())
            {
                return;
            }
            CheckAllItems();
        }

        private ObservableCollection<SurfaceDataSourceItem> _DataItems = new ObservableCollection<SurfaceDataSourceItem>();
        public ObservableCollection<SurfaceDataSourceItem> DataItems => _DataItems;

        /// <summary>
        /// Only sets items to true and never clears them; "All Points" is left as it is, so the
        /// default choice is the point groups and surfaces.
        /// </summary>
        private void CheckAllItems()
        {
            foreach (var item in DataItems)
            {
                if (item.Name != "All Points")
                {
                    item.IsSelected = true;
                }
            }
        }
        #endregion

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

        [RelayCommand]
        private void Browse(Window window)
        {
            var dlg = new OpenFileDialog() { RestoreDirectory = true, Filter = "LandXML (*.xml)|*.xml" };
            // Opens in the folder of the current file when it exists, and the assignment below
            // triggers a reload of the items.
            if (File.Exists(FilePath))
            {
                dlg.InitialDirectory = Path.GetDirectoryName(FilePath);
            }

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
                if (!DataItems.Any(x => x.IsSelected))
                {
                    throw new Exception("No surface data selected. Please open LandXML file and select datasource for surfaces");
                }

                if (string.IsNullOrWhiteSpace(SelectedToposolidType))
                {
                    throw new Exception("Please select a toposolid type to create surfaces");
                }

                // Takes a snapshot of the checked items so the next opening can restore them by
                // name.
                settings.SelectedItems = DataItems.Where(x => x.IsSelected).ToArray();

                // The settings are set as the dialog result before being saved and closing the
                // window; if validation throws, the warning is shown and the dialog stays open.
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
    }
}
