/*
 * Tests the feature that turns a floor's outline, holes and openings into filled regions in plan
 * views. It covers the solver that groups curve loops, the type solver, the failure preprocessor
 * used on commit, cloning between views and rebuilding from hosts. Regions carry
 * FilledRegionFrmFloorXD, and its fields alone tie them together: a group id shared across views,
 * the host, type and view unique ids, and the unique ids of cutting elements. Each test builds its
 * own nested Site, and the services and solvers made from it share its document and progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.UI;
using DA.WPF;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.FilledRegionFrmFloor.Models;
using Landscape.FilledRegionFrmFloor.Services;
using Landscape.Tests.SharedCode;
using Xunit;

namespace Landscape.Tests.FilledRegions
{
    public class FilledRegionFrmFloorTests
    {
        /// <summary>
        /// A floor with a 10×10 outline and a 2×2 hole sketched at z, a filled region type T and plan views A, B.
        /// </summary>
        private sealed class Site
        {
            public readonly Document Doc = new Application().NewDocument();
            /// <summary>
            /// One progress object is shared by every service the site builds, so a test can read
            /// Maximum and CurrentValue after a run.
            /// </summary>
            public readonly ProgressInformation Progress = new ProgressInformation(null, "t", 1);
            public Floor Floor;
            public FilledRegionType Type;
            public View A, B;

            public Site()
            {
                Edit(() =>
                {
                    var type = Doc.AddElement(new FloorType("F", 1));
                    // Both loops are lifted to z 3 while the level sits at 0; the groups read back
                    // lie at z 0.
                    Floor = Autodesk.Revit.DB.Floor.Create(Doc, new[] { Loop(0, 0, 10, 10, 3), Loop(4, 4, 6, 6, 3) }, type.Id, Level.Create(Doc, 0).Id);
                    Type = Doc.AddElement(new FilledRegionType("T"));
                    A = Doc.AddElement(new ViewPlan { Name = "A" });
                    B = Doc.AddElement(new ViewPlan { Name = "B" });
                });
            }

            public void Edit(Action action)
            {
                using var t = new Transaction(Doc, "t");
                t.Start();
                action();
                t.Commit();
            }

            public FilledRegionFromFloorService Service => new FilledRegionFromFloorService(Doc, Progress);

            /// <summary>
            /// A new solver with an empty element list is built each time this is read.
            /// </summary>
            public SolverWithOpeningByClipper Solver => new SolverWithOpeningByClipper(new List<Element>(), Progress);

            /// <summary>
            /// The floor is the host unless another element is given; the view id is left for
            /// Region to fill in.
            /// </summary>
            public FilledRegionFrmFloorXD XData(string group, Element host = null) => new FilledRegionFrmFloorXD
            {
                HostElementUniqueId = (host ?? Floor).UniqueId, FilledRegionTypeUniqueId = Type.UniqueId,
                GroupId = group, OpeningElementUniqueIds = new List<string>(),
            };

            public Autodesk.Revit.DB.FilledRegion Region(View view, string group, Element host = null, List<string> cutouts = null, double x = 20)
            {
                // A 1×1 square spanning x to x+1 and y 0 to 1, at x 20 by default, well away from
                // the floor, so a region rebuilt from the floor can be told apart by its boundary.
                var region = Autodesk.Revit.DB.FilledRegion.Create(Doc, Type.Id, view.Id, new[] { Loop(x, 0, x + 1, 1) });
                var xd = XData(group, host);
                xd.ViewUniqueId = view.UniqueId;
                // Null cutouts keep the empty list made by XData.
                xd.OpeningElementUniqueIds = cutouts ?? xd.OpeningElementUniqueIds;
                region.SetXData(xd);
                return region;
            }

            public List<(Autodesk.Revit.DB.FilledRegion R, FilledRegionFrmFloorXD X)> In(View view, string group)
                => new FilteredElementCollector(Doc, view.Id).OfClass(typeof(Autodesk.Revit.DB.FilledRegion)).Cast<Autodesk.Revit.DB.FilledRegion>()
                    .Select(r => (r, r.GetXData<FilledRegionFrmFloorXD>())).Where(p => p.Item2?.GroupId == group).ToList();
        }

        private static CurveLoop Loop(double x0, double y0, double x1, double y1, double z = 0)
            => CurveLoop.Create(Shapes.Rectangle(x0, y0, x1, y1).Select(c => c.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z)))).ToList());

        /// <summary>
        /// A shoelace sum over each curve's end points: a counterclockwise 10×10 square gives +100
        /// and a clockwise one −100, so two loops turning opposite ways give a negative product.
        /// Arcs count only by their chord.
        /// </summary>
        private static double SignedArea(CurveLoop loop)
            => loop.Sum(c => c.GetEndPoint(0).X * c.GetEndPoint(1).Y - c.GetEndPoint(1).X * c.GetEndPoint(0).Y) / 2;

        /// <summary>
        /// Gives 100 and 4 for the two floor loops even though they turn opposite ways, so
        /// orientation is checked with SignedArea instead.
        /// </summary>
        private static double Area(CurveLoop loop) => ExporterIFCUtils.ComputeAreaOfCurveLoops(new[] { loop });

        /// <summary>
        /// The floor's own outline and hole: one group at z=0, outer area 100, the hole the other way round.
        /// </summary>
        private static void AssertFloorGroup(IList<CurveLoop> group)
        {
            Assert.Equal(2, group.Count);
            Assert.All(group.SelectMany(l => l), c => Assert.Equal(0, c.GetEndPoint(0).Z, 9));
            Assert.Equal(100, Area(group[0]), 6);
            Assert.Equal(4, Area(group[1]), 6);
            Assert.True(SignedArea(group[0]) * SignedArea(group[1]) < 0);
        }

        [Fact]
        public void Create_a_floor_sketch_gives_one_group_at_zero_with_its_hole_reversed()
        {
            var site = new Site();
            AssertFloorGroup(Assert.Single(site.Solver.FindCurveLoopGroups(site.Floor)));
        }

        [Fact]
        public void Create_a_hosted_opening_and_a_shaft_meeting_the_floor_box_each_become_a_hole()
        {
            var site = new Site();
            site.Edit(() =>
            {
                Opening.Create(site.Doc, site.Floor, Shapes.Rectangle(1, 1, 2, 2));
                // The shaft at (7,7) runs from −10 to 20 through the floor; the one at (30,30)
                // lies outside the floor and must add no hole.
                Opening.CreateShaft(site.Doc, Shapes.Rectangle(7, 7, 8, 8), -10, 20);
                Opening.CreateShaft(site.Doc, Shapes.Rectangle(30, 30, 31, 31), -10, 20);
            });
            var group = Assert.Single(site.Solver.FindCurveLoopGroups(site.Floor));
            // The hole areas are 1, 1 and 4: the hosted opening, the inner shaft and the sketched
            // hole.
            Assert.Equal(new[] { 1.0, 1, 4 }, group.Skip(1).Select(l => Math.Round(Area(l), 6)).OrderBy(a => a));
            Assert.Equal(100, Area(group[0]), 6);
        }

        [Fact]
        public void Type_from_material_preset_or_matching_parameter()
        {
            // Set as the material's foreground pattern and checked on the type made from that
            // material.
            var patternId = new ElementId(777);
            var site = new Site();
            FilledRegionType t2 = null, fromMaterial = null;
            site.Edit(() =>
            {
                var material = site.Doc.AddElement(new Material("M") { SurfaceForegroundPatternId = patternId });
                site.Floor.FloorType.Structure = new CompoundStructure(new[] { new CompoundStructureLayer(1, material.Id) });
                t2 = (FilledRegionType)site.Type.Duplicate("T2");
                // The two Zone values differ only in letter case.
                t2.AddParameter("Zone", "ZONE-a");
                site.Floor.FloorType.AddParameter("Zone", "zone-A");
                site.Floor.AddParameter("Mark", "");
                var solver = new FilledRegionTypeSolver(site.Doc);
                var xd = site.XData("g");
                xd.IsFromMaterial = true;
                // The type is named FRT- plus the floor type name F and takes the material's
                // pattern; a second request returns the same type instead of making another.
                fromMaterial = solver.GetFilledRegionType(xd);
                Assert.Same(fromMaterial, solver.GetFilledRegionType(xd));
                Assert.Equal("FRT-F", fromMaterial.Name);
                Assert.Equal(patternId, fromMaterial.ForegroundPatternId);

                xd.IsFromMaterial = false;
                // Without material mode, the type comes straight from FilledRegionTypeUniqueId.
                Assert.Same(site.Type, solver.GetFilledRegionType(xd));

                xd.FilledRegionTypeUniqueId = null;
                xd.NotMatch_FilledRegionTypeUniqueId = site.Type.UniqueId;
                xd.FilledRegionParameter = "Zone";
                xd.HostElementParameter = "[Type]Zone";
                // "[Type]Zone" reads the floor type's "zone-A", which matches T2's "ZONE-a"
                // regardless of case.
                Assert.Same(t2, solver.GetFilledRegionType(xd));
                xd.HostElementParameter = "Mark";
                // An empty Mark matches no type, so the NotMatch type T is used.
                Assert.Same(site.Type, solver.GetFilledRegionType(xd));
            });
            // The three types are T, T2 and FRT-F; the repeated material request added no type.
            Assert.Equal(3, new FilteredElementCollector(site.Doc).OfClass(typeof(FilledRegionType)).Count());

            // A toposolid subdivision takes the patterned material of its own, named after both.
            site.Edit(() =>
            {
                var topoType = site.Doc.AddElement(new ToposolidType("TT", 1, site.Floor.FloorType.Structure.GetLayers()[0].MaterialId));
                var points = new[] { new XYZ(0, 0, 0), new XYZ(5, 0, 0), new XYZ(0, 5, 0) };
                var host = Toposolid.Create(site.Doc, points, topoType.Id, site.Floor.LevelId);
                var sub = Toposolid.Create(site.Doc, points, topoType.Id, site.Floor.LevelId);
                sub.HostTopoId = host.Id;
                Assert.Equal("FRT-" + sub.Name + " M", new FilledRegionTypeSolver(site.Doc).GetFilledRegionType(new FilledRegionFrmFloorXD { HostElementUniqueId = sub.UniqueId, IsFromMaterial = true }).Name);
            });

            var plain = new Site();
            // With no structure set on this floor type, material mode throws.
            plain.Edit(() => Assert.ThrowsAny<Exception>(() => new FilledRegionTypeSolver(plain.Doc).GetFilledRegionType(new FilledRegionFrmFloorXD { HostElementUniqueId = plain.Floor.UniqueId, IsFromMaterial = true })));
        }

        [Fact]
        public void Sketch_failures_keep_the_region_data_with_arcs_tessellated_by_retry_count_commit_the_good_regions_and_others_continue()
        {
            var site = new Site();
            Autodesk.Revit.DB.FilledRegion good = null, failed = null;
            // The outer loop is a 400 ft line closed by a half-circle arc through (200,200); the
            // hole is a circle of radius 1 centred at (200,50), made of two arcs.
            var outer = new List<Curve> { Line.CreateBound(new XYZ(0, 0, 0), new XYZ(400, 0, 0)), Arc.Create(new XYZ(400, 0, 0), new XYZ(0, 0, 0), new XYZ(200, 200, 0)) };
            var hole = new List<Curve> { Arc.Create(new XYZ(199, 50, 0), new XYZ(201, 50, 0), new XYZ(200, 51, 0)), Arc.Create(new XYZ(201, 50, 0), new XYZ(199, 50, 0), new XYZ(200, 49, 0)) };
            int Arcs(CurveLoop loop) => loop.Count(c => c is Arc);
            // Each run creates a tagged good region and the failing region in one transaction,
            // queues the given failure on the failing one, commits through the preprocessor and
            // returns the loops it saved for the single failed sketch.
            List<CurveLoop> Failed(int retry, FailureDefinitionId failure, out TransactionStatus status)
            {
                var processor = new FilledRegionSketchConstraintsFailureProcessor { RetryCount = retry };
                using var t = new Transaction(site.Doc, "t");
                t.Start();
                good = site.Region(site.A, "good");
                var region = failed = Autodesk.Revit.DB.FilledRegion.Create(site.Doc, site.Type.Id, site.A.Id, new[] { CurveLoop.Create(outer), CurveLoop.Create(hole) });
                region.SetXData(site.XData("g"));
                site.Doc.QueueFailure(failure, new[] { region.Id });
                t.SetFailureHandlingOptions(t.GetFailureHandlingOptions().SetFailuresPreprocessor(processor));
                status = t.Commit();
                return processor.DataForFailedSketches.SingleOrDefault().Loops;
            }

            var loops = Failed(0, BuiltInFailures.SketchFailures.VarSketchInElementFailure, out var status);
            Assert.Equal(TransactionStatus.Committed, status);
            Assert.Same(good, site.Doc.GetElement(good.Id));
            // The failing region is removed while the good one stays, and the transaction commits.
            Assert.Null(site.Doc.GetElement(failed.Id));
            // With retry 0 the outer loop keeps its arc and the hole's two arcs are replaced;
            // retry 1 keeps every arc, and retry 2 replaces every arc.
            Assert.Equal(new[] { 1, 0 }, loops.Select(Arcs));
            Assert.Equal(new[] { 1, 2 }, Failed(1, BuiltInFailures.SketchFailures.VarSketchInElementFailure, out _).Select(Arcs));
            Assert.Equal(new[] { 0, 0 }, Failed(2, BuiltInFailures.SketchFailures.VarSketchInElementFailure, out _).Select(Arcs));
            // The loops stay closed after their arcs are replaced.
            Assert.All(loops, l => Assert.False(l.IsOpen()));

            // A failure of another kind saves no sketch data, and the transaction still commits.
            Assert.Null(Failed(0, BuiltInFailures.SlabShapeFailures.SlabShapeFailedTooThin, out status));
            Assert.Equal(TransactionStatus.Committed, status);
        }

        [Fact]
        public void Clone_copies_the_whole_group_to_other_views_replacing_or_adding()
        {
            var site = new Site();
            Autodesk.Revit.DB.FilledRegion r1 = null;
            site.Edit(() =>
            {
                r1 = site.Region(site.A, "g");
                // Group g has two regions in A, at x 20 and 30; B holds only the unrelated group
                // k.
                site.Region(site.A, "g", x: 30);
                site.Region(site.B, "k");
            });
            var replace = new CloneFilledRegionSettings { IsReplaceExistingFilledRegions = true };
            site.Service.CopyFilledRegions(new[] { r1 }, new[] { site.A, site.B }, replace);
            // This runs twice with replace; the counts below show no doubling, so B ends with two
            // g regions rather than four.
            site.Service.CopyFilledRegions(new[] { r1 }, new[] { site.A, site.B }, replace);

            var copies = site.In(site.B, "g");
            Assert.Equal(2, copies.Count);
            Assert.All(copies, c => Assert.Equal(site.B.UniqueId, c.X.ViewUniqueId));
            // Both regions of the group are copied even though only r1 was passed.
            Assert.Equal(new[] { 20.0, 30 }, copies.Select(c => c.R.GetBoundaries()[0].Min(l => l.GetEndPoint(0).X)).OrderBy(x => x));
            // A is also a target, and it still holds two g regions.
            Assert.Equal(2, site.In(site.A, "g").Count);
            Assert.Single(site.In(site.B, "k"));

            site.Service.CopyFilledRegions(new[] { r1 }, new[] { site.B }, new CloneFilledRegionSettings());
            // Without replace, the copies are added: two more make four.
            Assert.Equal(4, site.In(site.B, "g").Count);
        }

        [Fact]
        public void Update_rebuilds_a_region_from_its_host()
        {
            var site = new Site();
            Autodesk.Revit.DB.FilledRegion region = null;
            site.Edit(() => region = site.Region(site.A, "g"));
            // With no hosts passed, the region is rebuilt from the host named in its own data.
            site.Service.UpdateFilledRegions(new[] { region }, null);

            // The old region is deleted and a new one is made in its place.
            Assert.False(region.IsValidObject);
            var rebuilt = Assert.Single(site.In(site.A, "g"));
            Assert.Equal(site.Type.Id, rebuilt.R.GetTypeId());
            Assert.Equal(site.A.UniqueId, rebuilt.X.ViewUniqueId);
            AssertFloorGroup(rebuilt.R.GetBoundaries());
        }

        [Fact]
        public void Update_by_host_rebuilds_every_view_of_its_groups_keeps_regions_of_a_deleted_host_and_drops_deleted_cutouts()
        {
            var site = new Site();
            Element gone = null, cutout = null;
            Autodesk.Revit.DB.FilledRegion orphan = null;
            site.Edit(() =>
            {
                // Two more floors are added: gone will host region h, and cutout is listed as an
                // opening of group g in both views.
                gone = Autodesk.Revit.DB.Floor.Create(site.Doc, new[] { Loop(50, 0, 60, 10) }, site.Floor.GetTypeId(), site.Floor.LevelId);
                cutout = Autodesk.Revit.DB.Floor.Create(site.Doc, new[] { Loop(70, 0, 80, 10) }, site.Floor.GetTypeId(), site.Floor.LevelId);
                site.Region(site.A, "g", cutouts: new List<string> { cutout.UniqueId });
                site.Region(site.B, "g", cutouts: new List<string> { cutout.UniqueId });
                orphan = site.Region(site.A, "h", gone);
            });
            site.Edit(() => site.Doc.Delete(new[] { gone.Id, cutout.Id }));
            // The update is given h, whose host is deleted, and the site floor as a host.
            site.Service.UpdateFilledRegions(new[] { orphan }, new[] { site.Floor });

            foreach (var view in new[] { site.A, site.B })
            {
                var rebuilt = Assert.Single(site.In(view, "g"));
                AssertFloorGroup(rebuilt.R.GetBoundaries());
                // The deleted cutout is dropped from the rebuilt data.
                Assert.Empty(rebuilt.X.OpeningElementUniqueIds);
            }
            // Region h is kept as it was, since its host no longer exists.
            Assert.True(orphan.IsValidObject);
            Assert.Equal(2, site.Progress.Maximum);
            // The progress, created with a maximum of 1, ends at 2 of 2 after this run.
            Assert.Equal(2, site.Progress.CurrentValue);
        }

        [Fact]
        public void Update_cutouts_rebuilds_only_that_group_in_every_view()
        {
            var site = new Site();
            Autodesk.Revit.DB.FilledRegion g = null, h = null;
            site.Edit(() =>
            {
                // A floor type's unique id is the one listed as the cutout.
                var cutout = site.Doc.AddElement(new FloorType("C", 1)).UniqueId;
                g = site.Region(site.A, "g", cutouts: new List<string> { cutout });
                site.Region(site.B, "g", cutouts: new List<string> { cutout });
                h = site.Region(site.A, "h", cutouts: new List<string> { cutout });
            });
            // An empty cutout list passed with g's data rebuilds g in every view with no openings;
            // h lists the same cutout id but is not touched.
            site.Service.UpdateCutouts(new Element[0], g.GetXData<FilledRegionFrmFloorXD>());

            foreach (var view in new[] { site.A, site.B })
            {
                var rebuilt = Assert.Single(site.In(view, "g"));
                AssertFloorGroup(rebuilt.R.GetBoundaries());
                Assert.Empty(rebuilt.X.OpeningElementUniqueIds);
            }
            Assert.True(h.IsValidObject);
            Assert.Single(h.GetXData<FilledRegionFrmFloorXD>().OpeningElementUniqueIds);
        }

        [Fact]
        public void Select_finds_only_filled_regions_carrying_the_data()
        {
            var site = new Site();
            Autodesk.Revit.DB.FilledRegion tagged = null;
            site.Edit(() =>
            {
                tagged = site.Region(site.A, "g");
                // An untagged region and a tagged floor are added; neither is found, only the
                // tagged filled region is.
                Autodesk.Revit.DB.FilledRegion.Create(site.Doc, site.Type.Id, site.A.Id, new[] { Loop(0, 0, 1, 1) });
                site.Floor.SetXData(site.XData("g"));
            });
            Assert.Same(tagged, Assert.Single(new SelectionService(new UIDocument(site.Doc)).GetAllValidFilledRegions()));
        }
    }
}
