/*
 * View model for the options dialog used when draping a floor or roof onto a base element. Its
 * properties read and write a persisted settings object directly and convert lengths between
 * internal and display units. Several setters clamp or replace out-of-range lengths before storing
 * them. The offered drape methods start as the two topography methods, and SetDrapingMethod widens
 * them to four when the base is not a topography surface. CMD_OK saves and closes with true, and
 * CMD_Cancel closes with false without saving itself.
 */
using System;
using System.Collections.Generic;

using System.Windows;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using DA.Common;
using DA.Common.SavedSettings;

using Landscape.Common;

namespace Landscape.FloorByTopo.UI
{
    public class DrapeSlabToElementWindowVM : BaseViewModel, IDisposable
    {
        #region Fields
        private ExternalCommandData _commandData;
        private Document _doc;
        private readonly UnitConverter uConvert;
        private UIDocument _uidoc;

        /// <summary>
        /// Every option property stores into Instance; nothing persists until Save runs in CMD_OK
        /// or Dispose.
        /// </summary>
        private SavedSettingsFile<DrapeSlabToElementSettings> settings = new SavedSettingsFile<DrapeSlabToElementSettings>("Site Modeller Pro", null, null);

        public string LengthUnitSymbol
        {
            get
            {
                return uConvert.LengthUnitSymbol;
            }
        }

        /// <summary>
        /// Bound list of choices for ElevationMethod; it is replaced rather than edited, so each
        /// swap raises one change notification.
        /// </summary>
        public List<SlabDrapeMethodEnum> AllMethods { get => _AllMethods; set { _AllMethods = value; OnPropertyChanged(nameof(AllMethods)); } }

        public SlabDrapeMethodEnum ElevationMethod
        {
            get
            {
                return settings.Instance.ElevationMethod;
            }
            set
            {
                settings.Instance.ElevationMethod = value;

                OnPropertyChanged(nameof(ElevationMethod));
            }
        }

        public double Offset
        {
            get
            {
                return uConvert.LengthFromInternal(settings.Instance.Offset);
            }
            set
            {

                settings.Instance.Offset = uConvert.LengthToInternal(value);

                OnPropertyChanged(nameof(Offset));
            }
        }

        public double MinPointDistance
        {
            get
            {
                return uConvert.LengthFromInternal(settings.Instance.MinPointDistance);
            }
            set
            {
                // The typed value is converted to internal units and then clamped to the range
                // 0.0026 to 17.0 in those units. For example, an internal result of 20.0 is stored
                // as 17.0, and the getter reports 17.0 converted back to display units.
                settings.Instance.MinPointDistance = uConvert.LengthToInternal(value);

                if (settings.Instance.MinPointDistance < 0.0026)
                {
                    settings.Instance.MinPointDistance = 0.0026;
                }
                if (settings.Instance.MinPointDistance > 17.0)
                {
                    settings.Instance.MinPointDistance = 17.0;
                }


                OnPropertyChanged(nameof(MinPointDistance));
            }
        }

        public double MaxSnappingDistance
        {
            get
            {
                return uConvert.LengthFromInternal(settings.Instance.MaxSnappingDistance);
            }
            set
            {
                // The sign is dropped before conversion, so -5 is stored like 5; only the upper
                // bound of 329.0 internal units applies, and zero is kept.
                settings.Instance.MaxSnappingDistance = uConvert.LengthToInternal(Math.Abs(value));

                if (settings.Instance.MaxSnappingDistance > 329.0)
                {
                    settings.Instance.MaxSnappingDistance = 329.0;
                }

                OnPropertyChanged(nameof(MaxSnappingDistance));
            }
        }

        public bool IsAdditionalPointOnLine
        {
            get
            {
                return settings.Instance.IsAdditionalPointOnLine;
            }

            set
            {
                settings.Instance.IsAdditionalPointOnLine = value;

                OnPropertyChanged(nameof(IsAdditionalPointOnLine));
            }
        }

        public double PointSpacingOnLine
        {
            get
            {
                return uConvert.LengthFromInternal(settings.Instance.PointSpacingOnLine);
            }
            set
            {
                settings.Instance.PointSpacingOnLine = uConvert.LengthToInternal(value);

                // Values below 0.0078 internal units are not raised to that threshold but reset to
                // 30 / 304.8, about 0.0984; PointSpacingOnCurve follows the same rule.
                if (settings.Instance.PointSpacingOnLine < 0.0078)
                {
                    settings.Instance.PointSpacingOnLine = 30 / 304.8;
                }

                OnPropertyChanged(nameof(PointSpacingOnLine));
            }
        }

        public bool IsAdditionalPointOnCurve
        {
            get
            {
                return settings.Instance.IsAdditionalPointOnCurve;
            }

            set
            {
                settings.Instance.IsAdditionalPointOnCurve = value;

                OnPropertyChanged(nameof(IsAdditionalPointOnCurve));
            }
        }

