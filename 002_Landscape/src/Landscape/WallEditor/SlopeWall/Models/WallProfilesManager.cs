/*
 * Builds and keeps two editable profiles, top and bottom, along a polycurve taken from a set of
 * walls. Each profile is a list of WallProfilePoint grips ordered by station, and each is drawn as
 * transient curves under its own group id. The constructor only reads the curve, the initial
 * points and the saved edit mode; no profile exists until ProfileEditMode is assigned, and the
 * add, draw and dispose methods need it. When a grip moves, ProfilePointChanged clamps the station
 * to keep spacing from the curve ends and from neighbours. It also keeps the top at least
 * minStationDiff above the bottom, then writes the location back and redraws. The isUpdatingPoint
 * flag stops the echoed grip events from re-entering that handler.
 */
using Autodesk.Revit.DB;
using DA.Common.SavedSettings;
using ZENBERA.Revit.ObjectGrips;
using ZENBERA.Revit.TransientGraphics;
using Landscape.WallEditor.SlopeWall.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.WallEditor.SlopeWall.Models;

class WallProfilesManager : IDisposable
{
    /// <summary>
    /// Group ids passed to the transient graphics manager so each profile's curves can be removed
    /// and redrawn as a unit.
    /// </summary>
    private const string topProfileId = "{FC8381A5-E22E-4AA9-AAC8-D9190D454B20}";
    private const string bottomProfileId = "{214FEDFB-6797-4CF8-936E-89A79D04AFD1}";
    private const double minStationDiff = 0.13; // min station diff in feets - 1.5 inches -> 0.125 -> round it to 0.13
    /// <summary>
    /// The minimum spacing expressed as a curve parameter, e.g. 0.13 / 26 ft = 0.005.
    /// </summary>
    private readonly double minNormParamDiff;
    private readonly List<(double Elevation, double NormParam)> initialTopPoints;
    private readonly List<(double Elevation, double NormParam)> initialBottomPoints;
    /// <summary>
    /// True while ProfilePointChanged moves a point itself, so that the grip events this raises are
    /// ignored.
    /// </summary>
    private bool isUpdatingPoint;

    public PolyCurve PolyCurve { get; private set; }

    public readonly List<Wall> Walls;
    private readonly GripManager gripManager;
    private readonly TransientGraphicsManager transientGraphicsManager;

    private ProfileEditModeEnum _ProfileEditMode;
    public ProfileEditModeEnum ProfileEditMode { get => _ProfileEditMode; set => SetProfileEditMode(value); }

    public WallProfile TopProfile { get; private set; }
    public WallProfile BottomProfile { get; private set; }
    private const double gripOffset = 0;

    public event WallProfilePointEventHandler PointClicked;
    public event WallProfilePointEventHandler PointChanged;

    public WallProfilesManager
        (List<Wall> walls, GripManager gripManager, TransientGraphicsManager transientGraphicsManager)
    {
        Walls = walls;
        this.gripManager = gripManager;
        this.transientGraphicsManager = transientGraphicsManager;
        WallProfileService.GetProfiles(walls, out var polyCurve, out var topPoints, out var bottomPoints);

        PolyCurve = polyCurve;
        this.minNormParamDiff = minStationDiff / PolyCurve.Length;
        this.initialTopPoints = topPoints;
        this.initialBottomPoints = bottomPoints;

        // Only the field is set here, bypassing SetProfileEditMode, so no profiles are built yet.
        _ProfileEditMode = new SavedSettingsFile<SlopeWallSettings>("Site Modeller Pro", null, null).Instance.ProfileEditMode;
    }

