/*
 * Checks InfillSlabCreationService, which fills a host floor's openings with new floors, and its
 * update pass. Host builds a 20 x 20 floor with optional hole loops in a fresh document, Cut adds
 * an opening element to it, and Create passes the host's inner edge loops to the service.
 * NewFloors finds what the service created by comparing floor ids before and after an action.
 * Results are checked through the InfillSlabXData tag and sorted, rounded slab-shape vertices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Common.Models;
using Landscape.Common.Services;
using Landscape.SubElement.InfillSlab.Models;
using Landscape.SubElement.InfillSlab.Services;
using Landscape.Tests.SharedCode;
using Xunit;

namespace Landscape.Tests.InfillSimplifyMatch
{
    public class InfillSlabTests
    {
        private static Floor Host(params List<Curve>[] holes)
        {
            // Each host gets its own document, so floors from other hosts never show up in
            // NewFloors.
            var doc = new Application().NewDocument();
            using var t = new Transaction(doc, "host");
            t.Start();
            var level = Level.Create(doc, 0);
            var type = doc.AddElement(new FloorType("F", 1));
            // The 0 to 20 rectangle comes first as the outer loop; each hole list follows as a
            // further loop.
            var loops = new[] { Shapes.Rectangle(0, 0, 20, 20) }.Concat(holes).Select(CurveLoop.Create).ToList();
            var floor = Floor.Create(doc, loops, type.Id, level.Id);
            t.Commit();
            return floor;
        }

        private static Opening Cut(Floor host, List<Curve> profile)
        {
            using var t = new Transaction(host.Document, "opening");
            t.Start();
            var array = new CurveArray();
            profile.ForEach(array.Append);
            var opening = host.Document.Create.NewOpening(host, array, true);
            t.Commit();
            return opening;
        }

        private static List<Floor> NewFloors(Document doc, Action action)
        {
            // Ids are read before the action so only floors made during it are returned; floors
            // deleted during it simply drop out.
            var before = doc.OfType<Floor>().Select(x => x.Id).ToList();
            action();
            return doc.OfType<Floor>().Where(x => !before.Contains(x.Id)).ToList();
        }

        // Fills the host's openings (those with the given areas, or all) with floors of the host's type.
        private static List<Floor> Create(Floor host, double offset, string typeName = null, params double[] areas)
        {
            // Areas are rounded to 6 places before matching, so passing 16 picks a 4 x 4 loop;
            // with no areas every inner loop is used.
            var loops = host.GetInnerEdgeLoopsGroups(null).SelectMany(x => x)
                .Where(x => areas.Length == 0 || areas.Contains(Math.Round(Autodesk.Revit.DB.IFC.ExporterIFCUtils.ComputeAreaOfCurveLoops(new[] { x.CurveLoop2D }), 6))).ToList();
            var type = host.FloorType;
            return NewFloors(host.Document, () => new InfillSlabCreationService().CreateInfillSlab(null, host, loops,
                new InfillSlabCreationSettings { SlabType = new NameAndId<string>(typeName ?? type.Name, typeName == null ? type.UniqueId : "none"), Offset = offset }));
        }

        /// <summary>
        /// Rounding to 6 places and sorting make the comparison independent of vertex order and
        /// float noise.
        /// </summary>
        private static List<(double, double, double)> Vertices(Floor floor) => floor.GetSlabShapeEditor().SlabShapeVertices.Cast<SlabShapeVertex>()
            .Select(x => (Math.Round(x.Position.X, 6), Math.Round(x.Position.Y, 6), Math.Round(x.Position.Z, 6))).OrderBy(x => x).ToList();

        /// <summary>
        /// Lists the four corners of the square from (x0, x0) to (x1, x1) at height z, already in
        /// the order Vertices sorts them.
        /// </summary>
        private static List<(double, double, double)> Square(double x0, double x1, double z) => new[] { (x0, x0, z), (x0, x1, z), (x1, x0, z), (x1, x1, z) }.ToList();

        [Fact]
        public void An_opening_is_filled_by_a_floor_along_its_edges_raised_by_the_offset_and_tagged_with_its_host()
        {
            var host = Host(Shapes.Rectangle(8, 8, 12, 12));

            var infill = Assert.Single(Create(host, 0.1));

            var data = infill.GetXData<InfillSlabXData>();
            Assert.Equal(host.UniqueId, data.HostSlabGuid);
            Assert.Null(data.LinkInsGuid);
            Assert.Equal(4, data.EdgeStableRepresentations.Count);
            // Each corner of the 8 to 12 hole sits at the 0.1 offset.
            Assert.Equal(Square(8, 12, 0.1), Vertices(infill));
        }

        [Fact]
        public void An_island_with_its_own_opening_gives_a_second_floor_and_an_unknown_type_creates_nothing()
        {
            var host = Host(Shapes.Rectangle(2, 2, 18, 18), Shapes.Rectangle(4, 4, 16, 16), Shapes.Rectangle(8, 8, 12, 12));

            // Sorting by top-face edge count puts the 4-edge square first and the 8-edge infill,
            // bounded by the 2 to 18 and 4 to 16 loops, second.
            var infills = Create(host, 0).OrderBy(x => x.GetTopFaceEdges().Count).ToList();

            Assert.Equal(2, infills.Count);
            Assert.Equal(Square(8, 12, 0), Vertices(infills[0]));
            Assert.Equal(8, infills[1].GetXData<InfillSlabXData>().EdgeStableRepresentations.Count);
            // An unknown type throws with this message and adds no floor: the count stays at the
            // host plus two infills.
            Assert.Equal("Can not get selected floor type", Assert.Throws<Exception>(() => Create(host, 0, "unknown")).Message);
            Assert.Equal(3, host.Document.OfType<Floor>().Count());
        }

        [Fact]
        public void An_update_from_all_infill_slabs_rebuilds_the_infill_with_the_new_offset_and_deletes_the_old_one()
        {
            var host = Host(Shapes.Rectangle(8, 8, 12, 12));
            var old = Assert.Single(Create(host, 0.1));
            var doc = host.Document;
            // SelectionService is given a UIApplication whose active document is the host's.
            var uiapp = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };

            List<CeilingAndFloor> invalids = null;
            var infill = Assert.Single(NewFloors(doc, () =>
            {
                var slabs = new SelectionService(uiapp).SelectAllInfillSlab(doc);
                Assert.Same(old, Assert.Single(slabs));
                // Only the offset flag is set, so the rebuilt infill takes 0.3 in place of 0.1.
                invalids = new InfillSlabCreationService().UpdateInfillSlab(slabs, new InfillSlabUpdateSettings { IsUpdateOffset = true, Offset = 0.3 });
            }));

            Assert.Empty(invalids);
            // The old infill is deleted and the returned list of invalid slabs is empty.
            Assert.False(old.IsValidObject);
            Assert.Equal(0.3, infill.GetXData<InfillSlabXData>().Offset);
            Assert.Equal(Square(8, 12, 0.3), Vertices(infill));
        }

        [Fact]
        public void An_update_pairs_a_moved_opening_by_location_and_returns_the_infill_of_a_filled_opening()
        {
            var host = Host();
            // Openings of area 16 and 4 let Create pick each one by area and give each its own
            // offset.
            var big = Cut(host, Shapes.Rectangle(2, 2, 6, 6));
            var small = Cut(host, Shapes.Rectangle(12, 12, 14, 14));
            var infillBig = Assert.Single(Create(host, 0.1, null, 16));
            var infillSmall = Assert.Single(Create(host, 0.2, null, 4));
            var doc = host.Document;
            using (var t = new Transaction(doc, "move"))
            {
                t.Start();
                // Moving the big opening 1 along x shifts it to 3 to 7.
                ElementTransformUtils.MoveElement(doc, big.Id, new XYZ(1, 0, 0));
                t.Commit();
            }

            // Default update settings keep each infill's offset, so sorting by offset puts the big
            // one first.
            var infills = NewFloors(doc, () => Assert.Empty(new InfillSlabCreationService().UpdateInfillSlab(new CeilingAndFloor[] { infillBig, infillSmall }, new InfillSlabUpdateSettings())))
                .OrderBy(x => x.GetXData<InfillSlabXData>().Offset).ToList();

            // The rebuilt big infill follows the moved opening, x 3 to 7 and y 2 to 6 at 0.1, so
            // its opening was paired by location.
            Assert.Equal(new[] { (3.0, 2.0, 0.1), (3, 6, 0.1), (7, 2, 0.1), (7, 6, 0.1) }, Vertices(infills[0]));
            Assert.Equal(Square(12, 14, 0.2), Vertices(infills[1]));

            using (var t = new Transaction(doc, "fill"))
            {
                t.Start();
                // Deleting the small opening leaves its infill with no opening to fill.
                doc.Delete(small.Id);
                t.Commit();
            }
            // The update returns that infill in its list and leaves it in the document rather than
            // deleting it.
            Assert.Same(infills[1], Assert.Single(new InfillSlabCreationService().UpdateInfillSlab(infills.ToArray<CeilingAndFloor>(), new InfillSlabUpdateSettings())));
            Assert.True(infills[1].IsValidObject);
        }
    }
}
