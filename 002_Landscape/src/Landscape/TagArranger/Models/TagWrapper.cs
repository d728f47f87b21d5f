/*
 * Wraps a Revit IndependentTag and repositions its head and leader elbows. Methods turn world
 * points into view coordinates with the supplied world-to-view transform, compute positions there,
 * and turn the results back with the view-to-world transform before writing them to the tag. The
 * constructor measures the tag's box size and the offset from head to box centre inside a
 * transaction, stores them multiplied by the view scale, and then gives the tag a free-ended
 * leader with elbows. Later centroid, width and height values divide by the active view's current
 * scale.
 */
using System;
using System.CodeDom;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using ZENBERA;

namespace Landscape.TagArranger.Models
{
    internal class TagWrapper
    {
        /// <summary>
        /// The transforms are supplied as functions and invoked on every property read, so each use
        /// gets whatever the caller's functions return at that moment, not a value captured at
        /// construction.
        /// </summary>
        private readonly Func<Transform> view2WorldTransformFunction;
        private readonly Func<Transform> world2ViewTransformFunction;
        private readonly Func<Transform> rotatedLeftWorld2ViewTransformFunction;
        private Transform view2WorldTransform => view2WorldTransformFunction.Invoke();
        private Transform world2ViewTransform => world2ViewTransformFunction.Invoke();
        private Transform rotatedLeftWorld2ViewTransform => rotatedLeftWorld2ViewTransformFunction.Invoke();
        /// <summary>
        /// Vector from the tag head to the centre of its bounding box in view coordinates,
        /// multiplied by the view scale at construction; GetTagCentroid divides it by the current
        /// scale again.
        /// </summary>
        private XYZ CentroidCorrection { get; }
        /// <summary>
        /// Width and height in view X and Y, stored multiplied by the view scale so GetActualWidth
        /// and GetActualHeight can rescale them; e.g. 0.02 measured at scale 100 is stored as 2,
        /// and reads back as 0.04 at scale 50.
        /// </summary>
        private double OriginalWidth { get; }
        private double OriginalHeight { get; }
        private View ActiveView => Tag.Document.ActiveView;
        private double ActiveScale => ActiveView.Scale;


        public IndependentTag Tag { get; set; }
        /// <summary>
        /// False once the tag reference is null or the Revit element is no longer valid, such as
        /// after deletion.
        /// </summary>
        public bool IsValid => Tag != null && Tag.IsValidObject;
        public double AngleToUpDirection { get; }


        public XYZ GetViewBasisY()
        {
            return Tag.Document.ActiveView.UpDirection;
        }

        /// <summary>
        /// Cross product of the up direction with the reversed view direction; for example up
        /// (0,1,0) and view direction (0,0,1) give (-1,0,0).
        /// </summary>
        public XYZ GetViewBasisX()
        {
            return Tag.Document.ActiveView.UpDirection.CrossProduct(-Tag.Document.ActiveView.ViewDirection);
        }

        /// <summary>
        /// Measuring must come before InitializeTag, because InitializeTag and the methods it calls
        /// read the stored width and centroid correction.
        /// </summary>
        public TagWrapper(IndependentTag tag, 
                          Func<Transform> view2worldTransformFunction, 
                          Func<Transform> world2viewTransformFunction,
                          Func<Transform> rotatedLeftWorld2ViewTransformFunction)
        {
            Tag = tag;
            this.view2WorldTransformFunction = view2worldTransformFunction;
            this.world2ViewTransformFunction = world2viewTransformFunction;
            this.rotatedLeftWorld2ViewTransformFunction = rotatedLeftWorld2ViewTransformFunction;


            double tagWidth = 0;
            double tagHeight = 0;
            var _CentroidCorrection = XYZ.Zero;

            var activeScale = tag.Document.ActiveView.Scale;

            // Every tag edit used for measuring runs inside this transaction; the out values are
            // copied to locals because a lambda cannot assign out parameters or constructor-only
            // properties directly.
            tag.Document.NewTransaction("Temp", false, () =>
                                                       {
                                                           ExtractTagBoundingBoxInformation(out tagWidth, out tagHeight, out _CentroidCorrection);
                                                       });

            // Multiplying by the scale at construction makes these values independent of it; the
            // getters divide by the scale current at call time.
            this.CentroidCorrection = _CentroidCorrection * activeScale;
            OriginalWidth = tagWidth * activeScale;
            OriginalHeight = tagHeight * activeScale;

            InitializeTag();
        }


