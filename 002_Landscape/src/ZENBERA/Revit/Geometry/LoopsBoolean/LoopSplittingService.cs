using Autodesk.Revit.DB;
using DA.Common.Extensions;
using System.Collections.Generic;
using System.Linq;
using static Landscape.Common.EnumerableHelper;

namespace ZENBERA.Revit.Geometry.LoopsBoolean
{
    /// <summary>
    /// Splits an outer boundary with optional holes by an open cutting path or a closed cutting
    /// contour; the input loops and the cutter are reversed and relinked in place, so callers
    /// should not reuse them afterwards.
    /// </summary>
    internal class LoopSplittingService
    {
        #region SPLIT
        /// <summary>
        /// Разделяет входную группу полигонов на полигоны, разделенные входными линиями
        /// </summary>
        /// <param name="loops">Группа полигонов для обработки</param>
        /// <param name="splittingEdge">Линии, разделяющие входную группу полигонов</param>
        /// <returns>Разделенная входная группа полигонов. Null, если ни один из полигонов не был разделен. 
        /// <para>
        /// Если разделяющая линия замкнута, 
        /// то результат содержит часть группы вне разделителя и часть группы внутри разделителя.
        /// </para>
        /// <para>
        /// Если разделяющая линия не замкнута, 
        /// то первый полигон разрезается разделяющей линией, 
        /// а остальные полигоны вычитаются из каждой полученной части
        /// </para>
        /// </returns>
        public List<List<Loop>> SplitCurveLoopGroup(List<Loop> loops, Loop splittingEdge)
        {
            // Whether the cutter is closed decides both the algorithm and the direction the holes
            // are brought to below.
            bool isCutterClosed = splittingEdge.IsClosed();

            /*
             * Предварительная обработка
             * 
             * Приводим направление всех Loop в группе,
             * Loop с нулевой площадью отбрасываются
             */
            // Первый полигон обрабатываем отдельно, поэтому пропускаем
            List<Loop> cutters = loops
                .Skip(1)
                .Select(x => EnsureLoopDirection(x, !isCutterClosed))
                .Where(x => x != null)
                .ToList();

            // The outer boundary is forced clockwise; if its area is below 0.001 this yields null
            // and the later steps cannot work on it.
            Loop outerLoop = EnsureLoopDirection(loops[0], true);

            List<LoopSegment> cutterSegments;
            List<IntersectionInfo> allIntInfo;
            List<Loop> loopList;
            List<List<Loop>> result;

            /*
            * Разделим Loop если разделяющая линия замкнута
            */
            if (isCutterClosed)
            {
                // Проверяем, что Loop вообще необходимо способен разделить на части или пересечь
                bool isSplitagable = splittingEdge.GetAllNodes().Any(node => outerLoop.CheckPointLocation(node.Point, 0.005) == Loop.PointLocation.Inside);

                // A closed cutter with no node strictly inside the outer boundary can still cross
                // it, so segment intersections are checked next.
                if (!isSplitagable)
                {
                    isSplitagable = outerLoop.GetAllSegments().Any(outerSegment =>
                        splittingEdge.GetAllSegments().Any(cutterSegment =>
                            outerSegment.Curve.Intersect(cutterSegment.Curve) != SetComparisonResult.Disjoint));
                }

                if (!isSplitagable)
                {
                    // Null means nothing was split, not an empty result.
                    return null;
                }

                result = new List<List<Loop>>();

                /*
                 * Направление Loop разделителя не имеет значения для отрезания частей Loop,
                 * однако имеет значение, каким способом будет выполняться операция выреза, 
                 * оставляющая только те части Loop, которые находятся внутри,
                 * поэтому разделитель должен иметь направление по часовой стрелке для этой операции
                 */
                splittingEdge = EnsureLoopDirection(splittingEdge, true);

                /*
                 * Операция выреза будет выполняться для всей группы Loop:
                 * первой Loop и всех остальных Loop группы
                 */
                Loop[] loopGroup = new[]{outerLoop}.Concat(cutters).ToArray();
                
                /*
                 * Выполняем операции выреза и пересечения и добавляем их результаты в результирующий список
                 */
                try
                {
                    // The first list holds what lies outside the closed cutter and the second what
                    // lies inside; callers rely on this order.
                    List<Loop> resultCutting = LoopsBooleanService.Cut(loopGroup, new[] { splittingEdge }, 0.003);
                    result.Add(resultCutting);
                }
                catch (System.Exception ex)
                {
                    // Failures of the boolean operations on a closed cutter propagate, unlike the
                    // per-piece cut for an open cutter further down.
                    throw;
                }

                try
                {
                    List<Loop> resultIntersection = LoopsBooleanService.Intersect(loopGroup, new[] { splittingEdge }, 0.003);
                    result.Add(resultIntersection);
                }
                catch (System.Exception ex)
                {
                    throw;
                }
                return result;
            }

            /*
             * Для незамкнутого разделителя находим точки его пересечения с первым Loop
             * и разрезаем Loop частями разделителя между соседними точками пересечения
            */

            // Список сегментов Loop после преобразования
            cutterSegments = new List<LoopSegment>();
            // Список параметров всех пересечений сегментов Loop
            allIntInfo = new List<IntersectionInfo>();
            
            // The segment index becomes the whole part of a combined parameter along the cutter,
            // so each intersection can be ordered along the whole path.
            int segmentIndex = 0;

            // Находим пересечения сегментов разделителя с сегментами первого Loop
            foreach (LoopSegment currentSegment in splittingEdge.GetAllSegments())
            {
                cutterSegments.Add(currentSegment);
                segmentIndex = cutterSegments.Count - 1;

                foreach (LoopSegment outerSegment in outerLoop.GetAllSegments())
                {
                    // Every cutter segment is tested against every outer segment, so the cost
                    // grows with the product of the two segment counts.
                    currentSegment.Intersect(outerSegment, out IntersectionResultArray intResArr);

                    if (intResArr != null && intResArr.Size > 0)
                    {
                        // For example, a hit at normalized 0.25 on the third cutter segment (index
                        // 2) gets the parameter 2.25.
                        IEnumerable<IntersectionInfo> intInfoCol = Enumerable.Range(0, intResArr.Size)
                            .Select(i => intResArr.get_Item(i))
                            .Select(intRes => new IntersectionInfo
                            {
                                Point = intRes.XYZPoint,
                                RawParameter = intRes.UVPoint.U,
                                Parameter = segmentIndex + currentSegment.Curve.ComputeNormalizedParameter(intRes.UVPoint.U)
                            });

                        allIntInfo.AddRange(intInfoCol);
                    }
                }
            }

            /* Сортируем пересечения по параметру на разделяющем лупе:
             * целая часть параметра - порядковый номер сегмента разделяющего лупа,
             * дробная часть - параметр пересечения на этом сегменте
             */
            allIntInfo = allIntInfo
                .OrderBy(x => x.Parameter)
                .ToList();

            /* Удаляем дубликаты с совпадающим параметром
             * Дубликаты появляются, например, если пересечение лупов 
             * находится в точке соединения двух сегментов
             */
            for (int i = allIntInfo.Count - 1; i >= 1; i--)
            {
                // After sorting, equal parameters sit next to each other; walking from the end
                // keeps indices valid while removing.
                if (GeometryUtil.IsAlmostEqual(allIntInfo[i].Parameter, allIntInfo[i - 1].Parameter, 1e-9))
                {
                    allIntInfo.RemoveAt(i);
                }
            }

            // Fewer than two distinct crossings cannot enclose a cutting piece, so the open path
            // splits nothing.
            if (allIntInfo.Count <= 1)
            {
                // Разделить луп можно только при наличии хотя бы двух точек пересечения
                return null;
            }

            // The list starts with the whole outer boundary; each accepted cut replaces one piece
            // with its two halves.
            loopList = new List<Loop>() { outerLoop };
            for (int i = 0; i < allIntInfo.Count - 1; i++)
            {
                var intInfo1 = allIntInfo[i];
                var intInfo2 = allIntInfo[i + 1];

                /* Берем точку середины между двумя точками пересечения,
                 * если она лежит внутри лупа,
                 * то далее получаем часть разделителя между этих двух пересечений
                 * Разрезаем луп этой частью
                 * Добавляем результаты разрезания в список луп
                 */
                XYZ midPoint = FindPoitAtParameter(cutterSegments, (intInfo1.Parameter + intInfo2.Parameter) / 2);

                // The midpoint decides which current piece this span of the cutter runs through; a
                // span whose midpoint is outside every piece is skipped.
                for (int j = 0; j < loopList.Count; j++)
                {
                    Loop loop = loopList[j];

                    // Only pieces strictly containing the midpoint are cut, so spans lying outside
                    // the outer boundary between two crossings are ignored.
                    if (loop.CheckPointLocation(midPoint, 0.005) == Loop.PointLocation.Inside)
                    {
                        Loop extractedLoop;
                        extractedLoop = ExtractLoopPart(cutterSegments, intInfo1, intInfo2);
                        var (part1, part2) = SplitLoop(loop, extractedLoop);

                        /*
                         * Если лупы успешно разрезаны, то старый луп удаляем из списка и добавляем новые
                         */
                        if (part1 != null && part2 != null)
                        {
                            // Replacing the piece and breaking keeps the index j valid, and each
                            // span cuts at most one piece.
                            loopList.RemoveAt(j);
                            loopList.Add(part1);
                            loopList.Add(part2);
                            break;
                        }
                    }
                }
            }

            result = new List<List<Loop>>();

            // Если после обработки у нас нет замкнутых линий, с которыми необходимо провести операцию выреза, то возвращаем обычный массив луп
            if (cutters.Count == 0)
            {
                // Without holes each piece becomes its own single-loop group.
                result.AddRange(loopList.Select(x => new List<Loop>() { x }));
                return result;
            }

            /*
             * Выполняем операцию выреза для каждого разделенного луп
             */
            foreach (var loop in loopList)
            {
                try
                {
                    // Holes were brought counterclockwise earlier because they serve as cutters
                    // here rather than as boundaries.
                    List<Loop> resultCutting = LoopsBooleanService.Cut(new[] { loop }, cutters, 0.003);
                    result.Add(resultCutting);
                }
                catch (System.Exception ex)
                {
                    // If subtracting the holes fails, the piece is kept unchanged instead of being
                    // dropped.
                    result.Add(new[] { loop }.ToList());
                }
            }

            return result;
        }