        public double PointSpacingOnCurve
        {
            get
            {
                return uConvert.LengthFromInternal(settings.Instance.PointSpacingOnCurve);
            }
            set
            {
                settings.Instance.PointSpacingOnCurve = uConvert.LengthToInternal(value);

                if (settings.Instance.PointSpacingOnCurve < 0.0078)
                {
                    settings.Instance.PointSpacingOnCurve = 30 / 304.8;
                }

                OnPropertyChanged(nameof(PointSpacingOnCurve));
            }
        }

        public bool IsAddOnBoundary
        {
            get
            {
                return settings.Instance.IsAddOnBoundary;
            }

            set
            {
                settings.Instance.IsAddOnBoundary = value;

                OnPropertyChanged(nameof(IsAddOnBoundary));
            }
        }

        public bool IsAddInside
        {
            get
            {
                return settings.Instance.IsAddInside;
            }

            set
            {
                settings.Instance.IsAddInside = value;

                OnPropertyChanged(nameof(IsAddInside));
            }
        }

        public bool IsAddSplitLine
        {
            get
            {
                return settings.Instance.IsAddSplitLine;
            }
            set
            {
                settings.Instance.IsAddSplitLine = value;

                OnPropertyChanged(nameof(IsAddSplitLine));
            }
        }

        public bool IsResetShape
        {
            get
            {
                return settings.Instance.IsResetShape;
            }
            set
            {
                settings.Instance.IsResetShape = value;

                OnPropertyChanged(nameof(IsResetShape));
                // ResetShapeWarningVisibility is derived from this flag and has no setter, so its
                // change must be raised here for the binding to refresh.
                OnPropertyChanged(nameof(ResetShapeWarningVisibility));
            }
        }

        /// <summary>
        /// Hidden when IsResetShape is true and Visible otherwise, so the warning shows only while
        /// IsResetShape is false.
        /// </summary>
        public Visibility ResetShapeWarningVisibility
        {
            get
            {
                return IsResetShape ? Visibility.Hidden : Visibility.Visible;
            }
        }
        #endregion
        #region Commands
        public System.Windows.Input.ICommand CMD_OK { get; set; }
        public System.Windows.Input.ICommand CMD_Cancel { get; set; }
        #endregion

        /// <summary>
        /// Assigned first in the constructor from TopoMethods.
        /// </summary>
        private List<SlabDrapeMethodEnum> _AllMethods;

        /// <summary>
        /// Offered when the base is any element other than a topography surface; TopoMethods is the
        /// two-item subset used for topography.
        /// </summary>
        private SlabDrapeMethodEnum[] OtherElementMethods = new SlabDrapeMethodEnum[]
        {
            SlabDrapeMethodEnum.TopToTop,
            SlabDrapeMethodEnum.BottomToTop,
            SlabDrapeMethodEnum.TopToBottom,
            SlabDrapeMethodEnum.BottomToBottom
        };
        private SlabDrapeMethodEnum[] TopoMethods = new SlabDrapeMethodEnum[]
        {
            SlabDrapeMethodEnum.TopToTop,
            SlabDrapeMethodEnum.BottomToTop
        };

        [Obsolete("Do not use this")]
        public DrapeSlabToElementWindowVM() { }

        public DrapeSlabToElementWindowVM(ExternalCommandData commandData)
        {
            this._commandData = commandData;
            _uidoc = _commandData.Application.ActiveUIDocument;
            _doc = _uidoc.Document;

            uConvert = new UnitConverter(_commandData.Application);

            // A new list is built so the bound collection is separate from the template array.
            AllMethods = new List<SlabDrapeMethodEnum>(TopoMethods);

            this.CMD_OK =
               new RelayCommand<System.Windows.Window>(p => p != null, p =>
               {
                   settings.Save();

                   p.DialogResult = true;

                   p.Close();
               });

            // Cancel does not save, but if the window disposes this view model when it closes,
            // Dispose saves the edits anyway.
            this.CMD_Cancel =
                new RelayCommand<System.Windows.Window>(p => p != null, p =>
                {
                    p.DialogResult = false;

                    p.Close();
                });
        }

        /// <summary>
        /// A TopographySurface gets TopoMethods, and anything else, including null, gets
        /// OtherElementMethods. A fresh list is assigned through AllMethods so the binding is
        /// notified.
        /// </summary>
        public void SetDrapingMethod(Element triangulatableBase)
        {
            AllMethods = new List<SlabDrapeMethodEnum>(
                    (
                    (triangulatableBase is Autodesk.Revit.DB.Architecture.TopographySurface) ? TopoMethods : OtherElementMethods)
                    );
        }

        public void Dispose()
        {
            settings?.Save();
        }
    }
}
