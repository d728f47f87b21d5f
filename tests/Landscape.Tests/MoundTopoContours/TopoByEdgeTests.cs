/*
 * Tests the tool that builds or edits a topography surface from picked curves and points, and the
 * updater that follows the floor edges those curves came from. NewDocument gives each test its own
 * document and UI application. Service wires TopoByEdgeServices to a transient graphics manager
 * with display turned off, and it can wrap an existing surface. The updater test stores edge data
 * on a floor as XData and then runs the updater by hand on that floor.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Services.PointFromCurve;
using Landscape.Tests.SharedCode;
using Landscape.TopoByEdge;
using Xunit;
using ZENBERA.Revit.TransientGraphics;

namespace Landscape.Tests.MoundTopoContours
{
    // The external-event queue is process-wide: its users don't run side by side.
    [Collection("ExternalEvent")]
    public class TopoByEdgeTests
    {
        private static (Document doc, UIApplication uiapp) NewDocument()
        {
            var application = new Application();
            var doc = application.NewDocument();
            return (doc, new UIApplication(application) { ActiveUIDocument = new UIDocument(doc), ActiveAddInId = new AddInId(System.Guid.NewGuid()) });
        }

        /// <summary>
        /// With topo left null the service starts a new surface; passing one makes Execute edit the
        /// points of that surface.
        /// </summary>
        private static TopoByEdgeServices Service(Document doc, UIApplication uiapp, TopographySurface topo = null)
            => new TopoByEdgeServices(doc, new TransientGraphicsManager(uiapp, new ActiveUIViewTracker(uiapp), new TransientGraphicsDisplayOptions(false)), topo);

        /// <summary>
        /// Single() requires that exactly one surface exists in the document.
        /// </summary>
        private static List<XYZ> Points(Document doc) => doc.Elements.OfType<TopographySurface>().Single().GetPoints().ToList();

        [Fact]
        public void Picked_lines_make_a_surface_once_they_span_an_area_and_a_picked_point_moves_a_surface_point()
        {
            var (doc, uiapp) = NewDocument();
            var service = Service(doc, uiapp);
            // LineSpacing 3 places points along a picked line every 3 units.
            var options = new TopoByEdgeSettings { Settings = new PointFromCurveSettings { IsAddPointOnLine = true, LineSpacing = 3 } };

            // A single line is collinear and spans no area, so no surface exists yet.
            service.Execute(options, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)), "a");
            Assert.Empty(doc.Elements.OfType<TopographySurface>());

            // The second line, at y=10 and z=1, gives points that span an area; the new surface is
            // expected to hold ten points from both lines.
            service.Execute(options, Line.CreateBound(new XYZ(0, 10, 1), new XYZ(10, 10, 1)), "b");
            Assert.Equal(10, Points(doc).Count);

            // A picked point replaces the surface point at the same plan position, so the count
            // stays at ten and (3,0,0) becomes (3,0,5).
            service.Execute(options, new XYZ(3, 0, 5));
            Assert.Equal(10, Points(doc).Count);
            Assert.Contains(Points(doc), p => p.IsAlmostEqualTo(new XYZ(3, 0, 5)));
            Assert.DoesNotContain(Points(doc), p => p.IsAlmostEqualTo(new XYZ(3, 0, 0)));
        }

        [Fact]
        public void A_curve_over_a_surface_lifts_the_points_under_it_by_the_offset_and_an_arc_adds_points_between_its_ends()
        {
            var (doc, uiapp) = NewDocument();
            TopographySurface topo;
            using (var t = new Transaction(doc, "topo"))
            {
                t.Start();
                // The point (5, 0.01, 0) sits 0.01 off the edge y=0, yet it is still expected to
                // count as under the line.
                topo = TopographySurface.Create(doc, new[] { new XYZ(0, 0, 0), new XYZ(10, 0, 0), new XYZ(5, 0.01, 0), new XYZ(0, 10, 0), new XYZ(10, 10, 0) });
                t.Commit();
            }
            var service = Service(doc, uiapp, topo);
            var options = new TopoByEdgeSettings { Settings = new PointFromCurveSettings { VerticalOffset = 0.5, IsAddPointOnCurve = true } };

            // The line at z=2 along y=0 lifts the three points under it to 2 + 0.5 = 2.5 and adds
            // none, so the count stays at five.
            service.Execute(options, Line.CreateBound(new XYZ(0, 0, 2), new XYZ(10, 0, 2)), "line");
            Assert.Equal(5, Points(doc).Count);
            foreach (var p in new[] { new XYZ(0, 0, 2.5), new XYZ(10, 0, 2.5), new XYZ(5, 0.01, 2.5) })
                Assert.Contains(Points(doc), x => x.IsAlmostEqualTo(p));

            // The arc bulges to y=15 from ends at y=10; the points added between its ends lie at
            // y>10 and all take 1 + 0.5 = 1.5.
            service.Execute(options, Arc.Create(new XYZ(0, 10, 1), new XYZ(10, 10, 1), new XYZ(5, 15, 1)), "arc");
            Assert.True(Points(doc).Count > 5);
            Assert.Contains(Points(doc), x => x.IsAlmostEqualTo(new XYZ(0, 10, 1.5)));
            Assert.All(Points(doc).Where(x => x.Y > 10), x => Assert.Equal(1.5, x.Z, 9));
        }

        [Fact]
        public void The_updater_replaces_the_points_of_a_moved_edge_and_forgets_a_deleted_surface()
        {
            var (doc, uiapp) = NewDocument();
            Floor floor;
            TopographySurface topo;
            // Spacing 2.5 along the 10 long edge yields the five points at x = 0, 2.5, 5, 7.5 and
            // 10.
            var settings = new PointFromCurveSettings { IsAddPointOnLine = true, LineSpacing = 2.5 };
            var oldEdge = Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0));
            using (var t = new Transaction(doc, "setup"))
            {
                t.Start();
                var type = doc.AddElement(new FloorType("F", 1));
                // The floor runs from y=1 to y=11 on a level at 2, so its edge along y=1 lies 1
                // away from the stored edge at y=0.
                floor = Floor.Create(doc, new List<CurveLoop> { CurveLoop.Create(Shapes.Rectangle(0, 1, 10, 11)) }, type.Id, Level.Create(doc, 2).Id);
                // The surface holds the old edge's five points plus two at y=−10, seven in total.
                topo = TopographySurface.Create(doc, PointFromCurveService.GetPoints(oldEdge, settings).Concat(new[] { new XYZ(0, -10, 0), new XYZ(10, -10, 0) }).ToList());
                // The floor's edge now lies at y=1, while the stored curve is where it was.
                var edge = floor.get_Geometry(new Options { ComputeReferences = true }).OfType<Solid>().Single().Edges.Cast<Edge>()
                    .First(e => e.AsCurve() is Line l && l.GetEndPoint(0).Y == 1 && l.GetEndPoint(1).Y == 1 && l.GetEndPoint(0).Z == 2);
                // The record ties the surface to the old curve and to the floor edge's stable
                // reference, with no picked point and the same settings.
                var xdata = new TopoByEdgeUpdaterXData();
                xdata.Add(topo.UniqueId, oldEdge, edge.Reference.ConvertToStableRepresentation(doc), null, settings);
                floor.SetXData(xdata, TopoByEdgeUpdaterXData.GetJsonSetting());
                t.Commit();
            }
            var updater = new TopoByEdgeUpdater(uiapp);

            // The updater is expected to swap the old points for five new ones along the moved
            // edge, at y=1 and z=2, and to keep the count at seven.
            updater.Execute(new UpdaterData(doc, new[] { floor.Id }));

            var points = topo.GetPoints();
            Assert.Equal(7, points.Count);
            Assert.Equal(5, points.Count(p => p.Y == 1 && p.Z == 2));
            Assert.DoesNotContain(points, p => p.Y == 0);
            // The stored curve is expected to be rewritten to the new edge at y=1.
            var stored = floor.GetXData<TopoByEdgeUpdaterXData>(TopoByEdgeUpdaterXData.GetJsonSetting()).Topo_Settings[topo.UniqueId].Values.Single().Key;
            Assert.Equal(1, stored.GetEndPoint(0).Y, 9);

            using (var t = new Transaction(doc, "delete"))
            {
                t.Start();
                doc.Delete(topo.Id);
                t.Commit();
            }
            // Once its surface is deleted, the floor's whole record is expected to be removed.
            updater.Execute(new UpdaterData(doc, new[] { floor.Id }));
            Assert.Null(floor.GetXData<TopoByEdgeUpdaterXData>(TopoByEdgeUpdaterXData.GetJsonSetting()));
        }

        [Fact]
        public void Storing_an_edge_again_replaces_its_setting_for_the_same_point_or_its_curve_setting()
        {
            var xdata = new TopoByEdgeUpdaterXData();
            var edge = Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0));
            // The same point is stored twice and no point twice; each repeat replaces the earlier
            // entry for that edge, which leaves one entry for (5,0,0) and one for the curve
            // itself.
            foreach (var point in new[] { new XYZ(5, 0, 0), new XYZ(5, 0, 0), null, null })
                xdata.Add("topo", edge, "edge", point, new PointFromCurveSettings());

            Assert.Equal(2, xdata.Topo_Settings["topo"]["edge"].Value.Count);
        }
    }
}