        /// <summary>
        /// Puts the tag into a known leader state, with leader ends at the head and elbows a small
        /// offset along view X, nudges the tag, and then reads its bounding box in the active view.
        /// The centre offset and the size are returned in view coordinates and are not yet scaled.
        /// </summary>
        private void ExtractTagBoundingBoxInformation(out double tagWidth, out double tagHeight, out XYZ _CentroidCorrection)
        {
            // A pinned tag cannot be moved, so the pin is cleared before the move below.
            if (Tag.Pinned)
                Tag.Pinned = false;

            // Setting Attached and then Free leaves a free-ended leader whichever condition the
            // tag had before, so SetLeaderEnd and SetLeaderElbow below can be used.
            Tag.HasLeader = true;
            Tag.LeaderEndCondition = LeaderEndCondition.Attached;
            Tag.LeaderEndCondition = LeaderEndCondition.Free;

            // 0.0026 * 1.5 along the view's X axis, converted to a world vector, places every
            // temporary elbow just to the right of the head.
            var offsetVector = this.view2WorldTransform.OfVector(XYZ.BasisX * 0.0026 * 1.5);

            var tempElbowLocation = Tag.TagHeadPosition + offsetVector;

            foreach (var taggedReference in Tag.GetTaggedReferences())
            {
                Tag.SetLeaderEnd(taggedReference, Tag.TagHeadPosition);
                Tag.SetLeaderElbow(taggedReference, tempElbowLocation);
            }

            // Shifts the tag by 0.001 along view X before the bounding box is read below.
            ElementTransformUtils.MoveElement(Tag.Document, Tag.Id, this.view2WorldTransform.OfVector(XYZ.BasisX * 0.001));
            var boundingBox = Tag.get_BoundingBox(Tag.Document.ActiveView);

            var tagCentroid = (boundingBox.Min + boundingBox.Max) / 2;
            // The head-to-centre offset has its elevation set to zero and is then converted into
            // view coordinates.
            _CentroidCorrection = (tagCentroid - Tag.TagHeadPosition).ChangeElevation(0);
            _CentroidCorrection = world2ViewTransform.OfVector(_CentroidCorrection);

            // Transforming the box into view coordinates lets its X and Y extents be read as width
            // and height along the view axes; Abs keeps them positive if the transform flips an
            // axis.
            boundingBox = boundingBox.CreateTransformed(this.world2ViewTransform);
            var localSize = boundingBox.Max - boundingBox.Min;
            tagWidth = Math.Abs(localSize.X);
            tagHeight = Math.Abs(localSize.Y);
        }

