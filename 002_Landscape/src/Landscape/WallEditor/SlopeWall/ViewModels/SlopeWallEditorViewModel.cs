/*
 * A WPF view model for editing the top and bottom elevation profiles of a set of Revit walls held
 * by a WallProfilesManager. The manager's point events choose the active point and its Index. The
 * view model shows that point's elevation, station and neighbouring slopes in display units
 * through IUnitConverter. Elevations are stored against the internal origin and shown against the
 * base chosen in Settings.ElevationBase. Settings come from a SavedSettingsFile and are written
 * only by the OK command. Each workflow command records an ActionType and then sends key code 27
 * to the Revit main window.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DA.Common.SavedSettings;
using ZENBERA.Revit;
using Landscape.Common;
using Landscape.WallEditor.SlopeWall.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Landscape.WallEditor.SlopeWall.ViewModels
{
    internal partial class SlopeWallEditorViewModel : ObservableObject,IDisposable
    {
        private readonly UIApplication uiApplication;
        private readonly IUnitConverter uConvert;

        /// <summary>
        /// Settings returns this file's Instance. Every edit made through ElevationBase,
        /// ProfileEditMode or VerticalOffset therefore goes into that object, and reaches disk only
        /// when OK calls Save.
        /// </summary>
        private readonly SavedSettingsFile<SlopeWallSettings> savedSetting= new ("Site Modeller Pro");
        public SlopeWallSettings Settings => savedSetting.Instance;
        /// <summary>
        /// Holds every BasePointTypeEnum value, so a choice list can offer all elevation bases.
        /// </summary>
        public List<BasePointTypeEnum> AllElevationBases { get; set; } = Enum.GetValues(typeof(BasePointTypeEnum)).Cast<BasePointTypeEnum>().ToList();
        public WallProfilesManager WallProfilesManager => wallProfilesManager;

        private readonly WallProfilesManager wallProfilesManager;

        public SlopeWallEditorViewModel(UIApplication uiApplication, IUnitConverter uConvert, WallProfilesManager wallProfilesManager)
        {
            this.uiApplication = uiApplication;
            this.uConvert = uConvert;
            this.wallProfilesManager = wallProfilesManager;
            // Both events go to one handler, so a clicked point and a changed point each become
            // the active point and refresh every binding.
            this.wallProfilesManager.PointClicked += WallProfilesManager_PointClicked;
            this.wallProfilesManager.PointChanged += WallProfilesManager_PointClicked;
            // The top profile is disabled when any wall reports WALL_TOP_IS_ATTACHED as 1, and
            // a missing parameter counts as not attached.
            IsEnableTopProfile = !wallProfilesManager.Walls.Any(x => x.get_Parameter(BuiltInParameter.WALL_TOP_IS_ATTACHED)?.AsInteger() == 1);
            // The bottom profile is disabled when any wall reports WALL_BOTTOM_IS_ATTACHED as 1, and
            // a missing parameter counts as not attached.
            IsEnableBottomProfile = !wallProfilesManager.Walls.Any(x => x.get_Parameter(BuiltInParameter.WALL_BOTTOM_IS_ATTACHED)?.AsInteger() == 1);
        }

        /// <summary>
        /// Read again on each use, so it follows whichever document is active at that moment.
        /// </summary>
        private Document document => uiApplication.ActiveUIDocument.Document;

        /// <summary>
        /// Set by the commands below and raises no change notification.
        /// </summary>
        public ActionTypeEnum ActionType { get; set; }

        /// <summary>
        /// Index is set before ActivePoint. The ActivePoint setter refreshes all bindings, and the
        /// slope getters read Index during that refresh. The point is searched only in the profile
        /// it claims to belong to.
        /// </summary>
        private void WallProfilesManager_PointClicked(WallProfilePoint point)
        {
            Index = point.IsInTopProfile
                ? wallProfilesManager.TopProfile.Points.IndexOf(point)
                : wallProfilesManager.BottomProfile.Points.IndexOf(point);
            ActivePoint = point;
        }

        private void NotifyAllProperty()
        {
            // A null property name tells WPF that every property changed, so computed flags such
            // as IsCanDeletePoint are re-read as well.
            OnPropertyChanged((string)null);
        }

        /// <summary>
        /// Position of ActivePoint in its own profile's Points list. It raises no notification and
        /// is refreshed together with ActivePoint.
        /// </summary>
        public int Index { get; set; }

        public bool IsPointActive => ActivePoint != null;
        /// <summary>
        /// Mirrors the checks in DeletePoint, so the delete control is enabled only when the
        /// command would succeed.
        /// </summary>
        public bool IsCanDeletePoint => ActivePoint != null && !ActivePoint.IsStartPoint && !ActivePoint.IsEndPoint;
        public bool DistanceFromStartEnable => ActivePoint != null && !ActivePoint.IsStartPoint && !ActivePoint.IsEndPoint;
        public bool BackwardSlopeEnable => ActivePoint != null && !ActivePoint.IsStartPoint;
        public bool ForwardSlopeEnable => ActivePoint != null && !ActivePoint.IsEndPoint;
        /// <summary>
        /// Fixed in the constructor from the walls' attachment parameters and never changes
        /// afterwards.
        /// </summary>
        public bool IsEnableTopProfile { get; }
        public bool IsEnableBottomProfile { get; }
        public bool IsEnableBothProfiles => IsEnableTopProfile && IsEnableBottomProfile;


        private WallProfilePoint _ActivePoint;

        public WallProfilePoint ActivePoint
        {
            get => _ActivePoint;
            set
            {
                // Almost every displayed value depends on the active point, so all of them are
                // refreshed at once, including when the point is cleared to null.
                _ActivePoint = value;
                NotifyAllProperty();
            }
        }




        public double? Elevation
        {
            get
            {
                if (ActivePoint == null)
                {
                    return null;
                }
                // In Internal mode the stored elevation is shown as is. Otherwise
                // GetActualElevation shifts it, with true selecting the shared base and false the
                // project base. The result is then converted to display units.
                var internalElevation = Settings.ElevationBase == BasePointTypeEnum.Internal
                    ? ActivePoint.Elevation
                    : document.GetActualElevation(ActivePoint.Elevation,
                        Settings.ElevationBase == BasePointTypeEnum.Shared);
                return uConvert.LengthFromInternal(internalElevation);
            }
            set
            {
                if (ActivePoint == null || !value.HasValue)
                {
                    return;
                }
                // The setter undoes the getter in reverse order: it converts display units to
                // internal units first, then removes the base shift. This keeps
                // ActivePoint.Elevation relative to the internal origin.
                var internalElevation = uConvert.LengthToInternal(value.Value);
                ActivePoint.Elevation = Settings.ElevationBase == BasePointTypeEnum.Internal
                    ? internalElevation
                    : document.GetInternalElevation(internalElevation, Settings.ElevationBase == BasePointTypeEnum.Shared);
                OnPropertyChanged(nameof(Elevation));
            }
        }

        public double? Station
        {
            get
            {

                if (ActivePoint == null)
                {
                    return null;
                }
                // Station gets only a unit conversion and no base-point shift.
                return uConvert.LengthFromInternal(ActivePoint.Station);
            }
            set
            {
                if (ActivePoint == null || !value.HasValue)
                {
                    return;
                }
                ActivePoint.Station = uConvert.LengthToInternal(value.Value);
                OnPropertyChanged(nameof(Station));
            }
        }

        public double VerticalOffset
        {
            get => uConvert.LengthFromInternal(Settings.VerticalOffset);
            // SetProperty writes the converted internal value straight into the Settings field,
            // and raises VerticalOffset only if the value actually changed.
            set=>SetProperty(ref Settings.VerticalOffset, uConvert.LengthToInternal( value));
        }

        public double? BackwardSlope
        {
            get
            {
                // There is no previous point for the start point or for index 0, and Index - 1
                // would fall outside the list.
                if (ActivePoint == null || ActivePoint.IsStartPoint || Index == 0)
                {
                    return null;
                }
                var profile = ActivePoint.IsInTopProfile ? wallProfilesManager.TopProfile : wallProfilesManager.BottomProfile;
                var prePoint = profile.Points[Index - 1];
                // Points at almost the same station would give a near-zero divisor, so no slope is
                // reported.
                if (prePoint.Station.IsAlmostEqual(ActivePoint.Station))
                {
                    return null;
                }
                // The percentage is positive when the active point is lower than the previous one.
                // Example: previous elevation 10, active elevation 9, stations 0 and 20 gives (10
                // - 9) / 20 * 100 = 5.
                return (prePoint.Elevation - ActivePoint.Elevation) / Math.Abs(prePoint.Station - ActivePoint.Station)* 100;
            }

            set
            {
                if (ActivePoint == null || ActivePoint.IsStartPoint || Index == 0 || !value.HasValue)
                {
                    return;
                }

                var profile = ActivePoint.IsInTopProfile ? wallProfilesManager.TopProfile : wallProfilesManager.BottomProfile;
                var prePoint = profile.Points[Index - 1];
                if (prePoint.Station.IsAlmostEqual(ActivePoint.Station))
                {
                    return;
                }

                // Solves the getter's formula for the active elevation. With slope 5, previous
                // elevation 10 and distance 20: 10 - 5 / 100 * 20 = 9, which reads back as 5.
                ActivePoint.Elevation = prePoint.Elevation - value.Value / 100  * Math.Abs(ActivePoint.Station - prePoint.Station);
            }
        }
        public double? ForwardSlope
        {
            get
            {
                if (ActivePoint == null || ActivePoint.IsEndPoint)
                {
                    return null;
                }
                var profile = ActivePoint.IsInTopProfile ? wallProfilesManager.TopProfile : wallProfilesManager.BottomProfile;
                // Also guards the last list position when IsEndPoint is false, so Index + 1 stays
                // inside the list.
                if (Index >= profile.Points.Count-1)
                {
                    return null;
                }
                var nextPoint = profile.Points[Index + 1];
                if (nextPoint.Station.IsAlmostEqual(ActivePoint.Station))
                {
                    return null;
                }
                // The percentage is positive when the next point is higher. Example: active
                // elevation 9, next elevation 11, distance 10 gives (11 - 9) / 10 * 100 = 20.
                return (nextPoint.Elevation - ActivePoint.Elevation) / Math.Abs(nextPoint.Station - ActivePoint.Station) * 100;
            }

            set
            {
                if (ActivePoint == null || ActivePoint.IsEndPoint || !value.HasValue)
                {
                    return;
                }
                var profile = ActivePoint.IsInTopProfile ? wallProfilesManager.TopProfile : wallProfilesManager.BottomProfile;
                if (Index >= profile.Points.Count - 1)
                {
                    return;
                }
                var nextPoint = profile.Points[Index+1];
                if (nextPoint.Station.IsAlmostEqual(ActivePoint.Station))
                {
                    return;
                }

                // Inverse of the getter. With slope 20, next elevation 11 and distance 10: 11 -
                // 0.2 * 10 = 9.
                ActivePoint.Elevation = nextPoint.Elevation - value.Value/100 * Math.Abs(ActivePoint.Station - nextPoint.Station);
            }
        }


        public ProfileEditModeEnum ProfileEditMode
        {
            get => Settings.ProfileEditMode;
            set
            {
                // The selection is cleared first, so no point stays active across a mode switch.
                // The new mode then goes into Settings and into the manager, keeping the two in
                // step.
                ActivePoint = null;
                Settings.ProfileEditMode = value;
                wallProfilesManager.ProfileEditMode = value;
                NotifyAllProperty();
            }
        }

        public bool IsEditTopProfile
        {
            get => ProfileEditMode == ProfileEditModeEnum.TopProfile;
            set
            {
                // Radio-button style: only true switches the mode. A false value is ignored,
                // because the option being turned on sets the new mode itself.
                if (value)
                {
                    ProfileEditMode = ProfileEditModeEnum.TopProfile;
                }
            }
        }
        public bool IsEditBottomProfile
        {
            get => ProfileEditMode == ProfileEditModeEnum.BottomProfile;
            set
            {
                if (value)
                {
                    ProfileEditMode = ProfileEditModeEnum.BottomProfile;
                }
            }
        }
        public bool IsEditBothProfiles
        {
            get => ProfileEditMode == ProfileEditModeEnum.Both;
            set
            {
                if (value)
                {
                    ProfileEditMode = ProfileEditModeEnum.Both;
                }
            }
        }
        /// <summary>
        /// Top points can be added in the Top and Both modes, and bottom points in the Bottom and
        /// Both modes.
        /// </summary>
        public bool IsCanAddTopPoint => ProfileEditMode != ProfileEditModeEnum.BottomProfile;
        public bool IsCanAddBottomPoint => ProfileEditMode != ProfileEditModeEnum.TopProfile;

        public bool IsSharedCoordinate
        {
            get => Settings.ElevationBase == BasePointTypeEnum.Shared;
            set
            {
                if (value)
                {
                    // Every shown elevation depends on the base, so all bindings are refreshed.
                    // Nothing is stored until OK saves the settings.
                    Settings.ElevationBase = BasePointTypeEnum.Shared;
                    NotifyAllProperty();
                    
                }
            }
        }
        public bool IsProjectCoordinate
        {
            get => Settings.ElevationBase == BasePointTypeEnum.Project;
            set
            {
                if (value)
                {
                    Settings.ElevationBase = BasePointTypeEnum.Project;
                    NotifyAllProperty();
                }
            }
        }
        public bool IsInternalCoordinate

        {
            get => Settings.ElevationBase == BasePointTypeEnum.Internal;
            set
            {
                if (value)
                {
                    Settings.ElevationBase = BasePointTypeEnum.Internal;
                    NotifyAllProperty();
                }
            }
        }
        public string LengthUnitSymbol => uConvert.LengthUnitSymbol;

        /*************************************
        * AddPoint Command
        *************************************/
        [RelayCommand]
        private void AddTopPoint()
        {
            // Only records the requested action and sends key code 27. No point is added here.
            ActionType = ActionTypeEnum.AddTopPoint;
            SendKey.Send(ComponentManager.ApplicationWindow, 27);
        }
        /*************************************
        * AddPoint Command
        *************************************/
        [RelayCommand]
        private void AddBottomPoint()
        {
            ActionType = ActionTypeEnum.AddBottomPoint;
            SendKey.Send(ComponentManager.ApplicationWindow, 27);
        }
        /*************************************
        * DeletePoint Command
        *************************************/
        [RelayCommand]
        private void DeletePoint()
        {
            if (ActivePoint == null)
            {
                // The same conditions as IsCanDeletePoint, reported with a message box.
                MessageBox.Show("Please select point to delete", "Info", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (ActivePoint.IsStartPoint || ActivePoint.IsEndPoint)
            {
                MessageBox.Show("Can not delete start point and end point", "Info", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The point is removed from the manager first, and the now-removed selection is then
            // cleared, which refreshes all bindings.
            wallProfilesManager.RemovePoint(ActivePoint);
            ActivePoint = null;
        }
        /*************************************
        * Reference Command
        *************************************/
        [RelayCommand]
        private void ReferenceElevation()
        {
            ActionType = ActionTypeEnum.RefElevation;
            SendKey.Send(ComponentManager.ApplicationWindow, 27);
        }
        /*************************************
        * ReferenceLocation Command
        *************************************/
        [RelayCommand]
        void ReferenceLocation()
        {
            ActionType = ActionTypeEnum.RefLocation;
            SendKey.Send(ComponentManager.ApplicationWindow, 27);
        }


        /*************************************
        * OK Completed
        *************************************/
        [RelayCommand]
        private void OK()
        {
            // Settings are saved only here, before the OK action is recorded. Cancel and Dispose
            // leave the saved file unchanged.
            savedSetting.Save();
            ActionType = ActionTypeEnum.OK;
            SendKey.Send(ComponentManager.ApplicationWindow, 27);
        }
        /*************************************
        * Cancel Command
        *************************************/
        [RelayCommand]
        void Cancel()
        {
            ActionType = ActionTypeEnum.Cancel;
            SendKey.Send(ComponentManager.ApplicationWindow, 27);
        }

        public void Dispose()
        {
            // Disposing signals the same way as Cancel.
            ActionType = ActionTypeEnum.Cancel;
            SendKey.Send(ComponentManager.ApplicationWindow, 27);
        }

        /// <summary>
        /// A disabled top profile forces Bottom mode, otherwise a disabled bottom profile forces
        /// Top mode, otherwise the saved mode is restored. If both profiles are disabled, the first
        /// check wins and Bottom is chosen. Reassigning the saved mode still runs the setter, which
        /// clears ActivePoint and pushes the mode to the manager.
        /// </summary>
        public void ReEvaluateProfileEditMode()
        {
            if(!IsEnableTopProfile)
            {
                ProfileEditMode = ProfileEditModeEnum.BottomProfile;
                return;
            }
            if (!IsEnableBottomProfile)
            {
                ProfileEditMode = ProfileEditModeEnum.TopProfile;
                return;
            }
            ProfileEditMode = Settings.ProfileEditMode;
        }
    }
}
