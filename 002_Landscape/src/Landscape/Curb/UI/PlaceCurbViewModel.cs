/*
 * Backs the curb window with saved PlaceCurbOptions. Setters write straight into the saved
 * options, converting lengths to internal units. Offsets are kept per railing type in
 * OffsetHistory and come back when that type is chosen again. The command loop reads the mode,
 * type, offsets, Is flags and PreviousRailing. IsResetCommand also refreshes Prompt from the
 * current choices, and Dispose trims the history and saves the file.
 */
using Autodesk.Revit.DB.Architecture;
using DA.Common.SavedSettings;
using System.Windows.Input;

namespace Landscape.Curb.UI
{
    /// <summary>
    /// Options of the modeless curb window. Each request (mode, type, undo, redo, reverse) sets its
    /// flag and IsResetCommand, then sends ESC so the command's running pick ends and the loop
    /// restarts and reads the flags.
    /// </summary>
    public class PlaceCurbViewModel : BaseViewModel, IDisposable
    {
        /// <summary>
        /// Options is this file's Instance, so changes stay in memory until Dispose saves them.
        /// </summary>
        private readonly SavedSettingsFile<PlaceCurbOptions> savedSetting = new(Landscape.Common.Constants.AppName);
        private readonly UnitConverter uConvert;
        public PlaceCurbOptions Options => savedSetting.Instance;

        public PlaceCurbViewModel(RevitContext revitState)
        {
            uConvert = new UnitConverter(revitState.UIApplication);
            // The saved UniqueId picks the starting type, or null when that type is gone. Setting
            // the field directly skips the setter, so building the view model sends no ESC.
            AllRailingTypes = new FilteredElementCollector(revitState.Document).OfClass(typeof(RailingType)).Cast<RailingType>().OrderBy(x => x.Name).ToList();
            _SelectedRailingType = AllRailingTypes.FirstOrDefault(x => x.UniqueId == Options.RailingTypeUniqueId);
            // Each command sets only its own flag, then restarts the pick; the flag is left for
            // the command loop to read.
            CMD_Undo = new RelayCommand<object>(null, p => { IsUndo = true; Reset(); });
            CMD_Redo = new RelayCommand<object>(null, p => { IsRedo = true; Reset(); });
            CMD_Reverse = new RelayCommand<object>(null, p => { IsReverse = true; Reset(); });
        }

        public List<RailingType> AllRailingTypes { get; }
        public string LengthUnitSymbol => uConvert.LengthUnitSymbol;

        private RailingType _SelectedRailingType;
        public RailingType SelectedRailingType
        {
            get => _SelectedRailingType;
            set
            {
                _SelectedRailingType = value;
                // A null type clears the saved id.
                Options.RailingTypeUniqueId = value?.UniqueId;
                // The type's last offsets come back with it.
                var item = Options.OffsetHistory.GetCacheItem(value);
                // With no cached offsets for the type, the current offsets are kept.
                if (item != null)
                {
                    Options.VerticalOffset = item.VerticalOffset;
                    Options.HorizontalOffset = item.HorizontalOffset;
                }
                // Every property is raised, since the offsets and the prompt may have changed with
                // the type.
                OnAllPropertiesChanged();
                Reset();
            }
        }

        // The three modes are one radio group: setting one clears the others.
        public bool IsSingleSegment
        {
            get => Options.IsSingleSegment;
            // A false value is ignored, so a radio button being unchecked doesn't change the mode;
            // only the checked one writes all three.
            set { if (value) SetMode(true, false, false); }
        }
        public bool IsWholeLoop
        {
            get => Options.IsWholeLoop;
            set { if (value) SetMode(false, true, false); }
        }
        public bool IsByPoints
        {
            get => Options.IsByPoints;
            set { if (value) SetMode(false, false, true); }
        }
        private void SetMode(bool isSingleSegment, bool isWholeLoop, bool isByPoints)
        {
            Options.IsSingleSegment = isSingleSegment;
            Options.IsWholeLoop = isWholeLoop;
            Options.IsByPoints = isByPoints;
            OnAllPropertiesChanged();
            Reset();
        }

        public double VerticalOffset
        {
            // Options holds internal units. The window shows and edits lengths in the display unit
            // through UnitConverter.
            get => uConvert.LengthFromInternal(Options.VerticalOffset);
            set
            {
                Options.VerticalOffset = uConvert.LengthToInternal(value);
                // The internal value is also stored in the history under the current type, so
                // choosing that type again restores it.
                Options.OffsetHistory.UpsertVerticalOffset(SelectedRailingType, Options.VerticalOffset);
                OnPropertyChanged();
            }
        }
        public double HorizontalOffset
        {
            get => uConvert.LengthFromInternal(Options.HorizontalOffset);
            set
            {
                Options.HorizontalOffset = uConvert.LengthToInternal(value);
                Options.OffsetHistory.UpsertHorizontalOffset(SelectedRailingType, Options.HorizontalOffset);
                OnPropertyChanged();
            }
        }

        public bool IsUndo { get; set; }
        public bool IsRedo { get; set; }
        public bool IsReverse { get; set; }
        public Railing PreviousRailing { get; set; }

        private string _Prompt;
        public string Prompt
        {
            get => _Prompt;
            set { _Prompt = value; OnPropertyChanged(); }
        }
        private bool _IsResetCommand;
        public bool IsResetCommand
        {
            get => _IsResetCommand;
            set
            {
                _IsResetCommand = value;
                // Prompt is recomputed only when the flag is set true; clearing the flag keeps the
                // last prompt.
                if (value)
                    Prompt = GetPrompt();
            }
        }

        public string GetPrompt()
        {
            // A missing type is reported before any mode. With a type chosen and neither single
            // segment nor whole loop set, the by-points prompt is given.
            if (SelectedRailingType == null)
                return "Choose a curb (railing) type";
            if (IsSingleSegment)
                return "Pick an edge";
            return IsWholeLoop ? "Pick an edge of the loop" : "Pick start point";
        }

        private void Reset()
        {
            // The flag is set before ESC is sent, so the loop sees it when the running pick
            // throws.
            IsResetCommand = true;
            SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, 27);
        }

        public ICommand CMD_Undo { get; }
        public ICommand CMD_Redo { get; }
        public ICommand CMD_Reverse { get; }

        public void Dispose()
        {
            // Old history items are trimmed before the settings are saved, so they are not written
            // back to the file.
            Options.OffsetHistory.CleanOldItems();
            savedSetting.Save();
        }
    }
}
