/*
 * Runs an interactive Revit command that places railings, used here as curbs, along the top outer
 * edges of floors, footprint roofs and ramps. It opens a modeless WPF window bound to a
 * PlaceCurbViewModel, then repeats a pick loop. Each pass reads the view model's flags to undo,
 * redo or reverse the last curb, or to build a CurveLoop from a single edge, a whole edge loop, or
 * start, end and mid picks. It then creates a hosted Railing in its own transaction. EdgeCache and
 * the shared outerEdgeLoops variable carry edge loops between the selection filters and the pick
 * handling.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZENBERA.Revit.TransientGraphics;
using Landscape.Curb.UI;
using Landscape.SubElement.EditEdgeSlope;
using Shared_Revit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Landscape.Curb
{
    /// <summary>
    /// Place curbs (railings) along edges of floors, roofs or ramps.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CMD_PlaceCurb : IExternalCommand
    {
        /// <summary>
        /// Returns Failed only when the version check fails; every later error or cancel is shown
        /// in a message box or ends the loop, and the result is still Succeeded.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Stops before any window opens or any geometry is read.
            if (!AppInfo.CheckVersion((commandData).Application))
                return Result.Failed;
            UIApplication uiapp = commandData.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application app = uiapp.Application;
            Document doc = uidoc.Document;
            var result = Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(Support.GenerateRandomString()));
            // The rest of the command runs inside this block, so l is disposed only after the
            // window's close has been queued in the finally block.
            using (var l = new Landscape.DLLLocator(null))
            {
                var revitContext = new RevitContext(commandData);
                PlaceCurbViewModel viewModel = new PlaceCurbViewModel(revitContext);
                PlaceCurbView win = new PlaceCurbView { DataContext = viewModel };
                DA.WPF.WPFUtils.AssignCurrentProcessAsOwner(win);
                // Show, not ShowDialog, returns at once, so the pick loop below runs while the
                // window stays open and can change view-model flags between picks.
                win.Show();
                var pathService = new PathBetweenPointsService(doc);
                try
                {
                    string prompt = viewModel.GetPrompt();
                    viewModel.Prompt = prompt;

                    //get the first level of the project.
                    Level lv0 = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .OfType<Level>()
                        .FirstOrDefault();

                    //cache outer edges to improve performance.
                    List<List<Edge>> outerEdgeLoops = null; List<Edge> outerEdges = null;
                    // Lives for the whole command run and never drops entries, so each element's
                    // loops are computed once per run, keyed by element id.
                    var edgeCache = new EdgeCache();
                    //setting allowable object to select.
                    var planarSelectionFilter = new CustomSelectionFilter(
                        (e) =>
                        {
                            // Accepts floors, FootPrintRoof elements and anything in the ramps
                            // category; as a side effect it loads the hovered element's loops so
                            // the geometry check below has them.
                            var r = e is Floor || e is FootPrintRoof || (e.Category != null && e.Category.Id.IsEquals(BuiltInCategory.OST_Ramps));
                            if (r)
                                outerEdgeLoops = edgeCache.GetOuterEdgeLoops(e);
                            return r;
                        },

                        (e, r, p) => true,
                        (g) =>
                        {
                            var edge = g as Edge;
                            // An edge passes only when outerEdgeLoops has been filled and one of
                            // its loops holds an edge that IsEquals this one, so edges inside the
                            // top face or on other faces are rejected.
                            return edge != null && outerEdgeLoops != null && outerEdgeLoops.Any(loop => loop.Any(x => x.IsEquals(edge)));
                        });

                    // Passed to FailurePreproccessor on both the create and the reverse
                    // transactions, so inaccuracy warnings on the short or near-parallel lines a
                    // curb path can produce do not stop the commit.
                    FailureDefinitionId[] failuresToIgnore = {
                            BuiltInFailures.InaccurateFailures.InaccurateSketchLine,
                            BuiltInFailures.InaccurateFailures.InaccurateLine,
                            BuiltInFailures.InaccurateFailures.InaccurateRefPlane };

                    // rvtPrompt.Message is set to the current prompt before every pick so it
                    // matches viewModel.Prompt.
                    using (RvtPrompt rvtPrompt = new RvtPrompt("", true))
                    {
                        // The only way out is the break in the catch below, taken when a pick is
                        // cancelled and no reset was requested.
                        while (true)
                        {
                            try
                            {
                                // Reset on every pass; a curveLoop still null at the end means no
                                // curb is made on that pass.
                                CurveLoop curveLoop = null; Element hardscape = null;

                                #region pick curve type once time only.
                                // The filter rejects every element, so this pick cannot return a
                                // reference; it ends only by an exception, which the catch turns
                                // into a reset-continue, a break or a message.
                                if (viewModel.SelectedRailingType == null)
                                {
                                    viewModel.Prompt = "Choose a curb (railing) type";
                                    rvtPrompt.Message = viewModel.Prompt;
                                    uidoc.Selection.PickObject(ObjectType.Element, new CustomSelectionFilter(
                                      (x) => false, null, null), viewModel.Prompt);
                                }
                                #endregion

                                // Each flag is cleared as it is consumed, so one request performs
                                // one step. PreviousRailing is cleared so a later reverse does not
                                // target a railing the undo or redo may have removed. The boolean
                                // passed to performMultipleUndoRedoOperations is true here and
                                // false in the redo branch, with a count of 1.
                                if (viewModel.IsUndo)
                                {
                                    viewModel.IsUndo = false;
                                    viewModel.PreviousRailing = null;
                                    UIFrameworkServices.QuickAccessToolBarService.performMultipleUndoRedoOperations(true, 1);
                                    continue;
                                }
                                else if (viewModel.IsRedo)
                                {
                                    viewModel.IsRedo = false;
                                    viewModel.PreviousRailing = null;
                                    UIFrameworkServices.QuickAccessToolBarService.performMultipleUndoRedoOperations(false, 1);
                                    continue;
                                }
                                else if (viewModel.IsReverse && viewModel.PreviousRailing != null)
                                {
                                    viewModel.IsReverse = false;
                                    ReverseRailing(viewModel.PreviousRailing, failuresToIgnore);
                                }
                                if (viewModel.IsSingleSegment)
                                {
                                    #region single segment. It is faster than pick by mouse enter and move.
                                    rvtPrompt.Message = viewModel.Prompt;
                                    Reference hardscapeRef = uidoc.Selection.PickObject(ObjectType.PointOnElement, planarSelectionFilter, viewModel.Prompt);
                                    hardscape = doc.GetElement(hardscapeRef);
                                    // The edge's curve is projected to plan and wrapped as a
                                    // one-curve loop, so the railing follows only the picked edge.
                                    curveLoop = (hardscapeRef.GetGeometryObject(doc) as Edge).AsCurve().ProjectToPlan().ToCurveLoop();
                                    #endregion
                                }
                                else if (viewModel.IsWholeLoop)
                                {
                                    #region whole outer or inner loop. its shape goes by loop of outer or iner edge. Not by geometry of edge.
                                    rvtPrompt.Message = viewModel.Prompt;
                                    Reference hardscapeRef = uidoc.Selection.PickObject(ObjectType.PointOnElement, planarSelectionFilter, viewModel.Prompt);
                                    hardscape = doc.GetElement(hardscapeRef);
                                    // Only the loop containing the picked edge is kept, and the
                                    // path service turns that loop into the curve path.
                                    outerEdgeLoops = edgeCache.GetOuterEdgeLoops(hardscape);
                                    outerEdges = FilterEdgesOnSameLoop(outerEdgeLoops, hardscapeRef.GetGeometryObject(doc) as Edge);
                                    curveLoop = pathService.GetPath(hardscape, hardscapeRef, outerEdges);
                                    #endregion
                                }
                                else
                                {
                                    #region free shape from user mouse click enter and move.
                                    //pick edge after press mouse down.
                                    Reference firstRef = null, secondRef = null, midRef = null;
                                    XYZ startPoint = null, endPoint = null;
                                    
                                    // Both trackers are disposed when the three picks finish, so
                                    // the start and end markers added below live only during
                                    // picking.
                                    using (var viewTracker = new ActiveUIViewTracker(uiapp))
                                    using (var tgManager = new TransientGraphicsManager(uiapp, viewTracker))
                                           
                                    {
                                        viewModel.Prompt = "Pick start point";
                                        rvtPrompt.Message = viewModel.Prompt;
                                        firstRef = uidoc.Selection.PickObject(ObjectType.Edge, planarSelectionFilter, viewModel.Prompt);
                                        hardscape = doc.GetElement(firstRef);
                                        Edge edge = firstRef.GetGeometryObject(doc) as Edge;
                                        outerEdgeLoops = edgeCache.GetOuterEdgeLoops(hardscape);
                                        outerEdges = FilterEdgesOnSameLoop(outerEdgeLoops, edge);
                                        // Add the snapped point to the transient graphics
                                        startPoint = PointSnappingService.TrySnapToCurveEndPoint(
                                            pickedPoint:     firstRef.GlobalPoint,
                                            curve:           edge.AsCurve(),
                                            world2ViewTransform: doc.ActiveView.GetWorld2ViewTransform(),
                                            viewDiagonalLength:  viewTracker.GetViewDiagonalLength().Value,
                                            snapThreshold:   0.7);


                                        tgManager.Add(startPoint);
                                        
                                        
                                        viewModel.Prompt = "Pick end point";
                                        rvtPrompt.Message = viewModel.Prompt;
                                        // The end pick is limited to the same element, to edges on
                                        // the same loop as the first edge, and to points more than
                                        // 0.5 feet (Revit internal units) from the first pick's
                                        // raw global point, not from the snapped startPoint.
                                        secondRef = uidoc.Selection.PickObject(ObjectType.Edge, new CustomSelectionFilter(
                                            (e) => e.Id.IsEquals(firstRef.ElementId),
                                            (e, r, p) => p.DistanceTo(firstRef.GlobalPoint) > 0.5,
                                            (g) =>
                                            {
                                                var edge = g as Edge;
                                                return edge != null && outerEdges.Any(x => x.IsEquals(edge));
                                            }), viewModel.Prompt);

                                        edge = secondRef.GetGeometryObject(doc) as Edge;
                                        endPoint = PointSnappingService.TrySnapToCurveEndPoint(
                                            pickedPoint:     secondRef.GlobalPoint,
                                            curve:           edge.AsCurve(),
                                            world2ViewTransform: doc.ActiveView.GetWorld2ViewTransform(),
                                            viewDiagonalLength:  viewTracker.GetViewDiagonalLength().Value,
                                            snapThreshold:   0.7);

                                        tgManager.Add(endPoint);

                                        viewModel.Prompt = "Pick a point on path of curb";
                                        rvtPrompt.Message = viewModel.Prompt;
                                        // The third pick is, as its prompt says, a point on the
                                        // curb's path; it is limited to the same element and loop,
                                        // and its reference is passed to GetPath along with the
                                        // start and end.
                                        midRef = uidoc.Selection.PickObject(ObjectType.Edge,
                                            new CustomSelectionFilter(
                                            (e) => e.Id.IsEquals(firstRef.ElementId),
                                            (e, r, p) => true,
                                            (g) =>
                                            {
                                                var edge = g as Edge;
                                                return edge != null && outerEdges.Any(x => x.IsEquals(edge));
                                            }), viewModel.Prompt);
                                    }

                                    // All three references, both snapped points and the loop's
                                    // edges go to the path service with isTryFindSketch set.
                                    curveLoop = pathService.GetPath(hardscape, firstRef, startPoint, secondRef, endPoint, midRef, outerEdges, isTryFindSketch: true);
                                    #endregion
                                }
                                if (curveLoop != null)
                                {
                                    // Create curb.
                                    using (Transaction transaction = new Transaction(doc, "Create Curb"))
                                    {
                                        // The failure handling must be attached before Start so it
                                        // covers everything the transaction does.
                                        FailurePreproccessor.Implement(transaction, failuresToIgnore);
                                        transaction.Start();
                                        try
                                        {
                                            // Uses the type chosen in the window and lv0 as the
                                            // base level, and makes the picked element the host.
                                            var newRailing = Railing.Create(doc, curveLoop, viewModel.SelectedRailingType.Id, lv0.Id);
                                            newRailing.HostId = hardscape.Id;
                                            // Offsets are written only when they differ from zero
                                            // by more than 1e-9. The ?. skips Set when the railing
                                            // lacks the parameter, and a throwing Set is caught so
                                            // the curb is still committed without that offset.
                                            if (!GeometryUtil.IsAlmostEqual(viewModel.Options.VerticalOffset, 0, tolerance: 1e-9))
                                            {
                                                try
                                                {
                                                    newRailing.get_Parameter(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET)?.Set(viewModel.Options.VerticalOffset);
                                                }
                                                catch (Exception ex)
                                                {
                                                    ;
                                                }
                                            }
                                            if (!GeometryUtil.IsAlmostEqual(viewModel.Options.HorizontalOffset, 0, tolerance: 1e-9))

                                            {
                                                try
                                                {
                                                    newRailing.get_Parameter(BuiltInParameter.STAIRS_RAILING_PLACEMENT_OFFSET)?.Set(viewModel.Options.HorizontalOffset);
                                                }
                                                catch (Exception ex)
                                                {
                                                    ;
                                                }
                                            }

                                            // PreviousRailing is set only after the commit, so a
                                            // later reverse works only on a railing that exists in
                                            // the model.
                                            transaction.Commit();
                                            viewModel.PreviousRailing = newRailing;
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show("Can not create curve. Please consider to break into smaller segment.\n" + ex.Message,
                                                "Place curb",
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Error);
                                            // Rolls back the whole creation, so a failed curb
                                            // leaves nothing behind and PreviousRailing keeps its
                                            // earlier value.
                                            transaction.RollBack();
                                        }
                                    }
                                }
                                //else Ok, continue to loop.
                            }
                            catch (Exception ex)
                            {
                                // A reset request restarts the pass with fresh picks. Escape, seen
                                // as OperationCanceledException, ends the command. Any other error
                                // is shown and the loop goes on to the next pass.
                                if (viewModel.IsResetCommand)
                                {
                                    viewModel.IsResetCommand = false;
                                    continue;
                                }
                                else if (ex is Autodesk.Revit.Exceptions.OperationCanceledException)
                                {
                                    break;
                                }
                                else
                                    MessageBox.Show(ex?.Message, "Place Curb", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex?.Message, "Place curb", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // The hide and close are sent from a pool thread to the window's dispatcher at
                    // Input priority, so Execute returns without waiting for the window to close.
                    if (win != null && win.IsVisible)
                        Task.Run(() =>
                        {
                            win.Dispatcher.Invoke(() =>
                            {
                                win.Hide();
                                win.Close();
                            }, System.Windows.Threading.DispatcherPriority.Input);

                        }).ConfigureAwait(false);  // Ensure no context switch



                }
            }
            return Result.Succeeded;
        }
        /// <summary>
        /// Returns the first loop that holds an edge equal to edge, or null when no loop holds it.
        /// </summary>
        private List<Edge> FilterEdgesOnSameLoop(List<List<Edge>> edgeLoops, Edge edge)
        {
            return edgeLoops.FirstOrDefault(loop => loop.Any(x => x.IsEquals(edge)));
        }

        #region members
        /// <summary>
        /// Maps an element id value to that element's top-face outer edges, grouped into connected
        /// loops.
        /// </summary>
        private class EdgeCache
        {
            Dictionary<long, List<List<Edge>>> edgeDic = new Dictionary<long, List<List<Edge>>>();
            public List<List<Edge>> GetOuterEdgeLoops(Element e)
            {
                var key = e.Id.GetValue();
                // On a miss the edges are read and grouped once and stored; every later call for
                // the same id returns the same list instance.
                if (edgeDic.Count == 0 || !edgeDic.ContainsKey(key))
                {
                    var outerEdges = e.GetTopFaceOuterEdges();
                    var outerEdgeLoops = GroupEdgeToEdgeLoops(outerEdges);
                    edgeDic.Add(key, outerEdgeLoops);
                    return outerEdgeLoops;
                }
                return edgeDic[key];
            }
            /// <summary>
            /// Chains edges into loops by matching endpoints within 0.002 using IsTooClose2D. For
            /// example, with A (0,0)-(1,0), B (1,0)-(1,1) and C (5,5)-(6,5), C is taken first and
            /// matches nothing, giving [C]. B is taken next, its start (1,0) meets A's end, and the
            /// loop becomes [B,A]. The result is [[C],[B,A]]. Empty or null input gives an empty
            /// list.
            /// </summary>
            private List<List<Edge>> GroupEdgeToEdgeLoops(List<Edge> edges)
            {
                double pinTooClose = 0.002;    // The tolerance to see a point as the end point of another curve when they are near each other
                var pinTooCloseSquared = pinTooClose * pinTooClose;
                var result = new List<List<Edge>>();
                if (edges is null || edges.Count <= 0)
                {
                    return result;
                }
                // for the first phase, we just care about the 2 endpoints of each curve and storage them for further analysis
                var edgesStorage = edges.Select(x => { var curve = x.AsCurve(); return (x, curve, curve.GetEndPoint(0), curve.GetEndPoint(1)); }).ToList();


                // Continuously creat list of curve loop until used up all curves
                while (edgesStorage.Count > 0)
                {
                    var loopEdges = new List<Edge>();
                    // Takes the last item so removing it never shifts the rest of the list.
                    var item = edgesStorage[edgesStorage.Count - 1];
                    edgesStorage.RemoveAt(edgesStorage.Count - 1);

                    loopEdges.Add(item.x);
                    // get the starting point and ending point of current loop
                    var loopStartPoint = item.Item3;
                    var loopEndPoint = item.Item4;


                    for (int i = 0; i < edgesStorage.Count; i++)
                    {
                        var itemToMatch = edgesStorage[i];
                        bool found = true;
                        // Checks run in order: loop start against the candidate's start, then
                        // against its end, then loop end against start, then against end. The
                        // first match wins, and the candidate's far endpoint becomes the new loop
                        // boundary.
                        if (loopStartPoint.IsTooClose2D(itemToMatch.Item3, pinTooClose, pinTooCloseSquared))
                        {
                            loopStartPoint = itemToMatch.Item4;
                        }
                        else if (loopStartPoint.IsTooClose2D(itemToMatch.Item4, pinTooClose, pinTooCloseSquared))
                        {
                            loopStartPoint = itemToMatch.Item3;
                        }
                        else if (loopEndPoint.IsTooClose2D(itemToMatch.Item3, pinTooClose, pinTooCloseSquared))
                        {
                            loopEndPoint = itemToMatch.Item4;
                        }
                        else if (loopEndPoint.IsTooClose2D(itemToMatch.Item4, pinTooClose, pinTooCloseSquared))
                        {
                            loopEndPoint = itemToMatch.Item3;
                        }
                        else
                        {
                            found = false;
                        }
                        if (found)
                        {
                            // Edges are stored in the order they were matched, not in path order,
                            // so a loop's list is not a walk along its edges.
                            loopEdges.Add(itemToMatch.Item1);
                            edgesStorage.RemoveAt(i);
                            // Removal shifts the indices, and an edge skipped earlier may now
                            // touch the grown loop, so the scan restarts from 0; the worst case is
                            // quadratic in the edge count.
                            i = -1; // We are changing the list colleciton so we need to start again
                        }
                    }
                    // A loop ends when no remaining edge touches either end; it is not checked for
                    // being closed.
                    result.Add(loopEdges);
                }
                return result;
            }
        }
        #endregion members

        /// <summary>
        /// Reverses the railing's path in its own transaction; on failure it shows the error and
        /// rolls back, leaving the railing unchanged.
        /// </summary>
        private void ReverseRailing(Railing railing, FailureDefinitionId[] failuresToIgnore)
        {
            using (var transaction = new Transaction(railing.Document, "Reverse Curb"))
            {
                FailurePreproccessor.Implement(transaction, failuresToIgnore);
                transaction.Start();
                try
                {
                    // Both the curve order and each curve's direction are reversed: a path A→B,
                    // B→C becomes C→B, B→A, which stays continuous and runs the other way.
                    var revPath = CurveLoop.Create(railing.GetPath().Reverse().Select(x => x.CreateReversed()).ToArray());
                    railing.SetPath(revPath);
                    
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    var title = "Reverse curb";
                    MessageBox.Show("Can not reverse railing.\n" + ex.Message, title,
                            MessageBoxButton.OK, MessageBoxImage.Error); 
                    transaction.RollBack();
                }
            }
        }
    }
}