        /// <summary>
        /// Проверяем, что Loop находится правильном порядке
        /// </summary>
        /// <param name="loop">Луп для проверки</param>
        /// <param name="isClockwise">True - тогда Loop будет обработан в по часовой стрелке, иначе - против</param>
        /// <returns>Loop который будет находится правильном порядке или Null, если площадь Loop близка к нулю</returns>
        private Loop EnsureLoopDirection(Loop loop, bool isClockwise)
        {
            // The sign of the area is used as the direction: positive is treated as clockwise and
            // negative as counterclockwise.
            var loopArea = loop.CalculareArea();
            
            // Луп не способен сформировать замкнутую линию, если ее площадь равна 0
            if (System.Math.Abs(loopArea) < 0.001)
            {
                // Null signals a degenerate loop; callers filter it out or must handle it.
                return null;
            }

            if (isClockwise)
            {
                if(loopArea < 0)
                {
                    // The loop is reversed in place, so the caller's instance changes too.
                    loop.Reverse();
                }

                return loop;
            }

            if(loopArea > 0)
            {
                loop.Reverse();
            }

            return loop;
        }

        /// <summary>
        /// Выделяет часть луп, из сегментов лупа по двум точкам пересечения
        /// </summary>
        /// <param name="segments">Сегменты луп из которого выделяется часть</param>
        /// <param name="intInfo1">Первое пересечение</param>
        /// <param name="intInfo2">Второе пересечения</param>
        /// <returns>Часть луп</returns>
        private Loop ExtractLoopPart(List<LoopSegment> segments, IntersectionInfo intInfo1, IntersectionInfo intInfo2)
        {
            // A combined parameter is split into a segment index and a normalized position on that
            // segment.
            ValidateParameter(segments.Count, intInfo1.Parameter, out int segmentIndex1, out double curve1Param);

            ValidateParameter(segments.Count, intInfo2.Parameter, out int segmentIndex2, out double curve2Param);

            /*
                * Так как параметр задается двумя числами и нормализованная параметр задается от первой до последней точки сегмента,
                * то необходимо удостоверится, что параметры соотносятся с внутренними параметрами кривой
                * Параметры должны существовать в границах между началом и концом кривой
                */
            curve1Param = segments[segmentIndex1].Curve.ComputeRawParameter(curve1Param);
            // The normalized positions are turned into raw parameters because MakeBound expects
            // values in the curve's own range.
            curve2Param = segments[segmentIndex2].Curve.ComputeRawParameter(curve2Param);

            var curves = new List<Curve>();

            // Both crossings on one segment: a single trimmed clone of that segment is the whole
            // cutting piece.
            if (segmentIndex1 == segmentIndex2)
            {
                // Clone each time because we need to split cutter with this list and change it, after that we will lose change
                var currentSegment = segments[segmentIndex1].Curve.Clone();
                try
                {
                    currentSegment.MakeBound(curve1Param, curve2Param);
                    curves.Add(currentSegment);

                    var newLoop = ConnectedCurvesToLoop(curves);
                    return newLoop;
                }
                catch (System.Exception ex)
                {
                    currentSegment?.Dispose();
                    throw new System.Exception("Can not extract loop");
                }
            }

            var intersection1Curve = segments[segmentIndex1].Curve.Clone();
            try
            {
                // Trimming fails when the crossing lies at the segment end; the slot is set to
                // null and repaired below.
                intersection1Curve.MakeBound(curve1Param, intersection1Curve.GetEndParameter(1));
            }
            catch (System.Exception ex)
            {
                intersection1Curve.Dispose();
                intersection1Curve = null;
            }

            curves.Add(intersection1Curve);

            // Segments strictly between the two crossings are cloned whole.
            for (int i = segmentIndex1 + 1; i < segmentIndex2; i++)
            {
                curves.Add(segments[i].Curve.Clone());
            }

            var intersection2Curve = segments[segmentIndex2].Curve.Clone();
            try
            {
                intersection2Curve.MakeBound(intersection2Curve.GetEndParameter(0), curve2Param);
            }
            catch (System.Exception ex)
            {
                intersection2Curve.Dispose();
                intersection2Curve = null;
            }

            curves.Add(intersection2Curve);

            // If the first partial curve collapsed, the next valid curve is stretched to start at
            // the first crossing, and earlier slots are dropped.
            if (curves[0] == null)
            {
                int curveIndex = curves.FindIndex(x => x != null);

                if(curveIndex < 0)
                {
                    throw new System.Exception("No valid curve to extract");
                }

                curves[curveIndex] = curves[curveIndex].AlignScaleStartPoint(intInfo1.Point);

                for(int i = curveIndex - 1; i >= 0; i--)
                {
                    curves.RemoveAt(i);
                }
            }

            // The same repair is done at the end, stretching the last valid curve to the second
            // crossing.
            if(curves[curves.Count-1] == null)
            {
                int curveIndex = curves.FindLastIndex(x => x != null);

                if (curveIndex < 0)
                {
                    throw new System.Exception("No valid curve to extract");
                }

                curves[curveIndex] = curves[curveIndex].AlignScaleEndPoint(intInfo2.Point);

                for (int i = curves.Count - 1; i > curveIndex; i--)
                {
                    curves.RemoveAt(i);
                }
            }

            var loop = ConnectedCurvesToLoop(curves);
            return loop;
        }
        #endregion