        /// <summary>
        /// Builds a rotation about Z that turns a duct's direction, as seen in view coordinates,
        /// onto the horizontal axis. Only the first tagged reference is read, so the tag must tag
        /// at least one element; anything other than a Duct with a curve location gives Identity.
        /// </summary>
        private Transform GetDuctCorrectionTransform(IndependentTag tag)
        {
            var tagReference = tag.GetTaggedReferences()[0];

            RevitLinkInstance linkInstance;
            var element = tag.Document.GetElementAndLinkInstance(tagReference, out linkInstance);

            if (!(element is Duct duct) || !(duct.Location is LocationCurve locationCurve))
                return Transform.Identity;

            var ductDirection = locationCurve.Curve.GetEndPoint(1) - locationCurve.Curve.GetEndPoint(0);

            // A duct in a linked model has its direction in the link's coordinates, so it is moved
            // into host coordinates first.
            if (linkInstance != null)
            {
                ductDirection = linkInstance.GetTotalTransform().OfVector(ductDirection);
            }

            // Flattened into the view plane so only its on-screen direction counts.
            ductDirection = world2ViewTransform.OfVector(ductDirection).ChangeElevation(0);
            double angle = 0;

            // Axis-aligned directions are caught with a tolerance before the general angle
            // calculation; a direction with X near zero, including one running along the view
            // direction, gets a right angle.
            if (GeometryUtil.IsAlmostEqual(ductDirection.X, 0, 1e-09))
            {
                angle = Math.PI / 2;
            }
            else if (GeometryUtil.IsAlmostEqual(ductDirection.Y, 0, 1e-09))
            {
                angle = 0;
            }
            else
            {
                // AngleOnPlaneTo gives 0 to 2π. Values near 0 or π snap to them, values of π or
                // more drop by π, and values above π/2 become negative, so the result lies in
                // (-π/2, π/2]. Example: direction (-1,1) gives 3π/4, which becomes -π/4.
                angle = XYZ.BasisX.AngleOnPlaneTo(ductDirection, XYZ.BasisZ);
                if (GeometryUtil.IsAlmostEqual(angle, 0, 1e-6))
                {
                    angle = 0;
                }
                else if (GeometryUtil.IsAlmostEqual(angle, Math.PI, 1e-6))
                {
                    angle = Math.PI;
                }
                else if (angle >= Math.PI)
                {
                    angle = angle - Math.PI;
                }

                if (angle > Math.PI / 2)
                    angle = -(Math.PI - angle);

            }


            // Rotates by minus the angle, so direction (1,1) at π/4 gives a rotation of -π/4 and
            // lands on +X.
            var rotationalTransform = Transform.CreateRotation(XYZ.BasisZ, -angle);
            return rotationalTransform;
        }

        /// <summary>
        /// Reads only the first tagged reference, so it needs at least one.
        /// </summary>
        private XYZ GetFirstLeaderEndPoint(IndependentTag tag)
        {
            return tag.GetLeaderEnd(tag.GetTaggedReferences()[0]);
        }

        /// <summary>
        /// A tag without a leader, or with an attached leader, gets a free leader aimed at each
        /// tagged element's bounding-box centre, with elbows at distance zero. A tag that already
        /// has a free leader keeps its ends and only gets elbows where they are missing.
        /// </summary>
        private void InitializeTag()
        {
            if (!Tag.HasLeader || Tag.LeaderEndCondition != LeaderEndCondition.Free)
            {
                Tag.HasLeader = true;
                Tag.LeaderEndCondition = LeaderEndCondition.Free;
                this.SetLeaderEndsToCenter();
                // A new ArrangerSettings has HorizontalAlignment at its default enum value, and
                // that value chooses the case in SetElbowLength.
                this.SetElbowLength(0, new ArrangerSettings());
            }
            else
            {
                InitElbow();
            }
        }

        /// <summary>
        /// Adds an elbow only to leaders that lack one, at the tag centroid's height and on the tag
        /// edge facing the leader end; existing elbows are left unchanged.
        /// </summary>
        private void InitElbow()
        {
            var tagCentroid = GetTagCentroid();
            var halfWidth = GetActualWidth() / 2;
            var taggedReferences = Tag.GetTaggedReferences();
            foreach (var taggedReference in taggedReferences)
            {
                if (!Tag.HasLeaderElbow(taggedReference))
                {
                    var ledearEnd = world2ViewTransform.OfPoint(Tag.GetLeaderEnd(taggedReference));
                    // GetSide returns Left when the tag is left of the leader end, so +1 puts the
                    // elbow on the tag's right edge; with centroid X 5 and half width 1 that is X
                    // 6.
                    var side = GetSide(tagCentroid.X, ledearEnd.X) == Side.Left ? 1 : -1;
                    var newElbowPoint = new XYZ(tagCentroid.X + side * halfWidth, tagCentroid.Y, 0);
                    newElbowPoint = view2WorldTransform.OfPoint(newElbowPoint);
                    Tag.SetLeaderElbow(taggedReference, newElbowPoint);
                }
            }
        }