    private void SetProfileEditMode(ProfileEditModeEnum newMode)
    {
        // _ProfileEditMode still holds the old mode inside this switch. It decides whether the
        // profile being shown must be rebuilt as visible, which happens when it was hidden before
        // or does not exist yet.
        switch (newMode)
        {
            case ProfileEditModeEnum.TopProfile:
                {
                    // In single-profile modes the other profile is rebuilt without visible grips
                    // and its curves are removed.
                    transientGraphicsManager.RemoveGroup(connectingLinesGroupId);
                    transientGraphicsManager.RemoveGroup(bottomProfileId);
                    BottomProfile?.Dispose();
                    BottomProfile = CreateProfile(initialBottomPoints, false, false);
                    if (_ProfileEditMode == ProfileEditModeEnum.BottomProfile || TopProfile == null)
                    {
                        TopProfile?.Dispose();
                        TopProfile = CreateProfile(initialTopPoints, true, true);
                        DrawTopProfile();
                    }
                }
                break;
            case ProfileEditModeEnum.BottomProfile:
                {
                    transientGraphicsManager.RemoveGroup(connectingLinesGroupId);
                    transientGraphicsManager.RemoveGroup(topProfileId);
                    TopProfile?.Dispose();
                    TopProfile = CreateProfile(initialTopPoints, true, false);
                    if (_ProfileEditMode == ProfileEditModeEnum.TopProfile || BottomProfile == null)
                    {
                        BottomProfile?.Dispose();
                        BottomProfile = CreateProfile(initialBottomPoints, false, true);
                        DrawBottomProfile();
                    }
                }
                break;
            case ProfileEditModeEnum.Both:
            default:
                {
                    // Switching to Both rebuilds only whichever profile was hidden; coming from
                    // Both again changes nothing but the drawing.
                    if (_ProfileEditMode == ProfileEditModeEnum.BottomProfile || TopProfile == null)
                    {
                        TopProfile?.Dispose();
                        TopProfile = CreateProfile(initialTopPoints, true, true);
                        DrawTopProfile();
                    }
                    if (_ProfileEditMode == ProfileEditModeEnum.TopProfile || BottomProfile == null)
                    {
                        BottomProfile?.Dispose();
                        BottomProfile = CreateProfile(initialBottomPoints, false, true);
                        DrawBottomProfile();
                    }
                    DrawTopProfile();
                    DrawBottomProfile();
                }
                break;
        }

        // The new mode is stored before the connecting lines are drawn, because
        // DrawConnectingLines returns early unless the mode is Both.
        _ProfileEditMode = newMode;
        if (ProfileEditMode == ProfileEditModeEnum.Both)
            DrawConnectingLines();
    }

    /// <summary>
    /// Profiles are always rebuilt from the initial point lists, so a rebuild restores those points
    /// rather than keeping grips moved since.
    /// </summary>
    private WallProfile CreateProfile(List<(double Elevation, double NormParam)> points, bool isTop, bool isVisible)
    {
        var polycurveGripVerticalOffset = isTop ? -gripOffset : gripOffset;
        var profile = new WallProfile(PolyCurve);
        // This removes entries from the stored initial list itself, so the thinning persists for
        // later rebuilds.
        RemoveClosePoints(points);

        // first point
        var firstPoint = new WallProfilePoint(transientGraphicsManager, gripManager, PolyCurve, isTop, points[0].Elevation, 0, null, isVisible) { IsStartPoint = true };
        profile.Points.Add(firstPoint);

        // second point - make perpendicular in first point
        if (points[0].NormParam > this.minNormParamDiff)
        {
            var secondPoint = new WallProfilePoint(transientGraphicsManager, gripManager, PolyCurve, isTop, points[0].Elevation, points[0].NormParam, polycurveGripVerticalOffset, isVisible);
            profile.Points.Add(secondPoint);
        }

        // middle points - make perpendicular
        for (int i = 1; i < points.Count - 1; i++)
        {
            var middlePoint = new WallProfilePoint(transientGraphicsManager, gripManager, PolyCurve, isTop, points[i].Elevation, points[i].NormParam, polycurveGripVerticalOffset, isVisible);
            profile.Points.Add(middlePoint);
        }

        // last point - make perpendicular
        if (1 - points[points.Count - 1].NormParam > this.minNormParamDiff)
        {
            var beforeEndPoint = new WallProfilePoint(transientGraphicsManager, gripManager,
                            PolyCurve, isTop, points[points.Count - 1].Elevation, points[points.Count - 1].NormParam, polycurveGripVerticalOffset, isVisible);
            profile.Points.Add(beforeEndPoint);
        }
        // end point
        var lastPoint = new WallProfilePoint(transientGraphicsManager, gripManager,
                            PolyCurve, isTop, points[points.Count - 1].Elevation, 1, null, isVisible) { IsEndPoint = true };
        profile.Points.Add(lastPoint);

        profile.Points.ForEach(x => InitPointEvents(x));

        return profile;
    }

