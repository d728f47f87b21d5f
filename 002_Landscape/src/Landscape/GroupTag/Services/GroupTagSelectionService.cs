using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DA.Common.SavedSettings;
using ZENBERA.Revit.DrawingJigs;
using ZENBERA.Revit.TransientGraphics;
using Landscape.GroupTag.Models;
using Landscape.FloorByTopo.Services;
using Serilog;
using Shared_Revit;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace Landscape.GroupTag.Services
{
    /// <summary>
    /// Drives the group-tag picking flow: a starting planting, then path points whose crossed
    /// plantings are collected in order, then the tag location. It holds no selection state between
    /// calls; each run builds its own transient graphics and jig.
    /// </summary>
    internal class GroupTagSelectionService
    {
        #region [Variables]

        private UIDocument uiDoc => uiApp.ActiveUIDocument;
        private Document doc => uiDoc.Document;
        private GroupTagOptions Options => savedOptions.Instance;
        const string PathGroupKey = "Path";

        const double transientGraphicsPlantMarkerSize = 0.008;

        private readonly UIApplication uiApp;
        private readonly SavedSettingsFile<GroupTagOptions> savedOptions;

        #endregion

        public GroupTagSelectionService(SavedSettingsFile<GroupTagOptions> savedOptions, UIApplication uiapp)
        {
            this.savedOptions = savedOptions;
            uiApp = uiapp;
        }

        /// <summary>
        ///  It pick objects in screen using the uiDoc.Selection.PickObject method and passing the filter
        /// </summary>
        /// <returns></returns>
        public SelectionInfo? StartSelecting()
        {
            // Only Generic Model family instances with a point location can start a path, because
            // the start point and later sorting read LocationPoint.Point.
            var wallfilter = new CustomSelectionFilter((e) => (e.Category?.Id.IsEquals(BuiltInCategory.OST_GenericModel) ?? false) &&
            (e is FamilyInstance famIns && famIns.Location is LocationPoint));

            using RvtPrompt pmpt = new("");
            pmpt.Show("Pick a planting object as starting reference");
            try
            {
                var firstRef = uiDoc.Selection.PickObject(ObjectType.Element, wallfilter, "Pick a planting object as starting reference");
                return SelectObjects(firstRef, Options, pmpt);

            }
            catch (Exception)
            {
                // Any failure, including Esc on the first pick or on the tag pick, ends the
                // command with null rather than a partial selection.
                return null;
            }
        }

        /// <summary>
        /// Squared plan distance used as the "same point" tolerance, so square roots are never
        /// taken. For example, a click about 1.64 units from the current base point (1.64² ≈ 2.69)
        /// is treated as a repeat click.
        /// </summary>
        const double distanceSquared = 2.69097760417743;

        /// <summary>
        ///  It start selecting objects after the first reference plant is picked
        ///  and add them to the selection history. Also the graphics are
        ///  added to the transient graphics through <see cref="AddNewItems"/>
        /// </summary>
        /// <param name="startReference"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        private SelectionInfo? SelectObjects(Reference startReference, GroupTagOptions options, RvtPrompt rvtPrompt)
        {
            //creates a line jig to select and add the tree points as the user picks
            var firstRef = doc.GetElement(startReference) as FamilyInstance;
            // Elevation is flattened to 0 so every distance and crossing test below is a plan (XY)
            // test.
            var basePoint = (firstRef.Location as LocationPoint).Point.ChangeElevation(0);

            SelectionInfo retVal = new()
            {
                StartFamilyInstance = doc.GetElement(startReference) as FamilyInstance,
                SelectedItems = new()
            };


            var transientGraphicsDisplayOptions = new TransientGraphicsDisplayOptions(true,
                markerSize: transientGraphicsPlantMarkerSize);

            using ActiveUIViewTracker activeUIVieTracker = new(uiApp);
            using TransientGraphicsManager tgm = new(uiApp, activeUIVieTracker, transientGraphicsDisplayOptions);
            using LineJig lineJig = new(basePoint, uiApp, activeUIVieTracker);
            {
                // The start planting is keyed by its UniqueId, the same key HighlightElements
                // uses, so it stays marked for the whole session.
                tgm.Add(basePoint, identifier: firstRef.UniqueId);

                string promptString = "$Pick a point on the path crossing plantings to tag (ESC to finish)";
                // Starts at 1 because the starting planting counts as selected.
                int selectedPlantsCount = 1;
                while (true)
                {
                    try
                    {
                        promptString = $"Pick a point on the path crossing plantings to tag ({selectedPlantsCount} selected). Press ESC to finish.";
                        rvtPrompt.Show(promptString);
                        XYZ nextPoint = uiDoc.Selection.PickPoint(ObjectSnapTypes.None, promptString);
                        nextPoint = nextPoint.ChangeElevation(0);

                        // A click far from the base point extends the path. A click near it, once
                        // at least one segment exists, undoes the last segment. Before any segment
                        // exists, every click extends the path.
                        bool isNotCaptureMode = !retVal.SelectedItems.Any()
                            || basePoint.Distance2dToSquared(nextPoint) > distanceSquared;

                        if (isNotCaptureMode)
                        {
                            //Get plants crossing the line
                            Line lastBaseLine = CreateBaseLine(basePoint, nextPoint);
                            // The bounded segment is used for the crossing test, while the
                            // extended line built above is used only for ordering.
                            var famInsCrossingLine = GetFamilyInstancesCrossingLine(basePoint, nextPoint, x => FamilyInstanceFilter(x, retVal.StartFamilyInstance, options), uiDoc);

                            //order plants by projection to line
                            var orderedBypProjectionFamInsList = SortFamilyInstances(lastBaseLine, famInsCrossingLine.Where(x => !retVal.IsInSelection(x)));

                            // The history entry stores the segment's base point, not its end
                            // point, so an undo can return to where that segment began.
                            AddNewItems(ref retVal.SelectedItems, basePoint, nextPoint, orderedBypProjectionFamInsList, tgm, uiDoc);

                            // The base point moves only after the segment is recorded, so the next
                            // segment continues from this click.
                            selectedPlantsCount += orderedBypProjectionFamInsList.Count;
                            basePoint = nextPoint;
                        }
                        else
                        {
                            //if its the first point and is clicked twice then just ignore it
                            if (!retVal.SelectedItems.Any()) continue;

                            // The count is reduced before the entry is popped by UndoLastSelected,
                            // because it reads the last entry.
                            selectedPlantsCount -= retVal.SelectedItems.Last().Item2.Count;

                            basePoint = UndoLastSelected(retVal.SelectedItems, tgm, uiDoc);
                        }

                        uiDoc.RefreshActiveView();

                        // Keeps the rubber-band line anchored at the current path end, including
                        // after an undo.
                        lineJig.BasePoint = basePoint;

                    }
                    catch (OperationCanceledException)
                    {
                        //Finish selecting plants, starts selecting the tag location
                        retVal.LastPoint = basePoint;
                        break;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }

            // Clears the path group before the tag pick so only the highlighted plantings stay on
            // screen.
            tgm.RemoveGroup(PathGroupKey);

            try
            {
                // The jig now stretches from the last collected planting to the cursor as a
                // preview of the tag leader.
                lineJig.BasePoint = retVal.GetLastFamilyLocation();

                string promptString = $"Pick a location to place tag (ESC to Cancel command)";
                rvtPrompt.Show(promptString);

                XYZ pickedPoint = uiDoc.Selection.PickPoint(ObjectSnapTypes.None, promptString);
                retVal.TagLocation = pickedPoint;

                return retVal;
            }
            catch (Exception e)
            {
                // Esc here cancels the whole command, and the plantings collected so far are
                // discarded.
                return null;
            }



        }

        /// <summary>
        /// Open and allow the user to select path lines. <br/>
        /// Return a list of <see cref="XYZ"/> points
        /// </summary>
        public List<XYZ>? SelectPathPoints(List<XYZ> treeLocations)
        {
            try
            {
                List<XYZ> retVal = new();
                using RvtPrompt pmpt = new("");
                string promptString = "";

                var transientGraphicsDisplayOptions = new TransientGraphicsDisplayOptions(true, markerSize: transientGraphicsPlantMarkerSize);

                using ActiveUIViewTracker activeUIVieTracker = new(uiApp);
                using TransientGraphicsManager tgm = new(uiApp, activeUIVieTracker, transientGraphicsDisplayOptions);

                //Show all Plants in transient graphics
                foreach (XYZ location in treeLocations)
                {
                    // These markers have no identifier, so the Remove calls below never match
                    // them.
                    tgm.Add(location);
                }

                promptString = "Pick start point of guiding path";
                pmpt.Show(promptString);
                var initPoint = uiDoc.Selection.PickPoint(promptString).ChangeElevation(0);
                retVal.Add(initPoint);

                using LineJig lineJig = new(initPoint, uiApp, activeUIVieTracker);

                {
                    promptString = "Pick points along guiding path (ESC to finish)";
                    while (true)
                    {
                        try
                        {
                            pmpt.Show(promptString);
                            XYZ nextPoint = uiDoc.Selection.PickPoint(ObjectSnapTypes.None, promptString).ChangeElevation(0);

                            // A near-repeat click removes the last point. The start point is never
                            // removed, because Count must stay above 1.
                            if (lineJig.BasePoint.Distance2dToSquared(nextPoint) < distanceSquared)
                            {
                                // Undo the last point
                                if (retVal.Count > 1)
                                {
                                    retVal.RemoveAt(retVal.Count - 1);
                                    lineJig.BasePoint = retVal[retVal.Count - 1];
                                    // The segment's key is the index of its end point minus one,
                                    // which equals Count after the RemoveAt. For example, the
                                    // segment drawn when Count was 2 is keyed "2" and is removed
                                    // once Count drops back to 2.
                                    tgm.Remove($"{retVal.Count}");
                                }
                                continue;
                            }

                            // The segment is keyed by Count before the Add, matching the undo key
                            // above.
                            tgm.Add(Line.CreateBound(lineJig.BasePoint, nextPoint), identifier: $"{retVal.Count}");
                            retVal.Add(nextPoint);
                            uiDoc.RefreshActiveView();

                            lineJig.BasePoint = nextPoint;
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        catch (Exception)
                        {
                            throw;
                        }
                    }
                }
                return retVal;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception e)
            {
                Log.Logger.Error(e, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Create a line from <paramref name="basePoint"/> to <paramref name="pickedPoint"/> extended 100 units beyond both ends
        /// </summary>
        /// <param name="basePoint"></param>
        /// <param name="pickedPoint"></param>
        /// <returns></returns>
        private static Line CreateBaseLine(XYZ basePoint, XYZ pickedPoint)
        {
            // Extending each end by 100 keeps every candidate's projection inside the bound line,
            // so the normalized parameter orders them along the segment direction. Two identical
            // points would fail Normalize, but the tolerance check prevents that.
            var baseLineVector = ((pickedPoint - basePoint).Normalize() * 100);
            var lastLine = Line.CreateBound(basePoint - baseLineVector, pickedPoint + baseLineVector);
            return lastLine;
        }

        /// <summary>
        /// Returns the list of <see cref="FamilyInstance"/> in ascending order of the projection to the <paramref name="refLine"/>
        /// </summary>
        /// <param name="refLine"></param>
        /// <param name="familyInstances"></param>
        /// <returns></returns>
        private List<FamilyInstance> SortFamilyInstances(Line refLine, IEnumerable<FamilyInstance> familyInstances)
        {
            return familyInstances.Select<FamilyInstance, (double?, FamilyInstance?)>(x =>
            {
                var pointXYZ = (x.Location as LocationPoint).Point;
                var projectionPoint = refLine.Project(pointXYZ);
                var param = projectionPoint?.Parameter;
                // Instances that cannot be projected are dropped instead of being ordered
                // arbitrarily.
                if (param is null) return (null, null);
                return (refLine.ComputeNormalizedParameter((double)param), x);
            }).Where(x => x.Item1 is not null).OrderBy(x => x.Item1!.Value).Select(x => x.Item2!).ToList();
        }

        private bool FamilyInstanceFilter(FamilyInstance famIns, FamilyInstance firstRef, GroupTagOptions options)
        {
            //isnt plant
            if (famIns.Location is not LocationPoint) return false;

            // The candidate is compared with the starting planting. ByCategory accepts any
            // point-located Generic Model, because the collector has already limited results to
            // that category.
            return options.ObjectFiltering switch
            {
                ObjectFiltering.ByFamily => famIns.Symbol.Family.Id.IsEquals(firstRef.Symbol.Family.Id),
                ObjectFiltering.ByFamilyType => famIns.Symbol.Id.IsEquals(firstRef.Symbol.Id),
                ObjectFiltering.ByCategory => true,
                _ => throw new ArgumentOutOfRangeException(nameof(options)),
            };
        }

        /// <summary>
        /// Add the <paramref name="basePoint"/> and the <paramref name="familyInstances"/> to the <paramref name="selectionHistory"/>,
        /// drawing the line and highlighting the plants
        /// </summary>
        /// <param name="selectionHistory"></param>
        /// <param name="basePoint"></param>
        /// <param name="newPoint"></param>
        /// <param name="familyInstances"></param>
        private void AddNewItems(ref List<(XYZ, List<FamilyInstance>?)> selectionHistory,
            XYZ basePoint,
            XYZ newPoint,
            List<FamilyInstance>? familyInstances,
            TransientGraphicsManager tgm,
            UIDocument uiDoc)
        {
            // The count taken before the Add becomes the line's identifier, which UndoLastSelected
            // later removes as Count - 1.
            AddTempLine(tgm, basePoint, newPoint, GetViewZ(uiDoc.ActiveView), selectionHistory.Count);
            HighlightElements(familyInstances, tgm, uiDoc);
            // An entry is stored even when no plantings are crossed, so undo always steps back
            // exactly one segment.
            selectionHistory.Add((basePoint, familyInstances));
        }

        private double? GetViewZ(View view)
        {

            // For plan views, the line is drawn at the cut plane height so it lies within the view
            // range. Otherwise it uses the sketch plane Z, or null if the view has none.
            if (view is ViewPlan viewPlan)
            {
                var range = viewPlan.GetViewRange();
                var offset = range?.GetOffset(PlanViewPlane.CutPlane);
                if (offset is not null)
                {
                    return view.Origin.Z + offset;
                }
                else
                {
                    return view.Origin.Z;
                }

            }

            return view.SketchPlane?.GetPlane()?.Origin?.Z;
        }

        /// <summary>
        /// Add the lines to the <paramref name="tgm"/> with the key/identifier<br/>
        /// equals to the index of the item in the<br/>
        /// selection history list
        /// </summary>
        /// <param name="tgm"></param>
        /// <param name="basePoint"></param>
        /// <param name="newPoint"></param>
        /// <param name="viewZ"></param>
        /// <param name="count"></param>
        private void AddTempLine(TransientGraphicsManager tgm, XYZ basePoint, XYZ newPoint, double? viewZ, int count)
        {
            // With null, the points keep elevation 0.
            if (viewZ is not null)
            {
                basePoint = basePoint.ChangeElevation((double)viewZ);
                newPoint = newPoint.ChangeElevation((double)viewZ);
            }
            tgm.Add(Line.CreateBound(basePoint, newPoint), identifier: $"{count}");
        }

        /// <summary>
        /// Remove the last item in the <paramref name="selectionHistory"/> list<br/>
        /// and return the <see cref="XYZ"/> of the removed item<br/>
        /// This way the user can undo the last item selected
        /// </summary>
        /// <param name="selectionHistory"></param>
        /// <param name="tgm"></param>
        /// <param name="uidoc"></param>
        /// <returns></returns>
        private XYZ UndoLastSelected(List<(XYZ, List<FamilyInstance>?)> selectionHistory, TransientGraphicsManager tgm, UIDocument uidoc)
        {
            // Removes the line added when the list had this many entries minus one.
            tgm.Remove($"{selectionHistory.Count - 1}");

            var item = selectionHistory[selectionHistory.Count - 1];
            if (item.Item2?.Any() ?? false)
            {
                UnhighlightElements(item.Item2, tgm, uidoc);
            }

            selectionHistory.RemoveAt(selectionHistory.Count - 1);

            // Returns the removed segment's start, which becomes the new base point.
            return item.Item1;
        }

        /// <summary>
        /// Highlight the plants in the transient graphics
        /// </summary>
        /// <param name="familyInstances"></param>
        /// <param name="tgm"></param>
        /// <param name="uidoc"></param>
        private void HighlightElements(IEnumerable<FamilyInstance>? familyInstances, TransientGraphicsManager tgm, UIDocument uidoc)
        {
            // Markers are keyed by UniqueId, so UnhighlightElements can remove them individually.
            foreach (var item in familyInstances)
            {
                tgm.Add((item.Location as LocationPoint).Point, identifier: item.UniqueId);
            }
        }

        /// <summary>
        /// Remove the plant from the highlighted plants
        /// </summary>
        /// <param name="familyInstances"></param>
        /// <param name="tgm"></param>
        /// <param name="uidoc"></param>
        private static void UnhighlightElements(IEnumerable<FamilyInstance> familyInstances, TransientGraphicsManager tgm, UIDocument uidoc)
        {
            foreach (var item in familyInstances)
            {
                tgm.Remove(item.UniqueId);
            }
        }

        /// <summary>
        ///  It create a <see cref="BoundingBoxIntersectsFilter"/> getting all the plants that crosses the refference line <br/>
        ///  (created using the points picked in the screen by the user) and them pass the <see cref="LineCrossElementBB(Line, FamilyInstance, View)"/> filter
        ///  to ensure that the line is crossing the bounding box
        /// </summary>
        /// <param name="basePoint"></param>
        /// <param name="pickedPoint"></param>
        /// <param name="filter"></param>
        /// <param name="uidoc"></param>
        /// <returns></returns>
        private List<FamilyInstance> GetFamilyInstancesCrossingLine(XYZ basePoint, XYZ pickedPoint, Predicate<FamilyInstance> filter, UIDocument uidoc)
        {
            // The outline spans the segment's plan extents and from -10000 to 10000 in Z, so the
            // bounding-box prefilter ignores elevation.
            Line baseLine = Line.CreateBound(basePoint, pickedPoint);
            var outLine = new Outline(basePoint, basePoint);
            outLine.AddPoint(basePoint.ChangeElevation(-10000));
            outLine.AddPoint(pickedPoint.ChangeElevation(10000));

            var bbfilter = new BoundingBoxIntersectsFilter(outLine);

            // Only elements visible in the active view are considered.
            IEnumerable<FamilyInstance> crossingPlantsList = new FilteredElementCollector(uidoc.Document, uidoc.Document.ActiveView.Id)
                .OfCategory(BuiltInCategory.OST_GenericModel)
                .OfClass(typeof(FamilyInstance))
                .WherePasses(bbfilter)
                .OfType<FamilyInstance>()
                .Where(x => x is not null && filter(x))
                .Where(x => LineCrossElementBB(baseLine, x, uidoc.ActiveView));

            return crossingPlantsList.ToList();
        }


        /// <summary>
        /// Calculates if the bounding box crosses the <paramref name="line"/><br/>
        /// </summary>
        /// <param name="line"></param>
        /// <param name="famIns"></param>
        /// <param name="view"></param>
        /// <returns></returns>
        private bool LineCrossElementBB(Line line, FamilyInstance famIns, View view)
        {
            var plantBB = famIns.get_BoundingBox(view);

            // Each planting is treated as a circle at its plan bounding-box centre. Its radius is
            // half the shorter side, so a 4 x 6 box gives a radius of 2.
            XYZ bbPoint = ((plantBB.Min + plantBB.Max) / 2).ChangeElevation(0);

            var diff = plantBB.Max - plantBB.Min;

            double radius = Math.Min(Math.Abs(diff.X), Math.Abs(diff.Y)) / 2;

            // Line.Distance on a bound line measures to the segment, so a planting beyond either
            // end is excluded.
            return line.Distance(bbPoint) < radius;
        }           

    }
}
