/*
 * Places grouped planting tags in Revit's active view. One IndependentTag references several
 * family instances, and all of its leaders meet at a shared end point and elbow, while consecutive
 * instance locations are joined by detail arcs. CreateTag builds a new tag from a selection, and
 * UpdateTag rebuilds the arcs, type and leaders of an existing tag from its stored path or from a
 * redrawn one. Locations are ordered by projecting them onto a polyline path, and that path can
 * grow at either end to take in locations lying beyond it. The path and options are written to the
 * tag's extensible storage, and each arc stores the tag's UniqueId, which is how later updates
 * find and delete the old arcs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using DA.Common.Extensions;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Common.Models;
using Landscape.FloorByTopo.Services;
using Landscape.GroupTag.Models;
using Serilog;

namespace Landscape.GroupTag.Services
{
    /// <summary>
    /// Holds no state besides the UIApplication; each call reads the document and active view at
    /// the time it runs.
    /// </summary>
    internal class GroupTaggingService
    {
        /// <summary>
        /// Gives CreateTag the active UI document; UpdateTag uses the tag's own document instead.
        /// </summary>
        private readonly UIApplication uiApp;

        /// <summary>
        /// Largest turn, in radians, that CleanUpPathPoints still treats as a straight
        /// continuation; a larger turn keeps the preceding point as a corner.
        /// </summary>
        const double smallAngle = .15707963267948966;// 9 degruees
        /// <summary>
        /// In SortFamilyLocations, a location lying behind a path end at more than this angle from
        /// the path direction only slides that end back; otherwise the location becomes a new end
        /// point.
        /// </summary>
        const double parallelAngleThreshold = 2.6179938779914944;// 150 degruees

        public GroupTaggingService(UIApplication uiApp)
        {
            this.uiApp = uiApp;
        }

        /// <summary>
        /// Order: create the tag on the start instance, add the other references, move the tag head
        /// beside the tag location, route the leaders with the tag location as elbow, draw the
        /// arcs, then store path and options.
        /// </summary>
        public void CreateTag(SelectionInfo selectionInfo, GroupTagOptions options)
        {
            var doc = uiApp.ActiveUIDocument.Document;
            var view = doc.ActiveView;
            var firstLocation = selectionInfo.GetLastFamilyLocation();
            var tagLocation = selectionInfo.TagLocation;
            var tagType = GetPlantingTagType(doc, options.TagType);
            // The tag is created without a leader; UpdateLeaders switches leaders on afterwards.
            var tag = IndependentTag.Create(doc, tagType.Id, view.Id, new Reference(selectionInfo.StartFamilyInstance), false, TagOrientation.AnyModelDirection, firstLocation);
            var familyInstances = selectionInfo.GetFamilyInstances();
            var plantingReferences = familyInstances.Select(x => new Reference(x)).ToArray();

            // The first reference of the list is skipped; the tag was already created on
            // StartFamilyInstance.
            tag.AddReferences(plantingReferences.Skip(1).ToArray());
            var angle = GetAngleToUpDirection(view);
            // tagSide is true when the tag location lies left of firstLocation in view terms, and
            // Z×UpDirection points to the view's left, so the signed direction points away from
            // firstLocation. Example: UpDirection (0,1,0) gives Z×Y = (-1,0,0); a tag location
            // left of the leader point gives true, so the direction stays (-1,0,0).
            var tagSide = DetectTagSide(firstLocation, tagLocation, angle);
            var tagTranslateDirection = XYZ.BasisZ.CrossProduct(view.UpDirection).Normalize() * (tagSide ? 1 : -1);
            var boundaryTag = tag.get_BoundingBox(view);
            // Width is taken from the model X extent of the tag's bounding box in this view.
            var tagWidth = Math.Abs(boundaryTag.Max.X - boundaryTag.Min.X);
            var boundaryCenter = (boundaryTag.Max + boundaryTag.Min) / 2;

            // The tag head's centre goes ElbowLength plus half its width past the elbow, so its
            // near edge sits ElbowLength from the elbow. Example: ElbowLength 2 and width 6 put
            // the centre 5 from the tag location.
            var newLocationTag = tagLocation + tagTranslateDirection * (options.ElbowLength + tagWidth / 2);
            // MoveElement takes a displacement, so the current bounding-box centre is subtracted
            // from the target point.
            ElementTransformUtils.MoveElement(doc, tag.Id, newLocationTag - boundaryCenter);

            UpdateLeaders(firstLocation, tagLocation, tag, plantingReferences);

            // Instances without a point location are dropped, and the arcs follow the order
            // GetFamilyInstances returns, without sorting.
            var familyLocations = familyInstances.Select(x => (x.Location as LocationPoint)?.Point)
                .Where(x => x != null).ToList();

            var detailCurves = UpsertConnectingArcs(familyLocations, options, view);

            // Clean up unused data
            List<XYZ> cleanedUpPathPoints = CleanUpPathPoints(familyLocations);

            // Set the x data
            SetXData(cleanedUpPathPoints.Select(x => new[] { x.X, x.Y }).ToList(), options, tag, detailCurves);
        }

        /// <summary>
        /// The tag stores the options and the path as [X, Y] pairs; each curve stores the tag's
        /// UniqueId, which GetExistingConnectingDetailCurves matches on.
        /// </summary>
        private void SetXData(List<double[]> pathPoints, GroupTagOptions options, IndependentTag tag, List<DetailCurve> detailCurves)
        {
            var tagXData = new TagXData { Options = options, Path = pathPoints };
            tag.SetXData(tagXData);
            var detailCurveXData = new DetailCurveXData { Id = tag.UniqueId };
            foreach (var detailCurve in detailCurves)
            {
                detailCurve.SetXData(detailCurveXData);
            }
        }

        /// <summary>
        /// Every reference gets the same free leader end and the same elbow, so all leaders
        /// converge on one point and bend at one point. Without passed references, the tag's
        /// current tagged references are used.
        /// </summary>
        private void UpdateLeaders(XYZ leaderPoint, XYZ elbowPoint, IndependentTag tag, IList<Reference> plantingReferences = null)
        {
            if (plantingReferences is null)
            {
                plantingReferences = tag.GetTaggedReferences();
            }
            tag.HasLeader = true;
            tag.LeaderEndCondition = LeaderEndCondition.Free;
            for (int i = 0; i < plantingReferences.Count; i++)
            {
                tag.SetLeaderEnd(plantingReferences[i], leaderPoint);
                tag.SetLeaderElbow(plantingReferences[i], elbowPoint);
            }
        }

        /// <summary>
        /// Every tag receives the same options and the same redrawn path; a null path makes each
        /// tag fall back to its own stored path.
        /// </summary>
        public void UpdateTags(IEnumerable<IndependentTag> tags, GroupTagOptions options, List<XYZ> redrawnPathPoints)
        {
            foreach (var tag in tags)
            {
                UpdateTag(tag, options, redrawnPathPoints);
            }
        }

        /// <summary>
        /// Recomputes a tag from its tagged instances: orders them along the path, replaces its
        /// arcs, applies the tag type and routes the leaders to the nearer end of the ordered
        /// chain, leaving the tag head where it is.
        /// </summary>
        private void UpdateTag(IndependentTag tag, GroupTagOptions options, List<XYZ> redrawnPathPoints = null)
        {
            var doc = tag.Document;
            var view = doc.ActiveView;
            var tagXData = tag.GetXData<TagXData>();
            // A tag without stored data gets the current options and no path, so
            // SortFamilyLocations derives a straight path from the locations.
            if (tagXData is null)
            {
                tagXData = new TagXData { Options = options };
            }

            // Locations are flattened to elevation 0 to match the 2D path. At least one must
            // remain; with none, SortFamilyLocations indexes an empty list and throws.
            var oldFamilyLocations = tag.GetTaggedReferences()
                            .Select(x => ((doc.GetElement(x) as FamilyInstance)?.Location as LocationPoint)?.Point?.ChangeElevation(0))
                            .Where(x => x != null).ToList();
            List<XYZ> familyLocations = oldFamilyLocations;
            // A redrawn path takes precedence over the stored one; stored pairs are rebuilt as
            // points at Z 0.
            List<XYZ> pathPoints = redrawnPathPoints ?? tagXData.Path?.Select(x => new XYZ(x[0], x[1], 0))?.ToList();

            (List<XYZ> sortedLocations, List<XYZ> sortedPathPoints) = SortFamilyLocations(familyLocations, pathPoints);
            sortedPathPoints = CleanUpPathPoints(sortedPathPoints);

            // Old arcs are deleted rather than reused, and new ones are drawn from the sorted
            // locations.
            var existingTagCurves = GetExistingConnectingDetailCurves(tag);
            doc.Delete(existingTagCurves.Select(x => x.Id).ToArray());

            // Need to redraw curve first
            var detailCurves = UpsertConnectingArcs(sortedLocations, options, view);

            var tagType = GetPlantingTagType(doc, options.TagType);

            if (tag.GetTypeId() != tagType.Id)
                tag.ChangeTypeId(tagType.Id);

            // Leaders are switched off before the bounding box below is read.
            tag.HasLeader = false;
            ElementTransformUtils.MoveElement(doc, tag.Id, new XYZ(0, 0, 0));
            var boundaryTag = tag.get_BoundingBox(view);
            var tagWidth = Math.Abs(boundaryTag.Max.X - boundaryTag.Min.X);
            var boundaryCenter = (boundaryTag.Max + boundaryTag.Min) / 2;

            // The leader goes to whichever end of the chain is nearer the tag centre in plan.
            // Example: centre (0,0) with ends (3,0) and (10,0) gives squared distances 9 and 100,
            // so (3,0) is used.
            XYZ firstLocation = boundaryCenter.Distance2dToSquared(sortedLocations[0]) < boundaryCenter.Distance2dToSquared(sortedLocations[sortedLocations.Count - 1]) ? sortedLocations[0] : sortedLocations[sortedLocations.Count - 1];
            var angle = GetAngleToUpDirection(view);
            var tagSide = DetectTagSide(firstLocation, boundaryCenter, angle);
            var tagTranslateDirection = XYZ.BasisZ.CrossProduct(view.UpDirection).Normalize() * (tagSide ? 1 : -1);

            // Here the tag stays put and the elbow is placed from it: subtracting the outward
            // direction puts the elbow ElbowLength past the tag's near edge, on the leader's side.
            var newLocationTag = boundaryCenter - tagTranslateDirection * (options.ElbowLength + tagWidth / 2);

            UpdateLeaders(firstLocation, newLocationTag, tag);

            // Update tagData
            SetXData(sortedPathPoints.Select(x => new[] { x.X, x.Y }).ToList(), options, tag, detailCurves);
        }

        /// <summary>
        /// Drops intermediate points that keep the current direction within smallAngle, keeping the
        /// first, last and corner points; two or fewer points return the same list. Example:
        /// (0,0),(1,0),(2,0),(2,1): (2,0) is in line and passed over; at (2,1) the turn of about
        /// 26.6° exceeds 9°, so (2,0) is kept as a corner, giving (0,0),(2,0),(2,1).
        /// </summary>
        private List<XYZ> CleanUpPathPoints(List<XYZ> pathPoints)
        {
            if (pathPoints.Count <= 2)
                return pathPoints;
            List<XYZ> cleanedUpPoints = new List<XYZ>() { pathPoints[0] };
            XYZ lastAddedPoint = pathPoints[0];
            XYZ currentDirection = pathPoints[1] - lastAddedPoint;
            for (int i = 2; i < pathPoints.Count; i++)
            {
                // The direction is measured from the last kept point, not the previous point, so a
                // gradual bend is tolerated until its total exceeds smallAngle.
                XYZ next1Direction = pathPoints[i] - lastAddedPoint;
                // If these direction quite the same, ignore it
                if (currentDirection.AngleTo(next1Direction) > smallAngle)
                {
                    XYZ ptr = pathPoints[i - 1];
                    cleanedUpPoints.Add(ptr);
                    lastAddedPoint = ptr;
                    currentDirection = pathPoints[i] - lastAddedPoint;
                }
                // The last point is always appended, whether or not a corner was added on this
                // pass.
                if (i == pathPoints.Count - 1)
                {
                    cleanedUpPoints.Add(pathPoints[i]);
                    break;
                }
            }

            return cleanedUpPoints;
        }

        /// <summary>
        /// Point is the original location, Index the path segment it projected onto, and
        /// NormalizedParam its position on that segment from 0 to 1.
        /// </summary>
        class ProjectedPointInfo
        {
            public XYZ Point;
            public int Index;
            public XYZ PointOnLine;
            public double NormalizedParam;
            public double DistanceToLine;
        }

        /// <summary>
        /// Returns the locations ordered along the path together with the path, possibly extended;
        /// the input path is copied, so the caller's list is unchanged. Example: (0,0),(10,2),(5,1)
        /// with no path spans 10 in X and 2 in Y, so the path is (0,0)→(10,2) and the order is
        /// (0,0),(5,1),(10,2).
        /// </summary>
        private (List<XYZ> sortedLocations, List<XYZ> sortedPathPoints) SortFamilyLocations(List<XYZ> familyLocations, List<XYZ> pathPoints)
        {
            pathPoints = pathPoints?.ToList() ?? new List<XYZ>();
            // A single location becomes its own one-point path.
            if (familyLocations.Count == 1)
            {
                pathPoints.Clear();
                pathPoints.Add(familyLocations[0]);
                return (familyLocations, pathPoints);
            }
            if (pathPoints.Count < 2)
            {
                // For the first time, we do not have the path for connecting 2 tag-able element
                Outline bb = new Outline(familyLocations[0], familyLocations[0]);
                foreach (var location in familyLocations.Skip(1))
                {
                    bb.AddPoint(location);
                }
                // The longer plan extent picks the axis, and the locations with the smallest and
                // largest coordinate on it become the path ends; equal extents pick Y.
                var sizeVec = bb.MaximumPoint - bb.MinimumPoint;
                XYZ startPoint, endPoint;
                if (Math.Abs(sizeVec.X) > Math.Abs(sizeVec.Y))
                {
                    //This element align to x axis
                    startPoint = familyLocations.FindMinItem(p => p.X);
                    endPoint = familyLocations.FindMaxItem(p => p.X);
                }
                else
                {
                    startPoint = familyLocations.FindMinItem(p => p.Y);
                    endPoint = familyLocations.FindMaxItem(p => p.Y);
                }
                pathPoints = new List<XYZ>()
                {
                    startPoint.ChangeElevation(0),
                    endPoint.ChangeElevation(0),
                };
            }

            // Path sanity check
            var path = CreatePath(pathPoints);

            // The sort key is segment index plus position, e.g. 1.4 for 40% along segment 1, which
            // sorts after 0.9 on segment 0.
            var sortedLocations = familyLocations
                .Select(x => ProjectToNearestLine(x, path))
                .OrderBy(x => x.Index + x.NormalizedParam)
                .ToList();

            // Branching path check
            ProcessLocationsAtStartingPoint(ref sortedLocations, ref pathPoints);

            // Branching path check
            ProcessLocationsAtEndingPoint(ref sortedLocations, ref pathPoints);

            // Extending the path if click outside of the path
            if (pathPoints[0].Distance2dToSquared(sortedLocations[0].Point) < 100)
            {
                // Only a first location within 10 of the path start (squared distance under 100)
                // is checked. If it lies behind the start at more than 150° from the path
                // direction, the start slides back to its projection; otherwise it is inserted as
                // the new start. Example: path (0,0)→(10,0) and location (-2,0.5): projection -2
                // and angle about 166°, so the start becomes (-2,0).
                XYZ unitPathDirection = (pathPoints[1] - pathPoints[0]).Normalize();
                XYZ pointToBeginPoint = sortedLocations[0].Point - pathPoints[0];
                double projectedLength = unitPathDirection.DotProduct(pointToBeginPoint);
                if (projectedLength < 0)
                {
                    if (unitPathDirection.AngleTo(pointToBeginPoint) > parallelAngleThreshold)
                    {
                        pathPoints[0] += unitPathDirection * projectedLength;
                    }
                    else
                    {
                        pathPoints.Insert(0, sortedLocations[0].Point);
                    }
                }
            }
            // Mirrors the start check at the path end; the direction points from the end back
            // toward the previous path point, so a negative projection means the location lies
            // beyond the end.
            if (pathPoints[pathPoints.Count - 1].Distance2dToSquared(sortedLocations[sortedLocations.Count - 1].Point) < 100)
            {
                var endIndex = pathPoints.Count - 1;
                XYZ unitPathDirection = (pathPoints[endIndex - 1] - pathPoints[endIndex]).Normalize();
                XYZ pointToEndPoint = sortedLocations[sortedLocations.Count - 1].Point - pathPoints[endIndex];
                double projectedLength = unitPathDirection.DotProduct(pointToEndPoint);
                if (projectedLength < 0)
                {
                    if (unitPathDirection.AngleTo(pointToEndPoint) > parallelAngleThreshold)
                    {
                        pathPoints[endIndex] += unitPathDirection * projectedLength;
                    }
                    else
                    {
                        pathPoints.Add(sortedLocations[sortedLocations.Count - 1].Point);
                    }
                }
            }

            return (sortedLocations.Select(x => x.Point).ToList(), pathPoints);
        }

        /// <summary>
        /// Locations on the first segment within 0.001 of its start that lie behind the start point
        /// are removed and prepended one at a time, each time the one nearest the current start,
        /// which then becomes the start. Example: start (0,0), direction +X, locations (-1,0) and
        /// (-3,1): (-1,0) goes in first, then (-3,1), giving (-3,1),(-1,0),(0,0),…
        /// </summary>
        private static void ProcessLocationsAtStartingPoint(ref List<ProjectedPointInfo> sortedLocations, ref List<XYZ> pathPoints)
        {
            List<ProjectedPointInfo> additionalLocations = new List<ProjectedPointInfo>();
            var startPoint = pathPoints[0];
            var initialPathDirection = (pathPoints[1] - startPoint).Normalize();
            //find all location that project to the same path with a distance of round(0.001) to the first point
            var firstSegmentInd = 0;
            // Walking backwards lets RemoveAt drop items without shifting those still to be
            // visited.
            for (int j = sortedLocations.Count - 1; j >= 0; j--)
            {
                var item = sortedLocations[j];
                if (item.Index != firstSegmentInd)
                    continue;
                if (item.NormalizedParam > 0.001)
                    continue;
                var dirVec = item.Point - startPoint;
                if (initialPathDirection.DotProduct(dirVec) < 0)
                {
                    additionalLocations.Add(item);
                    sortedLocations.RemoveAt(j);
                }
            }
            if (additionalLocations.Count == 0)
                return;
            do
            {
                var minIndex = additionalLocations.MinIndex(x => startPoint.Distance2dToSquared(x.Point));
                var closestItem = additionalLocations[minIndex];
                pathPoints.Insert(0, closestItem.Point);
                sortedLocations.Insert(0, closestItem);
                additionalLocations.RemoveAt(minIndex);
                startPoint = closestItem.Point;
            } while (additionalLocations.Count > 0);
        }

        /// <summary>
        /// Mirror of ProcessLocationsAtStartingPoint: locations at the end of their segment that
        /// lie beyond the last path point are appended, nearest first, each becoming the new end.
        /// </summary>
        private static void ProcessLocationsAtEndingPoint(ref List<ProjectedPointInfo> sortedLocations, ref List<XYZ> pathPoints)
        {
            List<ProjectedPointInfo> additionalLocations = new List<ProjectedPointInfo>();
            var endPoint = pathPoints[pathPoints.Count - 1];
            var initialPathDirection = (pathPoints[pathPoints.Count - 2] - endPoint).Normalize();
            //find all location that project to the same path with a distance of round(0.999) to the end point
            var finalSegmentInd = sortedLocations.Max(x => x.Index);
            for (int j = sortedLocations.Count - 1; j >= 0; j--)
            {
                var item = sortedLocations[j];
                if (item.Index != finalSegmentInd)
                    continue;
                if (item.NormalizedParam < 0.999)
                    continue;
                var dirVec = item.Point - endPoint;
                if (initialPathDirection.DotProduct(dirVec) < 0)
                {
                    additionalLocations.Add(item);
                    sortedLocations.RemoveAt(j);
                }
            }
            if (additionalLocations.Count == 0)
                return;
            do
            {
                var minIndex = additionalLocations.MinIndex(x => endPoint.Distance2dToSquared(x.Point));
                var closestItem = additionalLocations[minIndex];
                pathPoints.Add(closestItem.Point);
                sortedLocations.Add(closestItem);
                additionalLocations.RemoveAt(minIndex);
                endPoint = closestItem.Point;
            } while (additionalLocations.Count > 0);
        }

        /// <summary>
        /// Picks the segment at the smallest distance, the earlier one on a tie. Projection onto a
        /// bound line stops at its ends, so a point beyond an end gets parameter 0 or 1, rounded to
        /// 7 decimals before the 0.001 and 0.999 checks.
        /// </summary>
        private ProjectedPointInfo ProjectToNearestLine(XYZ point, List<Line> path)
        {
            var indexOfClosestLine = 0;
            var shortestDistance = Double.MaxValue;
            for (int i = 0; i < path.Count; i++)
            {
                var distance = path[i].Distance(point);
                if (distance < shortestDistance)
                {
                    indexOfClosestLine = i;
                    shortestDistance = distance;
                }
            }

            var closestLine = path[indexOfClosestLine];
            var project = closestLine.Project(point);
            return new ProjectedPointInfo()
            {
                Point = point,
                Index = indexOfClosestLine,
                PointOnLine = project.XYZPoint,
                NormalizedParam = Math.Round(closestLine.ComputeNormalizedParameter(project.Parameter), 7),
                DistanceToLine = project.Distance
            };
        }

        /// <summary>
        /// Builds consecutive segments, skipping any point closer than 0.0026 in plan (squared
        /// distance 6.76e-06) to the last kept point, because a bound line needs distinct ends.
        /// Segment indices match path point positions only when nothing was skipped.
        /// </summary>
        private static List<Line> CreatePath(List<XYZ> pathPoints)
        {
            List<Line> result = new List<Line>();
            var startPoint = pathPoints[0];
            for (int i = 1; i < pathPoints.Count; i++)
            {
                var endPoint = pathPoints[i];
                if (startPoint.Distance2dToSquared(endPoint) < 6.76e-06)
                    continue;
                result.Add(Line.CreateBound(startPoint, endPoint));
                startPoint = endPoint;
            }
            return result;
        }

        /// <summary>
        /// Searches only the active view, for detail lines carrying DetailCurveXData whose stored
        /// Id equals this tag's UniqueId.
        /// </summary>
        private List<DetailCurve> GetExistingConnectingDetailCurves(IndependentTag tag)
        {
            var doc = tag.Document;
            var tagUid = tag.UniqueId;
            var filter = SimpleXDataExtension.GetExtensibleStorageFilter(typeof(DetailCurveXData));
            return new FilteredElementCollector(doc, doc.ActiveView.Id).OfCategory(BuiltInCategory.OST_Lines).OfClass(typeof(CurveElement)).WherePasses(filter).OfType<DetailCurve>().Where(x => x.GetXData<DetailCurveXData>()?.Id == tagUid).ToList();
        }

        /// <summary>
        /// Looks the planting tag type up by name first and falls back to the stored element id;
        /// the fallback gives null when that element is not a FamilySymbol. A null argument throws
        /// ArgumentNullException; an exception during the id lookup is logged and rethrown with the
        /// type name.
        /// </summary>
        private FamilySymbol GetPlantingTagType(Document doc, NameAndId<string> tagTypeId)
        {
            Log.Information("GetPlantingTagType");

            if (tagTypeId is null)
            {
                throw new ArgumentNullException(nameof(tagTypeId));
            }

            var tagType = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PlantingTags).OfClass(typeof(FamilySymbol)).OfType<FamilySymbol>().FirstOrDefault(x => x.Name == tagTypeId.Name);
            if (tagType != null)
                return tagType;
            try
            {
                tagType = doc.GetElement(tagTypeId.Id) as FamilySymbol;
                return tagType;
            }
            catch (Exception e)
            {
                Log.Error(e, "Can not find the tag type '{name}'", tagTypeId.Name);
                throw new Exception($"Can not find the tag type '{tagTypeId.Name}'", e);
            }
        }

        /// <summary>
        /// Counterclockwise angle about Z from model Y to the view's up direction, between 0 and
        /// 2π; up (-1,0,0) gives π/2.
        /// </summary>
        private double GetAngleToUpDirection(View view)
        {
            return XYZ.BasisY.AngleOnPlaneTo(view.UpDirection, XYZ.BasisZ);
        }

        /// <summary>
        /// Get the location of the tag compare with leader location to create a sign to multiply distance
        /// </summary>
        /// <returns>true if the tag is on the right side of the leader point</returns>
        private bool DetectTagSide(XYZ leaderPoint, XYZ tagPoint, double angleToUpDirection)
        {
            // Get the vector between leader point and tag point
            var vecLeaderToTag = tagPoint - leaderPoint;
            // Rotate this vector to vector align to the viewme
            vecLeaderToTag = Transform.CreateRotation(XYZ.BasisZ, -angleToUpDirection).OfPoint(vecLeaderToTag);
            // Rotating by the negative angle maps the view's up direction onto Y, so true means
            // the tag point has the smaller view X. Example: angle 0, leader (5,0), tag (2,1)
            // gives X -3, so true.
            return vecLeaderToTag.X < 0;
        }

        /// <summary>
        /// Draws one arc per consecutive pair, so n locations give n-1 arcs and fewer than two give
        /// none. Passed curves are reshaped in order, pairs beyond them get new detail curves, and
        /// surplus curves are deleted.
        /// </summary>
        private List<DetailCurve> UpsertConnectingArcs(List<XYZ> familyLocations, GroupTagOptions options, View view, List<DetailCurve> existingCurves = null)
        {
            var doc = view.Document;
            List<DetailCurve> resultCurve = new List<DetailCurve>();
            // A null style leaves each curve's line style unchanged.
            var lineStyle = GetLineStyle(options, view.Document);
            var hasExistingCurve = existingCurves?.Any() == true;
            // Left puts every arc on the left of p1→p2 and Alternate flips side per arc; any other
            // value draws on the right.
            bool connectLeft = options.ConnectSide == ConnectSide.Left;
            for (int i = 0; i < familyLocations.Count - 1; i++)
            {
                var p1 = familyLocations[i].ChangeElevation(0);
                var p2 = familyLocations[i + 1].ChangeElevation(0);
                // The toggle happens before the first arc. For Alternate, connectLeft starts
                // false, so the first arc is drawn on the left and later arcs alternate.
                if (options.ConnectSide == ConnectSide.Alternate)
                    connectLeft = !connectLeft;
                var curve = CreateCurve(p1, p2, options, connectLeft);

                DetailCurve curveToAdd;

                if (!hasExistingCurve || i >= existingCurves.Count)
                {
                    curveToAdd = view.Document.Create.NewDetailCurve(view, curve);
                }
                else
                {
                    curveToAdd = existingCurves[i];
                    curveToAdd.SetGeometryCurve(curve, true);
                }

                if (lineStyle != null)
                    curveToAdd.LineStyle = lineStyle;
                resultCurve.Add(curveToAdd);
            }

            // Clean up this
            if (hasExistingCurve && existingCurves.Count > familyLocations.Count - 1)
            {
                var needClean = existingCurves.Skip(familyLocations.Count - 1).Select(x => x.Id).ToArray();
                doc.Delete(needClean);
            }
            return resultCurve;
        }

        private GraphicsStyle GetLineStyle(GroupTagOptions options, Document doc)
        {
            return Helpers.GetLineStyle(doc, options.Linestyle.Name) ?? Helpers.GetLineStyle(doc, options.Linestyle.Id);
        }

        /// <summary>
        /// The arc passes through the chord midpoint offset by distance, the sagitta. With
        /// IsStyleFixAngle, options.Angle in degrees is half the central angle: r = half-chord /
        /// sin(angle) and sagitta = r − sqrt(r² − half-chord²). Example: chord 10 at 30° gives r 10
        /// and sagitta 10 − 8.660 = 1.340; 90° gives a semicircle with sagitta 5.
        /// </summary>
        private Curve CreateCurve(XYZ p1, XYZ p2, GroupTagOptions options, bool isLeft)
        {
            var distance = options.Distance;
            if (options.IsStyleFixAngle)
            {
                var angle = options.Angle / 180 * Math.PI;
                var halfDis = p1.DistanceTo(p2) / 2;
                var rad = halfDis / Math.Sin(angle);
                distance = rad - Math.Sqrt(rad * rad - halfDis * halfDis);
            }
            var vector = p2 - p1;
            // Z×(p2−p1) points left of the travel from p1 to p2; isLeft keeps that side and false
            // flips it.
            var perVector = XYZ.BasisZ.CrossProduct(vector).Normalize() * (isLeft ? 1 : -1) * distance;

            Log.Debug("vector {vector} | per vector {perVector}", vector, perVector);

            var interPoint = (p1 + p2) / 2 + perVector;
            return Arc.Create(p1, p2, interPoint);
        }

        /// <summary>
        /// Builds a view-to-model transform from the view origin, with up direction as Y, view
        /// direction as Z and X = up × view direction; with up +Y and view direction +Z, X is +X.
        /// </summary>
        private Transform GetView2WorldTransform(View view)
        {
            var transform = new Transform(Transform.Identity)
            {
                Origin = view.Origin,
                BasisY = view.UpDirection,
                BasisZ = view.ViewDirection
            };
            var tempVector = view.UpDirection.CrossProduct(view.ViewDirection);
            transform.BasisX = tempVector;
            return transform;
        }
    }
}
