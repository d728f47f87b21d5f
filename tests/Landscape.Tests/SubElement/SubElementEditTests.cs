/*
 * Exercises the slab sub-element editors on small floors, each built in a fresh document. The
 * tests cover edge elevation by offset, by slope and with two reference curves, slope labels with
 * their unit conversions, and adding lines and points through SlabShapeElementFactory. Floor,
 * Elevate and SlopedTriangle create and commit the geometry. HeightAt reads results back from the
 * slab shape vertex at a given plan position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Common.Triangulation;
using Landscape.SubElement.EditEdgeElevation;
using Landscape.SubElement.SlopeDisplay;
using Landscape.Tests.SharedCode;
using Xunit;

namespace Landscape.Tests.SubElement
{
    public class SubElementEditTests
    {
        /// <summary>
        /// Each call builds its own document, level and floor type, so floors never share state.
        /// The corners are joined into one polygon boundary.
        /// </summary>
        private static (Document doc, Floor floor) Floor(params (double x, double y)[] corners)
        {
            var doc = new Application().NewDocument();
            using var t = new Transaction(doc, "floor");
            t.Start();
            var level = Level.Create(doc, 0);
            var type = doc.AddElement(new FloorType("F", 1));
            var floor = Autodesk.Revit.DB.Floor.Create(doc, new List<CurveLoop> { CurveLoop.Create(Shapes.Polygon(corners)) }, type.Id, level.Id);
            t.Commit();
            return (doc, floor);
        }

        internal static (Document doc, Floor floor) Floor10x10() => Floor((0, 0), (0, 10), (10, 10), (10, 0));

        /// <summary>
        /// Single throws when no vertex, or more than one, lies within 1e-6 of (x, y), so each call
        /// also asserts that the point exists exactly once.
        /// </summary>
        internal static double HeightAt(Floor floor, double x, double y)
            => floor.GetSlabShapeEditor().SlabShapeVertices.Cast<SlabShapeVertex>().Single(v => Math.Abs(v.Position.X - x) < 1e-6 && Math.Abs(v.Position.Y - y) < 1e-6).Position.Z;

        /// <summary>
        /// The 10 by 10 rectangle passed as the boundary matches the floor's own outline.
        /// </summary>
        private static Floor Elevate(EditEdgeElevationSettings settings, params Curve[] references)
        {
            var (doc, floor) = Floor10x10();
            using var t = new Transaction(doc, "t");
            t.Start();
            new EditEdgeElevationServices(null, SlabShapeElementFactory.Create(floor), Shapes.Rectangle(0, 0, 10, 10)).Execute(settings, references.ToList());
            t.Commit();
            return floor;
        }

        /// <summary>
        /// Runs parallel to the floor's y = 0 edge, 2 outside it, at elevation 5.
        /// </summary>
        private static readonly Curve Reference = Line.CreateBound(new XYZ(0, -2, 5), new XYZ(10, -2, 5));

        [Fact]
        public void Edge_elevation_lifts_the_slab_corners_facing_the_reference_by_the_offset()
        {
            // The two y = 0 corners go to 5 + 1 = 6, while the far corners stay at 0.
            var floor = Elevate(new EditEdgeElevationSettings { IsByOffset = true, VerticalOffset = 1, IsAddIntermediatePoints = false }, Reference);

            Assert.Equal(6, HeightAt(floor, 0, 0), 6);
            Assert.Equal(6, HeightAt(floor, 10, 0), 6);
            Assert.Equal(0, HeightAt(floor, 0, 10), 6);
            Assert.Equal(0, HeightAt(floor, 10, 10), 6);
        }

        [Fact]
        public void Edge_elevation_by_slope_adds_the_grade_and_two_references_take_links_at_any_angle()
        {
            // A 25 % grade over the distance of 2 between the reference and the edge adds 0.5, so
            // the corner sits at 5.5.
            var floor = Elevate(new EditEdgeElevationSettings { IsByOffset = false, IsBySlope = true, Slope = 25, IsAddIntermediatePoints = false }, Reference);
            Assert.Equal(5.5, HeightAt(floor, 0, 0), 6);

            // The diagonal link from (10, 10) is refused with one reference curve only.
            var settings = new EditEdgeElevationSettings { IsByOffset = true, VerticalOffset = 1, IsAddIntermediatePoints = false };
            // Lies at elevation 3 on the diagonal through (10, 10), which only a 45-degree link
            // can reach.
            var diagonal = Line.CreateBound(new XYZ(12, 12, 3), new XYZ(14, 14, 3));
            Assert.Equal(0, HeightAt(Elevate(settings, diagonal), 10, 10), 6);
            // Given together with the parallel reference, the same diagonal lifts (10, 10) to 3 +
            // 1 = 4, while (0, 0) still gets 6.
            floor = Elevate(settings, Reference, diagonal);
            Assert.Equal(4, HeightAt(floor, 10, 10), 6);
            Assert.Equal(6, HeightAt(floor, 0, 0), 6);
        }

        /// <summary>
        /// Raising only (10, 0) to 0.5 gives the plane z = 0.05 x, a 5 % face.
        /// </summary>
        private static (Document doc, Floor floor, View view, TextNoteType type) SlopedTriangle()
        {
            var (doc, floor) = Floor((0, 0), (10, 0), (0, 10));
            using var t = new Transaction(doc, "t");
            t.Start();
            floor.GetSlabShapeEditor().Enable();
            floor.GetSlabShapeEditor().AddPoint(new XYZ(10, 0, 0.5));
            var view = doc.AddElement(new ViewPlan());
            var type = doc.AddElement(new TextNoteType("Text"));
            t.Commit();
            return (doc, floor, view, type);
        }

        /// <summary>
        /// Runs the solver on a fresh sloped triangle and returns the note texts. Before that, it
        /// checks that the floor's XData lists exactly the created notes' unique ids, in the same
        /// order.
        /// </summary>
        private static List<string> Label(SlopeDisplaySettings settings)
        {
            var (doc, floor, view, type) = SlopedTriangle();
            settings.TextStyle = type;
            using var t = new Transaction(doc, "t");
            t.Start();
            new SlopeDisplaySolver(settings, view).Execute(floor);
            t.Commit();
            var notes = doc.OfType<TextNote>().ToList();
            Assert.Equal(notes.Select(n => n.UniqueId), floor.GetXData<SlopeDisplayXData>().TextNoteUniqueIds);
            return notes.Select(n => n.Text).ToList();
        }

        [Fact]
        public void Slope_display_labels_a_sloped_face_and_records_the_label_on_the_floor()
        {
            // A rounding increment of 1 turns the 5 % face into the single label "5 %".
            var texts = Label(new SlopeDisplaySettings { IsSlopeOnFace = true, SlopeStyle = SlopeStyleEnum.Percentage, RoundingIncrement = 1 });
            Assert.Equal(new[] { "5 %" }, texts);
        }

        [Fact]
        public void Slope_display_compares_limits_as_percentages_and_hides_level_edges()
        {
            // Face and bottom edge 5 % (1 : 20), long edge 3.5 %, left edge level; the minimum 1 : 25 is 4 %.
            var texts = Label(new SlopeDisplaySettings { IsSlopeOnFace = true, IsSlopeOnEdge = true, IsHideNoSlope = true, IsMinSlope = true, MinSlope = 25, SlopeStyle = SlopeStyleEnum._1_Over_X, RoundingIncrement = 1 });
            Assert.Equal(new[] { "1 : 20", "1 : 20" }, texts);

            var settings = new SlopeDisplaySettings();
            // The same 5 % grade expressed in each style; the degree value is atan(0.05).
            var fivePercent = new Dictionary<SlopeStyleEnum, double> { [SlopeStyleEnum.Percentage] = 5, [SlopeStyleEnum.Permille] = 50, [SlopeStyleEnum._1_Over_X] = 20, [SlopeStyleEnum.X_Over_1] = 0.05, [SlopeStyleEnum.Degrees] = 2.862405226 };
            foreach (var style in fivePercent.Keys)
            {
                // Every style must convert to 5 % and back to its own value, to six decimals.
                Assert.Equal(5, settings.PercentageFromValue(fivePercent[style], style), 6);
                Assert.Equal(fivePercent[style], settings.PercentageToValue(5, style), 6);
            }
        }

        [Fact]
        public void Sub_element_line_adds_its_ends_and_a_crease()
        {
            var (doc, floor) = Floor10x10();
            using var t = new Transaction(doc, "t");
            t.Start();
            floor.GetSlabShapeEditor().Enable();
            var slab = SlabShapeElementFactory.Create(floor);
            // The line yields one result; its start keeps height 0 and its end is set to 0.6.
            Assert.Single(slab.AddLine(new XYZ(2, 2, 0), new XYZ(8, 2, 0.6)));
            Assert.Equal(0, HeightAt(floor, 2, 2), 6);
            Assert.Equal(0.6, HeightAt(floor, 8, 2), 6);
        }

        [Fact]
        public void Sub_element_point_moves_a_close_vertex_snaps_to_the_boundary_and_misses_outside()
        {
            var (doc, floor) = Floor10x10();
            using var t = new Transaction(doc, "t");
            t.Start();
            floor.GetSlabShapeEditor().Enable();
            var slab = SlabShapeElementFactory.Create(floor);
            // The corner count before any edits, used to see how many vertices the three picks
            // add.
            int corners = floor.GetSlabShapeEditor().SlabShapeVertices.Size;

            // A pick 0.001 from the corner moves that corner to z 2 and returns it.
            Assert.True(slab.AddPoint(new XYZ(0.001, 0.001, 2)).Position.IsAlmostEqualTo(new XYZ(0, 0, 2)));
            // A pick 0.001 inside the y = 0 edge lands on the edge at (5, 0).
            Assert.True(slab.AddPoint(new XYZ(5, 0.001, 1)).Position.IsAlmostEqualTo(new XYZ(5, 0, 1)));
            // A pick outside the slab returns null.
            Assert.Null(slab.AddPoint(new XYZ(12, 5, 1)));
            // Only the edge point adds a vertex, so the count grows by exactly one.
            Assert.Equal(corners + 1, floor.GetSlabShapeEditor().SlabShapeVertices.Size);
        }
    }
}
