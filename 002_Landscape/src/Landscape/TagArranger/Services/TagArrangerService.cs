/*
 * Arranges a set of Revit annotation tags in the active view. It stacks their heads at a fixed
 * vertical spacing, aligns them horizontally, and places leader elbows at a set offset, either per
 * tag or shared by tags in the same row and column. Positions are worked out in a 2D view frame
 * built from the active view's origin, up and view directions, then converted back to world
 * coordinates before each TagWrapper applies them. Each wrapper reads the cached transforms
 * through lazy getters. SortTags decides the stacking order, and SetGroupLocation records that
 * order so a later SetVerticalDistance keeps it instead of re-sorting by height.
 */
using Autodesk.Revit.DB;

using Landscape.TagArranger.Models;
using Landscape.TagArranger.Services;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.TagArranger.Services;

internal class TagArrangerService
{
    private readonly Document doc;

    /// <summary>
    /// Order matters: after sorting it holds all left-side tags followed by all right-side tags.
    /// SetVerticalDistance spaces them in exactly this order, with the first entry as the fixed
    /// anchor.
    /// </summary>
    private List<TagWrapper> tagWrappers;

    /// <summary>
    /// Lazily built caches. ResetTransform nulls the view-to-world and rotated ones so the next
    /// read rebuilds them from whichever view is active then.
    /// </summary>
    private Transform? _View2WorldTransform;

    public Transform View2WorldTransform => _View2WorldTransform ??= GetView2WorldTransform();

    private Transform? _World2ViewTransform;

    /// <summary>
    /// Inverse of the view frame: maps world points into view coordinates, where X runs right, Y
    /// runs up and Z runs along the view direction.
    /// </summary>
    public Transform World2ViewTransform => _World2ViewTransform ??= View2WorldTransform.Inverse;

    private Transform? _RotatedLeftWorld2ViewTransform;

    public Transform RotatedLeftWorld2ViewTransform => _RotatedLeftWorld2ViewTransform ??= GetRotatedLeftWorld2ViewTransform();

    public TagArrangerService(IEnumerable<IndependentTag> tags)
    {
        // An empty sequence is rejected too, because the document is read from the first tag.
        if (tags == null || !tags.Any()) throw new ArgumentNullException(nameof(tags));
        this.doc = tags.First().Document;
        // Each wrapper gets lambdas rather than transform values, so it reads the service's
        // current cache and sees a rebuild after ResetTransform.
        this.tagWrappers = tags.Select(t => new TagWrapper(t, () => View2WorldTransform, () => World2ViewTransform, () => RotatedLeftWorld2ViewTransform)).ToList();
    }

    /// <summary>
    /// Set by SetGroupLocation once the tags are ordered around a reference point. While it is
    /// false, SetVerticalDistance re-sorts by height on every call.
    /// </summary>
    private bool isSorted = false;
    /// <summary>
    /// Splits tags by the side DetectTagSide reports and returns each side in stacking order. A
    /// side with no tags comes back as an empty list, and every group whose key is not Left lands
    /// in the right list.
    /// </summary>
    private (List<TagWrapper> LeftTags, List<TagWrapper> RightTags) SortTags(XYZ? worldRefPoint)
    {
        var groups = tagWrappers.GroupBy(
            tagWrapper => tagWrapper.DetectTagSide(worldRefPoint)
            ).ToArray();
        List<TagWrapper> leftTags = null;
        List<TagWrapper> rightTags = null;

        if (worldRefPoint == null)
        {
            foreach (var group in groups)
            {
                if (group.Key == Side.Left)
                {
                    // Without a reference point both sides are ordered by centroid Y, lowest
                    // first.
                    leftTags = group.OrderBy(x => x.GetTagCentroid().Y).Select(x => x).ToList();
                }
                else
                {
                    rightTags = group.OrderBy(x => x.GetTagCentroid().Y).Select(x => x).ToList();
                }
            }
        }
        else
        {
            var worldRefPointInView = World2ViewTransform.OfPoint(worldRefPoint);

            foreach (var group in groups)
            {
                // Each leader end is projected into view coordinates once and kept paired with its
                // tag for the sort.
                var grp = group.Select(x => (x, World2ViewTransform.OfPoint(x.GetLeaderEnd()))).ToArray();
                // Calculate the average of grp
                XYZ sum = XYZ.Zero;
                foreach (var (_, item) in grp)
                {
                    sum += item;
                }
                // grp is never empty here, because GroupBy yields no empty groups.
                var averagePoint = sum / grp.Length;
                // Calculate the delta between worldRefPointInView and averagePoint
                var delD = worldRefPointInView.X - averagePoint.X;
                var dely = worldRefPointInView.Y - averagePoint.Y;
                // Generate the modified XYZ point based on these conditions
                var deltaDirectionInView = new XYZ(delD, dely, 0).Normalize();
                var view2tmp = new Transform(Transform.Identity);
                view2tmp.Origin = averagePoint;
                view2tmp.BasisY = deltaDirectionInView;
                view2tmp.BasisZ = XYZ.BasisZ;
                // X = Y × Z lies in the view plane, perpendicular to that direction. For example,
                // average (0,0) and reference (0,5) give Y = (0,1,0) and X = (1,0,0), so local X
                // equals view X measured from the average.
                view2tmp.BasisX = view2tmp.BasisY.CrossProduct(view2tmp.BasisZ);
                // The inverse maps view points into this local frame, whose X coordinate is the
                // sort key below.
                Transform view2tmpTF = view2tmp.Inverse;

                if (group.Key == Side.Left)
                {
                    // Left tags sort ascending along local X and right tags descending, so the two
                    // sides are ordered in opposite directions across the line toward the
                    // reference point.
                    leftTags = grp.OrderBy(x => view2tmpTF.OfPoint(x.Item2).X).Select(x => x.Item1).ToList();
                }
                else
                {
                    rightTags = grp.OrderByDescending(x => view2tmpTF.OfPoint(x.Item2).X).Select(x => x.Item1).ToList();
                }
            }
        }

        return (leftTags ?? new(), rightTags ?? new());
    }