    /// <summary>
    /// Walks backwards so a removal never shifts an index still to be checked, and keeps the
    /// earlier point of each close pair. It assumes parameters are ascending; for example, with
    /// 0.100, 0.103, 0.200 and a minimum of 0.005, the 0.103 entry goes.
    /// </summary>
    private void RemoveClosePoints(List<(double Elevation, double NormParam)> points)
    {
        for (var i = points.Count - 1; i >= 1; i--)
        {
            if (points[i].NormParam - points[i - 1].NormParam < this.minNormParamDiff)
                points.RemoveAt(i);
        }
    }

    public void AddPoint(XYZ point)
    {
        // The point is moved to the curve's start elevation before projecting, so only its plan
        // position picks the station.
        PolyCurve.Project(point.ChangeElevation(PolyCurve.StartPoint.Z), out var _, out var prmtr);
        var station = prmtr * PolyCurve.Length;

        var elevation = point.Z;
        var topElevation = TopProfile.GetElevationAtStation(station);
        var bottomElevation = BottomProfile.GetElevationAtStation(station);
    }

    public WallProfilePoint AddTopProfilePoint(XYZ point)
    {
        PolyCurve.Project(point.ChangeElevation(PolyCurve.StartPoint.Z), out var _, out var prmtr);
        var station = prmtr * PolyCurve.Length;

        var elevation = point.Z;
        var newPoint = AddProfilePoint(elevation, station, true);
        DrawTopProfile();

        return newPoint;
    }

    public WallProfilePoint AddProfilePoint(double elevation, double station, bool isTopProfile)
    {
        var currentProfile = isTopProfile ? TopProfile : BottomProfile;
        // Rejects any station within minStationDiff of an existing point, which also keeps new
        // points off the start and end.
        if (currentProfile.Points.Any(x => x.Station.IsAlmostEqual(station, minStationDiff)))
            throw new Exception("Selected point is too close to existing point");

        // A top point is held at least minStationDiff above the bottom profile there, and a bottom
        // point at least that far below the top.
        elevation = isTopProfile ? Math.Max(elevation, BottomProfile.GetElevationAtStation(station) + minStationDiff)
                                 : Math.Min(elevation, TopProfile.GetElevationAtStation(station) - minStationDiff);

        // Searches back from the point before the end for the last point with a smaller station
        // and inserts after it, keeping stations ascending. With stations 0, 5, 12, 20 and a new
        // station of 8, index 1 matches and the point goes to index 2.
        for (var i = currentProfile.Points.Count - 2; i >= 0; i--)
        {
            var currentPoint = currentProfile.Points[i];
            if (currentPoint.Station < station)
            {
                var newPoint = new WallProfilePoint(transientGraphicsManager, gripManager, PolyCurve, isTopProfile,
                                        elevation, station / PolyCurve.Length, -gripOffset, true);
                currentProfile.Points.Insert(i + 1, newPoint);
                InitPointEvents(newPoint);

                return newPoint;
            }
        }

        throw new Exception("Can not add point to " + (isTopProfile ? "top" : "bottom") + " wall profile");
    }

    public WallProfilePoint AddBottomProfilePoint(XYZ point)
    {
        PolyCurve.Project(point.ChangeElevation(PolyCurve.StartPoint.Z), out var _, out var prmtr);
        var station = prmtr * PolyCurve.Length;

        var elevation = point.Z;
        var newPoint = AddProfilePoint(elevation, station, false);
        DrawBottomProfile();

        return newPoint;
    }

    public double GetClosestLocationStation(XYZ point)
    {
        PolyCurve.Project(point.ChangeElevation(PolyCurve.StartPoint.Z), out var _, out var prmtr);
        // The normalized parameter is scaled by the curve's XYLength here, not by Length as in the
        // add methods.
        return prmtr * PolyCurve.XYLength;
    }

    private void InitPointEvents(WallProfilePoint point)
    {
        point.ProfilePointChanged += ProfilePointChanged;
        point.FinishedDragging += Point_FinishedDragging;
        point.MouseClicked += Point_MouseClicked;
    }

