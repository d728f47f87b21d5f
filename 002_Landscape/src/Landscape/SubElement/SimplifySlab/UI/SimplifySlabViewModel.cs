/*
 * View model for the simplify-slab options dialog. It binds the window to a SimplifyOptions
 * instance stored in a SavedSettingsFile under "Site Modeller Pro". Length properties are shown in
 * the document's display unit and stored in Revit's internal unit (feet); values of 0.003 feet or
 * less are ignored. OK saves the settings file and closes with DialogResult true. Cancel closes
 * with false without calling Save.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DA.Common.SavedSettings;
using System.Windows;
using System.Windows.Input;

namespace Landscape.SubElement.SimplifySlab.UI
{
    internal class SimplifySlabViewModel : BaseViewModel
    {
        private readonly UnitConverter unitConverter;

        /// <summary>
        /// Options returns the saved setting's Instance, so every setter writes straight into the
        /// object that Save persists.
        /// </summary>
        public SimplifyOptions Options { get => savedSetting.Instance; }
        SavedSettingsFile<SimplifyOptions> savedSetting = new("Site Modeller Pro");

        public SimplifySlabViewModel(UIApplication uiApp)
        {
            unitConverter = new UnitConverter(uiApp);
            InitCommands();
        }

        public string LengthUnitSymbol
        {
            get
            {
                return unitConverter.LengthUnitSymbol;
            }
        }

        public double HorizontalDistance
        {
            get
            {
                return unitConverter.LengthFromInternal(Options.HorizontalDistance);
            }
            set
            {
                var valueInternal = unitConverter.LengthToInternal(value);
                // The limit is in internal feet. In a millimetre display, 1 mm is about 0.00328 ft
                // and is accepted, while 0.5 mm is about 0.00164 ft and is ignored.
                if (valueInternal > 0.003)
                {
                    Options.HorizontalDistance = valueInternal;
                }
                // PropertyChanged is raised even when the value is ignored, so the bound field
                // re-reads the getter and shows the stored value again.
                OnPropertyChanged(nameof(HorizontalDistance));
            }
        }

        public bool IsIgnoreOnElevationDifference
        {
            get => Options.IsIgnoreOnElevationDifference;
            set
            {
                Options.IsIgnoreOnElevationDifference = value;
                OnPropertyChanged(nameof(IsIgnoreOnElevationDifference));
            }
        }

        public double ElevationDifference
        {
            get
            {
                return unitConverter.LengthFromInternal(Options.ElevationDifference);
            }
            set
            {
                var valueInternal = unitConverter.LengthToInternal(value);
                // Same 0.003 ft floor as HorizontalDistance; a rejected entry reverts in the UI.
                if (valueInternal > 0.003)
                {
                    Options.ElevationDifference = valueInternal;
                }
                OnPropertyChanged(nameof(ElevationDifference));
            }
        }


        public bool IsRemovePointOnSplitLine
        {
            get => Options.IsRemovePointOnSplitLine;
            set
            {
                Options.IsRemovePointOnSplitLine = value;
                OnPropertyChanged(nameof(IsRemovePointOnSplitLine));
            }
        }

        public ICommand CMD_OK { get; set; }

        public ICommand CMD_Cancel { get; set; }

        private void InitCommands()
        {
            // Both commands need the window as their parameter. A null parameter disables them.
            CMD_OK = new RelayCommand<Window>(p => p != null, (p) =>
            {
                // The settings are saved before DialogResult is set, so the caller reads values
                // that are already persisted.
                savedSetting.Save();
                p.DialogResult = true;
                p.Close();
            });
            CMD_Cancel = new RelayCommand<Window>(p => p != null, (p) =>
            {
                p.DialogResult = false;
                p.Close();
            });
        }
    }
}