        public double GetElbowAngle(Transform viewCoordinateSystem)
        {
            return 0;
        }

        /// <summary>
        /// Reports which side of its leader ends the tag sits on, measured from the tag head unless
        /// another world point is passed.
        /// </summary>
        public Side DetectTagSide(XYZ tagPoint = null)
        {
            var tagPoint_ViewCoordinate = world2ViewTransform.OfPoint(tagPoint ?? Tag.TagHeadPosition);
            return DetectTagSideByViewCoordinate(tagPoint_ViewCoordinate);
        }

        /// <summary>
        /// Each leader end votes +1 when it lies to the right of the point, meaning the tag is on
        /// the Left, and -1 otherwise. A sum of zero or less gives Right, so a tie, such as one end
        /// on each side or no tagged references, resolves to Right.
        /// </summary>
        private Side DetectTagSideByViewCoordinate(XYZ tagPoint_ViewCoordinate)
        {
            var val = Tag.GetTaggedReferences()
                         .Select(x => Tag.GetLeaderEnd(x))
                         .Select(x => world2ViewTransform.OfPoint(x))
                         .Select(localLeaderPoint => GetSide(tagPoint_ViewCoordinate.X, localLeaderPoint.X))
                         .Select(x => x == Side.Left ? 1 : -1).Sum();


            return val <= 0 ? Side.Right : Side.Left;
        }

        /// <summary>
        /// Equal X values count as Right.
        /// </summary>
        private Side GetSide(double tagPoint_X, double leaderPoint_X)
        {
            return (tagPoint_X < leaderPoint_X) ? Side.Left : Side.Right;
        }

        /// <summary>
        /// The width from construction divided by the active view's current scale.
        /// </summary>
        public double GetActualWidth()
        {
            return OriginalWidth / Tag.Document.ActiveView.Scale;
        }

        public double GetActualHeight()
        {
            return OriginalHeight / Tag.Document.ActiveView.Scale;
        }
        /// <summary>
        /// The head in view coordinates plus the scaled-back centre offset, which gives the
        /// bounding-box centre at the current scale.
        /// </summary>
        public XYZ GetTagCentroid()
        {
            return world2ViewTransform.OfPoint(Tag.TagHeadPosition) + (CentroidCorrection / ActiveScale);
        }

        /// <summary>
        /// Moves the tag vertically in view space so that its centroid sits at the given Y, and
        /// moves every elbow to that same Y so the leader's last segment stays level with the tag.
        /// </summary>
        public void SetTagCentroidY(double yInViewCoordinate)
        {
            var tagCentroid = GetTagCentroid();
            var diffVectorView_YAxis = XYZ.BasisY * (yInViewCoordinate - tagCentroid.Y);
            var diffVectorWorld = this.view2WorldTransform.OfVector(diffVectorView_YAxis);
            // Only the Y difference is applied, so the centroid's X captured above still holds
            // after the move.
            Tag.TagHeadPosition += diffVectorWorld;

            // The side is detected at most once, and only if some leader lacks an elbow; the head
            // moved only vertically, so its side is unchanged.
            Side? tagPointSide = null;
            foreach (var taggedReference in Tag.GetTaggedReferences())
            {
                double xCoordinateOfNewElbow = 0;
                // Existing elbows keep their X; a leader without one gets an elbow on the tag edge
                // facing its ends.
                if (Tag.HasLeaderElbow(taggedReference))
                {
                    xCoordinateOfNewElbow = world2ViewTransform.OfPoint(Tag.GetLeaderElbow(taggedReference)).X;
                }
                else
                {
                    if (tagPointSide == null)
                        tagPointSide = this.DetectTagSide();

                    xCoordinateOfNewElbow = tagPointSide == Side.Left ? tagCentroid.X + GetActualWidth() / 2 : tagCentroid.X - GetActualWidth() / 2;
                }

                var newElbowPointInViewCoordinate = new XYZ(xCoordinateOfNewElbow, yInViewCoordinate, 0);
                var world = view2WorldTransform.OfPoint(newElbowPointInViewCoordinate);
                Tag.SetLeaderElbow(taggedReference, world);
            }
        }

