/*
 * Tests the slope wall editor, which edits a top and a bottom profile across a chain of walls and
 * writes them back as wall heights, offsets, attachments and cutting voids. All tests share one
 * static host application, but each gets its own document from the constructor. Apply follows the
 * path an edit session takes: it opens a scope in the bootstrapped app and hands it the walls. It
 * then lets the test edit the WallProfilesManager and runs ApplyWallProfileService. Manager builds
 * a manager directly for tests that only edit profiles without applying them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DA.IoC.Revit;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.WallEditor.SlopeWall.Models;
using Landscape.WallEditor.SlopeWall.Services;
using Landscape.WallEditor.SlopeWall.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZENBERA.Revit.ObjectGrips;
using ZENBERA.Revit.TransientGraphics;

namespace Landscape.Tests.SlopeWall
{
    /// <summary>
    /// Walls (0,0)→(10,0)→(10,10), 1 wide, on a level at 0, 10 high, edited through the services
    /// the edit session resolves from its scope.
    /// </summary>
    public class SlopeWallTests
    {
        /// <summary>
        /// An app with no views registered, which is enough for the bootstrapper to build the
        /// services the tests resolve.
        /// </summary>
        public class SlopeWallApp : SMPApp
        {
            protected override void RegisterViews(IServiceCollection services) { }
        }

        /// <summary>
        /// Static, so every test's document comes from the same host, and the constructor replaces
        /// UIHost's active document each time.
        /// </summary>
        private static readonly Application Host = new Application();
        private static readonly UIApplication UIHost = new UIApplication(Host);
        private readonly Document doc = Host.NewDocument();
        private Wall wall1, wall2;

        public SlopeWallTests()
        {
            Run(() =>
            {
                var level = Level.Create(doc, 0);
                doc.ActiveView = doc.AddElement(new ViewPlan());
                wall1 = doc.AddElement(new Wall(Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), level.Id, 10, 1));
                wall2 = doc.AddElement(new Wall(Line.CreateBound(new XYZ(10, 0, 0), new XYZ(10, 10, 0)), level.Id, 10, 1));
            });
            // Set after the walls are committed, so the UI document each test sees already holds
            // them.
            UIHost.ActiveUIDocument = new UIDocument(doc);
        }

        private void Run(Action action)
        {
            using var t = new Transaction(doc, "t");
            t.Start();
            action();
            t.Commit();
        }

        private static double Get(Wall wall, BuiltInParameter parameter) => wall.get_Parameter(parameter).AsDouble();

        /// <summary>
        /// Opens the edit's scope on the walls, sets the mode, edits the profiles and applies them.
        /// </summary>
        private void Apply(ProfileEditModeEnum mode, Action<WallProfilesManager> edit)
        {
            var app = RevitAppBootStrapper<SlopeWallApp>.TryInit(UIHost);
            using (app.NewScope())
            {
                // The scope's wall list is filled before WallProfilesManager is resolved;
                // Manager() shows the manager taking its walls when it is built.
                app.ActiveServiceProvider.GetRequiredService<List<Wall>>().AddRange(new[] { wall1, wall2 });
                var manager = app.ActiveServiceProvider.GetRequiredService<WallProfilesManager>();
                manager.ProfileEditMode = mode;
                edit(manager);
                app.ActiveServiceProvider.GetRequiredService<ApplyWallProfileService>().Apply();
            }
        }

        private WallProfilesManager Manager()
        {
            var tracker = new ActiveUIViewTracker(UIHost);
            // Grips and transient graphics share one view tracker on UIHost, with display turned
            // off.
            return new WallProfilesManager(new List<Wall> { wall1, wall2 }, new GripManager(tracker), new TransientGraphicsManager(UIHost, tracker, new TransientGraphicsDisplayOptions(false)))
                { ProfileEditMode = ProfileEditModeEnum.Both };
        }

        /// <summary>
        /// All family instances in the document, which these tests treat as the void instances.
        /// </summary>
        private List<FamilyInstance> Voids() => new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();

        [Fact]
        public void A_flat_raised_top_sets_the_heights_and_removes_the_walls_old_voids()
        {
            FamilyInstance old = null;
            Run(() =>
            {
                var symbol = doc.AddElement(new FamilySymbol(doc.AddElement(new Family("Void", null, FamilyPlacementType.OneLevelBased)), "V"));
                symbol.Activate();
                // A void left from an earlier edit, tied to wall1 through VoidFamilyXData.
                old = doc.Create.NewFamilyInstance(XYZ.Zero, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                old.SetXData(new VoidFamilyXData { HostUniqueId = wall1.UniqueId });
            });

            Apply(ProfileEditModeEnum.Both, manager =>
            {
                // The corner point lies on the straight line of the two ends, so it is dropped.
                Assert.Equal(2, manager.TopProfile.Points.Count);
                // Raising both ends to 11 gives a level top, which is set as plain wall height.
                manager.TopProfile.Points.ForEach(p => p.Elevation = 11);
            });

            Assert.Equal(11, Get(wall1, BuiltInParameter.WALL_USER_HEIGHT_PARAM), 9);
            Assert.Equal(11, Get(wall2, BuiltInParameter.WALL_USER_HEIGHT_PARAM), 9);
            // The earlier void is deleted, and because the top is flat no new void is placed.
            Assert.False(old.IsValidObject);
            Assert.Empty(Voids());
        }

        [Fact]
        public void A_sloped_top_raises_the_walls_above_it_and_cuts_them_with_a_void_per_span()
        {
            // Void families are made from a Generic Model template looked up in
            // Host.FamilyTemplatePath; an empty file of that name in a fresh temp folder is enough
            // here.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllText(Path.Combine(folder, "Generic Model.rft"), "");
            Host.FamilyTemplatePath = folder;

            // Elevation 12 at station 10, the corner, makes the top rise from 10 at the start to
            // 12 and fall back toward the end.
            Apply(ProfileEditModeEnum.Both, manager => manager.AddProfilePoint(12, 10, true));

            // Both walls are raised to 12.01, which is 0.01 above the 12 peak.
            Assert.Equal(12.01, Get(wall1, BuiltInParameter.WALL_USER_HEIGHT_PARAM), 9);
            Assert.Equal(12.01, Get(wall2, BuiltInParameter.WALL_USER_HEIGHT_PARAM), 9);
            var voids = Voids();
            // One void per wall, in wall order, each recording its host's UniqueId; wall1 is cut
            // by the first one only.
            Assert.Equal(new[] { wall1.UniqueId, wall2.UniqueId }, voids.Select(x => x.GetXData<VoidFamilyXData>().HostUniqueId));
            Assert.Equal(new[] { voids[0].Id }, wall1.CuttingVoids);
            var extrusions = voids[0].Symbol.Family.Source.Elements.OfType<Extrusion>().ToList();
            // The family holds two extrusions; the first is the void, with an end depth of 1,
            // matching the wall's width.
            Assert.Equal(2, extrusions.Count);
            Assert.False(extrusions[0].IsSolid);
            Assert.Equal(1, extrusions[0].End);
            // From the top profile (10 at the start, 12 at the corner) up to 12.01, across the first wall.
            var corners = extrusions[0].Profile.Cast<CurveArray>().Single().Cast<Curve>().Select(c => c.GetEndPoint(0)).ToList();
            // y=0.5 is half the width of 1 away from the wall line at y=0.
            var expected = new[] { new XYZ(0, 0.5, 10), new XYZ(10, 0.5, 12), new XYZ(10, 0.5, 12.01), new XYZ(0, 0.5, 12.01) };
            Assert.All(expected.Zip(corners, (e, c) => e.IsAlmostEqualTo(c)), Assert.True);
        }

        [Fact]
        public void Applying_detaches_what_it_edits_keeps_the_other_side_and_a_level_bound_top_takes_an_offset()
        {
            Run(() =>
            {
                // wall1 starts with its base and top attached and its top bound to a level at 8.
                wall1.get_Parameter(BuiltInParameter.WALL_BOTTOM_IS_ATTACHED).Set(1);
                wall1.get_Parameter(BuiltInParameter.WALL_TOP_IS_ATTACHED).Set(1);
                wall1.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(Level.Create(doc, 8).Id);
            });

            Apply(ProfileEditModeEnum.TopProfile, manager => manager.TopProfile.Points.ForEach(p => p.Elevation = 11));

            Assert.Equal(1, wall1.get_Parameter(BuiltInParameter.WALL_BOTTOM_IS_ATTACHED).AsInteger());
            Assert.Equal(0, wall1.get_Parameter(BuiltInParameter.WALL_TOP_IS_ATTACHED).AsInteger());
            // The top at 11 is kept as an offset of 11 − 8 = 3 above the bound level, and the top
            // is detached while the untouched base stays attached.
            Assert.Equal(3, Get(wall1, BuiltInParameter.WALL_TOP_OFFSET), 9);
            // wall2 has no top level, so it takes 11 as a plain height.
            Assert.Equal(11, Get(wall2, BuiltInParameter.WALL_USER_HEIGHT_PARAM), 9);

            // A lower base keeps an unconnected top where it was.
            Apply(ProfileEditModeEnum.BottomProfile, manager => manager.BottomProfile.Points.ForEach(p => p.Elevation = -1));

            // Editing the bottom detaches wall1's base in turn.
            Assert.Equal(0, wall1.get_Parameter(BuiltInParameter.WALL_BOTTOM_IS_ATTACHED).AsInteger());
            Assert.Equal(-1, Get(wall2, BuiltInParameter.WALL_BASE_OFFSET), 9);
            // −1 + 12 = 11: wall2's height grows by the drop, so its top stays at 11.
            Assert.Equal(12, Get(wall2, BuiltInParameter.WALL_USER_HEIGHT_PARAM), 9);
        }

        [Fact]
        public void New_and_moved_points_keep_their_spacing_and_clear_the_other_profile()
        {
            var manager = Manager();
            // Elevation 0.05 at station 5 is expected to be lifted to 0.13.
            var low = manager.AddProfilePoint(0.05, 5, true);
            Assert.Equal(0.13, low.Elevation, 9);
            // Station 5.1 is within 0.13 of the point at 5 and is refused with an exception, while
            // 5.2, which is 0.2 away, is accepted below.
            Assert.Throws<Exception>(() => manager.AddProfilePoint(11, 5.1, true));

            manager.AddProfilePoint(10, 5.2, true);
            // A point added at station 15, later dragged by setting its Station.
            var moved = manager.AddProfilePoint(10, 15, true);
            moved.Station = 5.05;
            Assert.Equal(5.1, moved.Station, 9);  // the middle of the gap 5 … 5.2
            moved.Station = 14;
            moved.Station = 5.25;
            Assert.Equal(5.343, moved.Station, 9);  // 0.13 + 0.013 past 5.2
            moved.Station = 19.95;
            Assert.Equal(19.87, moved.Station, 9);  // 0.13 before the end
            // The profile stays sorted by station: the start at 0, the points at 5 and 5.2, the
            // moved one at 19.87 and the end at 20, the two walls' combined length.
            Assert.Equal(new[] { 0, 5, 5.2, 19.87, 20 }, manager.TopProfile.Points.Select(p => Math.Round(p.Station, 9)));
        }

        [Fact]
        public void Walls_must_form_one_chain_and_stacked_walls_are_invalid()
        {
            Wall apart = null;
            // A stacked wall starting 10 past wall1's end, on the same level, sharing no end with
            // either wall.
            Run(() => apart = doc.AddElement(new Wall(Line.CreateBound(new XYZ(20, 0, 0), new XYZ(30, 0, 0)), wall1.LevelId, 10, 1) { IsStackedWall = true }));
            var selection = new SelectionService(UIHost);

            // Order does not matter: wall2 before wall1 still counts as one chain.
            Assert.True(selection.AreWallsConnected(new[] { wall2, wall1 }));
            Assert.False(selection.AreWallsConnected(new[] { wall1, apart }));
            Assert.True(selection.IsValidWall(wall1));
            Assert.False(selection.IsValidWall(apart));
        }

        [Fact]
        public void The_backward_slope_is_the_fall_from_the_previous_point_in_percent()
        {
            var manager = Manager();
            var vm = new SlopeWallEditorViewModel(UIHost, new UnitConverter(UIHost), manager) { Index = 1 };
            vm.ActivePoint = manager.AddProfilePoint(9, 4, true);

            // The start sits at 10, the wall height, and falling to 9 over a run of 4 is 1/4, or
            // 25 percent.
            Assert.Equal(25, vm.BackwardSlope.Value, 9);
            // Setting 50 percent recomputes the elevation from the previous point: 10 − 0.5 × 4 =
            // 8.
            vm.BackwardSlope = 50;
            Assert.Equal(8, vm.ActivePoint.Elevation, 9);
        }

        [Fact]
        public void An_attached_base_leaves_only_the_top_profile_to_edit()
        {
            Run(() => wall1.get_Parameter(BuiltInParameter.WALL_BOTTOM_IS_ATTACHED).Set(1));
            var vm = new SlopeWallEditorViewModel(UIHost, new UnitConverter(UIHost), Manager());

            // With wall1's base attached, the mode drops from Both to TopProfile and the bottom
            // profile control is switched off.
            vm.ReEvaluateProfileEditMode();

            Assert.Equal(ProfileEditModeEnum.TopProfile, vm.ProfileEditMode);
            Assert.False(vm.IsEnableBottomProfile);
        }
    }
}