    /// <summary>
    /// Drops the cached view-to-world and rotated transforms so the next access rebuilds them from
    /// the active view.
    /// </summary>
    private void ResetTransform()
    {
        _View2WorldTransform = null;
        _RotatedLeftWorld2ViewTransform = null;
    }

    public void SetElbowAngle(double angle)
    {
        ResetTransform();
        // Tags deleted from the model since construction are skipped here, not removed from the
        // list.
        var validTagWrapper = tagWrappers.Where(x => x.Tag.IsValidObject);
        foreach (var tagWrapper in validTagWrapper)
        {
            tagWrapper.SetElbowAngle(angle);
        }
    }

    /// <summary>
    /// With isElbowLengthPerGroup the tags are clustered into rows, then sides, then columns, and
    /// every tag in a column gets the same elbow X. Otherwise each tag's elbow is offset from its
    /// own edge.
    /// </summary>
    public void SetElbowLength(double length, bool isElbowLengthPerGroup)
    {
        ResetTransform();
        if (isElbowLengthPerGroup)
        {
            var validTagWrapper = tagWrappers
                .Where(x => x.Tag.IsValidObject)
                .Select(tagWrapper =>
                (
                tagWrapper: tagWrapper,
                width: tagWrapper.GetActualWidth(),
                height: tagWrapper.GetActualHeight(),
                pos: tagWrapper.GetTagCentroid(),
                side: tagWrapper.DetectTagSide()
                ));
            // If every tag is invalid this sequence is empty and there is nothing to group.
            if (!validTagWrapper.Any()) return;
            var groups = GroupTagsByRow(validTagWrapper);
            foreach (var group in groups)
            {
                var sidedGroup = group.GroupBy(x => x.side).ToArray();
                foreach (var g in sidedGroup)
                {
                    var side = g.Key;
                    var columns = GroupTagsByColumn(g).ToArray();

                    foreach (var column in columns)
                    {
                        var column_arr = column.ToArray();
                        // Left-side columns place the elbow length beyond the rightmost right
                        // edge, and right-side columns beyond the leftmost left edge. For example,
                        // right edges 12 and 14 with length 2 give elbowX 16 for both tags.
                        var elbowX = side == Side.Left
                            ? column_arr.Max(x => x.pos.X + x.width / 2) + length
                            : column_arr.Min(x => x.pos.X - x.width / 2) - length;
                        foreach (var (tagWrapper, width, height, pos, _) in column_arr)
                        {
                            XYZ newElbowPt = new(elbowX, pos.Y, 0);
                            // The elbow is built in view coordinates at the tag's centroid height
                            // with Z 0, then mapped to world.
                            newElbowPt = View2WorldTransform.OfPoint(newElbowPt);
                            tagWrapper.SetElbowLocation(newElbowPt);
                        }
                    }
                }
            }
        }
        else
        {
            var validTagWrapper = tagWrappers
                .Where(x => x.Tag.IsValidObject)
                .Select(tagWrapper =>
                (
                tagWrapper: tagWrapper,
                width: tagWrapper.GetActualWidth(),
                pos: tagWrapper.GetTagCentroid(),
                side: tagWrapper.DetectTagSide()
                )).ToArray();

            foreach (var (tagWrapper, width, pos, side) in validTagWrapper)
            {
                // For example, a left tag centred at X 10 with width 4 and length 2 gets elbowX 10
                // + (2 + 2) = 14.
                var elbowX = side == Side.Left ? pos.X + (width / 2 + length) : pos.X - (width / 2 + length);
                var newElbowPt = new XYZ(elbowX, pos.Y, 0);
                newElbowPt = View2WorldTransform.OfPoint(newElbowPt);
                tagWrapper.SetElbowLocation(newElbowPt);
            }
        }
    }