        /// <summary>
        /// Averages the world-space leader ends of all tagged references.
        /// </summary>
        public XYZ GetLeaderEnd()
        {
            var leaders = Tag.GetTaggedReferences().Select(x => Tag.GetLeaderEnd(x)).ToArray();
            XYZ pointSum = XYZ.Zero;
            foreach (var leader in leaders)
            {
                pointSum += leader;
            }

            pointSum /= leaders.Length;
            return pointSum;
        }


        /// <summary>
        /// Moves the tag horizontally in view space so that its chosen alignment point (centre,
        /// elbow-side edge or free-side edge) lands at pointInView.X, keeps the tag's Y, and resets
        /// each elbow to the tag's new centroid height. The side is taken from where the leader
        /// ends lie relative to pointInView.
        /// </summary>
        public void SetHorizontalAlignmentPoint(XYZ pointInView, ArrangerSettings arrangerSettings)
        {
            // Starts from the current elbow X. If the tag changes sides, the elbow is mirrored
            // about the leader end; it is then pushed out to at least half the tag width from the
            // new head X. Example: leader end X 10, elbow X 8, side flips to Left, giving 12; with
            // head X 11 and half width 2 the distance is 1, so the result is 13.
            double FindNewElbowX(double halfWidth, Side newTagSide, Side currentTagSide, XYZ newTagLocation, XYZ currentLeaderLocation, XYZ currentElbowLocation)
            {
                var lastElbowX = currentElbowLocation.X;
                if (currentTagSide != newTagSide)
                {
                    var side = currentLeaderLocation.X - currentElbowLocation.X;
                    lastElbowX = currentLeaderLocation.X + side;
                }

                var dist = newTagSide == Side.Left ? lastElbowX - newTagLocation.X : newTagLocation.X - lastElbowX;

                if (dist < halfWidth)
                {
                    lastElbowX = newTagSide == Side.Left ? newTagLocation.X + halfWidth : newTagLocation.X - halfWidth;
                }

                return lastElbowX;
            }
            

            // With Center no shift is applied, so the centroid itself is aligned.
            var alignmentPointMoveLength = 0.0;

            var halfWidth = GetActualWidth() / 2;
            var desiredTagPointSide = this.DetectTagSideByViewCoordinate(pointInView);
            var currentTagPointSide = this.DetectTagSide();

            // With ElbowSide and the tag on the Left, the centre moves half a width to the left so
            // that the tag's right edge, which faces the leader, meets the point; FreeSide uses
            // the opposite edge.
            switch (arrangerSettings.HorizontalAlignment)
            {
                case HorizontalAlignmentType.ElbowSide:
                    alignmentPointMoveLength = desiredTagPointSide == Side.Left ? -halfWidth : halfWidth;
                    break;
                case HorizontalAlignmentType.FreeSide:
                    alignmentPointMoveLength = desiredTagPointSide == Side.Left ? halfWidth : -halfWidth;
                    break;
                case HorizontalAlignmentType.Center:
                    break;
            }

            var CentroidCorrection_ViewCoordinate = this.CentroidCorrection / ActiveScale;
            // Subtracting the centre offset turns the wanted centroid X into a head X; the
            // corrected point below adds it back to get the centroid, whose Y the elbows use.
            var newCentroidX = pointInView.X - CentroidCorrection_ViewCoordinate.X + alignmentPointMoveLength;

            var tagHeadPoint = world2ViewTransform.OfPoint(Tag.TagHeadPosition);
            var newTagHeadPoint_ViewCoordinate = new XYZ(newCentroidX, tagHeadPoint.Y, tagHeadPoint.Z);
            var newTagHeadPoint_ViewCoordinate_Corrected = newTagHeadPoint_ViewCoordinate + CentroidCorrection_ViewCoordinate;

            var taggedReferences = Tag.GetTaggedReferences();
            foreach (var taggedReference in taggedReferences)
            {
                var leaderEnd = world2ViewTransform.OfPoint(Tag.GetLeaderEnd(taggedReference));

                double tempElbowX = 0.0;
                // An existing elbow is adjusted by FindNewElbowX; a leader without one gets an
                // elbow half a width from the new head X, on the side the tag is on now.
                if (Tag.HasLeaderElbow(taggedReference))
                {
                    var elbowPoint = world2ViewTransform.OfPoint(Tag.GetLeaderElbow(taggedReference));
                    tempElbowX = FindNewElbowX(halfWidth, desiredTagPointSide, currentTagPointSide, newTagHeadPoint_ViewCoordinate, leaderEnd, elbowPoint);
                }
                else
                {
                    tempElbowX = currentTagPointSide == Side.Left ? newTagHeadPoint_ViewCoordinate.X + halfWidth : newTagHeadPoint_ViewCoordinate.X - halfWidth;
                }

                // Elbows are written before the head moves, because every position above was
                // computed from the head's old location.
                var newElbowPoint_ViewCoordinate = new XYZ(tempElbowX, newTagHeadPoint_ViewCoordinate_Corrected.Y, newTagHeadPoint_ViewCoordinate_Corrected.Z);
                var newElbowPoint_World_ViewCoordinate = view2WorldTransform.OfPoint(newElbowPoint_ViewCoordinate);
                Tag.SetLeaderElbow(taggedReference, newElbowPoint_World_ViewCoordinate);
            }


            // The new head point is converted back into world coordinates before being assigned.
            newTagHeadPoint_ViewCoordinate = view2WorldTransform.OfPoint(newTagHeadPoint_ViewCoordinate);
            this.Tag.TagHeadPosition = newTagHeadPoint_ViewCoordinate;
        }

