/*
 * Checks FloorByTopoSolver, which creates floors from a toposurface and rebuilds them after the
 * surface changes. Each test works on a fresh document holding levels L0 at 0 and L1 at 3, one
 * floor type and a flat 10 x 10 toposurface at height 5. Create and Update wrap each solver call
 * in a transaction and return the floors it produced. Those floors are then checked for level,
 * boundary, vertex heights and the XData tying them to the toposurface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Common;
using Landscape.FloorByTopo;
using Xunit;

namespace Landscape.Tests.FloorByTopo
{
    public class FloorFrmTopoTests
    {
        private readonly Document doc = new Application().NewDocument();
        private readonly FloorType type;
        private readonly TopographySurface topo;

        public FloorFrmTopoTests()
        {
            using var t = new Transaction(doc, "setup");
            t.Start();
            doc.AddElement(new View3D());
            Level.Create(doc, 0, "L0");
            Level.Create(doc, 3, "L1");
            type = doc.AddElement(new FloorType("F", 1));
            topo = TopographySurface.Create(doc, new[] { new XYZ(0, 0, 5), new XYZ(10, 0, 5), new XYZ(10, 10, 5), new XYZ(0, 10, 5) });
            t.Commit();
        }

        private List<Floor> Create(FloorFrmTopoSettings s)
        {
            using var t = new Transaction(doc, "create");
            t.Start();
            // The toposurface is wrapped by TriangulatedElementFactory before the solver gets it;
            // the second argument to CreateFloorFromTopography is null here.
            var floors = new FloorByTopoSolver(TriangulatedElementFactory.CreateNew(topo, null)).CreateFloorFromTopography(s, null);
            t.Commit();
            return floors;
        }

        private static IEnumerable<XYZ> Vertices(Floor floor) => floor.GetSlabShapeEditor().SlabShapeVertices.Cast<SlabShapeVertex>().Select(v => v.Position);

        [Fact]
        public void A_toposurface_gives_a_floor_on_the_chosen_level_draped_onto_it_and_recording_it()
        {
            // TopToTop with no offset on the flat surface should put every vertex at 5, with the
            // floor assigned to L1 by name.
            var floors = Create(new FloorFrmTopoSettings { FloorTypeUniqueId = type.UniqueId, ElevationMethod = SlabDrapeMethodEnum.TopToTop, SelectedLevel = "L1" });

            var floor = Assert.Single(floors);
            Assert.True(floor.IsValidObject);
            Assert.Equal("L1", (doc.GetElement(floor.LevelId) as Level).Name);
            Assert.Equal(4, floor.GetBoundaryCurves().Count);
            Assert.All(Vertices(floor), p => Assert.Equal(5, p.Z, 6));
            var xdata = floor.GetXData<FloorFrmTopoXData>();
            // XData links the floor to its toposurface and lists the floor's own UniqueId as its
            // only entry.
            Assert.Equal((topo.UniqueId, floor.UniqueId), (xdata.TopoUniqueId, xdata.FloorGuids.Single()));
        }

        [Fact]
        public void Bottom_to_top_lifts_by_the_floor_thickness_and_an_unknown_floor_type_throws()
        {
            // The surface at 5, plus the lift of 1 for BottomToTop, plus the 0.5 offset gives 6.5.
            var floor = Create(new FloorFrmTopoSettings { FloorTypeUniqueId = type.UniqueId, ElevationMethod = SlabDrapeMethodEnum.BottomToTop, Offset = 0.5 }).Single();
            Assert.All(Vertices(floor), p => Assert.Equal(6.5, p.Z, 6));

            // A floor type id that matches no element makes creation throw ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => Create(new FloorFrmTopoSettings { FloorTypeUniqueId = "none" }));
        }

        [Fact]
        public void An_update_replaces_the_floors_with_ones_that_follow_the_changed_toposurface_or_keeps_the_old_ones_when_asked()
        {
            var old = Create(new FloorFrmTopoSettings { FloorTypeUniqueId = type.UniqueId, ElevationMethod = SlabDrapeMethodEnum.TopToTop, Offset = 0.5, SelectedLevel = "L1" }).Single();
            // The comment parameter is set so the test can see whether the update carries it over
            // to the new floor.
            using (var t = new Transaction(doc, "comment")) { t.Start(); old.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("kept"); t.Commit(); }
            // Toposurface points are moved inside an edit scope, which commits with a preprocessor
            // that lets any failures pass.
            using (var scope = new TopographyEditScope(doc, "raise"))
            {
                scope.Start(topo.Id);
                using var t = new Transaction(doc, "raise");
                t.Start();
                // Raising the corner (10, 10) from 5 to 9 turns the flat surface into a slope.
                topo.MovePoint(new XYZ(10, 10, 5), new XYZ(10, 10, 9));
                t.Commit();
                scope.Commit(new FailuresPreprocessor());
            }
            // The id is kept so the deletion can be checked after old stops being a valid element.
            var oldId = old.Id;

            List<Floor> Update(Floor selected, bool isDeleteFloor)
            {
                using var t = new Transaction(doc, "update");
                t.Start();
                var floors = new FloorByTopoSolver(TriangulatedElementFactory.CreateNew(topo, null)).UpdateFloorsFromTopo(new List<Floor> { selected }, isDeleteFloor, new DA.WPF.ProgressInformation(null));
                t.Commit();
                return floors;
            }

            // With isDeleteFloor true, the old floor is gone and the new one keeps its comment and
            // level L1; its corners follow the surface plus 0.5: 9 + 0.5 = 9.5 at (10, 10) and 5 +
            // 0.5 = 5.5 at (0, 0).
            var floor = Assert.Single(Update(old, true));
            Assert.Null(doc.GetElement(oldId));
            Assert.Equal(floor.UniqueId, floor.GetXData<FloorFrmTopoXData>().FloorGuids.Single());
            Assert.Equal("kept", floor.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
            Assert.Equal("L1", (doc.GetElement(floor.LevelId) as Level).Name);
            Assert.Contains(Vertices(floor), p => p.IsAlmostEqualTo(new XYZ(10, 10, 9.5)));
            Assert.Contains(Vertices(floor), p => p.IsAlmostEqualTo(new XYZ(0, 0, 5.5)));

            // With isDeleteFloor false, a new floor is returned while the previous one stays in
            // the document.
            Assert.NotSame(floor, Assert.Single(Update(floor, false)));
            Assert.Same(floor, doc.GetElement(floor.Id));
        }

        private class FailuresPreprocessor : IFailuresPreprocessor
        {
            /// <summary>
            /// Returns Continue for every failure so the edit scope commits without stopping on
            /// them.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor) => FailureProcessingResult.Continue;
        }
    }
}