        #region Split with loops
        /// <summary>
        /// Cuts sourceLoop along splitPath and returns two closed loops, each made of one arc of
        /// the source and one copy of the path; both ends of the path must lie on the source.
        /// </summary>
        private (Loop part1, Loop part2) SplitLoop(Loop sourceLoop, Loop splitPath)
        {
            
            XYZ splittingPoint1 = splitPath.StartNode.Point;
            XYZ splittingPoint2 = splitPath.GetAllNodes().Last().Point;

            // The 0.000001 distance means an end that is not on the boundary cancels the split
            // instead of producing a broken loop.
            if (sourceLoop.GetAllSegments().Min(x => x.Curve.Distance(splittingPoint1)) > 0.000001)
            {
                return (null, null);
            }

            if (sourceLoop.GetAllSegments().Min(x => x.Curve.Distance(splittingPoint2)) > 0.000001)
            {
                return (null, null);
            }

            // The first split opens the ring at point 1; the second split runs on the resulting
            // open chain at point 2, leaving two open arcs.
            var startingNodeOfSplitPath1 = SplitLoopByPoint(sourceLoop.StartNode, splittingPoint1);

            var startingNodeOfSplitPath2 = SplitLoopByPoint(startingNodeOfSplitPath1, splittingPoint2);

            // A clone is needed because each result loop links to the path's nodes separately.
            var loop1 = splitPath.Clone(true);
            var loop2 = splitPath;

            // Когда луп разрезан, необходимо соединить его части через разделитель, соединим противоположные Ноды разделителя
            JoinCutterLoopWithOpenPath(loop1, startingNodeOfSplitPath1);
            JoinCutterLoopWithOpenPath(loop2, startingNodeOfSplitPath2);

            return (loop1, loop2);
        }