        /// <summary>
        /// Places each elbow so the leader segment from the elbow to its end meets the tag's
        /// horizontal line at the given angle, then clamps the elbow so it stays outside the tag's
        /// width. An angle within 0.01 of π makes the leader straight, which needs the tag moved to
        /// the leader end's height.
        /// </summary>
        public void SetElbowAngle(double angle)
        {
            var tagCentroid = GetTagCentroid();
            var halfWidth = GetActualWidth() / 2;
            var tagHeadPoint_ViewCoordinate = world2ViewTransform.OfPoint(Tag.TagHeadPosition);

            var taggedReferences = Tag.GetTaggedReferences();

            // A straight leader moves the tag to each leader end's height in turn, which cannot
            // suit several ends at once, so tags with more than one reference are left unchanged.
            if (GeometryUtil.IsAlmostEqual(angle, Math.PI, 0.01))
            {
                if (taggedReferences.Count > 1)
                    return;
            }

            foreach (var taggedReference in taggedReferences)
            {
                var leaderEnd_ViewCoordinate = world2ViewTransform.OfPoint(Tag.GetLeaderEnd(taggedReference));
                var se = GetSide(tagCentroid.X, leaderEnd_ViewCoordinate.X);
                var sideMultiplier = se == Side.Left ? +1 : -1;

                // Moves the tag and the local centroid together by the vertical gap, so the check
                // below finds them level.
                if (GeometryUtil.IsAlmostEqual(angle, Math.PI, 0.01))
                {
                    var move = new XYZ(0, leaderEnd_ViewCoordinate.Y - tagCentroid.Y, 0);
                    tagCentroid += move;
                    Tag.TagHeadPosition += view2WorldTransform.OfVector(move);

                }

                double xCoordinateOfNewElbow = 0;

                // When the leader end is already level with the tag, the elbow goes halfway
                // between the tag edge facing it and the leader end.
                if (GeometryUtil.IsAlmostEqual(leaderEnd_ViewCoordinate.Y, tagCentroid.Y, 0.01))
                {
                    xCoordinateOfNewElbow = (tagCentroid.X + sideMultiplier * halfWidth + leaderEnd_ViewCoordinate.X) / 2;
                    var newElbowPointInViewCoordinate = new XYZ(xCoordinateOfNewElbow, tagCentroid.Y, 0);
                    var world = view2WorldTransform.OfPoint(newElbowPointInViewCoordinate);
                    Tag.SetLeaderElbow(taggedReference, world);
                    continue;
                }

                // A right angle puts the elbow straight above or below the leader end.
                if (GeometryUtil.IsAlmostEqual(angle, Math.PI / 2, 0.01))
                {
                    xCoordinateOfNewElbow = leaderEnd_ViewCoordinate.X;
                }
                else
                {
                    // The horizontal run is the vertical gap divided by the tangent of the
                    // supplementary angle. For the default 3π/4 that angle is π/4 and its tangent
                    // is 1, so a gap of 2 with leader end X 10 on the Left gives elbow X 8.
                    var innerAngle = Math.PI - angle;
                    var lengthFromCentroid = Math.Abs((tagCentroid.Y - leaderEnd_ViewCoordinate.Y) / Math.Tan(innerAngle));
                    xCoordinateOfNewElbow = se == Side.Left ? leaderEnd_ViewCoordinate.X - lengthFromCentroid : leaderEnd_ViewCoordinate.X + lengthFromCentroid;
                }


                // The elbow may not lie inside the tag's horizontal extent: a tag on the Left
                // keeps it at or right of its right edge, and a tag on the Right keeps it at or
                // left of its left edge.
                if (se == Side.Left)
                {
                    var minElbowX = tagCentroid.X + halfWidth;
                    if (xCoordinateOfNewElbow < minElbowX)
                        xCoordinateOfNewElbow = minElbowX;
                }
                else
                {
                    var maxElbowX = tagCentroid.X - halfWidth;
                    if (xCoordinateOfNewElbow > maxElbowX)
                        xCoordinateOfNewElbow = maxElbowX;
                }

                var newElbowPoint_ViewCoordinate = new XYZ(xCoordinateOfNewElbow, tagCentroid.Y, 0);
                var newElbowPoint_World_ViewCoordinate = view2WorldTransform.OfPoint(newElbowPoint_ViewCoordinate);

                Tag.SetLeaderElbow(taggedReference, newElbowPoint_World_ViewCoordinate);
            }

            return;
        }

