/*
 * Runs an interactive Revit command that has the user pick a start point, an end point and a third
 * point on the top outer boundary of a floor, footprint roof or toposolid, then adds slab shape
 * points along the boundary path between them so the edge climbs by a chosen slope, a total offset
 * or the height difference of the two picks. A modeless window bound to the view model shows
 * prompts and options while a loop repeats the picks, and each edit runs in its own transaction
 * inside one transaction group that is merged or rolled back at the end. EdgeCache keeps each
 * element's outer edges for the selection filters, and is cleared for an element after it is
 * edited. PointSnappingService snaps picks to nearby curve ends on screen, and
 * EditEdgeSlopeService turns the found path into elevations.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZENBERA.Revit;
using ZENBERA.Revit.TransientGraphics;
using DA.WPF.Extensions;
using FluentValidation;
using Landscape;
using Landscape.Common.Triangulation;
using Landscape.Curb;
using Landscape.FloorByTopo.Services;
using Landscape.SubElement.EditEdgeSlope.UI;
using Serilog;
using Shared_Revit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Landscape.SubElement.EditEdgeSlope
{
    /// <summary>
    /// Manual mode is needed because the command opens its own TransactionGroup and Transactions.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class CMD_EditEdgeSlope : IExternalCommand
    {
        /// <summary>
        /// Returns Cancelled only when the version check fails; otherwise it returns Succeeded even
        /// when edits failed or were cancelled, since errors go to message boxes rather than to
        /// message.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {

            if (!AppInfo.CheckVersion(commandData.Application, true))
            {
                return Result.Cancelled;
            }

            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
            Document doc = uiDoc.Document;

            #region check license

            string random = Support.GenerateRandomString(8);
            string input = Encryption_V3.Decrypt(Landscape.BQPM.BQPM.Instance.CheckLicense_V3(random));
            if (input.IndexOf(random) != 1)
            {
            }

            #endregion

            using (new DLLLocator())
            {
                // prompt
                using (var prompt = new RvtPrompt())
                {
                    // The view model carries the prompt text, the chosen options and the reset and
                    // cancel flags that the loop below reads.
                    using (EditEdgeSlopeViewModel vm = new EditEdgeSlopeViewModel(new RevitContext(commandData)))
                    {
                        Log.Logger.Information("Edit edge: Start");
                        var view = new EditEdgeSlopeView()
                        {
                            DataContext = vm,
                        };
                        view.AssignCurrentProcessAsOwner();
                        // Show, not ShowDialog, leaves Revit selection usable while the window is
                        // open; it is then centred horizontally near the top of Revit's main
                        // window, 30 units down.
                        view.Show();
                        view.SetPositionByOwner(Process.GetCurrentProcess().MainWindowHandle, System.Windows.HorizontalAlignment.Center, System.Windows.VerticalAlignment.Top, 0, 30);

                        PathBetweenPointsService pathBetweenPointsService = new(doc);
                        EditEdgeSlopeService editEdgeSlopeService = new(doc);
                        try
                        {
                            List<Edge> outerEdges = new();
                            EdgeCache edgeCache = new();
                            // The element test accepts floors, footprint roofs and toposolids that
                            // have a slab shape editor and, as it accepts one, loads that
                            // element's outer edges into outerEdges so the geometry test lets only
                            // those boundary edges be picked. The lambdas capture the variable
                            // itself, so later assignments to outerEdges in the loop change what
                            // this filter accepts.
                            var elemFilter = new CustomSelectionFilter(
                        e =>
                        {
                            var valid =
                                e is Floor floor && floor.GetSlabShapeEditor() != null ||
                                e is FootPrintRoof roof && roof.GetSlabShapeEditor() != null ||
                                e is Toposolid topo && topo.GetSlabShapeEditor() != null;

                            if (valid)
                            {
                                outerEdges = edgeCache.GetOuterEdges(e);
                            }
                            return valid;
                        },
                               (e, r, p) => true,
                        g => g is Edge edge && outerEdges.Any(x => x.IsEquals(edge)));

                            // The group gathers every edit made in this session so they can be
                            // rolled back together or merged into one undo entry.
                            using (TransactionGroup tg = new(doc, "Edit Edge Slope"))
                            {
                                tg.Start();
                                // Each pass picks three points and applies one edit; the loop ends
                                // only when a pick is cancelled without a reset request, and any
                                // other error is shown before the next pass.
                                while (true)
                                {
                                    try
                                    {
                                        CurveLoop resultPath = null;
                                        Element hostElement = null;
                                        Reference startRef = null;
                                        Reference endRef = null;
                                        Reference pointOnPathRef = null;
                                        XYZ startPoint = null;
                                        XYZ endPoint = null;

                                        // The view tracker and transient graphics live only while
                                        // picking, so the start and end markers vanish once the
                                        // third pick is made.
                                        using (var up = new ActiveUIViewTracker(uiApp))
                                        {
                                            using (var tgm = new TransientGraphicsManager(uiApp, up))
                                            {
                                                vm.Prompt = "Pick start point on boundary of Toposolid/Floor/Roof";
                                                prompt.Show(vm.Prompt);
                                                startRef = uiDoc.Selection.PickObject(
                                                    ObjectType.Edge,
                                                    elemFilter, vm.Prompt);
                                                var firstEdge = startRef.GetGeometryObject(doc) as Edge;
                                                var firstPt = startRef.GlobalPoint;
                                                var firstCurve = firstEdge.AsCurve();
                                                var world2viewTF_first = doc.ActiveView.GetWorld2ViewTransform();
                                                double screenDiagonalLength = up.GetViewDiagonalLength().Value;
                                                // Snaps the raw pick to an end of the picked edge
                                                // when it lies within 0.7 percent of the view
                                                // diagonal on screen.
                                                startPoint = PointSnappingService.TrySnapToCurveEndPoint(firstPt, firstCurve, world2viewTF_first, screenDiagonalLength);
                                                tgm.Add(startPoint);
                                                hostElement = doc.GetElement(startRef);
                                                // After the first pick the edge list is narrowed to
                                                // the host's edges chained to the first edge, so the
                                                // next two picks stay on that edge's loop.
                                                outerEdges = edgeCache.GetOuterEdges(hostElement);
                                                outerEdges = FilterEdgesOnSameLoop(outerEdges, firstEdge);

                                                vm.Prompt = "Pick end point";
                                                prompt.Show(vm.Prompt);
                                                // The end pick must be on the same element, on an
                                                // edge of the same loop, and more than 1 internal
                                                // unit (foot) from the raw start pick.
                                                endRef = uiDoc.Selection.PickObject(
                                                    ObjectType.Edge,
                                                    new CustomSelectionFilter(
                                                        e => e.Id.IsEquals(startRef.ElementId),
                                                        (e, r, p) => p.DistanceTo(startRef.GlobalPoint) > 1,
                                                        g => g is Edge edge && outerEdges.Any(x => x.IsEquals(edge))),
                                                        vm.Prompt);
                                                var secondEdge = endRef.GetGeometryObject(doc) as Edge;
                                                var secondPt = endRef.GlobalPoint;
                                                var secondCurve = secondEdge.AsCurve();
                                                var world2viewTF_second = doc.ActiveView.GetWorld2ViewTransform();
                                                double screenDiagonalLength_2 = up.GetViewDiagonalLength().Value;
                                                endPoint = PointSnappingService.TrySnapToCurveEndPoint(secondPt, secondCurve, world2viewTF_second, screenDiagonalLength_2);
                                                tgm.Add(endPoint);

                                                vm.Prompt = "Pick a point on the path";
                                                prompt.Show(vm.Prompt);
                                                // The third pick accepts any point on the same loop
                                                // and is passed to GetPath together with the start
                                                // and end picks.
                                                pointOnPathRef = uiDoc.Selection.PickObject(
                                                    ObjectType.Edge,
                                                    new CustomSelectionFilter(
                                                        e => e.Id.IsEquals(startRef.ElementId),
                                                        (e, r, p) => true,
                                                        g => g is Edge edge && outerEdges.Any(x => x.IsEquals(edge))),
                                                        vm.Prompt);
                                            }
                                        }

                                        // GetPath receives a copy of the loop's edge list; a null
                                        // result means no path was found, which gives a warning
                                        // and another round of picks.
                                        resultPath = pathBetweenPointsService.GetPath(hostElement, startRef, startPoint, endRef, endPoint, pointOnPathRef, outerEdges.ToList());
                                        if (resultPath != null)
                                        {
                                            // One transaction per edit means a failure rolls back
                                            // only this edit, while earlier edits in the group
                                            // stay.
                                            using (Transaction t = new Transaction(doc, "Edit Edge Slope"))
                                            {
                                                FailurePreproccessor.Implement(t);
                                                t.Start();
                                                try
                                                {
                                                    editEdgeSlopeService.Execute(vm.Options, resultPath, startRef, startPoint, endRef, endPoint);
                                                    // The edit changes the element's geometry, so its
                                                    // cached edges are dropped and the next pick
                                                    // re-reads them.
                                                    edgeCache.RemoveCache(hostElement);
                                                    t.Commit();
                                                }
                                                catch (Exception ex)
                                                {
                                                    MessageBox.Show("Can not change edge slope.\n" + ex.Message, "Edit Edge Slope", MessageBoxButton.OK, MessageBoxImage.Error);
                                                    t.RollBack();
                                                }
                                            }
                                        }
                                        else
                                        {
                                            MessageBox.Show($"Can not identify the path", "Edit Edge Slope", MessageBoxButton.OK, MessageBoxImage.Warning);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // When the window has set the reset flag, whatever
                                        // exception ended the picks is swallowed, the flag is
                                        // cleared and a new round starts instead of ending the
                                        // command.
                                        if (vm.IsResetCommand)
                                        {
                                            vm.IsResetCommand = false;
                                            continue;
                                        }
                                        // Esc during a pick raises OperationCanceledException,
                                        // which ends the loop; any other error is shown and
                                        // picking goes on.
                                        if (ex is not Autodesk.Revit.Exceptions.OperationCanceledException)
                                        {
                                            MessageBox.Show(ex?.Message, "Edit Edge Slope", MessageBoxButton.OK, MessageBoxImage.Error);
                                        }
                                        else
                                        {
                                            Log.Logger.Information("Edit edge: Start ending command");
                                            break;
                                        }
                                    }
                                }
                                {
                                    Log.Logger.Information("Edit edge: Start ending transaction");
                                    // The window's cancel flag decides whether every edit of the
                                    // session is rolled back or merged into a single undo step.
                                    if (vm.IsCancel)
                                    {
                                        tg.RollBack();
                                    }
                                    else
                                    {
                                        tg.Assimilate();
                                    }
                                    Log.Logger.Information("Edit edge: Finish ending transaction");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex?.Message, "Edit Edge Slope", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        finally
                        {
                            if (view != null && view.IsVisible)
                            {
                                Log.Logger.Information("Edit edge: Start calling closing");
                                // Closing is dispatched from a background task at Input priority
                                // and not awaited, so Execute returns without waiting for the
                                // window to close.
                                Task.Run(() =>
                                {
                                    view.Dispatcher.Invoke(() =>
                                    {
                                        Log.Logger.Information("Edit edge: Start closing");
                                        view.Hide();
                                        view.Close();
                                        Log.Logger.Information("Edit edge: End closing");
                                    }, System.Windows.Threading.DispatcherPriority.Input);
                                }).ConfigureAwait(false);
                                Log.Logger.Information("Edit edge: End calling closing");
                            }
                        }
                    }
                }
            }

            Log.Logger.Information("Edit edge: END");
            return Result.Succeeded;

        }

        /// <summary>
        /// Keeps each element's top-face outer edges, keyed by element id value; the first request
        /// computes and stores the list, and later requests return that same list until RemoveCache
        /// drops it.
        /// </summary>
        class EdgeCache
        {
            Dictionary<long, List<Edge>> edgeDic = new();

            public List<Edge> GetOuterEdges(Element e)
            {
                if (edgeDic.Count == 0 || !edgeDic.ContainsKey(e.Id.GetValue()))
                {
                    List<Edge> edges = e.GetTopFaceOuterEdges();
                    edgeDic.Add(e.Id.GetValue(), edges);
                    return edges;
                }
                else
                {
                    return edgeDic[e.Id.GetValue()];
                }
            }

            public void RemoveCache(Element e)
            {
                if (edgeDic.Count > 0)
                {
                    // An id that is not cached is ignored.
                    edgeDic.Remove(e.Id.GetValue());
                }
            }
        }

        /// <summary>
        /// Grows a chain of edges from the given edge: refLoopStart and refLoopEnd are the chain's
        /// two open ends, and any remaining edge touching either end within 1e-7 is added while
        /// that end moves to the edge's far point. Edges from other loops never touch the chain and
        /// are left out; the list is in discovery order, not loop order.
        /// </summary>
        private List<Edge> FilterEdgesOnSameLoop(List<Edge> outerEdges, Edge edge)
        {
            List<Edge> edges = new() { edge };
            var remainEdges = outerEdges.Where(x => !x.IsEquals(edge)).Select(x => (Edge: x, Curve: x.AsCurve())).ToList();
            Curve refCurve = edge.AsCurve();
            XYZ refLoopStart = refCurve.GetEndPoint(0);
            XYZ refLoopEnd = refCurve.GetEndPoint(1);
            for (int i = 0; i < remainEdges.Count; i++)
            {
                var curEnds = remainEdges[i];
                var startPt = curEnds.Curve.GetEndPoint(0);
                var endPt = curEnds.Curve.GetEndPoint(1);
                bool isAlmostEqual = true;
                // The start end is tested before the end end, so when a closed loop's last edge
                // touches both ends it is attached at the start.
                if (refLoopStart.IsAlmostEqualTo(startPt, 1e-07))
                {
                    refLoopStart = endPt;
                }
                else if (refLoopStart.IsAlmostEqualTo(endPt, 1e-07))
                {
                    refLoopStart = startPt;
                }
                else if (refLoopEnd.IsAlmostEqualTo(startPt, 1e-07))
                {
                    refLoopEnd = endPt;
                }
                else if (refLoopEnd.IsAlmostEqualTo(endPt, 1e-07))
                {
                    refLoopEnd = startPt;
                }
                else
                {
                    isAlmostEqual = false;
                }

                if (isAlmostEqual)
                {
                    edges.Add(curEnds.Edge);
                    // After a match the scan restarts from index 0, because an edge skipped
                    // earlier may touch the new end. With A (0,0)-(1,0) as reference, B
                    // (1,0)-(1,1) moves the end to (1,1), then the restarted scan lets C
                    // (0,1)-(1,1) move it to (0,1).
                    remainEdges.RemoveAt(i);
                    i = -1;
                }
            }

            return edges;
        }
    }

    /// <summary>
    /// Execute checks IsBySlope first, then IsByOffset, and otherwise uses the two picked heights;
    /// by default the offset mode is used, and Slope is a percentage, 10 meaning 0.1.
    /// </summary>
    public class EditEdgeSlopeSettings
    {
        public double Slope { get; set; } = 10;
        public double VerticalOffset { get; set; }
        public bool IsBySlope { get; set; }
        public bool IsByOffset { get; set; } = true;
        public bool IsByTwoPoints { get; set; }
    }

    class EditEdgeSlopeService
    {
        private readonly Document doc;

        public EditEdgeSlopeService(Document doc)
        {
            this.doc = doc;
        }

        /// <summary>
        /// Adds the start point, then walks the path curves adding each curve's end point at a
        /// running elevation that grows by curve length times slopeV; the curves' own Z values are
        /// replaced, so the path only supplies plan positions and lengths.
        /// </summary>
        public void Execute(EditEdgeSlopeSettings options, CurveLoop curveloop2D, Reference startRef, XYZ startPoint, Reference endRef, XYZ endPoint)
        {
            var e = doc.GetElement(startRef);
            var editor = SlabShapeElementFactory.Create(e);
            editor.AddPoint(startPoint);

            double slopeV = 0;
            if (options.IsBySlope)
            {
                // Percent to ratio: a slope of 10 gives 0.1, so 5 units along the path rise 0.5.
                slopeV = options.Slope / 100;
            }
            else if (options.IsByOffset)
            {
                // Total offset spread over the path length, so the last point ends VerticalOffset
                // above the start: an offset of 2 over a 40 long path gives 0.05.
                slopeV = options.VerticalOffset / curveloop2D.GetExactLength();
            }
            else
            {
                // Height difference over path length, so the last point lands at the end pick's
                // height.
                slopeV = (endPoint.Z - startPoint.Z) / curveloop2D.GetExactLength();
            }
            var curZ = startPoint.Z;

            var curves = curveloop2D.Cast<Curve>();
            // A loop whose first curve starts at the end point (in plan, within 1e-5) runs from
            // end to start, so both the order and the direction of its curves are reversed to make
            // the walk begin at the start point.
            if (curves.FirstOrDefault()?.GetEndPoint(0)?.IsAlmostEquals2D(endPoint, 0.00001) == true)
            {
                //Reverse curvepath
                curves = curves.Reverse().Select(x => x.CreateReversed());
            }
            foreach (var curve in curves)
            {
                curZ += curve.Length * slopeV;
                var pt = curve.GetEndPoint(1).ChangeElevation(curZ);
                editor.AddPoint(pt);
            }
        }
    }

    internal class PointSnappingService
    {
        /// <summary>
        /// Snap the picked point to the nearest end point of the curve if the distance is small enough
        /// </summary>
        /// <param name="snapThreshold">The percentage of the diagonal length of the screen</param>
        public static XYZ TrySnapToCurveEndPoint(XYZ pickedPoint, Curve curve, Transform world2ViewTransform, double viewDiagonalLength, double snapThreshold = 0.7)
        {
            // Both points are compared in view coordinates, so snapping depends on distance as
            // seen on screen, not on model distance.
            var pickedPointOnView = world2ViewTransform.OfPoint(pickedPoint);
            // The threshold is a percent of the view diagonal, squared to match the squared
            // distances: a diagonal of 1000 gives 7, so 49; an end 5 away (25) snaps, one 8 away
            // (64) does not.
            var snappingLengthSquared = Math.Pow(snapThreshold * viewDiagonalLength / 100, 2);
            var result = (new[]
            {
            curve.GetEndPoint(0),
            curve.GetEndPoint(1)
            }).Select(p => (p, world2ViewTransform.OfPoint(p).Distance2dToSquared(pickedPointOnView)))
            .Where(x => x.Item2 < snappingLengthSquared)
            .OrderBy(x => x.Item2)
            .Select(x => x.p)
            .FirstOrDefault();
            // With neither end in range the raw pick is returned; when both are, the nearer one on
            // screen wins.
            return result ?? pickedPoint;
        }
    }
}
