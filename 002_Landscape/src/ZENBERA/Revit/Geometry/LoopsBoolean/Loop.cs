using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZENBERA.Revit.Geometry.LoopsBoolean
{
    /// <summary>
    /// Closed forward connection of Nodes. All segments connected.
    /// <para>Contain references to all its nodes and segments.</para>
    /// <para>If you will apply any changes to the <see cref="Loop"/> this may lead to undefined behaviour and exceptions, therefore we <b>MUST</b> dispose and create new instancees of <see cref="Loop"/>'s.</para>
    /// </summary>
    class Loop : IDisposable
    {
        /// <summary>
        /// The answers of <see cref="CheckPointLocation"/>.
        /// </summary>
        public static class PointLocation
        {
            public const int Outside = -1, OnBoundary = 0, Inside = 1;
        }

        /// <summary>
        /// A Starting <see cref="Node"/> of the Closed Loop.
        /// </summary>
        public Node StartNode { get; private set; }

        /// <summary>
        /// Constructor from a sequence of <see cref="Curve"/>'s.
        /// </summary>
        public Loop(IEnumerable<Curve> curvesLoop)
        {
            // Создаем переменную для предыдущего узла
            Node previousNode = null;
            // The end of the previous curve is kept so each next curve's start can be checked
            // against it, and the last end against the first start, within 1e-5 in plan.
            XYZ previousEndPoint = null; // Переменная для хранения предыдущей конечной точки
            foreach (Curve curve in curvesLoop) // Проходим по всем кривым в цикле
            {
                XYZ currentStartPoint = curve.GetEndPoint(0); // Получаем начальную точку текущей кривой
                // Holds the node made on the previous pass; it is linked to the new node only
                // after the continuity check passes.
                Node nextNode = previousNode;
                Node thisNode = new Node(currentStartPoint); // Создаем новый узел для текущей кривой

                if (StartNode == null)
                {
                    StartNode = thisNode; // Если это первый узел, устанавливаем его как начальный
                }
                else if (!currentStartPoint.IsAlmostEquals2D(previousEndPoint, 1e-5))
                {
                    throw new Exception("Curves are not continuous"); // Проверяем непрерывность кривых
                }
                // The segment constructor attaches itself to thisNode as its NextSegment, so the
                // result is not stored here.
                new LoopSegment(curve, thisNode); // Создаем новый сегмент для текущей кривой

                if (nextNode != null)
                {
                    nextNode.NextNode = thisNode; // Устанавливаем следующий узел для предыдущего узла
                    thisNode.PreviousNode = nextNode; // Устанавливаем предыдущий узел для текущего узла
                }
                // Only the start point of each curve becomes a node; the end point is only used to
                // check continuity and closure.
                previousEndPoint = curve.GetEndPoint(1); // Сохраняем конечную точку текущей кривой
                previousNode = thisNode;
            }

            // Проверяем, что цикл кривых замкнут
            if (StartNode == null || previousNode == null || !StartNode.Point.IsAlmostEquals2D(previousEndPoint, 1e-5))
            {
                // Reached for an empty sequence too, because StartNode stays null when there are
                // no curves.
                throw new Exception("Curve loop is not closed");
            }

            // Замыкаем последний узел на первый
            previousNode.NextNode = StartNode;
            // Closing the ring here is what lets every traversal stop when it comes back to
            // StartNode.
            StartNode.PreviousNode = previousNode;
        }
        /// <summary>
        /// Constructor from <see cref="CurveLoop"/>
        /// </summary>
        public Loop(CurveLoop curveLoop)
        {
            // Создаем переменную для предыдущего узла
            Node previousNode = null;
            // Same construction as the constructor that takes a sequence of curves, with the same
            // 1e-5 plan tolerance for continuity and closure.
            XYZ previousEndPoint = null; // Переменная для хранения предыдущей конечной точки
            foreach (Curve curve in curveLoop) // Проходим по всем кривым в цикле
            {
                XYZ currentStartPoint = curve.GetEndPoint(0); // Получаем начальную точку текущей кривой
                Node nextNode = previousNode;
                Node thisNode = new Node(currentStartPoint); // Создаем новый узел для текущей кривой

                if (StartNode == null)
                {
                    StartNode = thisNode; // Если это первый узел, устанавливаем его как начальный
                }
                else if (!currentStartPoint.IsAlmostEquals2D(previousEndPoint, 1e-5))
                {
                    throw new Exception("Curves are not continuous"); // Проверяем непрерывность кривых
                }
                new LoopSegment(curve, thisNode); // Создаем новый сегмент для текущей кривой

                if (nextNode != null)
                {
                    nextNode.NextNode = thisNode; // Устанавливаем следующий узел для предыдущего узла
                    thisNode.PreviousNode = nextNode; // Устанавливаем предыдущий узел для текущего узла
                }
                previousEndPoint = curve.GetEndPoint(1); // Сохраняем конечную точку текущей кривой
                previousNode = thisNode;
            }

            // Проверяем, что цикл кривых замкнут
            if (StartNode == null || previousNode == null || !StartNode.Point.IsAlmostEquals2D(previousEndPoint, 1e-5))
            {
                throw new Exception("Curve loop is not closed");
            }

            // Замыкаем последний узел на первый
            previousNode.NextNode = StartNode;
            StartNode.PreviousNode = previousNode;

        }
        /// <summary>
        /// Constructor by starting node.
        /// </summary>
        /// <param name="startNode"><inheritdoc cref="StartNode"/></param>
        public Loop(Node startNode)
        {
            // No links are checked or created; the node is expected to already be part of a closed
            // ring, as with the nodes from SplitSingleLoop and Clone.
            StartNode = startNode;
        }

        /// <summary>
        /// Create a <see cref="CurveLoop"/> from this <see cref="Loop"/>.
        /// </summary>
        public CurveLoop ToCurveLoop()
        {
            CurveLoop curveLoop = new CurveLoop();
            // Curves are appended in ring order starting from StartNode, so the result begins at
            // the start node's curve.
            foreach (Curve curve in GetAllSegments().Select(x => x.Curve))
            {
                curveLoop.Append(curve);
            }
            return curveLoop;
        }
        /// <summary>
        /// Return a collection of already defined <see cref="LoopSegment"/>'s
        /// </summary>
        public IEnumerable<LoopSegment> GetAllSegments()
        {
            // A ring whose start node has no segment yields nothing rather than a partial list.
            if (StartNode == null || StartNode.NextSegment == null)
            {
                yield break;
            }
            yield return StartNode.NextSegment;
            // Get next nodes and yield segments.
            Node nextNode = StartNode.NextNode;
            // Stops at the first node without a segment, so in a broken ring the sequence can end
            // before it gets back to StartNode.
            while (nextNode != null && nextNode != StartNode && nextNode.NextSegment != null)
            {
                yield return nextNode.NextSegment;
                nextNode = nextNode.NextNode;
            }
        }

        /// <summary>
        /// Return a collection of already defined <see cref="Node"/>'s
        /// </summary>
        public IEnumerable<Node> GetAllNodes()
        {
            if (StartNode == null)
            {
                yield break;
            }
            yield return StartNode;
            // Get next nodes and yield them.
            Node nextNode = StartNode.NextNode;
            // Also stops at a null link, so an open chain yields its nodes up to the break instead
            // of throwing.
            while (nextNode != null && nextNode != StartNode)
            {
                yield return nextNode;
                nextNode = nextNode.NextNode;
            }
        }

        /// <summary>
        /// Defines if Loop is closed. Required all segments to be connected.
        /// </summary>
        public bool IsClosed()
        {
            if (StartNode == null)
            {
                return false;
            }
            // Check if segments are connected.
            Node nextNode = StartNode;
            // Walks forward from StartNode; it returns true only when the walk reaches StartNode
            // again and false at the first null link.
            while ((nextNode = nextNode.NextNode) != StartNode)
            {
                if (nextNode == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Divide <see cref="Loop"/> into non self-disecting <see cref="Loop"/> collection.
        /// </summary>
        public IEnumerable<Loop> DivideIntoNonCrossingLoops()
        {
            // Add node to intersection segments.
            AddNodeToIntersectingSegments();
            // Iterate through loop nodes to find intersections.
            return SplitAllLoops();
        }
        /// <summary>
        /// Walks the ring once. Every time it cuts off a sub-loop it calls SplitAllLoops on that
        /// piece recursively, and this loop, now shorter, is appended last.
        /// </summary>
        private IEnumerable<Loop> SplitAllLoops()
        {
            IEnumerable<Loop> loops = Enumerable.Empty<Loop>();

            Node thisNode = StartNode;
            do
            {
                // After a split, thisNode is not advanced: the same node is checked again against
                // its new successors, so one node can cut off several sub-loops.
                if (thisNode.IsIntersection)
                {
                    // Найдем следующий узел пересечения, который не является частью смежных сегментов.
                    Node nextIntersectNode = thisNode.GetNextNodes().FirstOrDefault(x => thisNode.IsSameIntersection(x));
                    if (nextIntersectNode == null)
                    {
                        thisNode = thisNode.NextNode;
                        continue;
                    }
                    Loop secondLoop = SplitSingleLoop(thisNode, nextIntersectNode);
                    // Concat is lazy; the recursion on the cut-off loop only runs when the result
                    // is enumerated.
                    loops = loops.Concat(secondLoop.SplitAllLoops());
                }
                else
                {
                    thisNode = thisNode.NextNode; // Переходим к следующему узлу.
                }
            }
            while (thisNode != StartNode); // Continue until we loop back to the start node.


            // This loop is added after all of its sub-loops, so the last item returned is always
            // the remainder that still holds StartNode.
            loops = loops.Append(this);
            return loops;
        }
        /// <summary>
        /// Checks every segment against every segment that is not next to it, so each pair is seen
        /// from both sides. The Divide calls split curves and add nodes while the walk is still
        /// running.
        /// </summary>
        private void AddNodeToIntersectingSegments()
        {
            Node thisStartNode = StartNode;
            do
            {
                if (thisStartNode.NextNode == null || thisStartNode.NextNode == thisStartNode)
                {
                    // In a do-while, continue jumps to the condition, so this case still moves on
                    // to the next node.
                    continue;
                }
                Node otherStartNode = thisStartNode.NextNode;
                do
                {
                    // Skip adjacent next segments.
                    if (otherStartNode == thisStartNode.NextNode || otherStartNode.NextNode == thisStartNode)
                    {
                        // A segment that shares an end node with this one always touches it there,
                        // so comparing them would give only that shared end point.
                        continue;
                    }
                    LoopSegment otherSegment = otherStartNode.NextSegment;
                    // Divide can insert new nodes after thisStartNode, and the outer walk will
                    // later reach those nodes and test their segments too.
                    thisStartNode.NextSegment.Divide(otherSegment);
                }
                while ((otherStartNode = otherStartNode.NextNode) != null && otherStartNode != thisStartNode);
            }
            while ((thisStartNode = thisStartNode.NextNode) != StartNode);
        }

        /// <summary>
        /// Swaps the outgoing links of two nodes at the same crossing point. fromNode keeps the
        /// path that continued after toNode; toNode gets the path between the two nodes and becomes
        /// the start of the new loop.
        /// </summary>
        private Loop SplitSingleLoop(Node fromNode, Node toNode)
        {
            // Сохраняем ссылки на следующие узлы.
            Node fromNodeThatAfterToNode = toNode.NextNode;
            LoopSegment segmentInFrontOfToNode = toNode.NextSegment;

            // Перенаправляем toNode на следующий узел и сегмент, которые были у fromNode.
            toNode.NextNode = fromNode.NextNode;
            toNode.NextSegment = fromNode.NextSegment;

            // Теперь fromNode следует за узлом, который был после toNode.
            fromNode.NextNode = fromNodeThatAfterToNode;
            // Устанавливаем сегмент, который был перед toNode, как следующий сегмент fromNode.
            fromNode.NextSegment = segmentInFrontOfToNode;

            // Возвращаем новый цикл с toNode как новой начальной точкой.
            return new Loop(toNode);
        }

        /// <summary>
        /// Area of the Loop. Defines if this loop is Clockwise or using <see cref="XYZ.BasisZ"/> as a normal.
        /// <para>If the value <b>positive or 0</b>, the loop is <b>Clockwise</b>, otherwise the loop is <b>Counterclockwise</b>.</para>
        /// <para>This method only returns correct value if polygon is non-self-intersecting.</para>
        /// </summary>
        /// <returns>Signed area of the region.</returns>
        public double CalculareArea()
        {
            // The first tessellated point of each segment is skipped because it is the same as the
            // last point of the segment before it, so each vertex is counted only once.
            var points = GetAllSegments().SelectMany(x => x.TessellatedPoints.Skip(1)).ToArray();
            double sum = 0;
            // Points are shifted by the minimum X and Y before the cross products are taken, which
            // keeps the numbers small when coordinates are large.
            double minX = points.Min(x => x.X);
            double minY = points.Min(x => x.Y);
            for (int i = 0; i < points.Length; i++)
            {
                XYZ previous = points[i == 0 ? points.Length - 1 : i - 1];
                XYZ pointOnCurve = points[i];

                // Shift coordinates for small values.
                double previousX = previous.X - minX; double previousY = previous.Y - minY;
                double pointOnCurveX = pointOnCurve.X - minX; double pointOnCurveY = pointOnCurve.Y - minY;

                // Shoelace term. For the square (0,0),(1,0),(1,1),(0,1) the terms add up to 2,
                // which halves to 1, and the method returns -1.
                sum += (previousX * pointOnCurveY - previousY * pointOnCurveX);
            }
            sum /= 2;
            // The sign is flipped, so counterclockwise order around BasisZ gives a negative
            // result, as the summary says.
            return -sum;
        }
        /// <summary>
        /// Reverse Loop Segments an Nodes.
        /// </summary>
        public void Reverse()
        {
            // Segments and nodes are taken in their old order before anything changes, because the
            // reversal below breaks the links that GetAllSegments walks.
            LoopSegment[] newSegments = GetAllSegments().ToArray();
            Node[] newNodes = newSegments.Select(x => x.StartNode).ToArray();
            for (int i = 0; i < newSegments.Length; i++)
            {
                LoopSegment segment = newSegments[i];
                segment.Reverse();
                // After a curve is reversed it starts at the old end point, which is the next
                // node's location. The last segment wraps around to StartNode.
                segment.SetStartNode(i + 1 < newNodes.Length ? newNodes[i + 1] : StartNode);
            }

            for (int i = 0; i < newNodes.Length; i++)
            {
                Node node = newNodes[i];
                Node previousNode = newNodes[i - 1 < 0 ? newNodes.Length - 1 : i - 1];
                Node nextNode = newNodes[i + 1 >= newNodes.Length ? 0 : i + 1];
                // Each node's next and previous links are swapped. StartNode keeps its position
                // and the direction of travel turns around.
                node.NextNode = previousNode;
                node.PreviousNode = nextNode;
            }
        }

        /// <summary>
        /// Calculates if a <paramref name="point"/> is inside a <see cref="Loop"/>.
        /// </summary>
        public int CheckPointLocation(XYZ point, double epsilon = 0.005d)
        {
            return PointInCurveLoop.PointLocationInCurveLoop(point, GetAllSegments().Select(x => x.Curve), epsilon);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Builds new nodes and segments from copied curves, so the clone shares no nodes or
        /// segments with this loop. When reversing, the order of the curves is reversed as well as
        /// each curve.
        /// </summary>
        public Loop Clone(bool isReverse = false)
        {
            List<Curve> curves = isReverse
               ? GetAllSegments().Select(x => x.Curve.CreateReversed()).Reverse().ToList()
               : GetAllSegments().Select(x => x.Curve.Clone()).ToList();
            // Throws if the loop has no segments, because curves[0] is read without a check.
            Node startNode = new Node(curves[0].GetEndPoint(0));
            Node previousNode = startNode;
            for (int i = 0; i < curves.Count; i++)
            {
                Curve curve = curves[i];
                new LoopSegment(curve, previousNode);
                XYZ endPoint = curve.GetEndPoint(1);
                // The last curve's end reuses the start node only if it lies within 1e-5 of it.
                // Otherwise a new end node is added and the ring stays open.
                if (i == curves.Count - 1 && endPoint.IsAlmostEquals2D(startNode.Point, 1e-5))
                {
                    previousNode.NextNode = startNode;
                    startNode.PreviousNode = previousNode;
                    continue;
                }
                Node node = new Node(endPoint);
                previousNode.NextNode = node;
                node.PreviousNode = previousNode;
                previousNode = node;
            }
            return new Loop(startNode);
        }
    }
}