    /// <summary>
    /// Chains tags into rows from the bottom up. Input must be non-empty, because the first group
    /// is seeded with tags[tags.Count - 1].
    /// </summary>
    private List<List<(TagWrapper tagWrapper, double width, double height, XYZ pos, Side side)>> GroupTagsByRow(IEnumerable<(TagWrapper tagWrapper, double width, double height, XYZ pos, Side side)> validTagInfos)
    {
        // Sorted by bottom edge descending, so the end of the list, which is popped first, holds
        // the lowest tag.
        List<(TagWrapper tagWrapper, double width, double height, XYZ pos, Side side)> tags = validTagInfos.OrderByDescending(x => x.pos.Y - x.height / 2).ToList();
        var groups = new List<List<(TagWrapper tagWrapper, double width, double height, XYZ pos, Side side)>>();
        do
        {
            var grp = new List<(TagWrapper tagWrapper, double width, double height, XYZ pos, Side side)>();
            var currentTagInfo = tags[tags.Count - 1];
            grp.Add(currentTagInfo);
            tags.RemoveAt(tags.Count - 1);
            for (int i = tags.Count - 1; i >= 0; i--)
            {
                var tagInfo = tags[i];
                // Each candidate is compared with the last tag added, not the row's first, so rows
                // can chain upward. The limit (h1 + h2) / 2 * 4 is twice the summed heights:
                // heights 1 and 1 allow a gap of 4, so centroids 0, 3 and 10 give rows {0, 3} and
                // {10}. The first gap ends the row, and the remaining tags seed the next one.
                if (Math.Abs(tagInfo.pos.Y - currentTagInfo.pos.Y) > (tagInfo.height + currentTagInfo.height) / 2 * 4) break;
                grp.Add(tagInfo);
                currentTagInfo = tagInfo;
                tags.RemoveAt(i);
            }

            groups.Add(grp);
        } while (tags.Count > 0);

        return groups;
    }

    /// <summary>
    /// Same chaining as GroupTagsByRow but along X. Tags are popped starting from the smallest left
    /// edge, and the limit is the two widths summed, so widths 2 and 3 allow centroids up to 5
    /// apart.
    /// </summary>
    private List<List<(TagWrapper tagWrapper, double width, double height, XYZ pos, Side side)>> GroupTagsByColumn(IEnumerable<(TagWrapper tagWrapper, double width, double height, XYZ pos, Side side)> validTagInfos)
    {
        var tags = validTagInfos.OrderByDescending(x => x.pos.X - x.width / 2).ToList();
        var groups = new List<List<(TagWrapper tagWrapper, double width, double height, XYZ pos, Side side)>>();
        do
        {
            var grp = new List<(TagWrapper tagWrapper, double width, double height, XYZ pos, Side side)>();
            var currentTagInfo = tags[tags.Count - 1];
            grp.Add(currentTagInfo);
            tags.RemoveAt(tags.Count - 1);
            for (int i = tags.Count - 1; i >= 0; i--)
            {
                var tagInfo = tags[i];
                if (Math.Abs(tagInfo.pos.X - currentTagInfo.pos.X) > (tagInfo.width + currentTagInfo.width) / 2 * 2) break;
                grp.Add(tagInfo);
                currentTagInfo = tagInfo;
                tags.RemoveAt(i);
            }

            groups.Add(grp);
        } while (tags.Count > 0);

        return groups;
    }

    public void SetVerticalDistance(double distance)
    {
        // Invalid tags are removed from the list permanently here, unlike the methods that only
        // skip them.
        if (tagWrappers.Any(x => !x.Tag.IsValidObject))
        {
            tagWrappers = tagWrappers.Where(x => x.Tag.IsValidObject).ToList();
        }
        if (!isSorted)
        {
            var x = SortTags(null);
            // The Y-sorted order replaces the list, but isSorted is not set, so the next call
            // sorts again.
            this.tagWrappers = x.LeftTags.Concat(x.RightTags).ToList();
        }

        if (this.tagWrappers.Count < 2) return;
        // The first tag keeps its height as the anchor, and each following tag is set one distance
        // above the previous. For example, anchor 5 and distance 2 give 7, 9, 11, continuing from
        // the left list into the right list.
        double baseY = this.tagWrappers[0].GetTagCentroid().Y;
        foreach (var item in this.tagWrappers.Skip(1))
        {
            baseY += distance;
            item.SetTagCentroidY(baseY);
        }
    }

