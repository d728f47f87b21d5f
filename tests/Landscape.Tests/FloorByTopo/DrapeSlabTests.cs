/*
 * Checks the slab drape service. Each test builds a floor, a toposurface or a linked floor as the
 * base and drapes a slab onto it through the Drape helper inside one transaction. It then reads
 * back the slab-shape vertex heights, the creases and the drape XData stored on the slab. Settings
 * objects choose the elevation method, the offset and the point options, and the update-settings
 * class rewrites a stored settings object in place for a redrape.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Common;
using Landscape.Common.Triangulation;
using Landscape.FloorByTopo;
using Landscape.FloorByTopo.Services;
using Landscape.Tests.SharedCode;
using Xunit;

namespace Landscape.Tests.FloorByTopo
{
    public class DrapeSlabTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test runs against its own new
        /// document.
        /// </summary>
        private readonly Document doc = new Application().NewDocument();
        private readonly Level level0;

        /// <summary>
        /// Adds a 3D view, level 0 and one floor type; NewFloor picks the first floor type it
        /// finds, which in the main document is this one.
        /// </summary>
        public DrapeSlabTests()
        {
            using var t = new Transaction(doc, "setup");
            t.Start();
            doc.AddElement(new View3D());
            level0 = Level.Create(doc, 0);
            doc.AddElement(new FloorType("F", 1));
            t.Commit();
        }

        private Floor NewFloor(Document document, double x0, double y0, double x1, double y1, Level level)
        {
            // Opens its own transaction, so callers must not hold another one open when calling
            // it.
            using var t = new Transaction(document, "floor");
            t.Start();
            var floorType = new FilteredElementCollector(document).OfClass(typeof(FloorType)).First();
            var floor = Floor.Create(document, new List<CurveLoop> { CurveLoop.Create(Shapes.Rectangle(x0, y0, x1, y1)) }, floorType.Id, level.Id);
            t.Commit();
            return floor;
        }

        // A 4 x 4 slab on level 0 over the middle of a 10 x 10 floor whose top is at 10.
        private (Floor baseFloor, Floor slab) FloorOverFloor()
        {
            Level level10;
            // The level gets its own committed transaction because NewFloor starts another one
            // right after.
            using (var t = new Transaction(doc, "level")) { t.Start(); level10 = Level.Create(doc, 10); t.Commit(); }
            // The slab's 3 to 7 square lies wholly inside the base's 0 to 10 square, so every slab
            // vertex has base beneath it.
            return (NewFloor(doc, 0, 0, 10, 10, level10), NewFloor(doc, 3, 3, 7, 7, level0));
        }

        private void Drape(Element slab, IBaseElement baseElement, DrapeSlabToElementSettings s)
        {
            using var t = new Transaction(doc, "drape");
            t.Start();
            // The base's mesh edges are limited to the slab's bounding box before Execute runs, in
            // the same transaction.
            baseElement.MeshInfo.LimitMeshEdges(new[] { slab.get_BoundingBox(null) });
            new DrapeSlabService().Execute(new[] { SlabShapeElementFactory.Create(slab) }, baseElement, s, null);
            t.Commit();
        }

        /// <summary>
        /// Rounds each vertex Z to 6 places so near-equal heights merge under Distinct; a one-item
        /// result means every vertex sits at that height.
        /// </summary>
        private static List<double> Heights(Element slab)
            => ((Floor)slab).GetSlabShapeEditor().SlabShapeVertices.Cast<SlabShapeVertex>().Select(v => System.Math.Round(v.Position.Z, 6)).Distinct().ToList();

        [Fact]
        public void A_slab_draped_onto_a_floor_takes_its_top_plus_the_offset_and_records_the_base()
        {
            var (baseFloor, slab) = FloorOverFloor();

            // TopToTop with Offset 0.5 over a base top at 10 should put every vertex at 10 + 0.5 =
            // 10.5.
            Drape(slab, BaseElementFactory.Create(baseFloor, null), new DrapeSlabToElementSettings { ElevationMethod = SlabDrapeMethodEnum.TopToTop, Offset = 0.5, IsResetShape = true, IsAddOnBoundary = true });

            Assert.Equal(new[] { 10.5 }, Heights(slab));
            Assert.Equal(baseFloor.UniqueId, slab.GetXData<DrapeSlabToElementXData>().HostUniqueId);
        }

        [Fact]
        public void A_redrape_with_a_changed_offset_finds_the_stored_base_and_stores_the_new_offset()
        {
            var (baseFloor, slab) = FloorOverFloor();
            // No offset is set here, so the first drape sits at the base top of 10.
            Drape(slab, BaseElementFactory.Create(baseFloor, null), new DrapeSlabToElementSettings { ElevationMethod = SlabDrapeMethodEnum.TopToTop });

            var xdata = slab.GetXData<DrapeSlabToElementXData>();
            // Only IsUpdateOffset is set, so UpdateSettings changes just the offset of the stored
            // settings, to 1.
            var settings = new DrapeSlabToElementUpdateSettings { IsUpdateOffset = true, Offset = 1 }.UpdateSettings(xdata.DrapeSettings);
            // The base is looked up again from the HostUniqueId stored by the first drape.
            Drape(slab, BaseElementFactory.Create(doc.GetElement(xdata.HostUniqueId), null), settings);

            // 10 + 1 = 11, and the new offset is written back to the XData.
            Assert.Equal(new[] { 11.0 }, Heights(slab));
            Assert.Equal(1, slab.GetXData<DrapeSlabToElementXData>().DrapeSettings.Offset);
        }

        [Fact]
        public void On_a_sloped_toposurface_bottom_to_top_adds_the_slab_thickness_and_split_lines_follow_its_edges()
        {
            TopographySurface topo;
            using (var t = new Transaction(doc, "topo"))
            {
                t.Start();
                // All five points have z equal to x, so the surface is a plane rising 1 per unit
                // of x, with its middle point at (5, 5, 5).
                topo = TopographySurface.Create(doc, new[] { new XYZ(0, 0, 0), new XYZ(10, 0, 10), new XYZ(10, 10, 10), new XYZ(0, 10, 0), new XYZ(5, 5, 5) });
                t.Commit();
            }
            // Partly outside the toposurface: the corners beyond it get no height.
            var slab = NewFloor(doc, 2, 2, 12, 8, level0);

            // BottomToTop is expected to lift each vertex 1 above the surface, the thickness of
            // the fixture's floor type.
            Drape(slab, BaseElementFactory.Create(topo, null), new DrapeSlabToElementSettings { ElevationMethod = SlabDrapeMethodEnum.BottomToTop, IsAddSplitLine = true, IsAddInside = true });

            var editor = slab.GetSlabShapeEditor();
            var vertices = editor.SlabShapeVertices.Cast<SlabShapeVertex>().Select(v => v.Position).ToList();
            // Surface height at (2, 2) is 2, plus 1 gives 3; the point (5, 5) gives 5 + 1 = 6; the
            // edge point (10, 8) gives 10 + 1 = 11.
            Assert.Contains(vertices, p => p.IsAlmostEqualTo(new XYZ(2, 2, 3)));
            Assert.Contains(vertices, p => p.IsAlmostEqualTo(new XYZ(5, 5, 6)));
            Assert.Contains(vertices, p => p.IsAlmostEqualTo(new XYZ(10, 8, 11)));
            // The corner (12, 2) lies past x = 10, outside the surface, so it stays at level 0.
            Assert.Contains(vertices, p => p.IsAlmostEqualTo(new XYZ(12, 2, 0)));
            // The base edge from the corner (10, 0), outside the slab, to the apex crosses the slab's boundary at (8, 2).
            Assert.Contains(editor.SlabShapeCreases.Cast<SlabShapeCrease>(), c => c.Curve.Distance(new XYZ(8, 2, 9)) < 1e-6 && c.Curve.Distance(new XYZ(5, 5, 6)) < 1e-6);
        }

        [Fact]
        public void A_linked_base_is_draped_onto_where_the_link_places_it_and_the_link_is_recorded()
        {
            // A second document serves as the linked model; its only floor type and its floor on
            // level 2 live there.
            var linkDoc = new Application().NewDocument();
            Level level2;
            using (var t = new Transaction(linkDoc, "link")) { t.Start(); linkDoc.AddElement(new FloorType("F", 1)); level2 = Level.Create(linkDoc, 2); t.Commit(); }
            var baseFloor = NewFloor(linkDoc, 0, 0, 10, 10, level2);
            RevitLinkInstance link;
            using (var t = new Transaction(doc, "link"))
            {
                t.Start();
                // The link shifts the linked model by (20, 0, 3), so its floor covers x 20 to 30
                // with top at 2 + 3 = 5, under the slab at 23 to 27.
                link = doc.AddElement(new RevitLinkInstance(linkDoc) { InstanceTransform = Transform.CreateTranslation(new XYZ(20, 0, 3)) });
                t.Commit();
            }
            var slab = NewFloor(doc, 23, 3, 27, 7, level0);

            Drape(slab, BaseElementFactory.Create(baseFloor, link), new DrapeSlabToElementSettings());

            // Default settings put the slab at the moved top of 5, and the XData records the link
            // instance.
            Assert.Equal(new[] { 5.0 }, Heights(slab));
            Assert.Equal(link.UniqueId, slab.GetXData<DrapeSlabToElementXData>().LinkInsUniqueId);
        }

        [Fact]
        public void An_update_changes_only_what_its_flags_select_and_returns_the_same_settings()
        {
            var settings = new DrapeSlabToElementSettings { Offset = 2, IsResetShape = true, PointSpacingOnCurve = 1 };
            // UpdateSettings returns the same object it was given; with no flag set, the Offset of
            // 5 and IsResetShape of false are ignored.
            Assert.Same(settings, new DrapeSlabToElementUpdateSettings { Offset = 5, IsResetShape = false }.UpdateSettings(settings));
            Assert.Equal((2.0, false, 1.0, false), (settings.Offset, settings.IsResetShape, settings.PointSpacingOnCurve, settings.IsAdditionalPointOnCurve));

            // IsChangeCurvePointSpacing sets the spacing to 3 and turns on the extra points on
            // curves, leaving those on lines off.
            new DrapeSlabToElementUpdateSettings { IsChangeCurvePointSpacing = true, PointSpacingOnCurve = 3 }.UpdateSettings(settings);
            Assert.Equal((3.0, true, false), (settings.PointSpacingOnCurve, settings.IsAdditionalPointOnCurve, settings.IsAdditionalPointOnLine));
        }
    }
}