    private void RemovePointEvents(WallProfilePoint point)
    {
        try
        {
            point.ProfilePointChanged -= ProfilePointChanged;
            point.FinishedDragging -= Point_FinishedDragging;
            point.MouseClicked -= Point_MouseClicked;
        }
        catch (Exception ex)
        {
            throw;
        }
    }

    private void Point_MouseClicked(WallProfilePoint point)
    {
        if (isUpdatingPoint)
            return;

        PointClicked?.Invoke(point);
    }

    /// <summary>
    /// The redraw waits until the drag ends, because ProfilePointChanged does not redraw while the
    /// grip is still dragging.
    /// </summary>
    private void Point_FinishedDragging(WallProfilePoint point)
    {
        if (isUpdatingPoint)
            return;

        if (point.IsInTopProfile)
        {
            DrawTopProfile();
        }
        else
        {
            DrawBottomProfile();
        }
    }

    private void ProfilePointChanged(WallProfilePoint point)
    {
        if (isUpdatingPoint)
            return;

        try
        {
            isUpdatingPoint = true;
            if (point.IsInTopProfile)
            {
                // Start and end points keep stations 0 and the full length; other points get a
                // station checked against their neighbours in the same profile.
                var station = point.IsStartPoint ? 0 :
                                    point.IsEndPoint ? PolyCurve.Length :
                                                ValidatePointStation(point, TopProfile);
                // The elevation is checked against the opposite profile at the final station.
                var elevation = ValidatePointElevation(point.Elevation, station, BottomProfile, true);

                // Passing true raises the grip's change event again; isUpdatingPoint makes that
                // echo return at once.
                point.SetNewLocation(elevation, station / PolyCurve.Length, true);
                // Reordering runs after the station may have moved the point past a neighbour.
                TopProfile.ReOrderPoint(point);
                if (!point.IsDragging)
                    DrawTopProfile();
            }
            else
            {
                var station = point.IsStartPoint ? 0 :
                                    point.IsEndPoint ? PolyCurve.Length :
                                                ValidatePointStation(point, BottomProfile);
                var elevation = ValidatePointElevation(point.Elevation, station, TopProfile, false);

                point.SetNewLocation(elevation, station / PolyCurve.Length, true);
                BottomProfile.ReOrderPoint(point);
                if (!point.IsDragging)
                    DrawBottomProfile();
            }

            PointChanged?.Invoke(point);
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            // The flag is cleared even when validation throws, otherwise every later grip event
            // would be ignored.
            isUpdatingPoint = false;
        }
    }

    private double ValidatePointElevation(double elevation, double station, WallProfile profile, bool isForTopPoint)
    {
        var profileElevation = profile.GetElevationAtStation(station);

        // For example, with the bottom at 100 at this station, a top point dragged to 99.5 becomes
        // 100.13.
        return isForTopPoint ? Math.Max(elevation, profileElevation + minStationDiff) :
                               Math.Min(elevation, profileElevation - minStationDiff);
    }

    private double ValidatePointStation(WallProfilePoint point, WallProfile profile)
    {
        var pointIndex = profile.Points.IndexOf(point);
        var station = point.Station;
        // Near the start, the station is set to minStationDiff and pushed past each crowding inner
        // point in turn. For example, 0.05 becomes 0.13, then 0.343 if an inner point sits at 0.2;
        // the loop stops at the first point not within minStationDiff.
        if (station < minStationDiff)
        {
            station = minStationDiff;
            for (var i = 1; i < profile.Points.Count - 1; i++)  // ignore start an end points
            {
                if (i == pointIndex) continue;

                if (!(Math.Abs(profile.Points[i].Station - station) < minStationDiff))
                    break;

                station = profile.Points[i].Station + minStationDiff + 0.013;
            }
        }
        else if (station > PolyCurve.Length - minStationDiff)
        {
            station = PolyCurve.Length - minStationDiff;
            for (var i = profile.Points.Count - 2; i >= 1; i--)   // ignore start an end points
            {
                if (i == pointIndex) continue;

                if (!(Math.Abs(profile.Points[i].Station - station) < minStationDiff))
                    break;

                station = profile.Points[i].Station - minStationDiff - 0.013;
            }
        }
        else
        {
            // The moved point is left out, so the gaps are between its would-be neighbours.
            var validIndexes = Enumerable.Range(0, profile.Points.Count).Where(x => x != pointIndex).ToArray();
            for (int i = 0; i < validIndexes.Length - 1; i++)
            {
                var prevStation = profile.Points[validIndexes[i]].Station;
                var nextStation = profile.Points[validIndexes[i + 1]].Station;
                if (station >= prevStation && station <= nextStation)
                {
                    // A station too close to a neighbour is moved to just past the spacing but
                    // never beyond the gap midpoint. For example, with neighbours 10 and 10.2 and
                    // station 10.05, min(10.143, 10.1) gives 10.1.
                    var middleStation = (prevStation + nextStation) / 2;
                    if (station - prevStation < minStationDiff)
                    {
                        station = Math.Min(prevStation + minStationDiff + 0.013, middleStation);
                        break;
                    }
                    else if (nextStation - station < minStationDiff)
                    {
                        station = Math.Max(nextStation - minStationDiff - 0.013, middleStation);
                        break;
                    }
                    // Only the first gap containing the station is checked; a station within
                    // spacing of neither neighbour stays as it is.
                    break;
                }
            }
        }

        return station;
    }