        /// <summary>
        /// Links the last segment of the cutter to the start of an open arc, then the arc's last
        /// segment back to the cutter start, which closes the ring.
        /// </summary>
        private void JoinCutterLoopWithOpenPath(Loop cutterLoop, Node openPath_StartNode)
        {
            var cutter_EndNode = cutterLoop.GetAllNodes().Last();
            // The last node of the path is only an end point without a segment, so linking starts
            // from the node before it; the arc's end node is skipped the same way.
            cutter_EndNode = cutter_EndNode.PreviousNode;

            openPath_StartNode.PreviousNode = cutter_EndNode;
            cutter_EndNode.NextNode = openPath_StartNode;

            Node startPoint_EndNode = openPath_StartNode;
            while (startPoint_EndNode.NextNode != null)
            {
                startPoint_EndNode = startPoint_EndNode.NextNode;
            }
            startPoint_EndNode = startPoint_EndNode.PreviousNode;

            startPoint_EndNode.NextNode = cutterLoop.StartNode;
            cutterLoop.StartNode.PreviousNode = startPoint_EndNode;
        }

        /// <summary>
        /// Breaks the node chain at the point nearest splitPoint and returns the node that starts
        /// the part after the break.
        /// </summary>
        private Node SplitLoopByPoint(Node loopStartNode, XYZ splitPoint)
        {
            var (splittingCurveSeg, splittingIntRes) = GetAllSegmentsFromStartNode(loopStartNode)
                .Select(x => (x, x.Curve.Project(splitPoint)))
                .Where(x => x.Item2 != null)
                .FindMinItem(x => x.Item2.Distance);

                SplitCurve(splittingCurveSeg.Curve, splittingIntRes.Parameter, out Curve splittingCurve1, out Curve splittingCurve2);

            // The split point sits at the segment start: the previous segment is stretched to end
            // there and the current segment starts the tail.
            if (splittingCurve1 == null)
            {
                var splittingStartNode = splittingCurveSeg.StartNode;
                var splittingPreviousNode = splittingStartNode.PreviousNode;

                splittingPreviousNode.NextSegment.SetCurve(splittingPreviousNode.NextSegment.Curve.AlignScaleEndPoint(splitPoint));

                var newNode = new Node(splittingPreviousNode.NextSegment.Curve.GetEndPoint(1));

                splittingPreviousNode.NextNode = newNode;
                newNode.PreviousNode = splittingPreviousNode;

                splittingStartNode.PreviousNode = null;
                splittingStartNode.NextSegment.SetCurve(splittingCurve2);

                return splittingStartNode;
            }

            // The split point sits at the segment end: the next segment is stretched to start
            // there.
            if(splittingCurve2 == null)
            {
                var splittingStartNode = splittingCurveSeg.StartNode;
                var splittingNextNode = splittingStartNode.NextNode;

                splittingStartNode.NextSegment.SetCurve(splittingCurve1);

                var newNode = new Node(splitPoint);

                splittingStartNode.NextNode = newNode;
                newNode.PreviousNode = splittingStartNode;

                splittingNextNode.PreviousNode = null;
                splittingNextNode.NextSegment.SetCurve(splittingNextNode.NextSegment.Curve.AlignScaleStartPoint(splitPoint));

                return splittingNextNode;
            }

            // The split point is inside the segment: two new nodes at the same point end the head
            // and start the tail.
            var splittingStartNode2 = splittingCurveSeg.StartNode;

            var newNodeAtSeconStartPointInSplittingPath = new Node(splitPoint);
            var newSegAtSeconStartPointInSplittingPath = new LoopSegment(splittingCurve2, newNodeAtSeconStartPointInSplittingPath);
            newNodeAtSeconStartPointInSplittingPath.NextNode = splittingStartNode2.NextNode;
            newNodeAtSeconStartPointInSplittingPath.NextNode.PreviousNode = newNodeAtSeconStartPointInSplittingPath;

            splittingStartNode2.NextSegment.SetCurve(splittingCurve1);

            var newNodeAtEndPointInSplittingPath2 = new Node(splitPoint);

            splittingStartNode2.NextNode = newNodeAtEndPointInSplittingPath2;
            newNodeAtEndPointInSplittingPath2.PreviousNode = splittingStartNode2;

            return newNodeAtSeconStartPointInSplittingPath;
        }

