/*
 * Writes the edited top and bottom profiles of a set of walls back into the Revit model. Apply
 * reads the profile elevations from the shared WallProfilesManager and treats each profile as flat
 * when its points vary by no more than 0.003. Inside one transaction it moves the wall bases and
 * tops to those extreme elevations and deletes the families that FamilyCreationService already
 * created for the manager. When either profile is not flat, GetPointInformation and
 * CalculateTangent sample the profile points curve by curve with a horizontal direction, and the
 * result is handed to CreateFamily.
 */
using Autodesk.Revit.DB;

using Landscape.WallEditor.SlopeWall.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.WallEditor.SlopeWall.Services
{
    internal class ApplyWallProfileService
    {
        private readonly WallProfilesManager wallProfilesManager;
        private readonly FamilyCreationService familyCreationService;

        private PolyCurve PolyCurve => wallProfilesManager.PolyCurve;

        public ApplyWallProfileService(WallProfilesManager wallProfilesManager, FamilyCreationService familyCreationService)
        {
            this.wallProfilesManager = wallProfilesManager;
            this.familyCreationService = familyCreationService;
        }

        /// <summary>
        /// Walls and both profiles must be non-empty, because First, Min and Max throw on empty
        /// sequences. The width passed to the family is the widest of the walls.
        /// </summary>
        public void Apply()
        {
            var profileEditMode = wallProfilesManager.ProfileEditMode;
            var doc = wallProfilesManager.Walls.First().Document;
            var width = wallProfilesManager.Walls.Max(x => x.Width);
            var bottomMinElevation = wallProfilesManager.BottomProfile.Points.Min(x => x.Elevation);
            var bottomMaxElevation = wallProfilesManager.BottomProfile.Points.Max(x => x.Elevation);
            bool isBottomProfileFlat = GeometryUtil.IsAlmostEqual(bottomMinElevation, bottomMaxElevation, 0.003);
            // A sloped bottom lowers the base 0.01 below its lowest point. For example, points at
            // 10.0 and 10.5 are not flat and give a base of 9.99, while points at 10.0 and 10.002
            // count as flat and give 10.0.
            var bottomElevation = isBottomProfileFlat ? bottomMinElevation : bottomMinElevation - 1 / 100.0;
            var topMinElevation = wallProfilesManager.TopProfile.Points.Min(x => x.Elevation);
            var topMaxElevation = wallProfilesManager.TopProfile.Points.Max(x => x.Elevation);
            bool isTopProfileFlat = GeometryUtil.IsAlmostEqual(topMinElevation, topMaxElevation, 0.003);
            // A sloped top raises the top 0.01 above its highest point. For example, a maximum of
            // 20.0 gives 20.01.
            var topElevation = isTopProfileFlat ? topMaxElevation : topMaxElevation + 1 / 100.0;

            doc.RunInTransaction("Edit wall", true, () =>
            {
                // Bases are written in every mode except TopProfile and tops in every mode except
                // BottomProfile, so any other mode writes both. Bottoms are set before tops, so
                // SetTopElevation reads the base offset that has just been written.
                if (profileEditMode != ProfileEditModeEnum.TopProfile)
                {
                    foreach (var wall in wallProfilesManager.Walls)
                    {
                        SetBottomElevation(wall, bottomElevation);
                    }
                }

                if (profileEditMode != ProfileEditModeEnum.BottomProfile)
                {
                    foreach (var wall in wallProfilesManager.Walls)
                    {
                        SetTopElevation(wall, topElevation);
                    }
                }

                // Existing families are deleted inside the same transaction as the wall changes,
                // and that always happens before CreateFamily runs below.
                familyCreationService.DeleteExistingFamilies(wallProfilesManager);
            });

            // When both profiles are flat, the wall parameters alone carry the profile and no
            // family is created.
            if (!(isBottomProfileFlat && isTopProfileFlat))
            {
                GetPointInformation(wallProfilesManager, out var topPointsInfoList, out var bottomPointsInfoList);
                // A profile that is flat, or that the current mode does not edit, is passed as
                // null instead of its point list.
                familyCreationService.CreateFamily(width, topElevation,
                    isTopProfileFlat || profileEditMode == ProfileEditModeEnum.BottomProfile ? null : topPointsInfoList,
                    bottomElevation, isBottomProfileFlat || profileEditMode == ProfileEditModeEnum.TopProfile ? null : bottomPointsInfoList);
            }
        }

        /// <summary>
        /// Detaches the top first, then positions it. When the top is unconnected, the height is
        /// set so that top = base level + base offset + height. For example, a level at 0, an
        /// offset of 1 and a target of 5 give a height of 4. Otherwise the top offset is set
        /// relative to the top level.
        /// </summary>
        private void SetTopElevation(Wall wall, double topElevation)
        {
            var doc = wall.Document;

            // check "Top is Attached" attribute
            var topAttachedParam = wall.get_Parameter(BuiltInParameter.WALL_TOP_IS_ATTACHED);
            if (topAttachedParam.HasValue && topAttachedParam.AsInteger() == 1)
            {
                topAttachedParam.Set(0); // detach the top
            }

            var topConstraintParam = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
            var topConstraint = topConstraintParam.AsElementId();
            // An invalid element id in WALL_HEIGHT_TYPE means the top has no level constraint and
            // uses the unconnected height.
            if (topConstraint.Equals(ElementId.InvalidElementId))
            {
                var baseConstraint = doc.GetElement(wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).AsElementId()) as Level
                    ?? throw new Exception("Can not get the base level of wall");
                var baseOffset = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble();
                var height = topElevation - (baseConstraint.ProjectElevation + baseOffset);
                wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(height);
            }
            else
            {
                var constraint = doc.GetElement(topConstraint) as Level
                    ?? throw new Exception("Can not get the top level of wall");
                var topOffset = topElevation - constraint.ProjectElevation;
                wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).Set(topOffset);
            }
        }

        /// <summary>
        /// Moves the base to bottomElevation by setting the base offset relative to the base level.
        /// When the top is detached and unconnected, it also changes the height so that the top
        /// stays where it was.
        /// </summary>
        private void SetBottomElevation(Wall wall, double bottomElevation)
        {
            var level = wall.Document.GetElement(wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).AsElementId()) as Level
                ?? throw new Exception("Can not get the base level of wall");

            // check "Base is Attached" attribute
            var bottomAttachedParam = wall.get_Parameter(BuiltInParameter.WALL_BOTTOM_IS_ATTACHED);
            if (bottomAttachedParam.HasValue && bottomAttachedParam.AsInteger() == 1)
            {
                bottomAttachedParam.Set(0); // detach the base
            }

            var baseOffset = bottomElevation - level.ProjectElevation;
            var bottomBaseOffsetParam = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
            var topAttachedParam = wall.get_Parameter(BuiltInParameter.WALL_TOP_IS_ATTACHED);
            var topConstraintParam = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);

            var isTopDetached = !topAttachedParam.HasValue || topAttachedParam.AsInteger() == 0;
            if (isTopDetached)
            {
                var topConstraint = topConstraintParam.AsElementId();
                if (topConstraint.Equals(ElementId.InvalidElementId))
                {
                    var bottomBaseOffset = bottomBaseOffsetParam.AsDouble();
                    var userHeightParam = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                    // The height grows by the amount the base drops. For example, an old offset of
                    // 2 and a new one of 1 add 1 to the height.
                    var userHeight = userHeightParam.AsDouble() + (bottomBaseOffset - baseOffset);
                    userHeightParam.Set(userHeight);
                }
            }

            // Written last because the height correction above reads the old base offset.
            bottomBaseOffsetParam.Set(baseOffset);
        }

        /// <summary>
        /// Walks the curves of the PolyCurve, adding up station as the running length. Each curve
        /// gets one entry in both lists, so index k of either list belongs to curve k. For example,
        /// curves of length 10 and 5 cover stations 0–10 and 10–15.
        /// </summary>
        private void GetPointInformation(WallProfilesManager profilesManager,
            out List<List<(double station, XYZ point, XYZ direction)>> topPointsInfoList, out List<List<(double station, XYZ point, XYZ direction)>> bottomPointsInfoList)
        {
            topPointsInfoList = new List<List<(double station, XYZ point, XYZ direction)>>();
            bottomPointsInfoList = new List<List<(double station, XYZ point, XYZ direction)>>();

            double station0 = 0;
            foreach (Curve curve in profilesManager.PolyCurve)
            {
                double station1 = station0 + curve.Length;

                // Top profile
                var topPoints = profilesManager.TopProfile.GetPointsInRange(station0, station1);
                var topPointInfo = CalculateTangent(station0, curve, topPoints);
                topPointsInfoList.Add(topPointInfo);

                // Bottom profile
                var bottomPoints = profilesManager.BottomProfile.GetPointsInRange(station0, station1);
                var bottomPointInfo = CalculateTangent(station0, curve, bottomPoints);
                bottomPointsInfoList.Add(bottomPointInfo);

                station0 += curve.Length;
            }
        }

        /// <summary>
        /// For each point, it returns the point with the horizontal, normalized tangent of the
        /// curve at that station. The tangent is turned to follow the direction toward the next
        /// point, or from the previous point when it is the last one.
        /// </summary>
        private List<(double station, XYZ point, XYZ direction)> CalculateTangent(double station0, Curve curve, List<(double Station, XYZ Point)> points)
        {
            var ret = new List<(double Station, XYZ Point, XYZ Direction)>();

            for (int i = 0; i < points.Count; i++)
            {
                var (station, point) = points[i];

                var tangent2 = (i < points.Count - 1) ?
                    (points[i + 1].Point - point).ChangeElevation(0) :
                    (point - points[i - 1].Point).ChangeElevation(0);

                // Turns the station into a normalized curve parameter clamped to 0–1. For example,
                // with station0 10 and length 20, station 15 gives 0.25 and station 35 is clamped
                // to 1.
                var parameter = (station - station0) / curve.Length;
                if (parameter < 0)
                {
                    parameter = 0;
                }
                else if (parameter > 1)
                {
                    parameter = 1.0;
                }

                var tangent1 = curve.ComputeDerivatives(parameter, true).BasisX.ChangeElevation(0).Normalize();
                // A negative dot product means the curve runs against the point order, so the
                // tangent is flipped.
                if (tangent2.DotProduct(tangent1) < 0)
                {
                    tangent1 = -tangent1;
                }

                ret.Add((station, point, tangent1));
            }

            return ret;
        }
    }
}