    public void RemovePoint(WallProfilePoint point)
    {
        // The point is removed from the profile it belongs to and only that profile is redrawn,
        // before its handlers are detached and its grip disposed.
        if (point.IsInTopProfile)
        {
            TopProfile.Points.Remove(point);
            DrawTopProfile();
        }
        else
        {
            BottomProfile.Points.Remove(point);
            DrawBottomProfile();
        }

        RemovePointEvents(point);
        point.Dispose();
    }

    private void DrawTopProfile()
    {
        // The whole group is cleared and redrawn from the profile's current curves rather than
        // updated per point.
        transientGraphicsManager.RemoveGroup(topProfileId);
        TopProfile.GetActualCurves().ForEach(x => transientGraphicsManager.Add(x, null, null, null, null, topProfileId));
        DrawConnectingLines();
    }

    private void DrawBottomProfile()
    {
        transientGraphicsManager.RemoveGroup(bottomProfileId);
        BottomProfile.GetActualCurves().ForEach(x => transientGraphicsManager.Add(x, null, null, null, null, bottomProfileId));
        DrawConnectingLines();
    }

    private const string connectingLinesGroupId = "{A3F02254-55BA-4CC0-A8D4-B36579700BA6}";
    private void DrawConnectingLines()
    {
        if (ProfileEditMode != ProfileEditModeEnum.Both)
            return;

        // Lines join the two start points and the two end points, only when both profiles are
        // shown and have at least two points.
        if (!(TopProfile?.Points?.Count >= 2) || !(BottomProfile?.Points?.Count >= 2))
            return;

        transientGraphicsManager.RemoveGroup(connectingLinesGroupId);

        // start points
        var topPoint1 = TopProfile.Points[0].Location;
        var bottomPoint1 = BottomProfile.Points[0].Location;
        // A pair that is nearly coincident is skipped, since Revit cannot create a line between
        // points that are too close.
        if (!topPoint1.IsTooClose(bottomPoint1))
            transientGraphicsManager.Add(Line.CreateBound(topPoint1, bottomPoint1), null, null, null, null, connectingLinesGroupId);

        // end points
        var topPoint2 = TopProfile.Points[TopProfile.Points.Count - 1].Location;
        var bottomPoint2 = BottomProfile.Points[BottomProfile.Points.Count - 1].Location;
        if (!topPoint2.IsTooClose(bottomPoint2))
            transientGraphicsManager.Add(Line.CreateBound(topPoint2, bottomPoint2), null, null, null, null, connectingLinesGroupId);
    }

    /// <summary>
    /// Every point in both profiles is detached from this manager and its grip disposed before the
    /// lists are cleared and the profiles dropped.
    /// </summary>
    public void Dispose()
    {
        TopProfile.Points.ForEach(p =>
        {
            RemovePointEvents(p);
            p.Dispose();
        });
        TopProfile.Points.Clear();
        TopProfile = null;

        BottomProfile.Points.ForEach(p =>
        {
            RemovePointEvents(p);
            p.Dispose();
        });
        BottomProfile.Points.Clear();
        BottomProfile = null;
    }
}
