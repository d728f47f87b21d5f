/*
 * Tests LandXML import and export. Write wraps a body in a LandXML 1.2 root inside a temp file,
 * and the reader parses that file. Import then runs the private toposolid step by reflection,
 * after setting a private transform to identity, on a fresh document with one level and one
 * toposolid type. The export cases build a 10 × 20 ft floor with one crease, write it out, and
 * read it back through XML and through the reader. Finally, the exporter is fed hand-made
 * SurfaceData, which checks which points, boundaries and breaklines it drops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Landscape.Common.Triangulation;
using Landscape.Interoperability.LandXML.Models;
using Landscape.Interoperability.LandXML.Services;
using Landscape.Tests.SharedCode;
using Xunit;
using ZENBERA.LandXML.Models;
using ZENBERA.LandXML.Services;
using Document = Autodesk.Revit.DB.Document;

namespace Landscape.Tests.LandXMLShadow
{
    public class LandXMLTests
    {
        /// <summary>
        /// Metres per foot. Expected positions multiply by it to give metres, or divide by it to
        /// give internal feet.
        /// </summary>
        private const double M = 0.3048;

        private static string Write(string body)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "<LandXML xmlns=\"http://www.landxml.org/schema/LandXML-1.2\" version=\"1.2\">" + body + "</LandXML>");
            return path;
        }

        /// <summary>
        /// Reaches private members of SurfaceFromLandXMLService. The exception thrown inside is
        /// rethrown so that tests can assert on its type and message.
        /// </summary>
        private static object Call(object target, string name, params object[] args)
        {
            try { return typeof(SurfaceFromLandXMLService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>
        /// The unit function maps file lengths to feet. For example, with metres, 1 gives 1/0.3048
        /// ≈ 3.2808.
        /// </summary>
        private static Func<double, double> Units(ZENBERA.LandXML.Models.Document landDoc) => (Func<double, double>)Call(null, "GetUnitConvertFunction", landDoc);

        /// <summary>
        /// The import's own surface step, on a document with one toposolid type and one level.
        /// </summary>
        private static Toposolid Import(ZENBERA.LandXML.Models.Surface surface, Func<double, double> units, out Document doc)
        {
            doc = new Application().NewDocument();
            Level level; ToposolidType type;
            using (var t = new Transaction(doc, "t"))
            {
                t.Start();
                level = Level.Create(doc, 0);
                type = doc.AddElement(new ToposolidType("T", 1));
                t.Commit();
            }
            var service = new SurfaceFromLandXMLService(new LandXMLReaderService(), null);
            // The service normally sets this transform itself, so identity is set here to keep the
            // imported points in file coordinates.
            typeof(SurfaceFromLandXMLService).GetField("pointTransform", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, Transform.Identity);
            // A null target is not used: the instance call needs the service holding the transform
            // set just above.
            Call(service, "CreateToposolid", doc, surface, new SurfaceFromLandXMLSettings(), units, type, level);
            return new FilteredElementCollector(doc).OfClass(typeof(Toposolid)).Cast<Toposolid>().Single();
        }

        [Fact]
        public void A_LandXML_surface_becomes_a_toposolid_with_its_outer_boundary_void_and_breakline()
        {
            var landDoc = new LandXMLReaderService().ReadLandXML(Write(
                "<Units><Metric linearUnit=\"meter\"/></Units>" +
                "<CgPoints><CgPoint name=\"1\">0 0 1</CgPoint><CgPoint name=\"2\">0 3 1</CgPoint><CgPoint name=\"3\">3 0 1</CgPoint>" +
                "<CgPoints name=\"G1\"><CgPoint pntRef=\"1\"/><CgPoint pntRef=\"2\"/><CgPoint pntRef=\"3\"/></CgPoints></CgPoints>" +
                "<Surfaces><Surface name=\"EG\"><SourceData>" +
                "<Boundaries><Boundary bndType=\"outer\"><PntList2D>0 0 0 30 30 30 30 0</PntList2D></Boundary>" +
                "<Boundary bndType=\"void\"><PntList3D>10 10 0 10 20 0 20 20 0 20 10 0</PntList3D></Boundary></Boundaries>" +
                "<Breaklines><Breakline><PntList3D>5 2 11 5 15 11 5 28 11</PntList3D></Breakline><Breakline><PntList2D>1 1 2 2</PntList2D></Breakline></Breaklines>" +
                "</SourceData><Definition surfType=\"TIN\"><Pnts><P id=\"1\">0 0 10</P><P id=\"2\">0 30 11</P><P id=\"3\">30 30 12</P><P id=\"4\">30 0 13</P></Pnts></Definition></Surface></Surfaces>"));

            // The nested CgPoints group G1 resolves its three pntRef entries to the points
            // declared before it.
            Assert.Equal(3, landDoc.PointsData.PointGroups.Single(g => g.Name == "G1").Points.Count);
            var surface = landDoc.Surfaces.Single();
            Assert.Equal(new[] { surfBndType.Outer, surfBndType.Void }, surface.SourceData.Boundaries.Select(b => b.bndType).ToArray());
            // The second breakline is given as PntList2D, so its 3D list stays empty.
            Assert.Null(surface.SourceData.Breaklines[1].PntList3D);

            var topo = Import(surface, Units(landDoc), out var doc);

            // Only the outer boundary becomes the sketch profile, giving one loop. The void is
            // modelled as a separate Opening, as the next check shows.
            Assert.Equal(1, ((Sketch)doc.GetElement(topo.SketchId)).Profile.Size);
            Assert.Equal("Imported from surface 'EG'", topo.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Opening)));
            var editor = topo.GetSlabShapeEditor();
            // X is the easting, the second value: the point "0 30 11" lies at x = 30 m.
            Assert.Contains(editor.SlabShapeVertices.Cast<SlabShapeVertex>(), v => v.Position.IsAlmostEqualTo(new XYZ(30 / M, 0, 11 / M), 1e-6));
            // The 3D breakline has northing 5 at all three points, so it gives two user-drawn
            // creases lying along y = 5 m. The 2D breakline at y 1..2 does not match.
            Assert.Equal(2, editor.SlabShapeCreases.Cast<SlabShapeCrease>().Count(c => c.CreaseType == SlabShapeCreaseType.UserDrawn
                && Math.Abs(c.Curve.GetEndPoint(0).Y - 5 / M) < 1e-6 && Math.Abs(c.Curve.GetEndPoint(1).Y - 5 / M) < 1e-6));
        }

        [Fact]
        public void Units_are_read_case_insensitively_and_a_file_without_them_is_refused()
        {
            var none = new LandXMLReaderService().ReadLandXML(Write("<Surfaces/>"));
            // A file with no Units element leaves both unit systems and the point data null. The
            // unit function then refuses it with the message below.
            Assert.Null(none.Units.Metric);
            Assert.Null(none.Units.Imperial);
            Assert.Null(none.PointsData);
            Assert.Equal("Can not read Unit information from LandXML file", Assert.ThrowsAny<Exception>(() => Units(none)).Message);

            var unknownMetric = new LandXMLReaderService().ReadLandXML(Write("<Units><Metric linearUnit=\"yard\"/><Imperial linearUnit=\"USSurveyFoot\"/></Units>"));
            // An unknown metric unit falls through to the imperial US survey foot, 1200/3937 m.
            // Divided by 0.3048, that gives the expected feet.
            Assert.Equal(1200 / 3937.0 / M, Units(unknownMetric)(1), 12);
            // "Millimeter" is read despite its capital letter, and 1 mm converts to 1/0.3048/1000
            // ft.
            Assert.Equal(1 / M / 1000, Units(new LandXMLReaderService().ReadLandXML(Write("<Units><Metric linearUnit=\"Millimeter\"/></Units>")))(1), 12);
        }

        [Fact]
        public void A_surface_with_fewer_than_three_plan_points_is_refused()
        {
            var landDoc = new LandXMLReaderService().ReadLandXML(Write(
                "<Units><Metric linearUnit=\"meter\"/></Units><Surfaces><Surface name=\"S\"><Definition><Pnts><P>0 0 1</P><P>0 0 2</P><P>5 5 1</P></Pnts></Definition></Surface></Surfaces>"));
            // Three points are given, but two of them share the plan position 0,0. Only two
            // distinct plan points remain, so the import is refused.
            Assert.Equal("Surface points must be greater than 3", Assert.ThrowsAny<Exception>(() => Import(landDoc.Surfaces[0], Units(landDoc), out _)).Message);
        }

        private static (Document doc, Floor floor) Floor10x20WithCrease()
        {
            var doc = new Application().NewDocument();
            using var t = new Transaction(doc, "t");
            t.Start();
            var floor = Floor.Create(doc, new List<CurveLoop> { CurveLoop.Create(Shapes.Rectangle(0, 0, 10, 20)) }, doc.AddElement(new FloorType("F", 1)).Id, Level.Create(doc, 0).Id);
            var editor = floor.GetSlabShapeEditor();
            editor.Enable();
            // The crease runs from (2.5, 5.5) to (8, 5.5) ft and becomes the second exported
            // breakline.
            editor.AddSplitLine(editor.AddPoint(new XYZ(2.5, 5.5, 0)), editor.AddPoint(new XYZ(8, 5.5, 0)));
            t.Commit();
            return (doc, floor);
        }

        private static string Export(Floor floor, bool isMeter)
        {
            var path = Path.GetTempFileName();
            new ExportLandXMLService(new LandXMLSurfaceExporter_V1_2()).ExportLandXML(new[] { BaseElementFactory.Create(floor) }, new ExportLandXMLSettings { IsMeter = isMeter, FilePath = path });
            return path;
        }

        [Fact]
        public void A_floor_exports_as_a_LandXML_surface_the_reader_reads_back()
        {
            var (_, floor) = Floor10x20WithCrease();
            var path = Export(floor, true);

            // The file writes "N E Z": Y first.
            var file = XDocument.Load(path);
            // SourceData must come before the surface's other children.
            Assert.Equal("SourceData", file.Descendants().Single(x => x.Name.LocalName == "Surface").Elements().First().Name.LocalName);
            // The corner at x 10 ft, y 20 ft appears as "20·M 10·M", with the northing first.
            Assert.Contains(file.Descendants().Where(x => x.Name.LocalName == "P"), p => p.Value.Split(' ').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).Zip(new[] { 20 * M, 10 * M }, (a, b) => Math.Abs(a - b) < 1e-9).All(x => x));

            var landDoc = new LandXMLReaderService().ReadLandXML(path);
            Assert.Equal(metLinear.meter, landDoc.Units.Metric.linearUnit);
            var surface = landDoc.Surfaces.Single();
            // The surface name joins the floor name and its UniqueId.
            Assert.Equal(floor.Name + "-" + floor.UniqueId, surface.name);
            var corners = new[] { (0.0, 0.0), (0.0, 20.0), (10.0, 20.0), (10.0, 0.0) }.Select(c => new XYZ(c.Item1 * M, c.Item2 * M, 0)).ToList();
            Assert.True(corners.All(c => surface.Definition.Pnts.Any(p => new XYZ(p.X, p.Y, p.Z).IsAlmostEqualTo(c, 1e-9))));
            var boundary = surface.SourceData.Boundaries.Single();
            Assert.Equal(surfBndType.Outer, boundary.bndType);
            // The outer boundary is closed: four corners plus the first corner repeated.
            Assert.Equal(5, boundary.PntList3D.Points.Count);
            // The first breakline repeats the boundary point for point, in the same order.
            Assert.Equal(boundary.PntList3D.Points.Select(p => (p.X, p.Y, p.Z)), surface.SourceData.Breaklines[0].PntList3D.Points.Select(p => (p.X, p.Y, p.Z)));
            // The crease is written in metres. Rounding to 9 places absorbs the error from the
            // unit conversion.
            Assert.Equal(new[] { (Math.Round(2.5 * M, 9), Math.Round(5.5 * M, 9)), (Math.Round(8 * M, 9), Math.Round(5.5 * M, 9)) }, surface.SourceData.Breaklines[1].PntList3D.Points.Select(p => (Math.Round(p.X, 9), Math.Round(p.Y, 9))));
        }

        [Fact]
        public void A_feet_export_in_a_comma_culture_reads_back_in_feet()
        {
            var (_, floor) = Floor10x20WithCrease();
            var culture = Thread.CurrentThread.CurrentCulture;
            // A comma-decimal culture is set only around the export and restored in finally, so
            // later tests keep their culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            string path;
            try { path = Export(floor, false); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }

            var landDoc = new LandXMLReaderService().ReadLandXML(path);
            Assert.Null(landDoc.Units.Metric);
            Assert.Equal(impLinear.foot, landDoc.Units.Imperial.linearUnit);
            // The read-back values are exact feet, so the file used a point as its decimal
            // separator, not the culture's comma.
            Assert.Contains(landDoc.Surfaces.Single().SourceData.Breaklines[1].PntList3D.Points, p => p.X == 2.5 && p.Y == 5.5);
        }

        [Fact]
        public void The_exporter_numbers_only_full_points_and_checks_the_boundary_dimension()
        {
            // The surface named "none" has no points and is left out of the document entirely.
            var xml = new LandXMLSurfaceExporter_V1_2().Export("p", true, new[]
            {
                new SurfaceData { SurfaceName = "none" },
                new SurfaceData
                {
                    SurfaceName = "s", Points = new[] { new double[] { 1, 2, 3 }, null, new double[] { 1, 2 }, new double[] { 4, 5, 6 } },
                    BreakLines = new[] { new List<double[]> { new double[] { 1, 2, 3 }, new double[] { 4, 5, 6 } } },
                    SurfaceBoundary = new SurfaceBoundary { IsPoint2D = true, BoundaryPoints = new[] { new double[] { 1, 2, 3 }, new double[] { 4, 5, 6 }, new double[] { 7, 8, 9 } } },
                },
            });
            var surface = xml.GetElementsByTagName("Surface").Cast<System.Xml.XmlElement>().Single();
            Assert.Equal("s", surface.GetAttribute("name"));
            // The null point and the two-value point are skipped. The numbering counts only full
            // points, so the ids are 1 and 2 with no gap.
            Assert.Equal(new[] { "1", "2" }, surface.GetElementsByTagName("P").Cast<System.Xml.XmlElement>().Select(p => p.GetAttribute("id")));
            // The boundary claims 2D but holds three values per point, so no Boundaries element is
            // written.
            Assert.Empty(surface.GetElementsByTagName("Boundaries"));
            Assert.Single(surface.GetElementsByTagName("Breakline"));
        }
    }
}
