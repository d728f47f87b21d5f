/*
 * Computes Boolean operations between two sets of closed Revit loops by splitting both sets where
 * they cross and then walking the pieces. Each public method builds a Clipper, which clones the
 * inputs and splits each subject segment against each clipping segment. It then records every
 * intersection node in a shared cache by location, with its outgoing segment tagged as running
 * inside, outside or along the other set. Result loops are traced from crossing to crossing,
 * consuming cache entries as they go, while loops with no crossings are kept or dropped by
 * containment alone.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENBERA.Revit.Geometry.LoopsBoolean
{
    /// <summary>
    /// Holds the entry points and nested helpers; all working state lives in the Clipper that each
    /// call creates, so separate calls share no data.
    /// </summary>
    internal static class LoopsBooleanService
    {
        /// <summary>
        /// Traced result edges are those whose midpoint lies outside the other set, plus uncrossed
        /// loops that no solid loop of the other set encloses.
        /// </summary>
        public static List<Loop> Union(IList<Loop> subjects, IList<Loop> clippings, double epsilon = 0.003)
        {
            Clipper clipper = new Clipper(subjects, clippings, BooleanType.Union, epsilon);
            return clipper.GetResult();
        }

        /// <summary>
        /// Traced result edges are those whose midpoint lies inside the other set, plus uncrossed
        /// loops enclosed by a solid loop of the other set.
        /// </summary>
        public static List<Loop> Intersect(IList<Loop> subjects, IList<Loop> clippings, double epsilon = 0.003)
        {
            Clipper clipper = new Clipper(subjects, clippings, BooleanType.Intersection, epsilon);
            return clipper.GetResult();
        }

        /// <summary>
        /// Declared as an extension on the subject list, so it can be called as
        /// subjects.Cut(clippings). The clipping clones are reversed before tracing, so pieces
        /// taken from the clippings come out with their orientation flipped.
        /// </summary>
        public static List<Loop> Cut(this IList<Loop> subjects, IList<Loop> clippings, double epsilon = 0.003)
        {
            Clipper clipper = new Clipper(subjects, clippings, BooleanType.Cut, epsilon);
            return clipper.GetResult();
        }

        /// <summary>
        /// The result lists the first Cut pass's loops before the second's; the Clipper is used for
        /// a single GetResult call because that call swaps its stored inputs.
        /// </summary>
        public static List<Loop> Difference(IList<Loop> subjects, IList<Loop> clippings, double epsilon = 0.003)
        {
            Clipper clipper = new Clipper(subjects, clippings, BooleanType.Difference, epsilon);
            return clipper.GetResult();
        }

        /// <summary>
        /// Difference is never handed to the per-node and per-loop rules, which throw for it;
        /// GetResult turns it into two Cut passes.
        /// </summary>
        enum BooleanType
        {
            None,
            Intersection,
            Union,
            Difference,
            Cut,
        }

        /// <summary>
        /// Records which input set a traced node came from; Cut applies a different rule to each
        /// set.
        /// </summary>
        enum LoopType
        {
            Subject,
            Clipping,
        }

        /// <summary>
        /// Where a crossing node's outgoing segment runs relative to the other input set, judged at
        /// the segment's midpoint: on its boundary, outside it, or inside it.
        /// </summary>
        enum NextNodeDirection
        {
            OnBoundary,
            Outward,
            Inward,
        }

        /// <summary>
        /// One candidate way to leave a crossing: the node whose NextSegment would be followed,
        /// with its direction and source set.
        /// </summary>
        private class NextNode
        {
            public Node Node { get; set; }
            public NextNodeDirection NodeDirection { get; set; }
            public LoopType LoopType { get; set; }

            public NextNode(Node node, NextNodeDirection direction, LoopType type)
            {
                Node = node;
                NodeDirection = direction;
                LoopType = type;
            }
        }

        /// <summary>
        /// Collects the candidate exits found at one crossing location; tracing removes entries as
        /// it uses them, so each exit is followed at most once.
        /// </summary>
        private class IntersectionInfo
        {
            public XYZ Point { get; private set; }

            public List<NextNode> Nodes { get { return _Nodes; } }

            private readonly List<NextNode> _Nodes = new List<NextNode>();

            public IntersectionInfo(XYZ point)
            {
                Point = point;
            }
        }

        /// <summary>
        /// Matches nodes to crossings with a linear IsSameLocation scan, so subject and clipping
        /// nodes at the same spot share one entry, and lookups slow down as crossings grow.
        /// </summary>
        private class IntersectionCache
        {
            public List<IntersectionInfo> Values { get { return intersectionInfos; } }

            public IntersectionInfo UpsertIntersectionInfo(Node node)
            {
                // The first stored point within tolerance wins; a new entry takes this node's
                // point as its location.
                var intersectionInfo = intersectionInfos.FirstOrDefault(x => node.IsSameLocation(x.Point));

                if (intersectionInfo == null)
                {
                    intersectionInfo = new IntersectionInfo(node.Point);
                    intersectionInfos.Add(intersectionInfo);
                }

                return intersectionInfo;
            }

            /// <summary>
            /// Lookup only: unlike UpsertIntersectionInfo it never adds an entry, so tracing can
            /// tell crossings from ordinary nodes at the same place.
            /// </summary>
            public bool TryGetValue(Node node, out IntersectionInfo intersectionInfo)
            {
                intersectionInfo = intersectionInfos.FirstOrDefault(x => node.IsSameLocation(x.Point));

                return intersectionInfo != null;
            }

            private List<IntersectionInfo> intersectionInfos = new List<IntersectionInfo>();
        }

        /// <summary>
        /// Runs one Boolean operation: split the clones, classify crossing nodes, collect uncrossed
        /// loops by containment, then trace loops through the crossings.
        /// </summary>
        private class Clipper
        {
            private readonly BooleanType booleanActionType;
            private readonly double epsilon;
            /// <summary>
            /// Inputs paired with their signed area and sorted by absolute area, smallest first, so
            /// containment checks meet the innermost enclosing loop first; a negative area is read
            /// as a hole.
            /// </summary>
            private (double, Loop)[] originalSubjects;
            private (double, Loop)[] originalClippings;
            /// <summary>
            /// Working clones that DividingLoop splits and ExtractLoop relinks; they are rebuilt
            /// from the originals for each pass.
            /// </summary>
            private List<Loop> subjects;
            private List<Loop> clippings;
            /// <summary>
            /// Loops with no intersection node, filled by ClassifyIntersection and later kept or
            /// dropped by containment alone.
            /// </summary>
            private readonly List<Loop> nonIntersectSubjects = new List<Loop>();
            private readonly List<Loop> nonIntersectClippings = new List<Loop>();
            /// <summary>
            /// Shared by classification, which fills it, and by tracing, which empties it one exit
            /// at a time.
            /// </summary>
            private readonly IntersectionCache intersections = new IntersectionCache();


            public Clipper(IList<Loop> subjects, IList<Loop> clippings, BooleanType booleanType, double epsilon)
            {
                booleanActionType = booleanType;
                this.epsilon = epsilon;

                // Example: areas 10, -2 and 5 are stored in the order -2, 5, 10; the sign is kept
                // for the hole test.
                originalSubjects = subjects.Select(x => (x.CalculareArea(), x)).OrderBy(x => Math.Abs(x.Item1)).ToArray();
                originalClippings = clippings.Select(x => (x.CalculareArea(), x)).OrderBy(x => Math.Abs(x.Item1)).ToArray();
            }

            public List<Loop> GetResult()
            {
                subjects = originalSubjects.Select(x => x.Item2.Clone()).ToList();
                clippings = originalClippings.Select(x => x.Item2.Clone()).ToList();

                if (booleanActionType == BooleanType.Cut || booleanActionType == BooleanType.Difference)
                {
                    // Only the clones are reversed; containment tests still read the unreversed
                    // originals and their area signs.
                    clippings.ForEach(x => x.Reverse());
                }

                // Must run before classification, which only sees nodes that splitting has flagged
                // as intersections.
                DividingLoop();

                ClassifyIntersection(LoopType.Subject);
                ClassifyIntersection(LoopType.Clipping);

                var resultLoops = new List<Loop>();

                switch (booleanActionType)
                {
                    case BooleanType.Intersection:
                    case BooleanType.Union:
                    case BooleanType.Cut:
                        // Uncrossed loops are collected first, then loops are traced through the
                        // crossings; both append to the same list.
                        GetNonIntersectingLoops(ref resultLoops, booleanActionType);
                        GetIntersectingLoops(ref resultLoops, booleanActionType);
                        break;
                    case BooleanType.Difference:   // BooleanType.Difference == BooleanType.Cut(subjects, clippings) + BooleanType.Cut(clippings, subjects)
                        GetNonIntersectingLoops(ref resultLoops, BooleanType.Cut);
                        GetIntersectingLoops(ref resultLoops, BooleanType.Cut);

                        {   // swap subjects and clippings for another cutting
                            // The swap is stored in the fields, so from here the Clipper holds the
                            // two sets in reversed roles.
                            var tempData = originalSubjects;
                            originalSubjects = originalClippings;
                            originalClippings = tempData;

                            // Fresh clones are split again, because the first pass relinked its
                            // clones' nodes while tracing.
                            subjects = originalSubjects.Select(x => x.Item2.Clone()).ToList();
                            clippings = originalClippings.Select(x => x.Item2.Clone()).ToList();
                            clippings.ForEach(x => x.Reverse());

                            nonIntersectSubjects.Clear();
                            nonIntersectClippings.Clear();

                            // Repeats splitting and classification with the roles swapped, so the
                            // second Cut keeps clipping pieces outside the subjects.
                            DividingLoop();

                            ClassifyIntersection(LoopType.Subject);
                            ClassifyIntersection(LoopType.Clipping);
                        }

                        GetNonIntersectingLoops(ref resultLoops, BooleanType.Cut);
                        GetIntersectingLoops(ref resultLoops, BooleanType.Cut);
                        break;
                    default:
                        // Only None reaches this branch.
                        throw new NotImplementedException($"{booleanActionType} boolean action is not implemented");
                }

                return resultLoops;
            }

            private void GetNonIntersectingLoops(ref List<Loop> loops, BooleanType booleanType)
            {
                GetValidNonIntersectingLoops(ref loops, LoopType.Subject, booleanType);
                GetValidNonIntersectingLoops(ref loops, LoopType.Clipping, booleanType);
            }

            /// <summary>
            /// Ends because each non-null start node is removed from the cache, so the valid
            /// entries run out; a failed extraction is dropped without stopping the loop.
            /// </summary>
            private void GetIntersectingLoops(ref List<Loop> loops, BooleanType booleanType)
            {
                while (true)
                {
                    Node node = GetValidNodeToStart(booleanType);

                    if (node == null)
                        break;

                    Loop loop = ExtractLoop(node, booleanType);

                    if (loop != null)
                        loops.Add(loop);
                }
            }

            private void GetValidNonIntersectingLoops(ref List<Loop> loops, LoopType loopType, BooleanType booleanType)
            {
                // Containment is judged against the other set's original loops, not the split
                // clones.
                var originalData = loopType == LoopType.Subject ? originalClippings : originalSubjects;
                // These lists fill up in ClassifyIntersection. In Difference, they are cleared
                // before the second Cut, so it reads only its own loops.
                var nonIntersectLoops = loopType == LoopType.Subject ? nonIntersectSubjects : nonIntersectClippings;

                if (nonIntersectLoops.Count > 0)
                {
                    foreach (var validLoop in nonIntersectLoops)
                    {
                        var validLoopAbsArea = Math.Abs(validLoop.CalculareArea());
                        var point = validLoop.StartNode.Point;
                        bool isNotHoll = false;

                        // Only loops strictly larger in absolute area can enclose this one. Since
                        // the array is ascending, the first enclosing loop found is the smallest,
                        // and its sign decides. Example: a loop of area 4 inside a hole of area
                        // -20 inside a solid of 100 meets -20 first, so isNotHoll stays false. A
                        // loop that nothing encloses also keeps false.
                        foreach (var nextLoop in originalData)
                        {
                            if (Math.Abs(nextLoop.Item1) <= validLoopAbsArea)
                            {
                                continue;
                            }

                            // Tested from the loop's start point only and without epsilon; a
                            // result of 1 counts as inside.
                            int location = nextLoop.Item2.CheckPointLocation(point);

                            if (location == 1)
                            {
                                isNotHoll = nextLoop.Item1 > 0;
                                break;
                            }
                        }

                        switch (booleanType)
                        {
                            case BooleanType.Union:
                                // Union keeps an uncrossed loop unless solid material of the other
                                // set covers it.
                                if (!isNotHoll)
                                {
                                    loops.Add(validLoop);
                                }
                                break;
                            case BooleanType.Intersection:
                                // Intersection keeps an uncrossed loop only when solid material of
                                // the other set covers it.
                                if (isNotHoll)
                                {
                                    loops.Add(validLoop);
                                }
                                break;
                            case BooleanType.Cut:
                                // Cut keeps subjects lying outside solid clipping material, and
                                // reversed clipping clones lying inside solid subject material.
                                if (loopType == LoopType.Subject)
                                {
                                    if (!isNotHoll)
                                    {
                                        loops.Add(validLoop);
                                    }
                                }
                                else
                                {
                                    if (isNotHoll)
                                    {
                                        loops.Add(validLoop);
                                    }
                                }
                                break;
                            // GetResult passes Cut for both Difference passes, so this branch is
                            // not reached from it.
                            case BooleanType.Difference:
                            case BooleanType.None:
                            default:
                                throw new NotImplementedException($"{booleanType} is not recognized");
                        }
                    }
                }
            }

            private Node GetValidNodeToStart(BooleanType booleanType)
            {
                // Scans crossings in the order they were first cached and takes the first exit
                // that the operation's rule accepts.
                foreach (var intersection in intersections.Values)
                {
                    for (int j = 0; j < intersection.Nodes.Count; j++)
                    {
                        var node = intersection.Nodes[j];
                        if (IsValidNextNode(node, booleanType))
                        {
                            // remove this node to prevent getting this node again
                            intersection.Nodes.RemoveAt(j);
                            return node.Node;
                        }
                    }
                }

                return null;
            }

            private Loop ExtractLoop(Node startingNode, BooleanType booleanType)
            {
                // create double nodes to act as start and end nodes so it compatible with existing functions (GetValidNodeToStart)

                Node startNode = new Node(startingNode.Point);
                // startingNode keeps its incoming link but loses its outgoing one. When the walk
                // returns to this location, the loop is closed onto startNode.
                startNode.NextNode = startingNode.NextNode;
                startingNode.NextNode = null;
                startNode.NextNode.PreviousNode = startNode;

                startNode.NextSegment = startingNode.NextSegment;
                startNode.NextSegment.SetStartNode(startNode);
                startingNode.NextSegment = null;

                Node curNode = startNode;
                // A null NextNode means the walk ran off a chain that an earlier extraction cut,
                // and the method gives up.
                while (curNode != null)
                {
                    if (!curNode.IsIntersection)
                    {
                        curNode = curNode.NextNode;
                    }
                    else
                    {
                        // Back at the starting location: link the last node to startNode and wrap
                        // the chain as a loop.
                        if (curNode.IsSameLocation(startNode))
                        {
                            var prevNode = curNode.PreviousNode;
                            curNode.PreviousNode = null;
                            prevNode.NextNode = startNode;
                            startNode.PreviousNode = prevNode;
                            return new Loop(startNode);
                        }

                        if (intersections.TryGetValue(curNode, out var intersectionInfo))
                        {
                            // find valid next node to create new loop
                            Node nextNode = null;
                            // Prefer an exit that fits the operation's rule, and consume it so no
                            // other loop reuses it.
                            for (int i = 0; i < intersectionInfo.Nodes.Count; i++)
                            {
                                if (IsValidNextNode(intersectionInfo.Nodes[i], booleanType))
                                {
                                    nextNode = intersectionInfo.Nodes[i].Node;
                                    intersectionInfo.Nodes.RemoveAt(i);

                                    break;
                                }
                            }

                            // safe check: if there are no valid nodes, find any nodes on the boundary
                            if (nextNode == null)
                            {
                                // If no exit fits the rule, an exit lying along the other boundary
                                // is accepted instead.
                                for (int i = 0; i < intersectionInfo.Nodes.Count; i++)
                                {
                                    if (intersectionInfo.Nodes[i].NodeDirection == NextNodeDirection.OnBoundary)
                                    {
                                        nextNode = intersectionInfo.Nodes[i].Node;
                                        intersectionInfo.Nodes.RemoveAt(i);
                                        break;
                                    }
                                }
                            }

                            // if the searching is not successful, this loop will stop extracting
                            if (nextNode == null)
                            {
                                return null;
                            }

                            // The chosen exit is the current node itself, so the walk stays on the
                            // same loop.
                            if (nextNode == curNode)
                            {
                                curNode = curNode.NextNode;
                                continue;
                            }
                            else
                            {
                                // Switch loops here: a fresh node at the exit point replaces
                                // curNode after its predecessor and takes over the exit node's
                                // outgoing segment and successor. Both curNode and nextNode are
                                // left detached on that side.
                                Node newNode = new Node(nextNode.Point);
                                var prevNode = curNode.PreviousNode;
                                curNode.PreviousNode = null;
                                prevNode.NextNode = newNode;
                                newNode.PreviousNode = prevNode;

                                nextNode.NextSegment.SetStartNode(newNode);
                                nextNode.NextSegment = null;
                                newNode.NextNode = nextNode.NextNode;
                                nextNode.NextNode = null;
                                newNode.NextNode.PreviousNode = newNode;
                                curNode = newNode.NextNode;
                            }
                        }
                        else
                        {
                            curNode = curNode.NextNode;
                        }
                    }
                }

                return null;  // invalid curve
            }

            private bool IsValidNextNode(NextNode nextNode, BooleanType booleanType)
            {
                // Intersection follows inward exits and Union outward ones. Cut follows subject
                // edges outside the clipping and clipping edges inside the subject. Difference and
                // None throw.
                switch (booleanType)
                {
                    case BooleanType.Intersection:
                        if (nextNode.NodeDirection == NextNodeDirection.Inward)
                        {
                            return true;
                        }
                        break;
                    case BooleanType.Union:
                        if (nextNode.NodeDirection == NextNodeDirection.Outward)
                        {
                            return true;
                        }
                        break;
                    case BooleanType.Cut:
                        if (nextNode.LoopType == LoopType.Subject)
                        {
                            if (nextNode.NodeDirection == NextNodeDirection.Outward)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            if (nextNode.NodeDirection == NextNodeDirection.Inward)
                            {
                                return true;
                            }
                        }
                        break;
                    case BooleanType.None:
                    default:
                        throw new NotImplementedException($"{booleanType} is not implemented");
                }
                return false;
            }

            private void DividingLoop()
            {
                // Splits segments only between the two sets, never within one set; the work grows
                // with the product of the two node counts.
                foreach (var originalLoop in subjects)
                {
                    foreach (var clippingLoop in clippings)
                    {
                        foreach (var originNode in originalLoop.GetAllNodes())
                        {
                            foreach (var clipNode in clippingLoop.GetAllNodes())
                            {
                                originNode.NextSegment.Divide(clipNode.NextSegment);
                            }
                        }
                    }
                }
            }

            private void ClassifyIntersection(LoopType loopType)
            {
                // Tests the other set's originals, so with Cut the area signs come from the
                // unreversed clippings.
                var loopToBeClassified = loopType == LoopType.Subject ? subjects : clippings;
                var targetLoopData = loopType == LoopType.Subject ? originalClippings : originalSubjects;
                var nonIntersectingLoops = loopType == LoopType.Subject ? nonIntersectSubjects : nonIntersectClippings;

                foreach (var loop in loopToBeClassified)
                {
                    bool hasIntersection = false;
                    // A loop with at least one intersection node is handled by tracing, and one
                    // with none is handled by containment.
                    foreach (var intersectingNode in loop.GetAllNodes().Where(x => x.IsIntersection))
                    {
                        hasIntersection = true;
                        var intersectionInfo = intersections.UpsertIntersectionInfo(intersectingNode);

                        // A normalized parameter of 0.5 gives the curve's parametric middle.
                        // Example: a segment from (0,0) to (2,0) is tested at (1,0).
                        var midPoint = intersectingNode.NextSegment.Curve.Evaluate(0.5, normalized: true);
                        int pointLocation = CheckPointLocation(midPoint, targetLoopData);

                        // A location of 0 maps to OnBoundary, -1 to Outward and 1 to Inward; the
                        // entry goes into the cache under the crossing's location.
                        intersectionInfo.Nodes.Add(new NextNode(intersectingNode,
                                                                pointLocation == 0 ? NextNodeDirection.OnBoundary :
                                                                pointLocation < 0 ? NextNodeDirection.Outward : NextNodeDirection.Inward,
                                                                loopType));
                    }

                    if (!hasIntersection)
                    {
                        // Only loops whose nodes never cross the other set land here.
                        nonIntersectingLoops.Add(loop);
                    }
                }
            }

            private int CheckPointLocation(XYZ point, (double, Loop)[] loopData)
            {
                // Loops are checked smallest first, and the first one that touches or encloses the
                // point decides. Example: a point inside a hole of area -3 within a solid of 50
                // returns -1. A point that no loop touches or encloses also returns -1.
                foreach (var data in loopData)
                {
                    var loop = data.Item2;
                    int pointLocation = loop.CheckPointLocation(point, epsilon);
                    switch (pointLocation)
                    {
                        case 0:
                            return 0;
                        case 1:
                            return data.Item1 < 0 ? -1 : 1;
                    }
                }

                return -1;
            }
        }
    }
}
