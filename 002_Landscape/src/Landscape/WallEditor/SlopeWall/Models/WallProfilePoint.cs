/*
 * Wraps one movable grip that slides along a polycurve and moves vertically, and presents it as a
 * profile point with an elevation and a station (distance along the curve). Points flagged as
 * start or end are pinned to curve parameter 0 or 1, so station changes to them are ignored. Grip
 * events are re-raised with this point as the sender, so listeners never deal with the grip
 * itself. Dispose detaches those handlers before disposing the grip.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZENBERA.Revit.ObjectGrips;
using System;
using WinGeom = System.Windows;

namespace Landscape.WallEditor.SlopeWall.Models
{
    internal partial class WallProfilePoint : ObservableObject, IDisposable
    {
        private CombinedPolyCurveAndVerticalGrip grip;
        public bool IsDragging => grip.IsDragging;
        public double Elevation
        {
            get => grip.Elevation;
            set
            {
                // Changes within tolerance are dropped so the grip is not moved, and its change
                // event is not raised, for rounding noise.
                if (value.IsAlmostEqual(grip.Elevation))
                    return;

                grip.Elevation = value;
            }
        }

        public double Station
        {
            // Start and end points report 0 and the full length without reading the grip
            // parameter; otherwise the normalized parameter is scaled, e.g. 0.25 on a 40 ft curve
            // gives station 10.
            get => (IsStartPoint ? 0 : IsEndPoint ? 1 : grip.NormalizedParameter.Value) * polycurve.Length;
            set
            {
                if (IsStartPoint || IsEndPoint)
                    return;

                // The station is turned back into a normalized parameter (10 on a 40 ft curve
                // gives 0.25); the change is skipped when the grip has no parameter yet.
                var newNormalizedParam = value / grip.Polycurve.Length;
                if (grip.NormalizedParameter == null)
                    return;

                if (newNormalizedParam.IsAlmostEqual(grip.NormalizedParameter.Value))
                    return;

                grip.NormalizedParameter = newNormalizedParam;
            }
        }

        public Autodesk.Revit.DB.XYZ Location => grip.CurrentLocation;
        private readonly PolyCurve polycurve;

        /// <summary>
        /// Builds the position from the polycurve instead of the grip, using the exact ends for
        /// start and end points, then applies this point's elevation.
        /// </summary>
        public Autodesk.Revit.DB.XYZ GetLocation()
            => (IsStartPoint ? polycurve.StartPoint : IsEndPoint ? polycurve.EndPoint : polycurve.Evaluate(grip.NormalizedParameter.Value, true))
                .ChangeElevation(Elevation);

        [ObservableProperty]
        private bool _IsEndPoint;
        [ObservableProperty]
        private bool _IsStartPoint;

        /// <summary>
        /// Set only in the constructor; it tells the manager which profile to validate and redraw
        /// when this point changes.
        /// </summary>
        private bool _IsInTopProfile;
        public bool IsInTopProfile
        {
            get => _IsInTopProfile;
            private set => SetProperty(ref _IsInTopProfile, value);
        }

        /// <summary>
        /// These are raised from the matching grip events with this point as the argument.
        /// </summary>
        public event WallProfilePointChangedEventHandler ProfilePointChanged;
        public event WallProfilePointChangedEventHandler FinishedDragging;
        public event WallProfilePointChangedEventHandler MouseClicked;

        public WallProfilePoint
            (ZENBERA.Revit.TransientGraphics.TransientGraphicsManager transientGraphicsManager, GripManager gripManager,
             PolyCurve polycurve, bool isTopProfile, double elevation, double normParam, double? polycurveGripVerticalOffset, bool isVisible)
        {
            this.polycurve = polycurve;
            IsInTopProfile = isTopProfile;

            grip = new CombinedPolyCurveAndVerticalGrip(transientGraphicsManager, gripManager,
                                                        polycurve, isTopProfile, elevation, normParam, polycurveGripVerticalOffset, isVisible);

            grip.ValueChanged += Grip_ValueChanged;
            grip.FinishedDragging += Grip_FinishedDragging;
            grip.MouseClicked += Grip_MouseClicked;
        }

        private void Grip_MouseClicked(CombinedPolyCurveAndVerticalGrip grip)
            => MouseClicked?.Invoke(this);

        private void Grip_FinishedDragging(CombinedPolyCurveAndVerticalGrip grip)
            => FinishedDragging?.Invoke(this);

        private void Grip_ValueChanged(CombinedPolyCurveAndVerticalGrip grip)
            => ProfilePointChanged?.Invoke(this);

        public void SetNewLocation(double elevation, double normalizedParameter, bool isTriggerEvent)
            => grip.SetNewLocation(elevation, normalizedParameter, isTriggerEvent);

        /// <summary>
        /// Handlers are removed first so the disposed grip cannot call back into this point.
        /// </summary>
        public void Dispose()
        {
            grip.ValueChanged -= Grip_ValueChanged;
            grip.FinishedDragging -= Grip_FinishedDragging;
            grip.MouseClicked -= Grip_MouseClicked;
            grip.Dispose();
        }
    }
}
