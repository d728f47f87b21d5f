/*
 * Wraps a Revit floor or toposolid so that mound points can be written into its slab shape. The
 * constructor picks the base element and reads its sketch loops into curve lists and tessellated
 * point loops. It also builds a mesh projection from the element's top faces after nearby openings
 * are deleted. ApplyPoints then, in one transaction, raises existing shape vertices inside the
 * mound radius by the ElevationCalculator profile and adds the filtered grid points as new
 * vertices. For any other element type the constructor sets nothing and every property stays null.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Landscape.Common.Services;
using Landscape.QuickMound.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Element = Autodesk.Revit.DB.Element;
using Face = Autodesk.Revit.DB.Face;

namespace Landscape.QuickMound.Services
{
    internal class ElementSurfaceService
    {
        /// <summary>
        /// Distance tolerance for ordinary grid points. closeDistanceSquared must stay equal to its
        /// square (0.06 × 0.06 = 0.0036), because both are passed together to IsTooClose2D.
        /// </summary>
        private const double closeDistance = 0.06;
        private const double closeDistanceSquared = 0.0036;

        public List<List<Curve>> Boundaries { get; private set; }
        public List<List<XYZ>> TessellatedBoundaries { get; private set; }
        public MeshProjectionService MeshProjectionService { get; private set; }
        public Element BaseElement { get; }

        public ElementSurfaceService(Element element)
        {
            // Only Floor and Toposolid are handled. For other elements BaseElement and the other
            // properties remain null, and ApplyPoints then does nothing.
            if(element is Floor floor)
            {
                BaseElement = element;
                Boundaries = GetBoundaryCurves2D(element);
                TessellatedBoundaries = GetTesellatedBoundaries2D(Boundaries);
                MeshProjectionService = GetMeshProjectionFromElement(BaseElement);
            }

            if(element is Toposolid toposolid)
            {
                // A toposolid hosted on another toposolid is swapped for its host, so boundaries,
                // mesh and later slab-shape edits all act on the host.
                if (toposolid.HostTopoId != ElementId.InvalidElementId)
                {
                    toposolid = element.Document.GetElement(toposolid.HostTopoId) as Toposolid;
                }

                BaseElement = toposolid;
                Boundaries = GetBoundaryCurves2D(BaseElement);
                TessellatedBoundaries = GetTesellatedBoundaries2D(Boundaries);
                MeshProjectionService = GetMeshProjectionFromElement(BaseElement);
            }
        }

        List<List<Curve>> GetBoundaryCurves2D(Element element)
        {
            // Only the first sketch returned is used; a missing sketch aborts construction with an
            // exception.
            var sketch = GeometryUtil.GetSketch(element)?.FirstOrDefault();

            if(sketch is null)
            {
                throw new Exception("Can not get boundary sketch");
            }

            // Each profile CurveArray becomes one inner list, in profile order, with every curve
            // passed through ChangeCurveElevation at 0.
            return sketch.Profile.Cast<CurveArray>()
                .Select(x => x.Cast<Curve>().Select(c => GeometryUtil.ChangeCurveElevation(c, 0)).ToList()).ToList();
        }

        List<List<XYZ>> GetTesellatedBoundaries2D(List<List<Curve>> boundaries)
        {
            return boundaries.Select(bdr =>
            {
                // Skipping the first point of each tessellated curve drops the start that repeats
                // the previous curve's end. For a closed loop, the first curve's start comes back
                // as the last curve's end.
                var result = bdr.SelectMany(c => c.Tessellate().Skip(1)).ToList();

                if (result.Any())
                {
                    // Repeating the first point closes the polyline; an empty loop stays empty.
                    result.Add(result[0]);
                }

                return result;
            }).ToList();
        }

        MeshProjectionService GetMeshProjectionFromElement(Element element)
        {
            var doc = element.Document;
            ICollection<ElementId> deletedIDs = null; // Save to delete later
            // The element is deleted here to collect the ids Revit deletes along with it, so its
            // dependent openings can be found below.
            doc.NewTransaction("Temp", () =>
            {
                deletedIDs = doc.Delete(element.Id);
            });

            MeshProjectionService projectionService = null;
            doc.NewTransaction("Temp", () =>
            {
                var elementBB = element.GetBoundingBox();
                // Collects two sets of openings into one id array: openings with no host whose
                // bounding box overlaps the element's in plan, and openings among the ids
                // collected above, with the element's own id excluded.
                var idstoDelete = doc.OfType<Opening>()
                    .Where(x => x.Host is null && elementBB.IsIntersectIn2D(x.GetBoundingBox()))
                    .Select(x => x.Id)
                    .Concat(deletedIDs.Where(x => !x.IsEquals(element.Id))
                        .Select(doc.GetElement).Where(e => e is Opening).Select(e => e.Id))
                    .ToArray();

                // The openings are deleted and the document regenerated before geometry is read,
                // so the solids read next reflect the document with those openings gone.
                doc.NewTransaction("sub", useCommit: true, action: () =>
                {
                    if (idstoDelete.Any())
                    {
                        doc.Delete(idstoDelete);
                        doc.Regenerate();
                    }
                });

                var solids = element.GetAllSolids();
                // Only the top faces of each solid are triangulated, and the resulting meshes feed
                // the MeshProjectionService.
                var meshes = solids.SelectMany(solid => solid.GetTopFaces()).Select(face => face.Triangulate()).ToList();
                projectionService = new MeshProjectionService(meshes);
            });

            return projectionService;
        }

        public void ApplyPoints(List<GridPoint> gridPoints, ElevationCalculator elevationCalculator,
            QuickMoundSettings settings, XYZ moundPoint)
        {
            // Both branches share ApplyPointsToSlabShape and differ only in where the
            // SlabShapeEditor comes from.
            if (BaseElement is Floor floor)
            {
                ApplyPointsToSlabShape(floor.GetSlabShapeEditor(), gridPoints, elevationCalculator, settings, moundPoint);
            }
            if(BaseElement is Toposolid topSolid)
            {
                ApplyPointsToSlabShape(topSolid.GetSlabShapeEditor(), gridPoints, elevationCalculator, settings, moundPoint);
            }
        }

        void ApplyPointsToSlabShape(SlabShapeEditor shapeEditor, List<GridPoint> gridPoints, ElevationCalculator elevationCalculator,
            QuickMoundSettings settings, XYZ moundPoint)
        {
            var doc = BaseElement.Document;
            using(var tr = new Transaction(doc, "Apply Changes"))
            {
                // The failure preprocessor is attached before Start so it covers the whole
                // transaction.
                FailurePreproccessor.Implement(tr, null);
                tr.Start();

                var radiusSquared = settings.Radius * settings.Radius;

                // The shape editor is enabled and the document regenerated before its vertices are
                // read.
                if (!shapeEditor.IsEnabled)
                {
                    doc.RunInTransaction("Enable SlabShape", true, () => { shapeEditor.Enable(); });
                    doc.Regenerate();
                }

                // Each grid point's XYZ is computed once and paired with it, so the filtering
                // below reuses it.
                var gridPointAndXYZ = gridPoints.Select(x => (gridPoint: x, pntXYZ: x.GetXYZ())).ToList();

                if (shapeEditor.SlabShapeVertices?.Size > 0)
                {
                    foreach (SlabShapeVertex vertex in shapeEditor.SlabShapeVertices)
                    {
                        // Per-axis checks skip far vertices before the squared-distance test
                        // against radius squared, so rejected vertices need no square root.
                        double dX = Math.Abs(vertex.Position.X - moundPoint.X);
                        if (dX > settings.Radius)
                        {
                            continue;
                        }
                        double dY = Math.Abs(vertex.Position.Y - moundPoint.Y);
                        if (dY > settings.Radius)
                        {
                            continue;
                        }

                        var distanceSquared = dX * dX + dY * dY;
                        if (distanceSquared > radiusSquared)
                        {
                            continue;
                        }
                        // Grid points too close to an existing vertex inside the radius are
                        // dropped, so the vertex is raised instead of a near-duplicate being
                        // added. Range-end points use IsTooClose2D's default tolerance and others
                        // use closeDistance. The loop runs backwards so RemoveAt keeps pending
                        // indexes valid.
                        for (int i = gridPointAndXYZ.Count - 1; i >= 0; i--)
                        {
                            var pntTuple = gridPointAndXYZ[i];

                            if ((pntTuple.gridPoint.PointType == GridPointType.AtRangeEnds && pntTuple.pntXYZ.IsTooClose2D(vertex.Position))
                                || (pntTuple.gridPoint.PointType != GridPointType.AtRangeEnds && pntTuple.pntXYZ.IsTooClose2D(vertex.Position, closeDistance, closeDistanceSquared)))
                            {
                                gridPointAndXYZ.RemoveAt(i);
                            }
                        }

                        var distance = Math.Sqrt(distanceSquared);
                        // Example: with radius 10, a vertex 5 away gives normalized distance 0.5.
                        // If GetNormalizedHeight returns 0.4 and Height is 3, the vertex is
                        // re-added 1.2 above its current Z.
                        var normalizedHeight = elevationCalculator.GetNormalizedHeight(distance / settings.Radius);
                        var newHeight = settings.Height * normalizedHeight;

                        shapeEditor.AddPoint(vertex.Position.ChangeElevation(vertex.Position.Z + newHeight));
                    }
                }


                //remove points too close to each other.
                var rangePoints = gridPointAndXYZ.Where(x => x.gridPoint.PointType == GridPointType.AtRangeEnds).ToList();
                // Range-end points take precedence over grid points. Each kept range point removes
                // later range points within the default tolerance and any grid point within
                // closeDistance. Grid points are then thinned among themselves, and the earlier
                // point in list order is always the one kept.
                var gridPInts = gridPointAndXYZ.Where(x => !(x.gridPoint.PointType == GridPointType.AtRangeEnds)).ToList();

                for (int i = 0; i < rangePoints.Count; i++)
                {
                    var tuple = rangePoints[i];

                    for (int j = rangePoints.Count - 1; j > i; j--)
                    {
                        if (tuple.pntXYZ.IsTooClose2D(rangePoints[j].pntXYZ))
                        {
                            rangePoints.RemoveAt(j);
                        }
                    }

                    for (int j = gridPInts.Count - 1; j >= 0; j--)
                    {
                        if (tuple.pntXYZ.IsTooClose2D(gridPInts[j].pntXYZ, closeDistance, closeDistanceSquared))
                        {
                            gridPInts.RemoveAt(j);
                        }
                    }
                }
                for (int i = 0; i < gridPInts.Count - 1; i++)
                {
                    var tuple = gridPInts[i];

                    for (int j = gridPInts.Count - 1; j > i; j--)
                    {
                        if (tuple.pntXYZ.IsTooClose2D(gridPInts[j].pntXYZ, closeDistance, closeDistanceSquared))
                        {
                            gridPInts.RemoveAt(j);
                        }
                    }
                }

                //Add new vertexd:
                foreach(var point in rangePoints.Concat(gridPInts).Select(x => x.pntXYZ))
                {
                    // Range-end points are added before grid points.
                    shapeEditor.AddPoint(point);
                }

                // Vertex edits and new points are committed together. If an exception occurs
                // before this line, the using block disposes the transaction without committing
                // it.
                tr.Commit();
            }
        }
    }
}
