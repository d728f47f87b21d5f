/*
 * Runs FamilyByBlockServices over blocks in one DWG import of a fresh document and checks which
 * blocks get a family instance, and where each lands, how it is turned, at what height and whether
 * it is mirrored. The constructor builds the shared fixture: a level, one planting family with the
 * types Oak and Pine, and the import. AddBlock and Run each work inside their own transaction. Run
 * returns every family instance in the document, not only new ones, so a test that runs twice
 * calls Clear in between.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using DA.WPF;
using Landscape.CAD.FamilyByBlock.Models;
using Landscape.CAD.FamilyByBlock.Services;
using Xunit;

namespace Landscape.Tests.CAD
{
    public class FamilyByBlockTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test starts from its
        /// own empty document.
        /// </summary>
        private readonly Document doc = new Application().NewDocument();
        private readonly Level level;
        private readonly FamilySymbol oak, pine;
        private readonly ImportInstance import;

        public FamilyByBlockTests()
        {
            using var t = new Transaction(doc, "setup");
            t.Start();
            level = Level.Create(doc, 0);
            var family = doc.AddElement(new Family("Tree", doc.Settings.Categories.get_Item(BuiltInCategory.OST_Planting), FamilyPlacementType.OneLevelBased));
            oak = doc.AddElement(new FamilySymbol(family, "Oak"));
            pine = doc.AddElement(new FamilySymbol(family, "Pine"));
            import = ImportInstance.Create(doc, "site.dwg");
            t.Commit();
        }

        /// <summary>
        /// Rotates about Z first and then sets the origin, so the block turns about its own
        /// insertion point; At(10, 5, 0, π/2) is a quarter turn placed at (10, 5, 0).
        /// </summary>
        private static Transform At(double x, double y, double z = 0, double angle = 0)
        {
            var transform = Transform.CreateRotation(XYZ.BasisZ, angle);
            transform.Origin = new XYZ(x, y, z);
            return transform;
        }

        /// <summary>
        /// Every block holds a unit diagonal line from its insertion point. A block built through
        /// another import is still added to the main import's content, where it carries that other
        /// import's name (see "Trees.02" below).
        /// </summary>
        private void AddBlock(string name, Transform transform, ImportInstance file = null)
        {
            using var t = new Transaction(doc, "block");
            t.Start();
            import.Content.Add((file ?? import).Block(name, transform, Line.CreateBound(XYZ.Zero, new XYZ(1, 1, 0))));
            t.Commit();
        }

        /// <summary>
        /// The level is set on each call, so a settings object reused across runs always targets
        /// the fixture's level.
        /// </summary>
        private FamilyInstance[] Run(FamilyByBlockSettings settings)
        {
            settings.LevelUniqueId = level.UniqueId;
            using var t = new Transaction(doc, "Family by Block");
            t.Start();
            new FamilyByBlockServices(settings, new ProgressInformation(null)).Execute(import);
            t.Commit();
            return new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToArray();
        }

        /// <summary>
        /// Deletes every family instance so that the next Run result holds only what that run
        /// placed.
        /// </summary>
        private void Clear()
        {
            using var t = new Transaction(doc, "clear");
            t.Start();
            doc.Delete(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Select(e => e.Id).ToList());
            t.Commit();
        }

        /// <summary>
        /// Expects a point-based instance; the cast throws for any other location.
        /// </summary>
        private static XYZ Point(FamilyInstance instance) => ((LocationPoint)instance.Location).Point;

        private static FamilyByBlockSettings Items(params BlockItem[] items) => new FamilyByBlockSettings { Items = new ObservableCollection<BlockItem>(items) };

        [Fact]
        public void One_instance_per_block_whose_whole_name_matches_turned_as_the_block()
        {
            AddBlock("Tree01", At(10, 5, 0, Math.PI / 2));
            AddBlock("BigTree01", At(20, 5));
            AddBlock("Bench", At(30, 5));
            ImportInstance bare;
            using (var t = new Transaction(doc, "other file")) { t.Start(); bare = ImportInstance.Create(doc, "Trees"); t.Commit(); }
            AddBlock("02", At(40, 5), bare); // named "Trees.02": no .dwg/.dxf/.dgn, so not a block

            // The pattern must match the whole name: "Tree*" takes Tree01 but not BigTree01, Bench
            // or the non-DWG block, and IsRotate carries the block's quarter turn over to the
            // instance.
            var placed = Run(Items(new BlockItem { BlockName = "Tree*", FamilySymbol = oak, IsRotate = true }));

            var instance = Assert.Single(placed);
            Assert.Equal(oak.Id, instance.Symbol.Id);
            Assert.True(Point(instance).IsAlmostEqualTo(new XYZ(10, 5, 0)));
            Assert.Equal(Math.PI / 2, ((LocationPoint)instance.Location).Rotation, 9);
        }

        [Fact]
        public void A_block_placed_by_an_earlier_item_is_skipped_by_later_ones_and_a_question_mark_is_one_character()
        {
            AddBlock("Tree01", At(10, 0));
            AddBlock("Tree123", At(20, 0));

            // "Tree??" matches Tree01 (two characters) but not Tree123 (three). "Tree*" matches
            // both, yet Tree01 is already taken, so Pine lands only at x = 20.
            var placed = Run(Items(new BlockItem { BlockName = "Tree??", FamilySymbol = oak }, new BlockItem { BlockName = "Tree*", FamilySymbol = pine }));

            Assert.Equal(new[] { ("Oak", 10.0), ("Pine", 20.0) }, placed.Select(i => (i.Symbol.Name, Point(i).X)).OrderBy(p => p.Item2));
        }

        [Fact]
        public void Correction_turns_with_the_block_unless_locations_are_fixed_which_recentres_far_insertion_points()
        {
            AddBlock("Tree01", At(10, 5, 0, Math.PI / 2));
            using (var t = new Transaction(doc, "far")) { t.Start(); import.Content.Add(import.Block("Far", At(0, 0), Line.CreateBound(new XYZ(100, 100, 0), new XYZ(101, 101, 0)))); t.Commit(); }
            // The correction is given in the block's frame. For Tree01, turned π/2, CorrectionX =
            // 1 moves the point by +1 in Y, giving (10, 6, 0). For Far, which is not turned, it
            // gives (1, 0, 0).
            var item = new BlockItem { BlockName = "*", FamilySymbol = oak, CorrectionX = 1 };

            var corrected = Run(Items(item));
            Assert.Contains(corrected, i => Point(i).IsAlmostEqualTo(new XYZ(10, 6, 0)));
            Assert.Contains(corrected, i => Point(i).IsAlmostEqualTo(new XYZ(1, 0, 0)));

            Clear();
            var settings = Items(item);
            // Fixing locations drops the correction. Tree01 stays at its insertion point, while
            // Far, whose line lies far from its insertion point, moves to the middle of that line:
            // (100.5, 100.5, 0).
            settings.IsFixingBlockLocation = true;
            var fixedPlaced = Run(settings);
            Assert.Contains(fixedPlaced, i => Point(i).IsAlmostEqualTo(new XYZ(10, 5, 0)));
            Assert.Contains(fixedPlaced, i => Point(i).IsAlmostEqualTo(new XYZ(100.5, 100.5, 0)));
        }

        [Fact]
        public void Fixed_elevation_wins_over_the_block_elevation_which_is_taken_alone()
        {
            AddBlock("Tree01", At(10, 5, 3));
            var settings = Items(new BlockItem { BlockName = "Tree01", FamilySymbol = oak });
            settings.IsAssignElevation = true;
            // Z comes from the block's insertion point, here 3.
            settings.IsElevationFromBlock = true;
            Assert.Equal(3, Point(Run(settings).Single()).Z, 9);

            Clear();
            // A fixed elevation of 7 over the internal base point replaces the block's 3.
            settings.IsFixedElevation = true;
            settings.ElevationType = Common.BasePointTypeEnum.Internal;
            settings.FixedElevation = 7;
            Assert.Equal(7, Point(Run(settings).Single()).Z, 9);
        }

        [Fact]
        public void A_mirrored_block_leaves_only_the_mirrored_copy_and_a_missing_type_ends_the_run()
        {
            var mirrored = At(10, 5);
            // Negating BasisX makes the transform a reflection, so the block is mirrored.
            mirrored.BasisX = mirrored.BasisX.Negate();
            AddBlock("Tree01", mirrored);

            var instance = Assert.Single(Run(Items(new BlockItem { BlockName = "Tree01", FamilySymbol = oak, IsRotate = true })));
            Assert.True(instance.GetTotalTransform().HasReflection);
            Assert.True(Point(instance).IsAlmostEqualTo(new XYZ(10, 5, 0)));

            // An item whose type GUID matches no type is not skipped: the run ends with a
            // NullReferenceException.
            Assert.Throws<NullReferenceException>(() => Run(Items(new BlockItem { BlockName = "Tree01", FamilySymbolGUID = "gone" })));
        }
    }
}