        /// <summary>
        /// Makes a single-reference tag's leader horizontal: the tag moves vertically to the leader
        /// end's height, and the elbow goes on the tag edge facing the end, at that height.
        /// </summary>
        public void SetHorizontalLeader()
        {
            var tagCentroid = GetTagCentroid();
            var halfWidth = GetActualWidth() / 2;

            var taggedReferences = Tag.GetTaggedReferences();

            // Tags with zero or several references are left unchanged, because one vertical move
            // cannot line up with several ends.
            if (taggedReferences.Count != 1)
                return;

            var taggedReference = taggedReferences[0];

            var leaderEnd_ViewCoordinate = world2ViewTransform.OfPoint(Tag.GetLeaderEnd(taggedReference));
            var se = GetSide(tagCentroid.X, leaderEnd_ViewCoordinate.X);

            var newTagCentroidY = leaderEnd_ViewCoordinate.Y;
            // This is the elbow's X, on the tag edge toward the leader end; the tag itself moves
            // only vertically.
            var newCentroidX = (se == Side.Left) ? tagCentroid.X + halfWidth : tagCentroid.X - halfWidth;

            var moveVector = view2WorldTransform.OfVector(XYZ.BasisY * (newTagCentroidY - tagCentroid.Y));

            Tag.TagHeadPosition += moveVector;

            var elbowPoint = view2WorldTransform.OfPoint(new XYZ(newCentroidX, newTagCentroidY, 0));
            Tag.SetLeaderElbow(taggedReference, elbowPoint);
        }