    public void SetHorizontalAlignmentPoint(XYZ alignmentPoint, ArrangerSettings? settings)
    {
        ResetTransform();
        // Converted once, so every wrapper receives the same view-space point.
        var alignmentPointInView = World2ViewTransform.OfPoint(alignmentPoint);
        var validTagWrapper = tagWrappers.Where(x => x.Tag.IsValidObject);
        foreach (var tagWrapper in validTagWrapper)
        {
            tagWrapper.SetHorizontalAlignmentPoint(alignmentPointInView, settings);
        }
    }

    /// <summary>
    /// Requires non-null settings, since VerticalDistance and ElbowLength are read from it. It also
    /// needs at least one valid tag, because the first tag's head fixes the stack's X.
    /// </summary>
    public void SetGroupLocation(XYZ groupLocation, ArrangerSettings? settings)
    {
        ResetTransform();
        if (tagWrappers.Any(x => !x.Tag.IsValidObject))
        {
            tagWrappers = tagWrappers.Where(x => x.Tag.IsValidObject).ToList();
        }
        // The order found relative to the group location is stored and flagged, so
        // SetVerticalDistance keeps it.
        var sortedTags = SortTags(groupLocation);
        tagWrappers = sortedTags.LeftTags.Concat(sortedTags.RightTags).ToList();
        isSorted = true;
        var vd = settings.VerticalDistance;
        var groupLocationInView = World2ViewTransform.OfPoint(groupLocation);

        var originPointInView = World2ViewTransform.OfPoint(tagWrappers[0].Tag.TagHeadPosition);
        // Stacking starts at the first tag head's view X and the group location's view Y.
        originPointInView = new XYZ(originPointInView.X, groupLocationInView.Y, 0);
        var verticalOffset = XYZ.BasisY * vd;
        foreach (var tagWrapper in tagWrappers)
        {
            var p = View2WorldTransform.OfPoint(originPointInView);
            tagWrapper.Tag.TagHeadPosition = p;

            // Each head goes one VerticalDistance higher in view Y: group Y 0 and distance 3 put
            // heads at 0, 3 and 6.
            originPointInView += verticalOffset;
        }

        // Alignment and per-tag elbows are recomputed only after all heads are placed, so they use
        // the new positions.
        tagWrappers.ForEach(x => x.SetHorizontalAlignmentPoint(groupLocationInView, settings));

        SetElbowLength(settings.ElbowLength, false);
    }

    public void SetHorizontalLeader()
    {
        ResetTransform();
        var validTagWrapper = tagWrappers.Where(x => x.Tag.IsValidObject);
        foreach (var tagWrapper in validTagWrapper)
        {
            tagWrapper.SetHorizontalLeader();
        }
    }

    private Transform GetView2WorldTransform()
    {
        // View(2D) is on WCS(3D).
        View currentView = this.doc.ActiveView;

        var o2w = new Transform(Transform.CreateTranslation(currentView.Origin))
        {
            BasisY = currentView.UpDirection,
            BasisZ = currentView.ViewDirection,
        };

        // X = Up × ViewDirection makes the frame right-handed, so a view point (x, y, 0) maps to
        // the view origin plus x along X and y along Up.
        XYZ basisX = currentView.UpDirection.CrossProduct(currentView.ViewDirection);
        o2w.BasisX = basisX;
        return o2w;
    }

    /// <summary>
    /// Builds the view frame with Up rotated by π/4 about ViewDirection. It returns the inverse,
    /// which maps world points into that rotated frame, and is only handed to the wrappers here.
    /// </summary>
    private Transform GetRotatedLeftWorld2ViewTransform()
    {
        View currentView = this.doc.ActiveView;
        Transform w2o = new(Transform.CreateTranslation(currentView.Origin));

        Double ANGLE = Math.PI / 4;
        Transform rotationMatrixForTrueNorth
            = Transform.CreateRotation(currentView.ViewDirection, ANGLE); // 45 degrees

        w2o.BasisY = rotationMatrixForTrueNorth.OfVector(currentView.UpDirection);  // Y = UP
        w2o.BasisZ = currentView.ViewDirection; // Z = LookingDirection
        var basisX = w2o.BasisY.CrossProduct(w2o.BasisZ);
        w2o.BasisX = basisX;
        // Returned inverted, unlike GetView2WorldTransform, so it maps world points into the
        // rotated frame rather than out of it.
        return w2o.Inverse;
    }
}
