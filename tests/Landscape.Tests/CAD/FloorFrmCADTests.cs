/*
 * Checks that closed loops drawn on layers of a DWG import become floors or toposolids with the
 * expected loops, level, offset and type. FloorFrmCADService reads loops per layer through
 * CADImportInstanceService2 and passes them to ClosedLoopsToSlabService, which can also be driven
 * on its own with ready-made loops. The fixture holds "Level 1", one floor type and the toposolid
 * types A and B. Add puts geometry on a named layer in its own transaction, and LoopCount counts
 * the loops in a slab's sketch profile, one for the boundary plus one for each opening.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using DA.WPF;
using Landscape.CAD.FloorFrmCAD.CADReader;
using Landscape.CAD.FloorFrmCAD.Models;
using Landscape.CAD.FloorFrmCAD.Services;
using Xunit;

namespace Landscape.Tests.CAD
{
    public class FloorFrmCADTests
    {
        /// <summary>
        /// Each test gets a new document, because xUnit makes a new class instance per test.
        /// </summary>
        private readonly Document doc = new Application().NewDocument();
        private readonly Level level;
        private readonly ImportInstance import;

        public FloorFrmCADTests()
        {
            using var t = new Transaction(doc, "setup");
            t.Start();
            level = Level.Create(doc, 0, "Level 1");
            // The only floor type, which the nesting test picks with Single().
            doc.AddElement(new FloorType("Generic 150mm", 0.5));
            doc.AddElement(new ToposolidType("A", 1));
            doc.AddElement(new ToposolidType("B", 1));
            import = ImportInstance.Create(doc, "site.dwg");
            t.Commit();
        }

        /// <summary>
        /// Closed by repeating the first point as a fifth vertex; the square runs from (x0, y0) to
        /// (x0 + size, y0 + size).
        /// </summary>
        private static PolyLine Square(double x0, double y0, double size)
            => new PolyLine(new[] { new XYZ(x0, y0, 0), new XYZ(x0 + size, y0, 0), new XYZ(x0 + size, y0 + size, 0), new XYZ(x0, y0 + size, 0), new XYZ(x0, y0, 0) });

        private static CurveLoop Loop(double x0, double y0, double size) => CurveLoop.Create(SharedCode.Shapes.Rectangle(x0, y0, x0 + size, y0 + size));

        private void Add(string layer, params GeometryObject[] geometry)
        {
            using var t = new Transaction(doc, "draw");
            t.Start();
            import.Content.AddRange(geometry.Select(g => import.OnLayer(g, layer)));
            t.Commit();
        }

        private ProgressInformation Progress() => new ProgressInformation(null);

        /// <summary>
        /// Accepts only a Floor or a Toposolid; the cast throws for any other host.
        /// </summary>
        private static int LoopCount(HostObject slab) => ((Sketch)slab.Document.GetElement(slab is Floor f ? f.SketchId : ((Toposolid)slab).SketchId)).Profile.Size;

        [Fact]
        public void Closed_loops_on_the_layers_become_floors_with_openings_at_the_offset()
        {
            // The 4 ft square sits inside the 10 ft one, so they make one floor with one opening.
            // The two loose lines on TXT close no loop and make nothing.
            Add("PAVE", Square(0, 0, 10), Square(3, 3, 4));
            Add("TXT", Line.CreateBound(new XYZ(20, 0, 0), new XYZ(30, 0, 0)), Line.CreateBound(new XYZ(20, 1, 0), new XYZ(30, 2, 0)));
            var settings = new FloorFrmCADSettings { SelectedSlabType = "Generic 150mm", SelectedLevel = "Level 1", Offset = 0.5, SlabCreationBehaviour = SlabCreationBehaviourEnum.Island };

            var floors = new FloorFrmCADService(new CADImportInstanceService2(null), new ClosedLoopsToSlabService(Progress()), null).CreateFloors(import, settings);

            var floor = Assert.Single(floors);
            Assert.Equal(2, LoopCount(floor));
            Assert.Equal(0.5, floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble());
            Assert.Equal(level.Id, floor.LevelId);
        }

        [Fact]
        public void A_closed_polyline_shorter_than_the_tolerance_is_left_out()
        {
            // The second square's perimeter is only 0.002 ft, so it adds neither an opening nor a
            // floor of its own.
            Add("PAVE", Square(0, 0, 10), Square(20, 20, 0.0005));
            var settings = new FloorFrmCADSettings { SelectedSlabType = "Generic 150mm", SelectedLevel = "Level 1", SlabCreationBehaviour = SlabCreationBehaviourEnum.Island };

            var floors = new FloorFrmCADService(new CADImportInstanceService2(null), new ClosedLoopsToSlabService(Progress()), null).CreateFloors(import, settings);

            Assert.Equal(1, LoopCount(Assert.Single(floors)));
        }

        [Fact]
        public void Each_mode_turns_nested_loops_into_its_own_slabs()
        {
            // The loops are nested 0–30 ⊃ 5–15 ⊃ 8–12 but listed out of order, so each mode must
            // find the nesting itself.
            var loops = new[] { Loop(5, 5, 10), Loop(0, 0, 30), Loop(8, 8, 4) };
            // Loop counts per created slab, in result order. With openings and inner slabs: outer
            // with hole, middle with hole, solid core. AllLoops: three plain slabs. OuterLoopOnly:
            // the outer slab alone. Island: outer with hole, plus the core as an island.
            var expected = new Dictionary<SlabCreationBehaviourEnum, int[]>
            {
                [SlabCreationBehaviourEnum.WithInnerSlabAndOpennings] = new[] { 2, 2, 1 },
                [SlabCreationBehaviourEnum.AllLoops] = new[] { 1, 1, 1 },
                [SlabCreationBehaviourEnum.OuterLoopOnly] = new[] { 1 },
                [SlabCreationBehaviourEnum.Island] = new[] { 2, 1 },
            };
            var type = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<ElementType>().Single();
            foreach (var mode in expected)
            {
                var option = new ClosedLoopsToFloorsOption { CreationBehaviour = mode.Key, SlabType = type, Level = level, LevelOffset = 1 };
                // Built with a null progress and run once per mode in the same document; each call
                // returns only its own floors.
                var floors = new ClosedLoopsToSlabService(null).CreateFloors(doc, loops, option);
                Assert.Equal(mode.Value, floors.Select(LoopCount));
                Assert.All(floors, f => Assert.Equal(1, f.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble()));
            }
        }

        [Fact]
        public void Loose_lines_circles_and_loops_in_nested_blocks_are_found_in_model_coordinates_and_their_layers_are_listed()
        {
            // Four loose lines on one layer join into a single loop.
            Add("LINES", SharedCode.Shapes.Rectangle(0, 0, 10, 10).ToArray());
            // A full arc of radius 2 must close into a loop of area 4π ≈ 12.566.
            Add("CIRCLE", new Arc(new XYZ(50, 0, 0), 2, XYZ.BasisX, XYZ.BasisY, 0, 2 * Math.PI, false));
            using (var t = new Transaction(doc, "block"))
            {
                t.Start();
                // Both translations combine: (0, 100) from Plot and then (100, 0) from Estate move
                // the 5 ft square to span 100–105 in both X and Y.
                var inner = import.Block("Plot", Transform.CreateTranslation(new XYZ(0, 100, 0)), import.OnLayer(Square(0, 0, 5), "PLOT"));
                import.Content.Add(import.Block("Estate", Transform.CreateTranslation(new XYZ(100, 0, 0)), inner));
                t.Commit();
            }

            var loops = new CADImportInstanceService2(null).GetClosedLoopsWithLayer(import, s => true);

            Assert.Single(loops["LINES"]);
            Assert.Equal(Math.PI * 4, Autodesk.Revit.DB.IFC.ExporterIFCUtils.ComputeAreaOfCurveLoops(loops["CIRCLE"]), 6);
            var plot = Assert.Single(loops["PLOT"]);
            Assert.All(plot, c => Assert.InRange(c.GetEndPoint(0).X, 100 - 1e-9, 105 + 1e-9));
            Assert.All(plot, c => Assert.InRange(c.GetEndPoint(0).Y, 100 - 1e-9, 105 + 1e-9));
            // Every layer that holds curves also yields a loop here, so the loop keys match the
            // reader's distinct layer names.
            Assert.Equal(loops.Keys.OrderBy(x => x), new ImportInstanceReader(new[] { import }).GetAllCurves().Select(x => x.Item2).Distinct().OrderBy(x => x));
        }

        [Fact]
        public void Layers_take_the_type_of_the_first_key_matching_their_whole_name_and_unknown_types_or_levels_are_reported()
        {
            Add("MYPAVE-EDGE", Square(0, 0, 10));
            Add("PAVE", Square(20, 0, 10));
            Add("GRASS", Square(40, 0, 10));
            var settings = new FloorFrmCADSettings
            {
                IsCreateToposolid = true, IsSingleSlabType = false, IsSlabTypeByLayer = true, SelectedLevel = "Level 1",
                Layer_SlabTypes = new ObservableCollection<MyPairWPF<string, string>> { new("PAVE", "A"), new("MYPAVE*", "B"), new("*PAVE*", "A"), new("GRASS", "C") },
            };
            var service = new FloorFrmCADService(new CADImportInstanceService2(null), new ClosedLoopsToSlabService(Progress()), Progress());

            var solids = service.CreateToposolids(import, settings);

            // Only the A and B solids come out; each one's smallest X (20 or 0) shows which square
            // it was built from.
            Assert.Equal(new[] { ("A", 20.0), ("B", 0.0) }, solids.Select(s => (doc.GetElement(s.GetTypeId()).Name, ((Sketch)doc.GetElement(s.SketchId)).Profile.Cast<CurveArray>().Single().Cast<Curve>().Min(c => c.GetEndPoint(0).X))).OrderBy(p => p.Name));

            settings.SelectedLevel = "Level 9";
            // Assert.Throws needs exactly System.Exception, so an unknown level is reported with
            // that base type.
            Assert.Throws<Exception>(() => service.CreateToposolids(import, settings));
        }
    }
}