        private IEnumerable<LoopSegment> GetAllSegmentsFromStartNode(Node startNode)
        {
            if (startNode == null || startNode.NextNode == null || startNode.NextSegment == null)
            {
                yield break;
            }

            yield return startNode.NextSegment;

            // Stops when it meets the start again or a node without a segment, so closed rings and
            // open chains both end.
            for (Node node = startNode.NextNode; node != null && node != startNode && node.NextSegment != null; node = node.NextNode)
            {
                yield return node.NextSegment;
            }
        }

        /// <summary>
        /// Either output is null when its trimmed range would be degenerate, for example when the
        /// parameter falls on an end of the curve.
        /// </summary>
        private void SplitCurve(Curve curve, double rawParameter, out Curve curve1, out Curve curve2)
        {
            var tmpCurve = curve.Clone();
            try
            {
                tmpCurve.MakeBound(tmpCurve.GetEndParameter(0), rawParameter);
                curve1 = tmpCurve;
            }
            catch (System.Exception ex)
            {
                tmpCurve.Dispose();
                curve1 = null;
            }

            tmpCurve = curve.Clone();
            try
            {
                tmpCurve.MakeBound(rawParameter, tmpCurve.GetEndParameter(1));
                curve2 = tmpCurve;
            }
            catch (System.Exception ex)
            {
                tmpCurve.Dispose();
                curve2 = null;
            }
        }

