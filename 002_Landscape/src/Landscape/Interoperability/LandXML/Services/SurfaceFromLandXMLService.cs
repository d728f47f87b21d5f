/*
 * Imports surfaces from a LandXML file into the active Revit document as toposolids.
 * CreateSurfaces picks a coordinate transform, a toposolid type chosen by name and the lowest
 * level, then reads the file and builds a unit conversion. It creates one toposolid per selected
 * point group, then one per selected LandXML surface, and collects names and error messages for a
 * single summary dialog. The transform is stored in pointTransform and read by the point-building
 * helpers, so they depend on CreateSurfaces having set it first. For surfaces, boundaries become
 * curve loops, void boundaries become openings, and breaklines become split lines through the slab
 * shape editor.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using ZENBERA.LandXML.Models;
using ZENBERA.LandXML.Services;
using ZENBERA.Revit.Extensions;

using Landscape.Common;
using Landscape.Common.Views;
using Landscape.Interoperability.LandXML.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace Landscape.Interoperability.LandXML.Services
{
    internal class SurfaceFromLandXMLService
    {
        private readonly LandXMLReaderService landXMLReaderService;
        private readonly UIApplication uiApplication;

        /// <summary>
        /// Set at the start of each CreateSurfaces call and read by CreateToposolid,
        /// GetSurfacePoints and GetPointsFromPointGroup; it is null before the first call.
        /// </summary>
        private Transform pointTransform;
        /// <summary>
        /// One comparer instance is shared by every Distinct call and by the HashSet in
        /// CreateToposolid, so points it treats as equal collapse to a single point.
        /// </summary>
        private readonly XYZEqualOnPlan XYZEqualOnPlan = new XYZEqualOnPlan() { Precision = 0.000328 };

        public SurfaceFromLandXMLService(LandXMLReaderService landXMLReaderService, UIApplication uiApplication)
        {
            this.landXMLReaderService = landXMLReaderService;
            this.uiApplication = uiApplication;
        }

        public void CreateSurfaces(SurfaceFromLandXMLSettings settings)
        {
            var document = uiApplication.ActiveUIDocument.Document;
            // Shared and Project select the matching document transform; any other BasePointType
            // leaves the LandXML coordinates unchanged through the identity transform.
            Transform transform = settings.BasePointType switch
            {
                Common.BasePointTypeEnum.Shared => document.GetSharedCoordinateTransform(),
                Common.BasePointTypeEnum.Project => document.GetProjectBasePointCoordinateTransform(),
                _ => Transform.Identity,
            };

            this.pointTransform = transform;

            var fec = new FilteredElementCollector(document);
            // The type name is matched ignoring case. This exception is not caught here, so a
            // missing type aborts the whole import before any transaction starts.
            ToposolidType toposolidType = fec.OfClass(typeof(ToposolidType))
                        .OfType<ToposolidType>()
                        .FirstOrDefault(x => string.Equals(x.Name, settings.ToposolidType, StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception("Can not get toposolid type '" + settings.ToposolidType + "'");

            var fec2 = new FilteredElementCollector(document);
            // Every toposolid is hosted on the level with the lowest elevation; First throws if
            // the document has no levels.
            Level level = fec2.OfClass(typeof(Level))
                         .OfType<Level>()
                         .OrderBy(x => x.Elevation)
                         .First();
            ZENBERA.LandXML.Models.Document landDoc = landXMLReaderService.ReadLandXML(settings.FilePath);

            // Throws if the file declares no units, which also aborts the import before anything
            // is created.
            Func<double, double> unitConvertFunc = GetUnitConvertFunction(landDoc);

            var createdSurfaces = new List<string>();
            var failedSurfaces = new List<(string, string)>();

            // A null SelectedItems leaves both source arrays null, so neither loop runs and no
            // dialog is shown.
            SurfaceDataSourceItem[] pointSurfaceSources = settings.SelectedItems?.Where(x => !x.IsSurfaceData).ToArray();

            // When the file has no point data, selected point groups are skipped without being
            // recorded as failures.
            if (landDoc.PointsData != null && pointSurfaceSources != null && pointSurfaceSources.Length > 0)
            {
                foreach (SurfaceDataSourceItem pointSurfaceSource in pointSurfaceSources)
                {
                    try
                    {
                        XYZ[] points = GetPointsFromPointGroup(landDoc, unitConvertFunc, pointSurfaceSource);

                        // Three points is the minimum; a missing group returns null, which also
                        // ends up in the "less than 3" failure.
                        if (points != null && points.Length > 2)
                        {
                            using (var t = new Transaction(document, "Create Topo"))
                            {
                                FailurePreproccessor.Implement(t);

                                t.Start();
                                // A failed Toposolid.Create is recorded and the transaction is
                                // still committed, so one bad group does not stop the loop.
                                try
                                {
                                    var topo = Toposolid.Create(document, points, toposolidType!.Id, level!.Id);

                                    SetCommentsParameter(topo, "Imported from Point group '" + pointSurfaceSource.Name + "'");

                                    createdSurfaces.Add(pointSurfaceSource.Name);
                                }
                                catch (Exception ex)
                                {
                                    failedSurfaces.Add((pointSurfaceSource.Name, ex.Message));
                                }
                                t.Commit();
                            } 
                        }
                        else
                        {
                            throw new Exception("Number of points is less than 3");
                        }
                    }
                    catch (Exception ex)
                    {
                        failedSurfaces.Add((pointSurfaceSource.Name, ex.Message));
                    }
                }
            }

            SurfaceDataSourceItem[] surfaceDataSurfaceSources = settings.SelectedItems?.Where(x => x.IsSurfaceData).ToArray();
            if (surfaceDataSurfaceSources != null && surfaceDataSurfaceSources.Length > 0)
            {
                foreach (SurfaceDataSourceItem selectedSurface in surfaceDataSurfaceSources)
                {
                    try
                    {
                        // Surface names are matched ignoring case. A missing surface is recorded
                        // as a failure instead of stopping the remaining imports.
                        var surfaceDataSource = landDoc.Surfaces.FirstOrDefault(x => string.Equals(x.name, selectedSurface.Name, StringComparison.OrdinalIgnoreCase))
                            ?? throw new Exception("The surface is not available in the LandXML file");

                        // CreateToposolid opens and commits its own transaction, so each surface
                        // succeeds or fails independently.
                        CreateToposolid(uiApplication.ActiveUIDocument.Document, surfaceDataSource, settings, unitConvertFunc, toposolidType, level);

                        createdSurfaces.Add(surfaceDataSource.name);
                    }
                    catch (Exception ex)
                    {
                        failedSurfaces.Add((selectedSurface.Name, ex.Message));
                    }
                }
            }

            // The dialog uses the warning icon as soon as any source failed, even if others
            // succeeded.
            if (createdSurfaces.Count > 0 || failedSurfaces.Count > 0)
            {
                _ = MessageBox.Show(CombineMessage(createdSurfaces, failedSurfaces), 
                    "Import Surfaces", 
                    MessageBoxButton.OK, 
                    failedSurfaces.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Builds one toposolid from a LandXML surface in stages. It converts the surface points,
        /// reads breaklines and boundaries into point lists and curve loops, and creates the
        /// toposolid with or without outer boundaries. It then cuts void openings and adds
        /// breakline split lines and boundary vertices through the slab shape editor. Errors before
        /// the transaction propagate to CreateSurfaces.
        /// </summary>
        private void CreateToposolid(Autodesk.Revit.DB.Document document, ZENBERA.LandXML.Models.Surface surfaceDataSource, SurfaceFromLandXMLSettings settings, Func<double, double> unitConvertFunc, ToposolidType toposolidType, Level level)
        {
            // These transformed points are the surface vertices. The boundary code also uses them
            // as the lookup set for elevations.
            var surfacePoints = surfaceDataSource.Definition.Pnts.Select(p => new XYZ(unitConvertFunc(p.X), unitConvertFunc(p.Y), unitConvertFunc(p.Z)))
                                                                 .Select(p => pointTransform.OfPoint(p))
                                                                 .ToArray();
            // Hashing with the shared comparer means boundary vertices and surface points that
            // coincide are kept once.
            var allPoints = new HashSet<XYZ>(this.XYZEqualOnPlan);

            // Each entry is one breakline's ordered vertices, later joined into split lines.
            var extPoints = new List<IList<XYZ>>();

            var boundaries = new List<CurveLoop>();
            var voidBoundaries = new List<CurveLoop>();

            if (surfaceDataSource.SourceData != null)
            {
                foreach (Breakline item in surfaceDataSource.SourceData.Breaklines)
                {
                    if (item != null)
                    {
                        if (item.PntList3D?.Points?.Count > 0)
                        {
                            // Duplicates are removed in file coordinates after unit conversion,
                            // before the transform is applied.
                            var points = item.PntList3D.Points.Select(p => new XYZ(unitConvertFunc(p.X), unitConvertFunc(p.Y), unitConvertFunc(p.Z)))
                                                              .Distinct(this.XYZEqualOnPlan)
                                                              .Select(p => pointTransform.OfPoint(p))
                                                              .ToArray();

                            extPoints.Add(points);
                        }
                    }

                }

                foreach (Boundary boundary in surfaceDataSource.SourceData.Boundaries)
                {
                    if (boundary.PntList3D != null)
                    {
                        // Void boundary vertices keep their own elevation. For other boundaries, a
                        // vertex with Z exactly 0 takes the Z of the nearest surface point in
                        // plan. For example, a vertex at (10, 20, 0) gets the height of the
                        // surface point closest to (10, 20).
                        var points = boundary.PntList3D.Points.Select(p => new XYZ(unitConvertFunc(p.X), unitConvertFunc(p.Y), unitConvertFunc(p.Z)))
                                                              .Select
                                                              (
                                                                p =>
                                                                {
                                                                    var result = pointTransform.OfPoint(p);
                                                                    if (boundary.bndType == surfBndType.Void)
                                                                    {
                                                                        return result;
                                                                    }

                                                                    if (p.Z != 0)
                                                                    {
                                                                        return result;
                                                                    }

                                                                    return result.ChangeElevation(GetClosestPoint(result, surfacePoints).Z);
                                                                }
                                                              ).ToArray();
                        if (points.Length > 0)
                        {
                            // Thins the vertices and closes the ring, so the last entry repeats
                            // the first.
                            List<XYZ> validPoints = GetPointsWithValidSpacing(points);

                            // The count includes the repeated closing point.
                            if (validPoints.Count > 2)
                            {
                                if (boundary.bndType != surfBndType.Void)
                                {
                                    // Skip(1) drops the first vertex because the closing copy at
                                    // the end stands for it.
                                    foreach (XYZ pnt in validPoints.Skip(1))
                                    {
                                        allPoints.Add(pnt);
                                    }
                                }

                                // Every line is placed at the lowest vertex elevation, so the loop
                                // is flat; the real heights reach the toposolid through allPoints.
                                var elevation = validPoints.Min(x => x.Z);

                                // Count - 1 lines join consecutive entries. With four distinct
                                // vertices plus the closing copy, five entries give four lines,
                                // the last returning to the start.
                                var curveLoop = CurveLoop.Create(Enumerable.Range(0, validPoints.Count - 1)
                                                                           .Select(i => Line.CreateBound(validPoints[i].ChangeElevation(elevation),
                                                                                                         validPoints[i + 1].ChangeElevation(elevation))).ToArray());
                                if (boundary.bndType == surfBndType.Void)
                                {
                                    voidBoundaries.Add(curveLoop);
                                }
                                else
                                {
                                    boundaries.Add(curveLoop);
                                }
                            }

                        }
                    }
                    else if (boundary.PntList2D != null)
                    {
                        // Plan-only boundaries start at Z = 0, so non-void vertices always take
                        // the nearest surface point's Z before flattening.
                        var points = boundary.PntList2D.Points.Select(p => new XYZ(unitConvertFunc(p.X), unitConvertFunc(p.Y), 0))
                                                              .Select
                                                              (
                                                                p =>
                                                                {
                                                                    var result = pointTransform.OfPoint(p);
                                                                    if (boundary.bndType == surfBndType.Void)
                                                                    {
                                                                        return result;
                                                                    }

                                                                    if (p.Z != 0)
                                                                    {
                                                                        return result;
                                                                    }

                                                                    return result.ChangeElevation(GetClosestPoint(result, surfacePoints).Z);
                                                                }
                                                              ).ToArray();

                        if (points.Length > 0)
                        {
                            List<XYZ> validPoints = GetPointsWithValidSpacing(points);

                            if (validPoints.Count > 2)
                            {
                                // Unlike 3D boundaries, these vertices are not added to allPoints,
                                // so they shape only the outline.
                                var elevation = validPoints.Min(x => x.Z);

                                var curveLoop = CurveLoop.Create(Enumerable.Range(0, validPoints.Count - 1)
                                                                           .Select(i => Line.CreateBound(validPoints[i].ChangeElevation(elevation),
                                                                                                         validPoints[i + 1].ChangeElevation(elevation))).ToArray());
                                if (boundary.bndType == surfBndType.Void)
                                {
                                    voidBoundaries.Add(curveLoop);
                                }
                                else
                                {
                                    boundaries.Add(curveLoop);
                                }
                            }
                        }
                    }
                }
            }
            // This snapshot is taken before the surface points are added. It therefore holds only
            // the non-void 3D boundary vertices, which are added again through the slab shape
            // editor below.
            var extraPoint = allPoints.ToArray();

            foreach (XYZ p in surfacePoints)
            {
                allPoints.Add(p);
            }

            // Fewer than three points after merging cannot form a toposolid; the exception is
            // recorded by CreateSurfaces.
            if (allPoints.Count < 3)
            {
                throw new Exception("Surface points must be greater than 3");
            }

            using (var t = new Transaction(document, "Create Topo"))
            {
                FailurePreproccessor.Implement(t);

                t.Start();
                Toposolid topoSolid;

                // Non-void boundaries are passed as the outline; without any, the toposolid extent
                // comes from the points alone.
                if (boundaries.Count > 0)
                {
                    topoSolid = Toposolid.Create(document, boundaries, allPoints.ToArray(), toposolidType!.Id, level!.Id);
                }
                else
                {
                    topoSolid = Toposolid.Create(document, allPoints.ToArray(), toposolidType!.Id, level!.Id);
                }

                if (voidBoundaries.Count > 0)
                {
                    foreach (CurveLoop voidBoundary in voidBoundaries)
                    {
                        var ca = new CurveArray();
                        foreach (Curve item in voidBoundary)
                        {
                            ca.Append(item);
                        }
                        // Each void loop is cut from the toposolid as a separate opening.
                        document.Create.NewOpening(topoSolid, ca, false);
                    }
                }

                SetCommentsParameter(topoSolid, "Imported from surface '" + surfaceDataSource.name + "'");

                // Regenerates so the new element and its openings are current before the slab
                // shape editor is used.
                document.Regenerate();

                SlabShapeEditor sse = topoSolid.GetSlabShapeEditor();
                if (!sse.IsEnabled)
                {
                    sse.Enable();
                }

                // Each breakline adds its vertices and joins consecutive ones with split lines. A
                // failing breakline is skipped without a report, so the rest and the commit still
                // proceed.
                foreach (IList<XYZ> ext1 in extPoints)
                {
                    try
                    {
                        SlabShapeVertex[] vertices = ext1.Select(x => sse.AddPoint(x)).ToArray();
                        for (int i = 0; i < vertices.Length - 1; i++)
                        {
                            sse.AddSplitLine(vertices[i], vertices[i + 1]);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                if (extraPoint.Length > 0)
                {
                    foreach (XYZ item in extraPoint)
                    {
                        sse.AddPoint(item);
                    }

                }

                t.Commit();
            }
        }

        /// <summary>
        /// Finds the point with the smallest plan distance by comparing squared X/Y differences and
        /// ignoring Z. A strict comparison keeps the first of equally close points. With an empty
        /// sequence the input point itself is returned. Example: for (0,0) and candidates (3,4,7)
        /// and (1,1,2), the squared distances are 25 and 2, so (1,1,2) is returned.
        /// </summary>
        private XYZ GetClosestPoint(XYZ pnt, IEnumerable<XYZ> allPoints)
        {
            var minDist = double.MaxValue;
            XYZ closestPoint = null;
            foreach (XYZ p in allPoints)
            {
                var distX = p.X - pnt.X;
                var distY = p.Y - pnt.Y;

                var dist = distX * distX + distY * distY;

                if (dist < minDist)
                {
                    closestPoint = p;
                    minDist = dist;
                }
            }

            return closestPoint ?? pnt;
        }

        /// <summary>
        /// Thins a boundary ring and closes it. A point is kept only if IsTooClose2D rejects it
        /// against the last kept point at 0.0026. Trailing points too close to the first are then
        /// removed, and the first is appended. Example: A, B near A, C, D, A2 near A becomes A, C,
        /// D, A2; A2 is trimmed and A appended, giving A, C, D, A. Callers pass at least one point,
        /// since pnt3ds[0] is read unconditionally.
        /// </summary>
        private static List<XYZ> GetPointsWithValidSpacing(XYZ[] pnt3ds)
        {
            var preferPoints = new List<XYZ>();

            var previousPoint = pnt3ds[0];
            preferPoints.Add(previousPoint);

            for (int i = 1; i < pnt3ds.Length; i++)
            {
                var currPoint = pnt3ds[i];
                if (!currPoint.IsTooClose2D(previousPoint, 0.0026))
                {
                    previousPoint = currPoint;
                    preferPoints.Add(previousPoint);
                }
            }

            while (preferPoints.Count > 0 && (preferPoints[0]).IsTooClose2D(preferPoints[preferPoints.Count - 1], 0.0026))
            {
                preferPoints.RemoveAt(preferPoints.Count - 1);
            }

            preferPoints.Add(preferPoints[0]);

            return preferPoints;
        }

        /// <summary>
        /// Converts the surface's points like CreateToposolid does and adds them to the caller's
        /// set; the set's comparer decides which count as duplicates.
        /// </summary>
        private void GetSurfacePoints(ZENBERA.LandXML.Models.Surface surfaceDataSource, Func<double, double> unitConvertFunc, HashSet<XYZ> allPoints)
        {
            var surfacePoints = surfaceDataSource.Definition.Pnts.Select(p => new XYZ(unitConvertFunc(p.X), unitConvertFunc(p.Y), unitConvertFunc(p.Z)))
                                                                 .Select(p => pointTransform.OfPoint(p))
                                                                 .ToArray();

            if (surfacePoints.Length > 0)
            {
                foreach (XYZ item in surfacePoints)
                {
                    if (!allPoints.Contains(item))
                    {
                        allPoints.Add(item);
                    }
                }
            }
        }

        private XYZ[] GetPointsFromPointGroup(ZENBERA.LandXML.Models.Document landDoc, Func<double, double> unitConvertFunc, SurfaceDataSourceItem selectedPointGroup)
        {
            XYZ[] result = null;

            // "All Points" is a reserved name that takes every point in the file; any other name
            // is looked up among the point groups ignoring case.
            if (selectedPointGroup.Name == "All Points")
            {
                result = landDoc.PointsData.AllPoints.Values.Select(cgPnt => new XYZ(unitConvertFunc(cgPnt.X), unitConvertFunc(cgPnt.Y), unitConvertFunc(cgPnt.Z)))
                                                             .Distinct(this.XYZEqualOnPlan)
                                                             .Select(x => pointTransform.OfPoint(x))
                                                             .ToArray();
            }
            else
            {
                CgPoints cgPointGroup = landDoc.PointsData.PointGroups.FirstOrDefault(x => string.Equals(selectedPointGroup.Name, x.Name, StringComparison.OrdinalIgnoreCase));

                // An unknown group or one without points yields null, which CreateSurfaces reports
                // as too few points.
                result = cgPointGroup?.Points?.Select(cgPnt => new XYZ(unitConvertFunc(cgPnt.X), unitConvertFunc(cgPnt.Y), unitConvertFunc(cgPnt.Z)))
                                             .Distinct(this.XYZEqualOnPlan)
                                             .Select(x => pointTransform.OfPoint(x))
                                             .ToArray();
            }

            return result;
        }

        /// <summary>
        /// Metric units take precedence when both are declared. The returned delegate reads
        /// landDoc's unit on each call and converts a length into Revit internal units.
        /// </summary>
        private static Func<double, double> GetUnitConvertFunction(ZENBERA.LandXML.Models.Document landDoc)
        {
            Func<double, double> unitConvertFunc;

            if (landDoc.Units.Metric != null)
            {
                unitConvertFunc = (x) => ZENBERA.LandXML.Services.UnitUtils.LinearMetricToInternal(x, landDoc.Units.Metric.linearUnit);
            }
            else if (landDoc.Units.Imperial != null)
            {
                unitConvertFunc = (x) => ZENBERA.LandXML.Services.UnitUtils.LinearImperialToInternal(x, landDoc.Units.Imperial.linearUnit);
            }
            else
            {
                throw new Exception("Can not read Unit information from LandXML file");
            }

            return unitConvertFunc;
        }

        private void SetCommentsParameter(Element topo, string value)
        {
            Parameter par = topo.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            // Elements without the instance comments parameter are left unchanged.
            par?.Set(value);
        }

        /// <summary>
        /// Builds the dialog text: a bullet list of created names, then a list of failed names,
        /// each followed by its error message.
        /// </summary>
        private string CombineMessage(List<string> createdSurfaces, List<(string, string)> failedSurfaces)
        {
            var result = new StringBuilder();

            if (createdSurfaces.Count > 0)
            {
                result.AppendLine("Succesfully created topo:");
                foreach (var item in createdSurfaces)
                {
                    result.Append("   • ");
                    result.AppendLine(item);
                }
            }

            if (failedSurfaces.Count > 0)
            {
                result.AppendLine("Some surfaces can not be created:");
                foreach (var item in failedSurfaces)
                {
                    result.Append("   • ");
                    result.Append(item.Item1);
                    result.Append(": ");
                    result.AppendLine(item.Item2);
                }
            }

            return result.ToString();
        }
    }
}
