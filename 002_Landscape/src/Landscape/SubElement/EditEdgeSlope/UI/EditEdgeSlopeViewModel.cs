/*
 * View model for the edge slope tool, with by-offset, by-slope and by-two-points modes plus
 * vertical offset and slope values, all stored in a settings file that is saved on Dispose.
 * Vertical offset is shown in display length units and stored in Revit internal units. Turning a
 * mode on sets IsResetCommand and sends key 27 to the Revit window; Apply sends the same key, and
 * Cancel sets IsCancel before sending it.
 */
using DA.Common.SavedSettings;
using System;
using System.Windows;
using System.Windows.Input;

namespace Landscape.SubElement.EditEdgeSlope.UI
{
    public class EditEdgeSlopeViewModel : BaseViewModel, IDisposable
    {
        private readonly UnitConverter uConvert;
        public EditEdgeSlopeSettings Options => savedSetting.Instance;
        /// <summary>
        /// Options reads this file's Instance on every access, so all properties write straight
        /// into the settings that Dispose saves.
        /// </summary>
        private SavedSettingsFile<EditEdgeSlopeSettings> savedSetting = new("Site Modeller Pro");
        public EditEdgeSlopeViewModel(RevitContext revitState)
        {
            uConvert = new UnitConverter(revitState.UIApplication);

            CMD_Apply = new RelayCommand<object>(p => true, p =>
            {
                SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, 27);
            });

            // IsCancel is only set here and is never cleared by this class.
            CMD_Cancel = new RelayCommand<object>(p => true, p =>
            {
                IsCancel = true;
                SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, 27);
            });
        }

        public string LengthUnitSymbol => uConvert.LengthUnitSymbol;

        public bool IsByOffset
        {
            get => Options.IsByOffset;
            set
            {
                Options.IsByOffset = value;
                OnPropertyChanged(nameof(IsByOffset));
                // Only switching a mode on triggers the reset, so clearing a mode does not
                // interrupt anything.
                if (value)
                {
                    IsResetCommand = true;
                    SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, 27);
                }
            }
        }
        public double VerticalOffset
        {
            // Stored in internal units and converted on each get and set; Slope below is stored
            // exactly as entered.
            get => uConvert.LengthFromInternal(Options.VerticalOffset);
            set
            {
                Options.VerticalOffset = uConvert.LengthToInternal(value);
                OnPropertyChanged(nameof(VerticalOffset));
            }
        }

        public bool IsBySlope
        {
            get => Options.IsBySlope;
            set
            {
                Options.IsBySlope = value;
                OnPropertyChanged(nameof(IsBySlope));
                if (value)
                {
                    IsResetCommand = true;
                    SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, 27);
                }
            }
        }
        public double Slope
        {
            get => Options.Slope;
            set
            {
                Options.Slope = value;
                OnPropertyChanged(nameof(Slope));
            }
        }

        public bool IsByTwoPoints
        {
            get => Options.IsByTwoPoints;
            set
            {
                Options.IsByTwoPoints = value;
                OnPropertyChanged(nameof(IsByTwoPoints));
                if (value)
                {
                    IsResetCommand = true;
                    SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, 27);
                }
            }
        }

        private string _Prompt;
        public string Prompt
        {
            get => _Prompt;
            set
            {
                _Prompt = value;
                OnPropertyChanged(nameof(Prompt));
            }
        }
        private bool _IsResetCommand = false;
        public bool IsResetCommand
        {
            get => _IsResetCommand;
            set
            {
                _IsResetCommand = value;
                // Setting true also refreshes Prompt, while setting false leaves it unchanged.
                if (value)
                {
                    Prompt = GetPrompt();
                }
            }
        }

        public bool IsCancel { get; set; } = false;
        public string GetPrompt()
        {
            // The text is the same for every mode.
            return "Pick start point";
        }
        #region Command

        public ICommand CMD_Apply { get; set; }
        public ICommand CMD_Cancel { get; set; }

        #endregion
        /// <summary>
        /// Saves the settings before sending the same key as Apply and Cancel.
        /// </summary>
        public void Dispose()
        {
            savedSetting?.Save();
            SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, 27);
        }
    }
}
