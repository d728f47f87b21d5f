/*
 * Places plant family instances in a Revit document in one of three ways: at a single point,
 * spaced along the curves of an outline element, or on a grid filling the outline's area. For the
 * path and area modes, the outline element is first turned into pairs of an outer loop and its
 * inner loops. Points are then generated for each pair and projected onto the host references
 * inside a "temp" transaction, using a 3D view that is created if none was passed.
 * GenerateOrUpdatePlants then gives each point a symbol, drawn from a shuffled list whose counts
 * follow the mix percentages. It reuses instances from the caller's existing list before creating
 * new ones, and any instances left unused are deleted once all loops are done. Every placed
 * instance gets a CreatePlantingXData record of its source settings.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Plant.Model;
using Landscape.Plant.Settings;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Windows;
using DataTable = System.Data.DataTable;
using MessageBox = System.Windows.MessageBox;

namespace Landscape.Plant.Service
{
    internal partial class CreatePlantingServices
    {
        /// <summary>
        /// Distance used to build the four diagonal offsets below.
        /// </summary>
        private const double raycastTol = 0.05;
        /// <summary>
        /// Five offsets: no offset, and the four diagonal XY offsets of plus or minus raycastTol
        /// with Z left at zero.
        /// </summary>
        private static readonly XYZ[] tolerances = new XYZ[] {
        XYZ.Zero,
        new XYZ(raycastTol, -raycastTol, 0),
        new XYZ(-raycastTol, raycastTol, 0),
        new XYZ(-raycastTol, -raycastTol, 0),
        new XYZ(raycastTol, raycastTol, 0),
    };

        /// <summary>
        /// Returns the new or moved instance, or null when no 3D view could be obtained for the
        /// projection.
        /// </summary>
        public FamilyInstance CreatePlantingByPoint(FamilySymbol symbol, XYZ point, IEnumerable<SimpleReference> hostReferences, View3D? view3D, FamilyInstance existingElement)
        {
            var doc = symbol.Document;

            // get projected point
            XYZ? newPoint = null;

            // The view is assigned inside the transaction because creating a 3D view needs an open
            // transaction.
            doc.RunInTransaction("temp", false, () =>
            {
                view3D = view3D ?? doc.CreateView3D();
                if (view3D is null)
                    return;

                // If projection finds nothing, the instance is placed at the unprojected input
                // point.
                newPoint = this.GetProjectedPoint(point, hostReferences, view3D) ?? point;
            });

            // newPoint stays null only when the lambda returned early because no view was
            // available.
            if (newPoint is null)
                return null;

            // activate symbol if it has not been activated
            if (symbol.IsActive == false)
            {
                // An inactive symbol cannot be placed, so it is activated first.
                symbol.Activate();
            }

            // create new element or move existing element
            FamilyInstance? familyInstance = null;
            if (existingElement is null)
            {
                familyInstance = doc.Create.NewFamilyInstance(newPoint, symbol, StructuralType.NonStructural);
            }
            else
            {
                familyInstance = existingElement;
                // The move vector is the target minus the instance's current origin, so the
                // instance lands on newPoint. Its symbol is left unchanged even if it differs from
                // the symbol argument.
                ElementTransformUtils.MoveElement(familyInstance.Document, familyInstance.Id, (XYZ)newPoint - familyInstance.GetTotalTransform().Origin);
            }

            // set xdata
            var xdata = new CreatePlantingXData
            {
                HostReferences = hostReferences?.ToList(),
                Name = symbol.Name,
            };
            // Name records symbol.Name, even when an existing element kept a different symbol.
            familyInstance.SetXData(xdata);

            return familyInstance;
        }

        /// <summary>
        /// Every path derived from the outline draws instances from the same existingElems list,
        /// and whatever is left in that list is deleted at the end.
        /// </summary>
        public void CreatePlantingByPath(MixableObject mix, Element outlineElement, LinearSettings settings, IEnumerable<SimpleReference>? hostReferences, View3D? view3D, IList<FamilyInstance> existingElems, string? existingSessionGuid)
        {
            // get plant document
            var plantSymbols = mix.GetPlantItems();
            // A mix with no plant items cannot supply symbols, so placement stops before any
            // geometry work.
            if (plantSymbols is null || plantSymbols.Count() <= 0)
            {
                throw new ArgumentException($"No plantings in the plant mix");
            }

            // The target document is taken from the first plant item's symbol.
            var doc = plantSymbols.First().FamilySymbol.Document;

            // The same xdata object is written to every instance this call places, across all
            // paths.
            var xdata = new CreatePlantingXData
            {
                OutlineElementUniqueId = outlineElement.UniqueId,
                HostReferences = hostReferences?.ToList(),
                MixGuid = mix.Guid,
                Name = mix.Name,
                LinearSettings = settings,
                AreaSettings = null
            };
            // Passing a non-blank session guid stamps it on the regenerated plants; otherwise the
            // xdata keeps whatever SessionGuid it was constructed with.
            if (string.IsNullOrWhiteSpace(existingSessionGuid) == false)
            {
                xdata.SessionGuid = existingSessionGuid;
            }

            // get geometry from outline element
            var curveLoopGroups = GetCurveLoopsFromElement(outlineElement);
            if (!(curveLoopGroups?.Count > 0))
            {
                throw new Exception("Can not get geometry from the element");
            }

            // generating points from curve
            foreach (var polycurve in curveLoopGroups
                .SelectMany(clg =>
                {
                    // Each group contributes its outer loop followed by its inner loops, and each
                    // loop becomes its own PolyCurve path. Paths whose XY length is 0.003 or less
                    // are then dropped.
                    var newGroundCurveLoops = new List<CurveLoop>() { clg.Item1 };
                    if (clg.Item2?.Count > 0)
                        newGroundCurveLoops.AddRange(clg.Item2);
                    return newGroundCurveLoops;
                }).Select(x => new PolyCurve(x)).Where(x => x.XYLength > 3.0 / 1000).ToList())
            {
                XYZ[]? newPoints = null;

                doc.RunInTransaction("temp", false, () =>
                {
                    // When view3D is null, a new view is created for each path.
                    var view = view3D ?? doc.CreateView3D();
                    if (view is null)
                        return;

                    newPoints = this.GetPointsAlongPath(mix, polycurve, settings, hostReferences, view)?.ToArray();
                });

                // In path mode a path that yields no points aborts the whole call, unlike area
                // mode, which skips that loop.
                if (newPoints is null || newPoints.Length == 0)
                    throw new Exception("There is no point generated.");

                // Each call consumes instances from the front of existingElems, so later paths
                // reuse only what earlier paths left.
                this.GenerateOrUpdatePlants(mix, newPoints, existingElems, xdata);
            }

            if (existingElems != null && existingElems.Count > 0)
            {
                // Only instances not reused for any point remain in the list here.
                doc.Delete(existingElems.Select(x => x.Id).ToList());
            }
        }

        /// <summary>
        /// Same flow as CreatePlantingByPath, except that each outer loop is filled on a grid, and
        /// its inner loops are treated as holes rather than as separate paths.
        /// </summary>
        public void CreatePlantingByArea(MixableObject mix, Element outlineElement, AreaSettings settings, IEnumerable<SimpleReference>? hostReferences, View3D? view3D, IList<FamilyInstance> existingElems, string? existingSessionGuid)
        {
            // get plant document
            var plantSymbols = mix.GetPlantItems();
            // Only valid symbols are counted here, and the document is taken from the first valid one.
            if (plantSymbols is null || plantSymbols.Count(x => x.FamilySymbol?.IsValidObject == true) <= 0)
            {
                throw new ArgumentException($"No plantings in the plant mix");
            }

            // Items whose symbol is null or invalid are skipped when picking the document.
            var doc = plantSymbols.First(x => x.FamilySymbol?.IsValidObject == true).FamilySymbol.Document;

            var xdata = new CreatePlantingXData
            {
                OutlineElementUniqueId = outlineElement.UniqueId,
                HostReferences = hostReferences?.ToList(),
                MixGuid = mix.Guid,
                Name = mix.Name,
                LinearSettings = null,
                AreaSettings = settings
            };
            // A non-blank session guid is stamped on the plants, as in path mode.
            if (string.IsNullOrWhiteSpace(existingSessionGuid) == false)
            {
                xdata.SessionGuid = existingSessionGuid;
            }

            // get curve loop from element
            var curveLoopGroups = this.GetCurveLoopsFromElement(outlineElement);
            if (!(curveLoopGroups?.Count > 0))
            {
                throw new Exception("Can not get geometry from the element");
            }

            // generate points within curves
            foreach (var curveLoopGroup in curveLoopGroups)
            {
                XYZ[]? newPoints = null;

                doc.RunInTransaction("Temp", false, () =>
                {
                    // A new 3D view is created for each loop when none was supplied.
                    var view = view3D ?? doc.CreateView3D();
                    if (view is null)
                        return;

                    newPoints = this.GetPointsWithinCurveLoop(mix, curveLoopGroup, settings, hostReferences, view)?.ToArray();
                });

                // A loop that yields no points, for example one too small for the spacing, is
                // skipped rather than treated as an error.
                if (!(newPoints?.Length > 0))
                    continue;

                GenerateOrUpdatePlants(mix, newPoints, existingElems, xdata);
            }

            if (existingElems != null && existingElems.Count > 0)
            {
                // Instances not consumed by any loop are removed here.
                doc.Delete(existingElems.Select(x => x.Id).ToList());
            }
        }

        /// <summary>
        /// Point i gets symbol i from the shuffled mix. Existing instances are taken from the front
        /// of the caller's list and removed from it, so the caller sees only the leftovers
        /// afterwards.
        /// </summary>
        private void GenerateOrUpdatePlants(MixableObject mix, XYZ[] newPoints, IList<FamilyInstance> existingElems, CreatePlantingXData xdata)
        {
            var numberOfPoints = newPoints.Length;
            // The list has at least numberOfPoints entries when rounding leaves a shortfall to
            // distribute, and may have more when rounding overshoots. Only the first
            // numberOfPoints entries are used.
            var newSymbols = GenerateFamilySymbolsMix(mix, numberOfPoints);
            // The document comes from the first generated symbol.
            var doc = newSymbols.First().Document;

            for (int i = 0; i < numberOfPoints; i++)
            {
                var familySymbol = newSymbols[i];
                FamilyInstance? oldInstance = null;
                if (existingElems != null && existingElems.Count > 0)
                {
                    // The list is drained from the front, so instances are reused in the caller's
                    // order.
                    oldInstance = existingElems[0];
                    existingElems.RemoveAt(0);
                }

                if (oldInstance is null)
                {
                    if (familySymbol.IsActive == false)
                    {
                        familySymbol.Activate();
                    }
                    oldInstance = doc.Create.NewFamilyInstance(newPoints[i], familySymbol, StructuralType.NonStructural);
                }
                else
                {
                    // The symbol is reassigned only when it differs, so a matching instance keeps
                    // its type untouched.
                    if (oldInstance.Symbol.Id.IsEquals(familySymbol.Id) == false)
                    {
                        oldInstance.Symbol = familySymbol;
                    }
                    // The instance is moved by the offset from its current origin to the target
                    // point.
                    ElementTransformUtils.MoveElement(doc, oldInstance.Id, newPoints[i] - oldInstance.GetTotalTransform().Origin);
                }
                // Reused instances get their xdata overwritten with this call's settings.
                oldInstance.SetXData(xdata);
            }
        }

        /// <summary>
        /// Returns pairs of an outer loop and its inner loops. Unsupported element types throw
        /// NotSupportedException carrying the element's string form.
        /// </summary>
        private List<Tuple<CurveLoop, List<CurveLoop>?>> GetCurveLoopsFromElement(Element e)
        {
            if (e is CurveElement curveElement)
            {
                // A single model or detail curve becomes a one-curve loop with no inner loops.
                var curve = curveElement.GeometryCurve;
                return new List<Tuple<CurveLoop, List<CurveLoop>?>>()
                {
                    new Tuple<CurveLoop, List<CurveLoop>?>(CurveLoop.Create(new Curve[]{curve}), new List<CurveLoop>())
                };
            }
            else if (e is Floor floor)
            {
                // get boundary
                var curves = floor.GetTopFaceOuterEdges()?.Select(x => x.AsCurve());
                // All edges are projected to the Z of the first edge's start, rounded to 5
                // decimals, so the boundary lies in one horizontal plane.
                var z = System.Math.Round(curves.First().GetEndPoint(0).Z, 5);
                // Each edge may project to several pieces or none. The pieces are flattened, nulls
                // are dropped, and the remainder is chained by GroupConnectedCurves before each
                // chain becomes a CurveLoop.
                var boundaryCurves = curves.Select(x => CurveProjection.ProjectToPlan(x, z, 0.04))
                    .Where(x => x != null)
                    .SelectMany(x => x)
                    .Where(x => x != null)
                    .GroupConnectedCurves()
                    ?.Select(x => CurveLoop.Create(x));
                // GroupCurveLoops turns the flat set of loops into the outer/inner pairs used by
                // callers.
                var curveLoops = boundaryCurves?.GroupCurveLoops();
                return curveLoops;
            }
            else if (e is FilledRegion filledRegion)
            {
                // Filled region boundaries are grouped directly, with no projection step.
                var boundaries = filledRegion.GetBoundaries();
                var curveLoops = boundaries.GroupCurveLoops();
                return curveLoops;
            }
            else if (e is Autodesk.Revit.DB.Architecture.Room room)
            {
                // Segments from every boundary list of the room are flattened into one sequence of
                // curves before projection.
                var boundarySegments = room.GetBoundarySegments(new SpatialElementBoundaryOptions())
                    ?.Where(x => x != null)
                    .SelectMany(x => x)
                    .Select(x => x?.GetCurve())
                    .Where(x => x != null);

                // As with floors, the first segment's start Z, rounded to 5 decimals, sets the
                // projection plane.
                var z = System.Math.Round(boundarySegments.First().GetEndPoint(0).Z, 5);

                var boundaryCurves = boundarySegments
                    .Select(x => CurveProjection.ProjectToPlan(x, z, 0.04))
                    .Where(x => x != null)
                    .SelectMany(x => x)
                    .Where(x => x != null)
                    .GroupConnectedCurves()
                    ?.Select(x => CurveLoop.Create(x));
                var curveLoopGroups = boundaryCurves?.GroupCurveLoops();
                return curveLoopGroups;
            }
            else if (e is TopographySurface topographySurface)
            {
                // The topography boundary is handled like the floor and room cases: flattened to
                // the first curve's Z, chained, then grouped.
                var boundarys = topographySurface.GetBoundaryCurves()?.Where(x => x != null);
                var z = System.Math.Round(boundarys.First().GetEndPoint(0).Z, 5);
                var boundaryCurves = boundarys
                        .Select(x => CurveProjection.ProjectToPlan(x, z, 0.04))
                        .Where(x => x != null)
                        .SelectMany(x => x)
                        .Where(x => x != null)
                        .GroupConnectedCurves()
                        ?.Select(x => CurveLoop.Create(x));

                var curveLoops = boundaryCurves?.GroupCurveLoops();
                return curveLoops;
            }
            else if (e is Toposolid toposolid)
            {
                // A toposolid is handled exactly like a floor, using its top face outer edges.
                var curves = toposolid.GetTopFaceOuterEdges()?.Select(x => x.AsCurve());
                var z = System.Math.Round(curves.First().GetEndPoint(0).Z, 5);
                var boundaryCurves = curves.Select(x => CurveProjection.ProjectToPlan(x, z, 0.04))
                    .Where(x => x != null)
                    .SelectMany(x => x)
                    .Where(x => x != null)
                    .GroupConnectedCurves()
                    ?.Select(x => CurveLoop.Create(x));
                var curveLoops = boundaryCurves?.GroupCurveLoops();
                return curveLoops;
            }
            else
                throw new NotSupportedException($"{e}");
        }

        /// <summary>
        /// Builds a symbol list sized to total by the mix percentages. For example, with 50% and
        /// 50% and a total of 3, each share is 1.5, and Math.Round rounds halves to even, giving 2
        /// and 2. That makes 4 symbols in all.
        /// </summary>
        private List<FamilySymbol> GenerateFamilySymbolsMix(MixableObject mix, int total)
        {
            // mix infos
            var items = mix.GetPlantItems()?.Where(x => x.FamilySymbol?.IsValidObject == true).Select(x => new MyTuple<PlantItem, double, int>(x, 0, 0)).ToList();

            // calculate raw number
            var totalPercentage = items.Sum(x => x.Item1.Percentage);
            // If every percentage is zero, each valid item gets an equal share of total.
            if (System.Math.Round(totalPercentage) == 0)
            {
                items.ForEach(x => x.Item2 = System.Math.Round(total * 1.0 / items.Count));
            }
            else
            {
                // Item2 is already rounded here, so the floor below leaves a fraction of zero.
                items.ForEach(x => x.Item2 = System.Math.Round(x.Item1.Percentage / totalPercentage * total));
            }

            // integer number and fraction
            items.ForEach(x =>
            {
                // Item3 holds the integer count and Item2 keeps the leftover fraction.
                x.Item3 = (int)System.Math.Floor(x.Item2);
                x.Item2 -= x.Item3;
            });

            // check validation
            var remainingTotal = total - items.Sum(x => x.Item3);
            // Any shortfall is handed out one at a time, cycling through the items. For example,
            // with three equal items and a total of 10, each item gets 3, and the first item after
            // sorting gets the tenth.
            if (remainingTotal > 0)
            {
                // All fractions are zero after rounding, so this stable sort keeps the mix order.
                items = items.OrderByDescending(x => x.Item2).ToList();
                var index = 0;
                while (remainingTotal > 0)
                {
                    items[index].Item3++;
                    remainingTotal--;
                    index++;
                    if (index >= items.Count)
                        index = 0;
                }
            }

            var itemSymbols = new List<FamilySymbol>();
            foreach (var item in items)
            {
                // Each item contributes its symbol repeated Item3 times.
                itemSymbols.AddRange(Enumerable.Range(0, item.Item3).Select(x => item.Item1.FamilySymbol));
            }

            var rnd = new System.Random();
            // Sorting by random keys shuffles the list, so symbol order along the points is
            // random.
            return itemSymbols.OrderBy(x => rnd.Next()).ToList();
        }

        /// <summary>
        /// Points are chosen as normalized parameters from 0 to 1 along the path and then evaluated
        /// in XY. For example, a path 10 long with spacing 3 gives 0, 1/3, 2/3, 1 in both-ends
        /// mode, and 0.05, 0.35, 0.65, 0.95 otherwise.
        /// </summary>
        private XYZ[]? GetPointsAlongPath(MixableObject mix, PolyCurve curve, LinearSettings settings, IEnumerable<SimpleReference>? hostReferences, View3D? view3D)
        {
            var points = new List<double>();
            var rand = new Random();
            if (settings.PlaceAtBothEnds)
            {
                // The count is at least one, so a path shorter than half the spacing gets only its
                // two ends.
                int howManyElements = System.Math.Max(1, (int)System.Math.Round(curve.XYLength / mix.InternalSpacing));
                // Interior points sit at k/n, each jittered by up to half of randomSpacing either
                // way. randomSpacing reaches 80% of a step at Randomize 100.
                var normalizedSpacing = 1.0 / howManyElements;
                var randomSpacing = normalizedSpacing * 0.8 * mix.Randomize / 100;
                points.Add(0);
                // Range(1, n-1) yields the n-1 interior points, so this mode places n+1 points
                // including both ends.
                points.AddRange(Enumerable.Range(1, howManyElements - 1).Select(x => x * normalizedSpacing + randomSpacing * (rand.NextDouble() - 0.5)));
                points.Add(1);
            }
            else
            {
                // Spacing is converted to a fraction of the path length so it can be added to
                // curve parameters.
                var normalizedSpacing = mix.InternalSpacing / curve.XYLength;
                var randomSpacing = normalizedSpacing * 0.8 * mix.Randomize / 100;

                int howManyElements = (int)System.Math.Floor(curve.XYLength / mix.InternalSpacing);
                // startParam centers the evenly spaced run: with spacing fraction 0.3 and 3 gaps,
                // the run spans 0.9, so it starts at 0.05.
                var startParam = (1 - normalizedSpacing * howManyElements) / 2;

                points.AddRange(Enumerable.Range(0, howManyElements + 1).Select(x =>
                {
                    var y = startParam + x * normalizedSpacing + randomSpacing * (rand.NextDouble() - 0.5);
                    // Jitter can push a parameter below 0 or above 1, so it is clamped to the
                    // path's ends.
                    if (y < 0)
                        return 0;
                    else if (y > 1)
                        return 1;
                    else
                        return y;
                }));
            }

            var newPoints = points?.Select(x => curve.XY_Evaluate(x)).ToList();
            // Above 1000 points the user is asked to confirm; declining throws
            // OperationCanceledException out of the caller's transaction lambda.
            if (newPoints.Count > 1000)
            {
                if (MessageBox.Show($"There are {newPoints.Count} points to process which will take quite a long time. Please also check the spacing settings.\nWould you like to continue?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    throw new OperationCanceledException();
            }

            // firstPoint is null only when no parameters were produced.
            var firstPoint = newPoints.FirstOrDefault();
            if (firstPoint is null)
                return null;

            // Points are kept only if they are not almost equal to an earlier kept point, so the
            // first occurrence wins. Clamped parameters that collapse onto the same end are
            // reduced to one point.
            var uniquePoints = new List<XYZ>() { firstPoint };
            foreach (var point in newPoints.Skip(1))
            {
                if (uniquePoints.Any(x => x.IsAlmostEqualTo(point)) == false)
                {
                    uniquePoints.Add(point);
                }
            }

            // The surviving points are projected onto the host references through the given view.
            return this.GetProjectedPoints(uniquePoints?.ToArray(), hostReferences, view3D);
        }

        private XYZ[]? GetPointsWithinCurveLoop(MixableObject mix, Tuple<CurveLoop, List<CurveLoop>?> curveLoopGroup, AreaSettings settings, IEnumerable<SimpleReference>? hostReferences, View3D? view3D)
        {
            // The grid points are generated in plan first, then projected onto the hosts in a
            // separate step.
            return this.GetProjectedPoints(this.GeneratePointsWithinCurveLoop(mix, curveLoopGroup, settings), hostReferences, view3D);
        }
        private XYZ[]? GeneratePointsWithinCurveLoop(MixableObject mix, Tuple<CurveLoop, List<CurveLoop>?> curveLoopGroup, AreaSettings settings)
        {
            // When both direction points are set, the grid is laid out in a frame whose origin is
            // DirectionStart and whose X axis runs toward DirectionEnd.
            var dirStart = settings.DirectionStart;
            var dirEnd = settings.DirectionEnd;

            // conpute transformation
            var transform = (dirStart is null || dirEnd is null) ? Transform.Identity : Transform.CreateTranslation(dirStart)
                .Multiply(Transform.CreateRotationAtPoint(XYZ.BasisZ, XYZ.BasisX.AngleOnPlaneTo(dirEnd - dirStart, XYZ.BasisZ), new XYZ(0, 0, 0)));

            // Only the outer loop's bounding box sizes the grid; inner loops matter only in the
            // filtering step below.
            var boundingBox = curveLoopGroup.Item1.GetBoundingBox();
            XYZ min = boundingBox.Min;
            XYZ max = boundingBox.Max;

            // update bounding box after transform
            if (!transform.IsIdentity)
            {
                // All four corners of the model-space box are mapped into the local frame, and
                // their outline gives a box that still covers the loop after rotation.
                var newBoudingboxMin = transform.Inverse.OfPoint(min);
                var newBoudingboxMax = transform.Inverse.OfPoint(max);
                var a = transform.Inverse.OfPoint(new XYZ(min.X, max.Y, 0));
                var b = transform.Inverse.OfPoint(new XYZ(max.X, min.Y, 0));

                Outline outline = new Outline(newBoudingboxMin, newBoudingboxMax);
                outline.AddPoint(a);
                outline.AddPoint(b);

                min = outline.MinimumPoint;
                max = outline.MaximumPoint;
            }

            // generate point
            var z = curveLoopGroup.Item1.First().GetEndPoint(0).Z;
            var spacing = mix.InternalSpacing;
            var secSpacing = mix.InternalSecondarySpacing;

            var width = max.X - min.X;
            var length = max.Y - min.Y;

            // In triangle mode, columns are spacing times sin 60° apart (about 0.866 × spacing),
            // so neighbouring points sit one spacing apart.
            var xSpacing = settings.IsRectanglePattern ? spacing : spacing * System.Math.Sin(System.Math.PI / 3.0);
            var ySpacing = settings.IsRectanglePattern ? secSpacing : spacing;

            // Counts are rounded up so the grid covers the whole box.
            var xNum = (int)System.Math.Ceiling(width / xSpacing);
            var yNum = (int)System.Math.Ceiling(length / ySpacing);

            // The overshoot is split evenly on both sides. For example, a width of 10 with
            // xSpacing 3 gives 4 columns spanning 12 and a bias of 1, so points fall at min.X plus
            // 0.5, 3.5, 6.5 and 9.5.
            var bias = (xSpacing * xNum - width) / 2;
            var biasY = (ySpacing * yNum - length) / 2;
            var min1 = min.X - bias + xSpacing / 2;
            var min2 = min.Y - biasY + ySpacing / 2;

            var allPoints = new List<XYZ>();

            var randomEnabled = mix.Randomize != 0;
            var rand = new Random();
            double angle = 0;
            // In rectangle mode, jitter is scaled by the smaller of the two spacings, so a point
            // cannot be pushed past its tighter neighbour.
            var randomSpacing = (settings.IsRectanglePattern ? System.Math.Min(spacing, secSpacing) : spacing) * 0.8 * mix.Randomize / 100;
            double r = 0;
            for (int i = 0; i < xNum; i++)
            {
                // In triangle mode, odd columns are shifted by half a spacing in Y, which staggers
                // the rows.
                double ySpacingTemp = (settings.IsTrianglePattern && i % 2 == 1) ? spacing / 2 : 0;
                for (int j = 0; j < yNum; j++)
                {
                    if (randomEnabled)
                    {
                        // Jitter moves a point in a random direction by r, which lies between
                        // minus and plus half of randomSpacing; a negative r flips the direction.
                        angle = System.Math.PI * 2 * rand.NextDouble();
                        r = randomSpacing * (rand.NextDouble() - 0.5);
                        allPoints.Add(new XYZ(min1 + xSpacing * i + r * System.Math.Cos(angle), min2 + ySpacing * j + r * System.Math.Sin(angle) + ySpacingTemp, z));
                    }
                    else
                    {
                        allPoints.Add(new XYZ(min1 + xSpacing * i, min2 + ySpacing * j + ySpacingTemp, z));
                    }
                }
            }

            // confirm if there are too many points to process
            if (allPoints.Count > 1000)
            {
                // Declining the confirmation aborts the whole placement with
                // OperationCanceledException.
                if (MessageBox.Show($"There are {allPoints.Count} points to process which will take quite a long time. Please also check the spacing settings.\nWould you like to continue?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    throw new OperationCanceledException();
            }

            // compute reverse transform
            if (!transform.IsIdentity)
            {
                // Grid points are mapped from the local frame back to model coordinates before the
                // inside test.
                allPoints = allPoints.ConvertAll((x) => transform.OfPoint(x));
            }

            // check if in the loop
            allPoints = allPoints.Where(x =>
            {
                // A point is kept only when it lies inside the outer loop and outside every inner
                // loop.
                if (curveLoopGroup.Item1.IsPointInsideLoop(x))
                {
                    return (curveLoopGroup.Item2 is null) ? true : !curveLoopGroup.Item2.Any(cl => cl.IsPointInsideLoop(x));
                }
                else
                    return false;
            }).ToArray().ToList();

            // remove duplicated points
            var uniquePoints = new List<XYZ>();
            // Near-duplicate points are collapsed, keeping the first one found.
            allPoints.ForEach(x =>
            {
                if (!uniquePoints.Any(p => p.IsAlmostEqualTo(x)))
                {
                    uniquePoints.Add(x);
                }
            });
            return uniquePoints.ToArray();
        }

        /// <summary>
        /// Projects a single point by reusing the batch projection, and returns null when that
        /// yields nothing.
        /// </summary>
        private XYZ? GetProjectedPoint(XYZ point, IEnumerable<SimpleReference> hostReferences, View3D view)
        {
            var projectedPoints = GetProjectedPoints(new XYZ[] { point }, hostReferences, view);
            return projectedPoints?.FirstOrDefault();
        }
    }
}