        /// <summary>
        /// Builds an open chain from curves assumed to run end to start in order; the last node has
        /// no segment.
        /// </summary>
        private Loop ConnectedCurvesToLoop(List<Curve> curves)
        {
            var startNode = new Node(curves[0].GetEndPoint(0));

            Loop loop = new Loop(startNode);

            for(int i = 0; i < curves.Count; i++)
            {
                Curve curve = curves[i];
                var node = new Node(curve.GetEndPoint(1));

                LoopSegment loopPart = new LoopSegment(curve, startNode);

                startNode.NextNode = node;
                node.PreviousNode = startNode;

                startNode = node;
            }

            return loop;
        }

        private Loop ExtractLoopFromLoopSegment(LoopSegment segment, double curveRawParam1, double curveRawParam2)
        {
            var curveClone = segment.Curve.Clone();
            try
            {
                curveClone.MakeBound(curveRawParam1, curveRawParam2);
            }
            catch(System.Exception ex)
            {
                curveClone.Dispose();
                curveClone = null;
            }

            if (curveClone == null)
            {
                throw new System.Exception("Can not extract curve from loop");
            }

            var node = new Node(curveClone.GetEndPoint(0));
            var loopSegment = new LoopSegment(curveClone, node);

            return new Loop(node);
        }
        #endregion

        #region Helpers
        private void ValidateParameter(int segmentsCount, double totalParameter, out int segmentIndex, out double curveParameter)
        {
            // A parameter past the last segment is clamped to the end of that segment, for example
            // 3.0 with three segments gives segment 2 at 1.
            segmentIndex = (int)System.Math.Floor(totalParameter);

            if (segmentIndex >= segmentsCount)
            {
                curveParameter = 1;
                segmentIndex = segmentsCount - 1;
                return;
            }

            curveParameter = totalParameter - segmentIndex;
        }

        /// <summary>
        /// A whole-number parameter equal to the segment count means the very end of the cutter.
        /// </summary>
        private XYZ FindPoitAtParameter(List<LoopSegment> cutterSegments, double parameter)
        {
            int intersectionIndex1 = (int)System.Math.Floor(parameter);

            if (intersectionIndex1 > cutterSegments.Count)
            {
                throw new System.Exception("Parameter value is invalid");
            }

            double curveParameter1 = 0;
            if (intersectionIndex1 == cutterSegments.Count)
            {
                intersectionIndex1--;
                curveParameter1 = 1;
            }
            else
            {
                curveParameter1 = parameter - intersectionIndex1;
            }

            return cutterSegments[intersectionIndex1].Curve.Evaluate(curveParameter1, true);
        }

        private class IntersectionInfo
        {
            public double Parameter { get; set; }

            /// <summary>
            /// Получить целочисленную часть
            /// </summary>
            public double GetParameterWholeNumber()
            {
                return System.Math.Floor(Parameter);
            }

            /// <summary>
            /// Получить десятичную часть
            /// </summary>
            public double GetParameterDecimalNumber()
            {
                return Parameter - GetParameterWholeNumber();
            }

            public double RawParameter { get; set; }

            public double ParameterOnOther { get; set; }
            public XYZ Point { get; set; }

            public bool IsOnOuterBoundary { get; set; }
        }
        #endregion
    }
}
