/*
 * Builds and edits a Revit topography surface from picked points, curves and curve elements,
 * including elements from a linked model; picking the same key again undoes that pick. Each pick
 * is turned into candidate points by a pointFromObject overload. TryAddPoints then either adds
 * each point to the surface or, when a surface point already lies within a small plan box of it,
 * moves that surface point instead. A HistoryItem carrying the same key as its transient graphic
 * records both outcomes, so UndoHistory can delete the added points and move the others back.
 * Until a surface exists, candidates collect in savedPoints, and creation is retried on every
 * pick.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZENBERA.Revit;
using ZENBERA.Revit.TransientGraphics;
using Landscape.Services.PointFromCurve;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Landscape.TopoByEdge
{
    class TopoByEdgeServices
    {
        /// <summary>
        /// Tolerance used in three places: a line or curve spacing at or below it is ignored, a
        /// midordinate at or below it is ignored, and chords shorter than it in plan are not built.
        /// </summary>
        private const double minLength = 0.003;
        Document doc;
        TransientGraphicsManager transientGraphics;
        /// <summary>
        /// Comparer used for every Distinct call below and for the test that skips line sampling
        /// when both endpoints match.
        /// </summary>
        XYZEqualOnPlan XYZEqualInPlan;
        /// <summary>
        /// Null until TryAddPoints first creates a surface. Whether it is null decides the branch
        /// taken in UndoHistory, TryAddPoints, GetExistingPoint and pointFromObject.
        /// </summary>
        TopographySurface topo;
        /// <summary>
        /// Holds one entry per pick key. When an Execute call finds its key here, it undoes that
        /// entry instead of adding points.
        /// </summary>
        List<HistoryItem> history = new List<HistoryItem>();
        /// <summary>
        /// Candidate points gathered while no surface exists. It is cleared once
        /// TopographySurface.Create succeeds.
        /// </summary>
        List<XYZ> savedPoints = new List<XYZ>();

        /// <summary>
        /// topo may be null here. The first pick that yields enough valid points then creates the
        /// surface.
        /// </summary>
        public TopoByEdgeServices(Document doc, TransientGraphicsManager transientGraphics, TopographySurface topo)
        {
            this.doc = doc;
            this.transientGraphics = transientGraphics;
            this.topo = topo;
            XYZEqualInPlan = new XYZEqualOnPlan();
        }

        public void Execute(TopoByEdgeSettings options, XYZ point)
        {
            // The key is X and Y to two decimals, e.g. (12.3, 6.7, 3.0) gives "12.30-6.70". Clicks
            // that round to the same X and Y share a key whatever their Z, so a second click there
            // undoes the first.
            string key = point.X.ToString("0.00") + "-" + point.Y.ToString("0.00");
            var findHistItem = history.FirstOrDefault(x => x.ID == key);

            if (findHistItem == null)
            {
                transientGraphics.Add(point, null, null, null, key);
                // TryAddPoints removes from newPoints every candidate that hit an existing surface
                // point, so the history keeps only the points it actually added.
                var newPoints = pointFromObject(options, point);
                var match = TryAddPoints(newPoints);

                // Save temp points to has feature undo
                history.Add(new HistoryItem
                {
                    ID = key,
                    MovedPoints = match,
                    NewPoints = newPoints,
                });
            } else
            {
                UndoHistory(findHistItem);
            }
        }

        public void Execute(TopoByEdgeSettings options, Curve curve, string key)
        {
            // The caller supplies the key. It also names the transient graphic, so UndoHistory can
            // remove both together.
            var findHistItem = history.FirstOrDefault(x => x.ID == key);

            if (findHistItem == null)
            {
                transientGraphics.Add(curve, null, null, null, key);
                var newPoints = pointFromObject(options, curve);
                var match = TryAddPoints(newPoints);

                // Save temp points to has feature undo
                history.Add(new HistoryItem
                {
                    ID = key,
                    MovedPoints = match,
                    NewPoints = newPoints,
                });
            } else
            {
                UndoHistory(findHistItem);
            }
        }

        /// <summary>
        /// Adds every element that is not yet recorded. Only when all given elements are already
        /// recorded does the call act as an undo for all of them.
        /// </summary>
        public void Execute(TopoByEdgeSettings options, IEnumerable<CurveElement> curveElems, RevitLinkInstance linkIns = null)
        {
            List<HistoryItem> findHistList = new List<HistoryItem> ();
            List<CurveElement> colllectCurveElems = new List<CurveElement>();
            // The prefix keeps the same element id in different link instances apart, e.g. link
            // 123 and element 45 give "123-45". Host elements use the bare id.
            var keyPrefix = $"{(linkIns == null ? "" : $"{linkIns.Id.GetValue()}-")}";
            foreach (var curveElem in curveElems)
            {
                var findHistItem = history.FirstOrDefault(hist => hist.ID == $"{keyPrefix}" + curveElem.Id.GetValue());
                if (findHistItem == null)
                {
                    colllectCurveElems.Add(curveElem);
                }
                else
                {
                    findHistList.Add(findHistItem);
                }
            }

            // If even one element is new, recorded elements in the same call are left untouched
            // rather than undone.
            if (colllectCurveElems.Count == 0)
            {
                findHistList.ForEach(UndoHistory);
                return;
            }

            // transform is null for host elements. For a link, it maps the link's geometry into
            // host coordinates before points are taken.
            var transform = (linkIns as Instance)?.GetTotalTransform();
            colllectCurveElems.ForEach(crvElem =>
            {
                var key = $"{keyPrefix}{crvElem.Id.GetValue()}";
                var curve = transform == null ? crvElem.GeometryCurve : crvElem.GeometryCurve.CreateTransformed(transform);

                transientGraphics.Add(curve, null, null, null, key);
                var newPoints = pointFromObject(options, curve);
                var match = TryAddPoints(newPoints);

                // Save temp points to has feature undo
                history.Add(new HistoryItem
                {
                    ID = key,
                    MovedPoints = match,
                    NewPoints = newPoints,
                });
            });
        }

        /// <summary>
        /// Reverses one pick. With no surface, it drops the pick's pending points. Otherwise, in a
        /// single edit scope, it deletes the points the pick added and moves the points it shifted
        /// back. Finally it clears the pick's graphic and history entry.
        /// </summary>
        private void UndoHistory(HistoryItem historyItem)
        {
            if (topo == null)
            {
                savedPoints.RemoveAll(x => historyItem.NewPoints.Contains(x));
            }
            else
            {
                XYZ existingPnt = null;
                using (TopographyEditScope ts = new TopographyEditScope(doc, "Remove points"))
                {
                    ts.Start(topo.Id);
                    using (Transaction transaction = new Transaction(doc, "Remove points"))
                    {
                        transaction.Start();

                        List<XYZ> ptRemoveList = new List<XYZ>();
                        foreach (var pt in historyItem.NewPoints)
                        {
                            // The recorded point is matched to the nearest surface point within
                            // GetExistingPoint's small plan box.
                            existingPnt = GetExistingPoint(pt);
                            if (existingPnt == null)
                            {
                                continue;
                            }

                            // A point is deleted only while it keeps the Z it was added with. If a
                            // later pick has moved it to a new height, it stays.
                            if (GeometryUtil.IsAlmostEqual(existingPnt.Z, pt.Z, 1e-09))
                            {
                                ptRemoveList.Add(existingPnt);
                            }
                        }

                        if (ptRemoveList.Count > 0)
                        {
                            try
                            {
                                // Deleting can throw when too few points would remain for a
                                // surface.
                                topo.DeletePoints(ptRemoveList);
                            }
                            catch (Exception)
                            {
                                // On this return, the transaction and edit scope are disposed
                                // without commit, so nothing changes. The history entry and
                                // graphic also stay, so the pick can be undone again later.
                                MessageBox.Show("Can not remove selected object. The remaining points can not form a toposurface", "", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                        }

                        // Item1 is where the surface point was before the pick and Item2 where the
                        // pick moved it. The point is located near Item2 and moved back only if
                        // its Z still matches.
                        foreach (var item in historyItem.MovedPoints)
                        {
                            existingPnt = GetExistingPoint(item.Item2);
                            if (existingPnt == null)
                            {
                                continue;
                            }

                            if (GeometryUtil.IsAlmostEqual(existingPnt.Z, item.Item2.Z, 1e-09))
                            {
                                topo.MovePoint(existingPnt, item.Item1);
                            }
                        }

                        transaction.Commit();
                    }
                    ts.Commit(new FailurePreproccessor(null));
                }
            }

            // Reached on both branches, but not after the failed delete above.
            transientGraphics.Remove(historyItem.ID);
            history.Remove(historyItem);
        }

        /// <summary>
        /// Splits candidates into points to add and surface points to move, then applies both.
        /// Points are added to the surface, or kept pending in savedPoints when no surface exists
        /// yet. It returns the (old position, new position) pairs for the history. It also removes
        /// from the caller's list every candidate that hit an existing surface point.
        /// </summary>
        private List<Tuple<XYZ, XYZ>> TryAddPoints(List<XYZ> newPoints)
        {
            List<Tuple<XYZ, XYZ>> match = new List<Tuple<XYZ, XYZ>>();
            // The loop runs backwards, so RemoveAt below never shifts a candidate that has not
            // been visited yet.
            for (int i = newPoints.Count - 1; i >= 0; i--)
            {
                XYZ existingPnt = GetExistingPoint(newPoints[i]);
                if (existingPnt == null)
                {
                    continue;
                }

                if (!existingPnt.IsAlmostEqualTo(newPoints[i]))
                {
                    // Two candidates can hit the same surface point. The one nearer in plan wins,
                    // because both are compared at the surface point's Z before the distance is
                    // taken.
                    var findIndex = match.FindIndex(x => x.Item1.IsAlmostEqualTo(existingPnt));
                    if (findIndex < 0)
                    {
                        match.Add(new Tuple<XYZ, XYZ>(existingPnt, newPoints[i]));
                    }
                    else
                    {
                        var existedMatch = match[findIndex];
                        if (existingPnt.DistanceTo(newPoints[i].ChangeElevation(existingPnt.Z)) < existingPnt.DistanceTo(existedMatch.Item2.ChangeElevation(existingPnt.Z)))
                        {
                            match.RemoveAt(findIndex);
                            match.Add(new Tuple<XYZ, XYZ>(existingPnt, newPoints[i]));
                        }
                    }
                }

                // Every candidate that found a surface point is dropped from the add list, whether
                // it moved that point, matched it exactly or lost to a nearer candidate.
                newPoints.RemoveAt(i);
            }

            bool isAlreadyCommit = false;
            // With no surface, GetExistingPoint finds nothing, so match is empty and every
            // candidate goes to savedPoints.
            if (topo == null)
            {
                savedPoints.AddRange(newPoints);
                savedPoints = savedPoints.Distinct(XYZEqualInPlan).ToList();
                try
                {
                    doc.RunInTransaction("Create Topo", true, () =>
                    {
                        topo = TopographySurface.Create(doc, savedPoints);
                    });
                    savedPoints.Clear();
                    isAlreadyCommit = true;
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException)
                {
                    // When creation throws, the accumulated savedPoints are kept and tried again
                    // with the next pick's points. The edit scope is then skipped.
                    return match;
                }
            }

            using (TopographyEditScope ts = new TopographyEditScope(doc, "Edit points"))
            {
                ts.Start(topo.Id);
                using (Transaction transaction = new Transaction(doc, "Edit points"))
                {
                    transaction.Start();
                    // A surface created just above already contains these points, so they are not
                    // added twice.
                    if (!isAlreadyCommit && newPoints.Count > 0) topo.AddPoints(newPoints);
                    foreach (var item in match)
                    {
                        topo.MovePoint(item.Item1, item.Item2);
                    }

                    transaction.Commit();
                }
                ts.Commit(new FailurePreproccessor(null));
            }

            return match;
        }

        /// <summary>
        /// Looks for surface points in a square of ±0.002 in X and Y with unbounded Z. It returns
        /// the one with the smallest distance after the query point is moved to that point's Z,
        /// which is the plan distance. It returns null when there is no surface or no hit.
        /// </summary>
        private XYZ GetExistingPoint(XYZ point)
        {
            if (topo == null)
            {
                return null;
            }

            XYZ bufferPnt = new XYZ(0.002, 0.002, 0);
            var outline = new Outline(
                (point - bufferPnt).ChangeElevation(double.MinValue),
                (point + bufferPnt).ChangeElevation(double.MaxValue));
            var topoPnts = topo.FindPoints(outline);
            return topoPnts.OrderBy(x => point.ChangeElevation(x.Z).DistanceTo(x)).FirstOrDefault();
        }

        /// <summary>
        /// Collects points for XYZ and Curve items. Items of any other type add nothing. The result
        /// is de-duplicated with XYZEqualInPlan.
        /// </summary>
        private List<XYZ> pointFromObjects(TopoByEdgeSettings options, List<object> selectedObjects)
        {
            List<XYZ> newPoints = new List<XYZ>();
            foreach (var item in selectedObjects)
            {
                if (item is XYZ pnt)
                {
                    newPoints.AddRange(pointFromObject(options, pnt));
                }
                else if (item is Curve crv)
                {
                    newPoints.AddRange(pointFromObject(options, crv));
                }
            }

            return newPoints.Distinct(XYZEqualInPlan).ToList();
        }

        private List<XYZ> pointFromObject(TopoByEdgeSettings options, XYZ point)
        {
            // A single point, raised by VerticalOffset. Unlike the curve overload, it does not
            // pull in nearby surface points.
            return new List<XYZ> { point.ChangeElevation(point.Z + options.Settings.VerticalOffset) };
        }

        /// <summary>
        /// Builds the box of sampled points, using the two ends for a line and normalized
        /// parameters 0, 0.1, …, 1 for other curves. A curve can bulge past its samples, so
        /// pointFromObject widens the box with tessellated extents.
        /// </summary>
        private Outline GetCurveOutline(Curve curve)
        {
            List<double> parameters = new List<double>();

            if (curve is Line)
            {
                parameters.Add(0);
                parameters.Add(1);
            }
            else
            {
                parameters.AddRange(Enumerable.Range(0, 11).Select(x => x / 10.0));
            }

            var pnts = parameters.Select(p => curve.Evaluate(p, true)).ToList();
            var minPnt = new XYZ(pnts.Min(p => p.X), pnts.Min(p => p.Y), pnts.Min(p => p.Z));
            var maxPnt = new XYZ(pnts.Max(p => p.X), pnts.Max(p => p.Y), pnts.Max(p => p.Z));

            return new Outline(minPnt, maxPnt);
        }

        /// <summary>
        /// Gathers the start point, spacing or midordinate samples, the end point and existing
        /// surface points along the curve. It then removes duplicates and applies the vertical
        /// offset.
        /// </summary>
        private List<XYZ> pointFromObject(TopoByEdgeSettings options, Curve curve)
        {
            List<XYZ> points = new List<XYZ>();

            var firstPnt = curve.GetEndPoint(0);
            var lastPnt = curve.GetEndPoint(1);
            var outline = GetCurveOutline(curve);

            points.Add(firstPnt);

            if (curve is Line)
            {
                if (options.Settings.IsAddPointOnLine && options.Settings.LineSpacing > minLength && !XYZEqualInPlan.Equals(firstPnt, lastPnt))
                {
                    // For a line, a normalized parameter is proportional to plan length. For a
                    // plan length of 10 and spacing 3, steps 0.3, 0.6 and 0.9 give points 3, 6 and
                    // 9 along it. The end point is added after the branches.
                    var lenght = firstPnt.ChangeElevation(0).DistanceTo(lastPnt.ChangeElevation(0));
                    double spacingParameter = options.Settings.LineSpacing / lenght;

                    double step = spacingParameter;
                    while (step < 1)
                    {
                        XYZ pnt = curve.Evaluate(step, true);
                        points.Add(pnt);
                        step += spacingParameter;
                    }
                }
            } else
            {
                var tessellatePnts = curve.Tessellate();
                var minX = tessellatePnts.Min(x => x.X);
                var minY = tessellatePnts.Min(x => x.Y);
                var maxX = tessellatePnts.Max(x => x.X);
                var maxY = tessellatePnts.Max(x => x.Y);
                // These corners have Z 0, which does not matter later, because
                // FindCorespondingPoint replaces the box's Z range.
                outline.AddPoint(new XYZ(minX, minY, 0));
                outline.AddPoint(new XYZ(maxX, maxY, 0));
                
                if (options.Settings.IsAddPointOnCurve)
                {
                    XYZ[] tessellatePnts2d = tessellatePnts.Select(x => x.ChangeElevation(0)).ToArray();
                    if (options.Settings.IsCurveSpacing && options.Settings.CurveSpacing > minLength)
                    {
                        double totalLength = 0;
                        // Sums the plan length of the tessellated polyline.
                        for (int i = tessellatePnts2d.Length - 2; i >= 0; i--)
                        {
                            totalLength += tessellatePnts2d[i].DistanceTo(tessellatePnts2d[i + 1]);
                        }
                        // Points fall at equal steps of normalized parameter. The step is the
                        // spacing divided by the polyline plan length.
                        double spacingParameter = options.Settings.CurveSpacing / totalLength;

                        double step = spacingParameter;
                        while (step < 1)
                        {
                            XYZ pnt = curve.Evaluate(step, true);
                            points.Add(pnt);
                            step += spacingParameter;
                        }
                    } else if (options.Settings.IsCurveMidordinate && options.Settings.CurveMidordinate > minLength)
                    {
                        // Walks the tessellation and keeps the vertices where the curve changes
                        // turning direction. It also keeps the last vertex before the chord from
                        // the current start would pass a vertex by more than CurveMidordinate.
                        var pntsCount = tessellatePnts.Count;
                        for (int i = 0; i < pntsCount - 1; i++)
                        {
                            // On reaching the second-to-last vertex, it adds that vertex and ends
                            // the walk.
                            if (i == pntsCount - 2)
                            {
                                points.Add(tessellatePnts[i]);
                                break;
                            }

                            var angle1 = (tessellatePnts2d[i + 1] - tessellatePnts2d[i]).AngleOnPlaneTo(tessellatePnts2d[i + 2] - tessellatePnts2d[i + 1], XYZ.BasisZ);
                            // AngleOnPlaneTo about Z returns a value in [0, 2π). Exactly 0 or π
                            // counts as straight (0), below π as -1 and above π as 1.
                            int direction1 = angle1 == 0 || angle1 == Math.PI ? 0 : (angle1 < Math.PI ? -1 : 1);
                            bool isFound = false;
                            for (int j = i + 1; j < pntsCount - 1; j++)
                            {
                                var angle = (tessellatePnts2d[j] - tessellatePnts2d[j - 1]).AngleOnPlaneTo(tessellatePnts2d[j + 1] - tessellatePnts2d[j], XYZ.BasisZ);
                                int direction = angle == 0 || angle == Math.PI ? 0 : (angle < Math.PI ? -1 : 1);
                                // Because a straight start has direction1 of 0, it can never
                                // register an inflection here.
                                if (direction * direction1 < 0) // different direction
                                {
                                    points.Add(tessellatePnts[j]);
                                    // The outer i++ makes the next pass start at the inflection
                                    // vertex j.
                                    i = j - 1;
                                    isFound = true;
                                    break;
                                }

                                isFound = false;
                                if (tessellatePnts2d[i].DistanceTo(tessellatePnts2d[j]) > minLength)
                                {
                                    Line line = Line.CreateBound(tessellatePnts2d[i], tessellatePnts2d[j]);
                                    for (int k = i + 1; k < j; k++)
                                    {
                                        // For example, with CurveMidordinate 0.1, an inner vertex
                                        // 0.15 off the chord from i to j triggers this.
                                        if (line.Distance(tessellatePnts2d[k]) > options.Settings.CurveMidordinate)
                                        {
                                            points.Add(tessellatePnts[j - 1]);
                                            // The outer i++ makes the next pass start at j-1, the
                                            // last vertex whose chord stayed within tolerance.
                                            i = j - 1 - 1;
                                            isFound = true;
                                            break;
                                        }
                                    }
                                }

                                if (isFound)
                                {
                                    break;
                                }
                            }
                            // The inner loop ran out without a hit, so the walk stops. Only the
                            // end point is still to be added.
                            if (!isFound) break;
                        }
                    }
                }
            }

            points.Add(lastPnt);

            // Surface points near the curve are included so they take the curve's height.
            if (topo != null)
            {
                points.AddRange(FindCorespondingPoint(topo, curve, outline));
            }

            // Distinct keeps the first of equal points, so endpoints and samples win over surface
            // points gathered above at the same spot. The offset then applies to all of them.
            points = (options.Settings.VerticalOffset == 0 ? points.Distinct(XYZEqualInPlan) : points.Distinct(XYZEqualInPlan).Select(x => x.ChangeElevation(x.Z + options.Settings.VerticalOffset))).ToList();
            return points;
        }

        /// <summary>
        /// Returns the existing surface points lying near the curve in plan. Each one keeps its XY
        /// and takes the height of the curve's tessellated chord beneath it.
        /// </summary>
        private List<XYZ> FindCorespondingPoint(TopographySurface topo, Curve curve, Outline outline)
        {
            List<XYZ> newPoints = new List<XYZ>();

            // Widens the given outline by 0.5 in X and Y and opens it to any Z. The caller's
            // outline object is changed in place.
            XYZ buffer = new XYZ(0.5, 0.5, 0);
            var min = outline.MinimumPoint - buffer;
            var max = outline.MaximumPoint + buffer;
            min = min.ChangeElevation(double.MinValue);
            max = max.ChangeElevation(double.MaxValue);
            outline.AddPoint(min);
            outline.AddPoint(max);
            if (outline.IsEmpty)
            {
                return newPoints;
            }

            var topoPnts = topo.FindPoints(outline);
            if (topoPnts.Count == 0)
            {
                return newPoints; // No need to find correspond point if no point is selected
            }

            // Surface points are flattened, so only their XY is compared with the flattened
            // chords.
            topoPnts = topoPnts.Select(x => x.ChangeElevation(0)).ToList();
            var tessellatePnts = curve.Tessellate();
            XYZ[] tessellatePnts2d = tessellatePnts.Select(x => x.ChangeElevation(0)).ToArray();

            List<Line> lines = new List<Line>();
            List<Line> crvLines = new List<Line>();
            // Tessellation points closer than minLength to the current chord start are merged into
            // the next chord. lines and crvLines stay index-aligned, in 3D and in plan.
            int startIndex = 0;
            for (int i = 1; i < tessellatePnts2d.Length; i++)
            {
                if (tessellatePnts2d[startIndex].DistanceTo(tessellatePnts2d[i]) > minLength)
                {
                    lines.Add(Line.CreateBound(tessellatePnts[startIndex], tessellatePnts[i]));
                    crvLines.Add(Line.CreateBound(tessellatePnts2d[startIndex], tessellatePnts2d[i]));
                    startIndex = i;
                }
            }

            for (int i = 0; i < crvLines.Count; i++)
            {
                var crvLine = crvLines[i];
                for (int j = topoPnts.Count - 1; j >= 0; j--)
                {
                    var pnt = topoPnts[j];
                    var result = crvLine.Project(pnt);
                    // A point counts as on the curve when its plan distance to the chord's nearest
                    // point is below 0.0164.
                    if (result != null && result.Distance < 0.0164)
                    {
                        // The plan chord and the 3D chord share XY, so the same normalized
                        // parameter gives the height. A point at the middle of a chord rising from
                        // Z 10 to Z 12 gets Z 11.
                        var normalizePara = crvLine.ComputeNormalizedParameter(result.Parameter);
                        var crvLine3dPnt = lines[i].Evaluate(normalizePara, true);
                        newPoints.Add(pnt.ChangeElevation(crvLine3dPnt.Z));
                        // Once matched, a surface point is removed, so only the first chord within
                        // range sets its height.
                        topoPnts.RemoveAt(j);
                    }
                }
            }

            return newPoints;
        }
    }

    /// <summary>
    /// One undoable pick. ID matches the key of its transient graphic.
    /// </summary>
    class HistoryItem
    {
        public string ID { get; set; }
        /// <summary>
        /// Each pair is (surface point position before the pick, position the pick moved it to).
        /// </summary>
        public List<Tuple<XYZ, XYZ>> MovedPoints { get; set; } = new List<Tuple<XYZ, XYZ>>();
        /// <summary>
        /// Only the points this pick actually added to the surface, or queued while no surface
        /// existed.
        /// </summary>
        public List<XYZ> NewPoints { get; set; } = new List<XYZ>();
    }

    /// <summary>
    /// Of these options, only Settings is read by the service above.
    /// </summary>
    class TopoByEdgeSettings
    {
        public bool IsByPoint { get; set; }
        public bool IsByConnectedLines { get; set; }
        public bool IsLinkToElement { get; set; }
        public bool IsByEdge { get; set; } = true;
        public PointFromCurveSettings Settings { get; set; } = new PointFromCurveSettings();
    }
}