        /// <summary>
        /// Sets every elbow at the centroid's height, at the given distance from the chosen
        /// alignment point, toward the leader end. Example: centroid X 0, half width 1, length 3
        /// and an end to the right give Center 3, ElbowSide 4 and FreeSide 2.
        /// </summary>
        public void SetElbowLength(double lengthFromAlignmentPoint, ArrangerSettings arrangerSettings)
        {
            var tagCentroid = GetTagCentroid();
            var halfWidth = GetActualWidth() / 2;
            foreach (var taggedReference in Tag.GetTaggedReferences())
            {
                var leaderEnd_ViewCoordinate = world2ViewTransform.OfPoint(Tag.GetLeaderEnd(taggedReference));
                var sideMultiplier = GetSide(tagCentroid.X, leaderEnd_ViewCoordinate.X) == Side.Left ? +1 : -1;

                var ElbowX = 0.0;
                switch (arrangerSettings.HorizontalAlignment)
                {
                    case HorizontalAlignmentType.Center:
                        ElbowX = tagCentroid.X + sideMultiplier * lengthFromAlignmentPoint;
                        break;
                    case HorizontalAlignmentType.ElbowSide:
                        ElbowX = tagCentroid.X + sideMultiplier * (lengthFromAlignmentPoint + halfWidth);
                        break;

                    case HorizontalAlignmentType.FreeSide:
                        ElbowX = tagCentroid.X + sideMultiplier * (lengthFromAlignmentPoint - halfWidth);
                        break;
                }

                var newElbowPointInViewCoordinate = new XYZ(ElbowX, tagCentroid.Y, 0);
                var world = view2WorldTransform.OfPoint(newElbowPointInViewCoordinate);
                Tag.SetLeaderElbow(taggedReference, world);
            }
        }

        /// <summary>
        /// Every tagged reference gets the same world-space elbow point.
        /// </summary>
        public void SetElbowLocation(XYZ elbowLocation)
        {
            foreach (var taggedReference in Tag.GetTaggedReferences())
            {
                Tag.SetLeaderElbow(taggedReference, elbowLocation);
            }
        }

        /// <summary>
        /// Aims each leader end at the centre of its tagged element's bounding box, expressed in
        /// host-model coordinates.
        /// </summary>
        private void SetLeaderEndsToCenter()
        {
            var taggedReferences = Tag.GetTaggedReferences();
            foreach (var taggedReference in taggedReferences)
            {
                RevitLinkInstance linkInstance;
                var element = Tag.Document.GetElementAndLinkInstance(taggedReference, out linkInstance);
                // A host element's box is read in the active view; a linked element's box is read
                // without a view and is in the link's own coordinates.
                var boundingBoxXyz = linkInstance == null ? element.get_BoundingBox(Tag.Document.ActiveView) : element.get_BoundingBox(null);
                var point = (boundingBoxXyz.Min + boundingBoxXyz.Max) / 2;
                // Moves the linked element's centre into host coordinates through the link
                // instance's total transform.
                if (linkInstance != null)
                    point = linkInstance.GetTotalTransform().OfPoint(point);
                Tag.SetLeaderEnd(taggedReference, point);
            }
        }
    }
}
