/*
 * Builds LandXML surface data from Revit elements and writes it to a file. ExportLandXML takes the
 * document from the first element and optionally inverts the shared-coordinate transform. It then
 * calls CreateSurfaceData once per element and hands the results to the injected exporter, which
 * builds the XML. For each element, CreateSurfaceData converts mesh vertices to scaled
 * north/east/elevation triples. It chains boundary edges with
 * BoundarySegment.GroupConnectedSegments and keeps the largest closed chain as the outer boundary,
 * which is also the first breakline. User-drawn slab-shape creases are appended as further
 * breaklines.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Landscape.Common.Triangulation;
using Landscape.FloorByTopo.Services;
using Landscape.Interoperability.LandXML.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Landscape.Interoperability.LandXML.Services
{
    internal class ExportLandXMLService
    {
        /// <summary>
        /// Supplies the XML layout. This service only prepares coordinates and hands them over.
        /// </summary>
        readonly ILandXMLSurfaceExporter exporter;
        public ExportLandXMLService(ILandXMLSurfaceExporter exporter)
        {
            this.exporter = exporter;
        }

        public void ExportLandXML(IEnumerable<IBaseElement> baseElements, ExportLandXMLSettings settings)
        {
            // The document comes only from the first element. An empty sequence, or a first
            // element with no document, returns without writing any file.
            Document doc =  baseElements.FirstOrDefault()?.BaseElement?.Document;
            if (doc == null)
            {
                return;
            }
            XmlDocument xmlDocument = null;
            Transform? internalToSharedTransform = null;
            try
            {
                // Each failure in transform lookup, surface building or XML building is rethrown
                // with a "converting" message. Only the save step gets its own "saving" message.
                internalToSharedTransform = null;
                if (settings.IsSharedCoordinate)
                {
                    // The inverse is applied to every point and crease vertex through
                    // transformPoint in CreateSurfaceData. When shared coordinates are off, the
                    // transform stays null and points keep their internal coordinates.
                    internalToSharedTransform = doc.GetSharedCoordinateTransform().Inverse;
                }
                var surfacesData = baseElements.Select(x => this.CreateSurfaceData(x, internalToSharedTransform, settings.IsMeter)).ToArray();
                // The document path becomes the Project name attribute. The same meter flag
                // chooses the unit element, so it stays consistent with the scaling applied here.
                xmlDocument = exporter.Export(doc.PathName, settings.IsMeter, surfacesData);
            }
            catch (Exception ex)
            {
                throw new Exception("Error when converting data to LandXML: " + ex.Message, ex);
            }
            try
            {
                xmlDocument.Save(settings.FilePath);
            }
            catch (Exception ex)
            {
                throw new Exception("Error when saving data to LandXML: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns null only for a null element. Otherwise the surface always has points and a
        /// name; boundary and breaklines are set only when they can be derived.
        /// </summary>
        SurfaceData? CreateSurfaceData(IBaseElement? baseElement, Transform? internalToSharedTransform, bool isUnitMeter)
        {
            if (baseElement == null)
            {
                return null;
            }
            // Revit internal lengths are feet. In meter mode the factor is the feet-to-meters
            // ratio (0.3048), so a 10 ft elevation is written as 3.048; otherwise values pass
            // through unchanged.
            var unitConversionFactor = isUnitMeter ? UnitUtils.Convert(1, UnitTypeId.Feet, UnitTypeId.Meters) : 1;
            var transformPoint = new Func<XYZ, XYZ>((p) => internalToSharedTransform == null ? p : internalToSharedTransform.OfPoint(p));
            var result = new SurfaceData();
            // Appending the UniqueId keeps surface names distinct when several elements share a
            // name.
            result.SurfaceName = baseElement.BaseElement.Name + "-" + baseElement.BaseElement.UniqueId;
            // Point order follows the mesh vertex order. The exporter later numbers the points
            // from 1 in this same order.
            result.Points = baseElement.MeshInfo.Vertices.Select(x => transformPoint(x.Location)).Select(p => XYZToNEZArray(p, unitConversionFactor)).ToArray();

            // Each boundary edge becomes a segment between its two transformed vertices. The
            // segments are then chained into connected groups, so holes or separate islands form
            // their own groups.
            var boundaryLineGroups = BoundarySegment.GroupConnectedSegments(baseElement.MeshInfo.BoundaryEdges.Select(x =>
                    new BoundarySegment(transformPoint(baseElement.MeshInfo.Vertices[x.StartVertexIndex].Location), transformPoint(baseElement.MeshInfo.Vertices[x.EndVertexIndex].Location))).ToArray());

            List<List<double[]>>? breakLineGroups = null;
            if (boundaryLineGroups.Count > 0)
            {
                List<BoundarySegment>? boundaryLine = null;
                if (boundaryLineGroups.Count == 1)
                {
                    boundaryLine = boundaryLineGroups[0];
                }
                else
                {
                    // With several chains, each is flattened to a plan loop and ranked by area,
                    // and the largest becomes the outer boundary. Chains with fewer than three
                    // segments, or that collapse to two or fewer lines, give a null loop and are
                    // dropped. If every chain is dropped, no boundary is written.
                    boundaryLine = boundaryLineGroups.Select(x => (BoundarySegments: x, CurveLoop: ConnectedCurvesToCurveLoop2D(x))).Where(x => x.CurveLoop != null)
                        .OrderByDescending(x => ExporterIFCUtils.ComputeAreaOfCurveLoops(new[] { x.CurveLoop }))
                        .Select(x => x.BoundarySegments)
                        .FirstOrDefault();
                }
                if (boundaryLine != null)
                {
                    breakLineGroups = new List<List<double[]>>();
                    // Segments within a chain run head to tail, so their start points list the
                    // boundary vertices in order.
                    var bLine = boundaryLine.Select(x => x.StartPoint).Select(x => XYZToNEZArray(x, unitConversionFactor)).ToList();
                    // Repeating the first point closes the ring. For example, a four-segment
                    // square yields five points.
                    bLine.Add(bLine[0]);
                    breakLineGroups.Add(bLine);
                    // The boundary uses 3D points with three values each, which is what the
                    // exporter's boundary check requires when IsPoint2D is false.
                    result.SurfaceBoundary = new SurfaceBoundary() { BoundaryPoints = bLine, BoundaryType = SurfBndType.Outer, EdgeTrim = true, IsPoint2D = false };
                }
            }

            // The slab shape editor is taken from a floor, a footprint roof or a toposolid, tried
            // in that order. Any other element type gets no crease breaklines.
            var slabShapeEditor = (baseElement.BaseElement as Floor)?.GetSlabShapeEditor();
            if (slabShapeEditor == null)
            {
                slabShapeEditor = (baseElement.BaseElement as FootPrintRoof)?.GetSlabShapeEditor();
            }
            if (slabShapeEditor == null)
            {
                slabShapeEditor = (baseElement.BaseElement as Toposolid)?.GetSlabShapeEditor();
            }
            List <List<double[]>> breaklines = new List<List<double[]>>();
            if (breakLineGroups != null && breakLineGroups.Any())
            {
                breaklines.AddRange(breakLineGroups);
            }
            // Only user-drawn creases with at least two end points become breaklines. Each vertex
            // is first moved by the element's own transform, unless that transform is missing or
            // identity. The shared-coordinate transform and the unit factor are then applied. Each
            // crease becomes a separate breakline after the boundary one.
            if (slabShapeEditor?.IsEnabled == true)
            {
                var customBreakLineGroups = slabShapeEditor.SlabShapeCreases
                        .Cast<SlabShapeCrease>().Where(x=>x.CreaseType==SlabShapeCreaseType.UserDrawn)
                        .Where(x=>x.EndPoints?.Size>1)
                        .Select(x => x.EndPoints.Cast<SlabShapeVertex>().Select(v=> baseElement.Transform == null || baseElement.Transform.IsIdentity ? v.Position: baseElement.Transform.OfPoint(v.Position)).Select(p=>transformPoint(p)).Select(p=>XYZToNEZArray(p, unitConversionFactor)).ToList()).ToList();
                if (customBreakLineGroups.Count > 0)
                {
                    breaklines.AddRange(customBreakLineGroups);
                }
            }
            // BreakLines is assigned only when there is at least one line. Otherwise the property
            // keeps its default.
            if(breaklines.Count > 0)
            {
                result.BreakLines = breaklines;
            }
            return result;
        }

        /// <summary>
        /// Swaps X and Y to give northing, easting, elevation order. For example, X=5, Y=2, Z=1
        /// with factor 0.3048 gives [0.6096, 1.524, 0.3048].
        /// </summary>
        double[] XYZToNEZArray(XYZ point, double unitConversionFactor)
        {
            return new double[] { point.Y * unitConversionFactor, point.X * unitConversionFactor, point.Z * unitConversionFactor };
        }
        /// <summary>
        /// Used only to compare chain areas. The returned loop is flat at elevation zero and is
        /// never exported itself.
        /// </summary>
        CurveLoop? ConnectedCurvesToCurveLoop2D(List<BoundarySegment> connectedSegments)
        {
            if (connectedSegments?.Count < 3)
            {
                return null;
            }
            var points = connectedSegments.Select(x => x.StartPoint.ChangeElevation(0)).ToList();
            points.Add(points[0]);
            var lines = new List<Line>();
            var prePoint = points[0];
            for (int i = 1; i < points.Count; i++)
            {
                try
                {
                    // Points too close in plan to the last kept point are skipped, so no
                    // near-zero-length line is passed to Line.CreateBound.
                    if (prePoint.Distance2dToSquared(points[i]) > 6.76e-06)
                    {
                        lines.Add(Line.CreateBound(prePoint, points[i]));
                        prePoint = points[i];
                    }
                }
                catch (System.Exception)
                {
                    throw;
                }
            }
            // A closed loop needs at least three lines. Chains that thin out to two or fewer are
            // treated as unusable.
            if (lines.Count <= 2)
            {
                return null;
            }
            // If the closing point was skipped as too close, the last line ends short of the first
            // point. It is rebuilt to end there, so the loop closes.
            if (!lines[lines.Count - 1].GetEndPoint(1).IsAlmostEqualTo(points[0]))
            {
                lines[lines.Count - 1] = Line.CreateBound(lines[lines.Count - 1].GetEndPoint(0), points[0]);
            }
            var curveLoop = new CurveLoop();
            foreach (var line in lines)
            {
                curveLoop.Append(line);
            }
            return curveLoop;
        }

        /// <summary>
        /// A directed edge whose direction can be flipped in place, which lets
        /// GroupConnectedSegments orient segments head to tail.
        /// </summary>
        class BoundarySegment
        {
            public XYZ StartPoint { get; private set; }
            public XYZ EndPoint { get; private set; }
            public BoundarySegment(XYZ startPoint, XYZ endPoint)
            {
                StartPoint = startPoint;
                EndPoint = endPoint;
            }
            public void Reverse()
            {
                var temp = StartPoint;
                StartPoint = EndPoint;
                EndPoint = temp;
            }

            /// <summary>
            /// Grows one chain at a time from the first remaining segment. A match at either end is
            /// attached to the front or the back and reversed when needed, so that each segment's
            /// end meets the next segment's start. Reversal changes the caller's segment objects.
            /// For example, seed (0,0)→(1,0) and segment (1,1)→(1,0): the seed's end matches the
            /// segment's end, so the segment is reversed to (1,0)→(1,1) and appended. A chain ends
            /// when a full pass attaches nothing.
            /// </summary>
            public static List<List<BoundarySegment>> GroupConnectedSegments(IEnumerable<BoundarySegment> boundarySegments)
            {
                var boundarySegmentsList = boundarySegments.ToList();
                var result = new List<List<BoundarySegment>>();
                while (boundarySegmentsList.Count > 0)
                {
                    var group = new List<BoundarySegment> { boundarySegmentsList[0] };
                    XYZ startPoint = boundarySegmentsList[0].StartPoint;
                    XYZ endPoint = boundarySegmentsList[0].EndPoint;
                    boundarySegmentsList.RemoveAt(0);
                    for (int i = 0; i < boundarySegmentsList.Count; i++)
                    {
                        var segment = boundarySegmentsList[i];
                        bool isConnected = true;
                        if (startPoint.IsAlmostEqualTo(segment.StartPoint))
                        {
                            segment.Reverse();
                            startPoint = segment.StartPoint;
                            group.Insert(0, segment);
                        }
                        else if (startPoint.IsAlmostEqualTo(segment.EndPoint))
                        {
                            startPoint = segment.StartPoint;
                            group.Insert(0, segment);
                        }
                        else if (endPoint.IsAlmostEqualTo(segment.StartPoint))
                        {
                            endPoint = segment.EndPoint;
                            group.Add(segment);
                        }
                        else if (endPoint.IsAlmostEqualTo(segment.EndPoint))
                        {
                            segment.Reverse();
                            endPoint = segment.EndPoint;
                            group.Add(segment);
                        }
                        else
                        {
                            isConnected = false;
                        }
                        if (isConnected)
                        {
                            boundarySegmentsList.RemoveAt(i);
                            // Restarts the scan from index 0, because the new chain end may now
                            // connect to a segment passed over earlier.
                            i = -1;
                        }
                    }
                    result.Add(group);
                }

                return result;
            }
        }
    }
}
