/*
 * Holds the options for sub-element editing and exposes them to WPF through two view models. Their
 * properties read and write a persisted settings object rather than private fields. Length values
 * are converted between Revit internal units and display units on every get and set, while flags
 * and slope pass through unchanged. Apply, Cancel and the mode switches all post the same Escape
 * key to the Revit main window. The IsCancel and IsResetCommand flags set just before it are the
 * only thing that tells those cases apart. Disposing a view model saves the settings file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Windows;
using DA.Common.SavedSettings;
using DA.IoC.Revit;
using Landscape.Common;
using Newtonsoft.Json;

namespace Landscape.SubElement.SubElementEditor
{
    /// <summary>
    /// Serialized settings record; the initializers give a new instance slope mode, point insertion
    /// and radiating mode as its starting choices.
    /// </summary>
    public class SubElementSettings
    {
        public double Slope { get; set; }
        public bool IsBySlope { get; set; } = true;
        public bool IsByOffset { get; set; }
        public double Offset { get; set; }
        public bool IsAddPoint { get; set; } = true;
        public bool IsAddLine { get; set; }
        public bool IsByRadiating { get; set; } = true;
        public bool IsByContinuos { get; set; }
        public bool IsByPair { get; set; }
    }
    /// <summary>
    /// Backs the elevation options of the modify window; it has no mode switches, so only Apply,
    /// Cancel and Dispose post Escape.
    /// </summary>
    public class ModifySubElementsViewModel : BaseViewModel, IDisposable
    {
        readonly UnitConverter uConvert;
        SavedSettingsFile<ModifySubElementSettings> savedSetting = new SavedSettingsFile<ModifySubElementSettings>("Site Modeller Pro", null, null);

        public bool IsRelativeElevation { get => savedSetting.Instance.IsRelativeElevation; set { savedSetting.Instance.IsRelativeElevation = value; OnPropertyChanged(nameof(IsRelativeElevation)); } }
        public bool IsAbsoluteElevation { get => savedSetting.Instance.IsAbsoluteElevation; set { savedSetting.Instance.IsAbsoluteElevation = value; OnPropertyChanged(nameof(IsAbsoluteElevation)); } }

        /// <summary>
        /// Lists every BasePointTypeEnum value for the elevation-type choice; only ElevationType is
        /// persisted.
        /// </summary>
        private List<BasePointTypeEnum> _AllTypes = new List<BasePointTypeEnum>(Enum.GetValues(typeof(BasePointTypeEnum)).Cast<BasePointTypeEnum>());
        public List<BasePointTypeEnum> AllTypes { get => _AllTypes; set { _AllTypes = value; OnPropertyChanged(nameof(AllTypes)); } }
        public BasePointTypeEnum ElevationType { get => savedSetting.Instance.ElevationType; set { savedSetting.Instance.ElevationType = value; OnPropertyChanged(nameof(ElevationType)); } }
        /// <summary>
        /// The elevation is stored in internal units and converted on each access;
        /// ElevationInternal skips the conversion and returns the stored value.
        /// </summary>
        public double Elevation { get => uConvert.LengthFromInternal(savedSetting.Instance.Elevation); set { savedSetting.Instance.Elevation = uConvert.LengthToInternal(value); OnPropertyChanged(nameof(Elevation)); } }
        public double ElevationInternal { get => savedSetting.Instance.Elevation; }

        private string _Prompt;
        public string Prompt { get => _Prompt; set { _Prompt = value; OnPropertyChanged(nameof(Prompt)); } }
        public bool IsResetCommand { get; set; }
        public bool IsReady { get; set; }
        public bool IsCancel { get; set; }
        public ICommand CMD_Apply { get; set; }
        public ICommand CMD_Cancel { get; set; }
        public ModifySubElementsViewModel(RevitContext revitState)
        {
            this.uConvert = new UnitConverter(revitState.UIApplication);

            this.CMD_Apply = new RelayCommand<object>(p => true, p =>
            {
                // 0x1B is the Escape virtual-key code; Apply only posts Escape and leaves IsCancel
                // false, which is how it differs from Cancel.
                SendKey.Send(ComponentManager.ApplicationWindow, 0x1B);
            });
            this.CMD_Cancel = new RelayCommand<object>(p => true, p =>
            {
                // IsCancel is set first so it is already true when the Escape is posted.
                this.IsCancel = true; SendKey.Send(ComponentManager.ApplicationWindow, 0x1B);
            });
        }
        /// <summary>
        /// Saves the settings file, then posts Escape; because the window disposes its view model
        /// on close, closing also sends Escape.
        /// </summary>
        public void Dispose()
        {
            this.savedSetting?.Save();
            SendKey.Send(ComponentManager.ApplicationWindow, 0x1B);
        }
    }
    /// <summary>
    /// Backs the sub-element editor; besides Apply and Cancel, switching the placement mode while
    /// IsReady is true also posts Escape and marks it through IsResetCommand.
    /// </summary>
    public class SubElementViewModel : BaseViewModel, IDisposable
    {
        readonly UnitConverter uConvert;
        SavedSettingsFile<SubElementSettings> savedSetting = new SavedSettingsFile<SubElementSettings>("Site Modeller Pro", null, null);
        public SubElementViewModel(RevitContext revitState)
        {
            this.uConvert = new UnitConverter(revitState.UIApplication);
            this.CMD_Apply = new RelayCommand<object>(p => true, p =>
            {
                SendKey.Send(ComponentManager.ApplicationWindow, 0x1B);
            });
            this.CMD_Cancel = new RelayCommand<object>(p => true, p =>
            {
                this.IsCancel = true; SendKey.Send(ComponentManager.ApplicationWindow, 0x1B);
            });
        }
        public bool IsBySlope { get => savedSetting.Instance.IsBySlope; set { savedSetting.Instance.IsBySlope = value; OnPropertyChanged(nameof(IsBySlope)); } }
        public double Slope { get => savedSetting.Instance.Slope; set { savedSetting.Instance.Slope = value; OnPropertyChanged(nameof(Slope)); } }
        public bool IsByOffset { get => savedSetting.Instance.IsByOffset; set { savedSetting.Instance.IsByOffset = value; OnPropertyChanged(nameof(IsByOffset)); } }
        /// <summary>
        /// Offset is persisted in internal length units and converted on each access, unlike Slope,
        /// which is stored exactly as entered.
        /// </summary>
        public double Offset { get => uConvert.LengthFromInternal(savedSetting.Instance.Offset); set { savedSetting.Instance.Offset = uConvert.LengthToInternal(value); OnPropertyChanged(nameof(Offset)); } }
        public double OffsetInternal { get => savedSetting.Instance.Offset; }
        public bool IsAddPoint { get => savedSetting.Instance.IsAddPoint; set { savedSetting.Instance.IsAddPoint = value; OnPropertyChanged(nameof(IsAddPoint)); } }
        public bool IsAddLine { get => savedSetting.Instance.IsAddLine; set { savedSetting.Instance.IsAddLine = value; OnPropertyChanged(nameof(IsAddLine)); } }

        /// <summary>
        /// The three mode setters persist the value and notify. Only an assignment of true made
        /// after IsReady has been set marks IsResetCommand and posts Escape. A false assignment
        /// never does, so a switch that clears one mode and sets another posts Escape once. Before
        /// IsReady, modes change without posting anything.
        /// </summary>
        public bool IsByRadiating
        {
            get => savedSetting.Instance.IsByRadiating;
            set
            {
                savedSetting.Instance.IsByRadiating = value;
                OnPropertyChanged(nameof(IsByRadiating));
                if (value && this.IsReady)
                {
                    this.IsResetCommand = true;
                    SendKey.Send(ComponentManager.ApplicationWindow, 0x1B);
                }

            }
        }
        public bool IsByContinuos
        {
            get => savedSetting.Instance.IsByContinuos;
            set
            {
                savedSetting.Instance.IsByContinuos = value;
                OnPropertyChanged(nameof(IsByContinuos));
                if (value && this.IsReady)
                {
                    this.IsResetCommand = true;
                    SendKey.Send(ComponentManager.ApplicationWindow, 0x1B);
                };

            }
        }
        public bool IsByPair
        {
            get => savedSetting.Instance.IsByPair;
            set
            {
                savedSetting.Instance.IsByPair = value;
                OnPropertyChanged(nameof(IsByPair));
                if (value && this.IsReady)
                {
                    this.IsResetCommand = true;
                    SendKey.Send(ComponentManager.ApplicationWindow, 0x1B);
                };

            }
        }
        private string _Prompt;
        public string Prompt { get => _Prompt; set { _Prompt = value; OnPropertyChanged(nameof(Prompt)); } }
        /// <summary>
        /// These three flags raise no PropertyChanged, so bindings do not see later changes to
        /// them.
        /// </summary>
        public bool IsResetCommand { get; set; }
        public bool IsReady { get; set; }
        public bool IsCancel { get; set; }
        public ICommand CMD_Apply { get; set; }
        public ICommand CMD_Cancel { get; set; }
        /// <summary>
        /// Persists the mode and value choices before posting the final Escape, in the same order
        /// as the modify view model.
        /// </summary>
        public void Dispose()
        {
            this.savedSetting?.Save();
            SendKey.Send(ComponentManager.ApplicationWindow, 0x1B);
        }
    }
}
