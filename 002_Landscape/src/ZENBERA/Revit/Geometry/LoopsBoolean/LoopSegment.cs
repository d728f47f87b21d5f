using Autodesk.Revit.DB;
using Landscape.FloorByTopo.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENBERA.Revit.Geometry.LoopsBoolean
{
    /// <summary>
    /// Represents a segment of a loop, which is defined by a curve and its connections to other segments through nodes.
    /// <para>Any segment are intended to be created by passing <see cref="Curve"/> as an argument into <see cref="LoopSegment(Curve, Node)"/>.</para>
    /// </summary>
    class LoopSegment : IDisposable
    {
        /// <summary>
        /// Represents the geometric curve of the segment.
        /// </summary>
        public Curve Curve { get; private set; }

        /// <summary>
        /// Represents the discretized points along the curve.
        /// </summary>
        List<XYZ> _TessellatedPoints;
        /// <summary>
        /// Lazy-loaded property for tessellated points.
        /// </summary>
        public List<XYZ> TessellatedPoints
        {
            // The points are cached until SetCurve clears them. Reverse changes the order of the
            // cached points in place to match the flipped curve.
            get { return _TessellatedPoints ?? (_TessellatedPoints = GenerateTessellatedPoints()); }
        }

        /// <summary>
        /// Represents the bounding box of the segment in 3D space.
        /// </summary>
        BoundingBoxXYZ _BoundingBoxXYZ { get; set; }
        /// <summary>
        /// Lazy-loaded property for bounding box.
        /// </summary>
        public BoundingBoxXYZ BoundingBoxXYZ
        {
            get { return _BoundingBoxXYZ ?? (_BoundingBoxXYZ = GenerateBoundingBox()); }
        }

        /// <summary>
        /// Generates tessellated points for the curve.
        /// </summary>
        private List<XYZ> GenerateTessellatedPoints()
        {
            return Curve.Tessellate().ToList();
        }

        /// <summary>
        /// Generates a bounding box for the curve.
        /// </summary>
        private BoundingBoxXYZ GenerateBoundingBox()
        {
            // The box is built from the tessellated points, so for arcs and splines it follows the
            // tessellation, not the exact curve.
            if (_TessellatedPoints == null)
            {
                _TessellatedPoints = GenerateTessellatedPoints();
            }
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            foreach (XYZ point in _TessellatedPoints)
            {
                if (point.X < minX)
                    minX = point.X;
                if (point.Y < minY)
                    minY = point.Y;
                if (point.X > maxX)
                    maxX = point.X;
                if (point.Y > maxY)
                    maxY = point.Y;
            }

            // The box is grown by the same 0.002560265 margin that is used as the snap distance to
            // end points, and Z is flattened to 0 so the box only describes the plan.
            return new BoundingBoxXYZ()
            {
                Min = new XYZ(minX - 0.002560265, minY - 0.002560265, 0d),
                Max = new XYZ(maxX + 0.002560265, maxY + 0.002560265, 0d)
            };
        }

        public Node StartNode { get; private set; }

        /// <summary>
        /// Sets new start <see cref="Node"/> of this segment.
        /// <para><b>Warning!</b> This method <b>DOES NOT</b> recalculate curve.</para>
        /// </summary>
        /// <param name="newStartNode"></param>
        public void SetStartNode(Node newStartNode)
        {
            // The node link is set first, so the node's NextSegment and this segment's StartNode
            // always point at each other. Whatever segment the node held before is left unlinked.
            newStartNode.NextSegment = this;
            StartNode = newStartNode;
        }

        /// <summary>
        /// Sets the curve to the specified value and updates related properties.
        /// </summary>
        /// <param name="newCurve">The new curve to set.</param>
        public void SetCurve(Curve newCurve)
        {
            // Both cached values are dropped so they will be rebuilt from the new curve the next
            // time they are read.
            _TessellatedPoints?.Clear();
            _TessellatedPoints = null;
            _BoundingBoxXYZ = null;
            Curve = newCurve;
            XYZ start = newCurve.GetEndPoint(0);
            // The start node is moved to the new curve's start. The next node is not moved, so the
            // caller has to keep the neighbouring segment's curve matching.
            StartNode.ChangeNodeLocation(start);
        }

        /// <summary>
        /// Constructor for setting a segment of a Loop. 'Glue' a start node.
        /// </summary>
        public LoopSegment(Autodesk.Revit.DB.Curve curve, Node startNode)
        {
            Curve = curve;
            StartNode = startNode;
            StartNode.NextSegment = this;
        }
        /// <summary>
        /// Flips curve direction. Does <b>not</b> flips nodes connected to this segment!
        /// </summary>
        public void Reverse()
        {
            Curve oldCurve = Curve;
            Curve = Curve.CreateReversed();
            // The old curve is disposed here, so nothing else may still hold a reference to it.
            oldCurve.Dispose();
            if (_TessellatedPoints != null)
            {
                // The cached points are reversed in place to keep them in the same order as the
                // reversed curve, which saves tessellating again.
                _TessellatedPoints.Reverse();
            }
        }

        /// <summary>
        /// Disposes <see cref="Curve"/> and anything else that are disposable.
        /// </summary>
        public void Dispose()
        {
            Curve?.Dispose();
            _TessellatedPoints?.Clear();
        }
        public SetComparisonResult Intersect(LoopSegment other, out IntersectionResultArray intersectionResultArray)
        {
            return Curve.Intersect(other.Curve, out intersectionResultArray);
        }

        /// <summary>
        /// Finds and divides the intersection between two loop segments, creating intersection nodes if disecting.
        /// </summary>
        /// <param name="other">The other loop segment to check for intersection.</param>
        public void Divide(LoopSegment other)
        {
            // The returned comparison result is ignored; only whether the array holds any entries
            // decides which path is taken.
            Intersect(other, out IntersectionResultArray intersectionResultArray);
            // Proceed if there's a valid intersection result.
            if (intersectionResultArray != null && intersectionResultArray.Size > 0)
            {
                // Collect and sort intersection information.
                List<IntersectionInfo> intersectionInfos = intersectionResultArray
                    .Cast<IntersectionResult>()
                    .Select(x => new IntersectionInfo(x))
                    .OrderBy(x => x.ThisCurveParam)
                    .ToList();

                // Split the current segment at the collected intersection points.
                SplitThisSegment(intersectionInfos);

                // Re-collect and sort intersection information for splitting the `other` segment.
                intersectionInfos = intersectionInfos.OrderBy(x => x.OtherCurveParam).ToList();

                SplitOtherSegment(other, intersectionInfos);
                return;
            }
            // When the curves do not report an intersection, near-touches at end points are only
            // looked for where the padded boxes overlap in plan.
            if (!BoundingBoxXYZ.IsIntersectIn2D(other.BoundingBoxXYZ))
            {
                return;
            }
            // Both directions are tried so that an end of either segment lying on the other one is
            // snapped. The first match wins and the second check is then skipped.
            if (IsEndsOfOtherSegmentCloseToThisSegment(this, other))
            {
                return;
            }
            if (IsEndsOfOtherSegmentCloseToThisSegment(other, this))
            {
                return;
            }
        }

        /// <summary>
        /// Snaps an end of otherSegment onto thisSegment when it comes within 0.0012801325. The
        /// start point is tried first, then the end point. Returns true if either end was snapped.
        /// </summary>
        private bool IsEndsOfOtherSegmentCloseToThisSegment(LoopSegment thisSegment, LoopSegment otherSegment)
        {
            // Get the starting point of the other segment's curve.
            XYZ otherSegmentFirstPoint = otherSegment.Curve.GetEndPoint(0);

            // Project the starting point of the other segment onto the current segment's curve.
            IntersectionResult projectResult = thisSegment.Curve.Project(otherSegmentFirstPoint);

            // Check if the projected point is within 0.0013 units of the current segment.
            if (projectResult != null && projectResult.Distance < 0.0012801325)
            {
                XYZ projectOtherSegmentCurveToThisSegment = null;
                // If the 2D distance between the projected point and either endpoint of the current segment is less than 0.0025, create an intersection there...
                if (projectResult.XYZPoint.Distance2dToSquared(thisSegment.Curve.GetEndPoint(0)) < 0.002560265 * 0.002560265)
                {
                    projectOtherSegmentCurveToThisSegment = thisSegment.Curve.GetEndPoint(0);
                    thisSegment.StartNode.IsIntersection = true;
                }
                else if (projectResult.XYZPoint.Distance2dToSquared(thisSegment.Curve.GetEndPoint(1)) < 0.002560265 * 0.002560265)
                {
                    projectOtherSegmentCurveToThisSegment = thisSegment.Curve.GetEndPoint(1);
                    thisSegment.StartNode.NextNode.IsIntersection = true;
                }
                // ...Otherwise, split the current segment's curve at the projected point and link them with the intersection node.
                else
                {
                    projectOtherSegmentCurveToThisSegment = projectResult.XYZPoint;
                    // This curve is split at the projected parameter. The first piece stays on
                    // this segment and the second piece goes on a new intersection node inserted
                    // after StartNode.
                    List<Curve> splitCurves = thisSegment.Curve.SplitCurveByParameters(projectResult.Parameter);
                    thisSegment.SetCurve(splitCurves[0]);
                    Node intersectNode = new Node(projectOtherSegmentCurveToThisSegment)
                    {
                        IsIntersection = true
                    };
                    intersectNode.NextSegment = new LoopSegment(splitCurves[1], intersectNode);
                    thisSegment.StartNode.InsertNodeAfter(intersectNode);
                }
                // Reposition the ends of the other segment to align with the current segment ends.
                otherSegment.SetCurve(otherSegment.Curve.AlignScaleStartPoint(projectOtherSegmentCurveToThisSegment));
                LoopSegment thisOtherCurveLast = otherSegment.StartNode.PreviousNode.NextSegment;
                thisOtherCurveLast.SetCurve(thisOtherCurveLast.Curve.AlignScaleEndPoint(projectOtherSegmentCurveToThisSegment));

                otherSegment.StartNode.IsIntersection = true;

                return true;
            }

            // Get the ending point of the other segment's curve.
            XYZ otherSegmentSecondPoint = otherSegment.Curve.GetEndPoint(1);

            // Project the end point of the other segment onto the current segment's curve.
            projectResult = thisSegment.Curve.Project(otherSegmentSecondPoint);

            // Check if the projected point is within 0.0013 units of the current segment.
            if (projectResult != null && projectResult.Distance < 0.0012801325)
            {
                XYZ projectOtherSegmentCurveToThisSegment = null;
                // If the 2D distance between the projected point and either endpoint of the current segment is less than 0.0025, create an intersection there...
                if (projectResult.XYZPoint.Distance2dToSquared(thisSegment.Curve.GetEndPoint(0)) < 0.002560265 * 0.002560265)
                {
                    projectOtherSegmentCurveToThisSegment = thisSegment.Curve.GetEndPoint(0);
                    thisSegment.StartNode.IsIntersection = true;
                }
                else if (projectResult.XYZPoint.Distance2dToSquared(thisSegment.Curve.GetEndPoint(1)) < 0.002560265 * 0.002560265)
                {
                    projectOtherSegmentCurveToThisSegment = thisSegment.Curve.GetEndPoint(1);
                    thisSegment.StartNode.NextNode.IsIntersection = true;
                }
                // ...Otherwise, split the current segment's curve at the projected point and link them with the intersection node.
                else
                {
                    projectOtherSegmentCurveToThisSegment = projectResult.XYZPoint;
                    List<Curve> splitCurves = thisSegment.Curve.SplitCurveByParameters(projectResult.Parameter);
                    thisSegment.SetCurve(splitCurves[0]);
                    Node intersectNode = new Node(projectOtherSegmentCurveToThisSegment)
                    {
                        IsIntersection = true
                    };
                    intersectNode.NextSegment = new LoopSegment(splitCurves[1], intersectNode);
                    thisSegment.StartNode.InsertNodeAfter(intersectNode);
                }
                // Reposition the ends of the other segment to align with the current segment ends.
                otherSegment.SetCurve(otherSegment.Curve.AlignScaleEndPoint(projectOtherSegmentCurveToThisSegment));
                // For the end point, the segment that follows otherSegment is stretched to start
                // at the snapped point instead.
                LoopSegment thisOtherCurveLast = otherSegment.StartNode.NextNode.NextSegment;
                thisOtherCurveLast.SetCurve(thisOtherCurveLast.Curve.AlignScaleStartPoint(projectOtherSegmentCurveToThisSegment));
                otherSegment.StartNode.NextNode.IsIntersection = true;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Splits the current loop segment at the provided intersection points and assigns them to nodes.
        /// </summary>
        /// <param name="intersectionInfos">A list of intersection info points where the current curve intersects another curve.</param>
        private void SplitThisSegment(List<IntersectionInfo> intersectionInfos)
        {
            // Check if there is only one intersection and it is at either end of the current curve.
            if (intersectionInfos.Count == 1)
            {
                // If the intersection is at the start of the current curve, mark the start node as an intersection.
                if (GeometryUtil.IsAlmostEqual(intersectionInfos[0].ThisCurveParam, Curve.GetEndParameter(0), 1e-9))
                {
                    StartNode.IsIntersection = true;
                    intersectionInfos[0].NodeOnThisCurve = StartNode;
                    return;
                }
                // If the intersection is at the end of the current curve, mark the next node as an intersection.
                if (GeometryUtil.IsAlmostEqual(intersectionInfos[0].ThisCurveParam, Curve.GetEndParameter(1), 1e-9))
                {
                    Node nextNode = StartNode.NextNode;
                    nextNode.IsIntersection = true;
                    intersectionInfos[0].NodeOnThisCurve = nextNode;
                    return;
                }
            }

            // Split the curve at the intersection parameters.
            List<Autodesk.Revit.DB.Curve> splittedSegments = Curve
                .SplitCurveByParameters(intersectionInfos.Select(x => x.ThisCurveParam).ToArray());

            // Check if the curve was successfully split.
            if (splittedSegments.Any(x => x != null))
            {
                // Preserve references for old next segments.
                Node oldNextNode = StartNode.NextNode;

                Node thisNode = StartNode;
                // Iterate through the split segments to configure nodes and segments.
                for (int i = 0; i < splittedSegments.Count; i++)
                {
                    var thisSplitSegment = splittedSegments[i];
                    // Check if it's the last node of the loop.
                    // It will be treated as an artifact of the split.
                    // Drop it and make the old next node the end of the penultimate segment.
                    if (i == splittedSegments.Count - 1)
                    {
                        // When the last piece is null, the node just inserted is unlinked and the
                        // old next node takes its place as the end of the intersection.
                        if (thisSplitSegment == null)
                        {
                            thisNode = thisNode.PreviousNode;
                            thisNode.NextNode = oldNextNode;
                            oldNextNode.PreviousNode = thisNode;
                            oldNextNode.IsIntersection = true;
                            // Uses Count - 2 because the last piece has no matching intersection
                            // info; the info before it is given the old next node.
                            intersectionInfos[splittedSegments.Count - 2].NodeOnThisCurve = oldNextNode;
                        }
                        else
                        {
                            thisNode.NextSegment?.Dispose();
                            thisNode.NextSegment = new LoopSegment(thisSplitSegment, thisNode);
                        }
                        continue;
                    }
                    if (thisSplitSegment == null)
                    {
                        // When a piece is null, the intersection falls on the current node, so
                        // that node is marked and no new node is added.
                        thisNode.IsIntersection = true;
                        intersectionInfos[i].NodeOnThisCurve = thisNode;
                        continue;
                    }
                    // Create a new node at the end of the current segment.

                    thisNode.NextSegment?.Dispose();
                    thisNode.NextSegment = new LoopSegment(thisSplitSegment, thisNode);
                    Node splitSegmentEndNode = new Node(thisSplitSegment.GetEndPoint(1));
                    splitSegmentEndNode.IsIntersection = true;
                    // The end node of each piece is inserted between thisNode and the old next
                    // node, so the original ring order is kept.
                    InsertNode(thisNode, splitSegmentEndNode);

                    thisNode = splitSegmentEndNode;
                    intersectionInfos[i].NodeOnThisCurve = thisNode;
                }
            }
        }

        /// <summary>
        /// Splits the <paramref name="other"/> loop segment at the provided intersection points and assigns them to nodes.
        /// </summary>
        /// <param name="other">The other loop segment to check for intersection.</param>
        /// <param name="intersectionInfos">A list of intersection info points where the other curve intersects this curve.</param>
        private void SplitOtherSegment(LoopSegment other, List<IntersectionInfo> intersectionInfos)
        {
            // Если пересечение только одно, было в тестах неоднократно и оно крайнее - отслеживаем случаи как далее
            if (intersectionInfos.Count == 1)
            {
                // У первой кривой
                if (GeometryUtil.IsAlmostEqual(intersectionInfos[0].OtherCurveParam, other.Curve.GetEndParameter(0), 1e-9))
                {
                    other.StartNode.IsIntersection = true;
                    return;
                }
                if (GeometryUtil.IsAlmostEqual(intersectionInfos[0].OtherCurveParam, other.Curve.GetEndParameter(1), 1e-9))
                {
                    other.StartNode.NextNode.IsIntersection = true;
                    return;
                }
            }
            // Трим кривых
            List<Curve> splittedSegments = other.Curve.SplitCurveByParameters(intersectionInfos.Select(x => x.OtherCurveParam).ToArray());
            // Если с трима справились хорошо
            if (splittedSegments.Any(x => x != null))
            {
                // Сохраняем ссылку на ноду, которая была изначально после ноды стартовой ноды сегмента.
                Node oldNextNode = other.StartNode.NextNode;

                Node otherNode = other.StartNode;
                // Проходим по все нарезанным сегментам
                for (int i = 0; i < splittedSegments.Count; i++)
                {
                    var thisSplitSegment = splittedSegments[i];
                    // Проверяем является ли эта ноды последней, тогда обрабатываем и выходим из цикла
                    if (i == splittedSegments.Count - 1)
                    {
                        if (thisSplitSegment == null)
                        {
                            otherNode = otherNode.PreviousNode;
                            otherNode.NextNode = oldNextNode;
                            oldNextNode.PreviousNode = otherNode;
                            oldNextNode.IsIntersection = true;
                        }
                        else
                        {
                            otherNode.NextSegment?.Dispose();
                            otherNode.NextSegment = new LoopSegment(thisSplitSegment, otherNode);
                        }
                        continue;
                    }
                    if (thisSplitSegment == null)
                    {
                        otherNode.IsIntersection = true;
                        continue;
                    }
                    // Создаем новую ноду.
                    otherNode.NextSegment?.Dispose();
                    otherNode.NextSegment = new LoopSegment(thisSplitSegment, otherNode);
                    Node thisSegmentEnd = new Node(thisSplitSegment.GetEndPoint(1));
                    // The node is marked after it is inserted, unlike in SplitThisSegment, but it
                    // ends up in the same state.
                    InsertNode(otherNode, thisSegmentEnd);
                    thisSegmentEnd.IsIntersection = true;
                    otherNode = thisSegmentEnd;
                }
            }
        }
        private void InsertNode(Node start, Node nodeToInsertAfter)
        {
            Node tempNextNode = start.NextNode;
            start.NextNode = nodeToInsertAfter;
            nodeToInsertAfter.PreviousNode = start;
            nodeToInsertAfter.NextNode = tempNextNode;
            if (tempNextNode != null)
            {
                tempNextNode.PreviousNode = nodeToInsertAfter;
            }
        }

        /// <summary>
        /// Represents information about a single intersection point between two segments.
        /// </summary>
        private class IntersectionInfo
        {
            public IntersectionResult IntersectionResult { get; private set; }

            /// <summary>
            /// U is this curve's parameter and V is the other curve's parameter, as given by
            /// Curve.Intersect on the two curves.
            /// </summary>
            public double ThisCurveParam { get { return IntersectionResult.UVPoint.U; } }
            public double OtherCurveParam { get { return IntersectionResult.UVPoint.V; } }

            public Node NodeOnThisCurve { get; set; }

            public IntersectionInfo(IntersectionResult intersectionResult)
            {
                IntersectionResult = intersectionResult;
            }
        }
    }
}
