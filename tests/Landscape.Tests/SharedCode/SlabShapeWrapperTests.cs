/*
 * Tests SlabShapeWrapper on a fresh 10 by 10 floor at level 0. It covers adding a line as shape
 * vertices and a crease, snapping a point to the boundary, and skipping lines that do not reach
 * the boundary or are very short. Vertices rounds each position to six decimals so the tests can
 * compare plain number tuples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;

namespace Landscape.Tests.SharedCode
{
    public class SlabShapeWrapperTests
    {
        private static (Document doc, Floor floor) Floor10x10()
        {
            var doc = new Application().NewDocument();
            using var t = new Transaction(doc, "floor");
            t.Start();
            var level = Level.Create(doc, 0);
            var type = doc.AddElement(new FloorType("F", 1));
            var floor = Floor.Create(doc, new List<CurveLoop> { CurveLoop.Create(Shapes.Rectangle(0, 0, 10, 10)) }, type.Id, level.Id);
            t.Commit();
            return (doc, floor);
        }

        private static List<(double X, double Y, double Z)> Vertices(SlabShapeWrapper wrapper)
            => wrapper.SlabShapeEditor.SlabShapeVertices.Cast<SlabShapeVertex>().Select(v => (Math.Round(v.Position.X, 6), Math.Round(v.Position.Y, 6), Math.Round(v.Position.Z, 6))).ToList();

        [Fact]
        public void A_sloped_line_becomes_two_vertices_and_a_split_line_and_a_point_snaps_to_the_edge()
        {
            var (doc, floor) = Floor10x10();
            using var t = new Transaction(doc, "shape");
            t.Start();
            var wrapper = new SlabShapeWrapper(floor);

            // A line from edge x=0 to edge x=10 adds a vertex at each end at its own Z and one
            // crease between them.
            Assert.True(wrapper.AddLines(new[] { Tuple.Create(new XYZ(0, 5, 0), new XYZ(10, 5, 1)) }, false, true));
            Assert.Contains((0, 5, 0), Vertices(wrapper));
            Assert.Contains((10, 5, 1), Vertices(wrapper));
            var crease = wrapper.SlabShapeEditor.SlabShapeCreases.Cast<SlabShapeCrease>().Single();
            // The line climbs 1 over a run of 10, so the crease is √(10² + 1²) = √101 long.
            Assert.Equal(Math.Sqrt(101), crease.Curve.Length, 6);

            // The point (0.01, 5) lies 0.01 from edge x=0 and is expected to land on it at (0, 5,
            // 2), the plan spot of the line's start vertex.
            var moved = wrapper.AddPoint(new XYZ(0.01, 5, 2));
            Assert.True(moved.Position.IsAlmostEqualTo(new XYZ(0, 5, 2)));
            t.Commit();
        }

        [Fact]
        public void A_line_that_misses_the_boundary_adds_nothing_when_asked_and_a_tiny_one_adds_a_point()
        {
            var (doc, floor) = Floor10x10();
            using var t = new Transaction(doc, "shape");
            t.Start();
            var wrapper = new SlabShapeWrapper(floor);
            int before = Vertices(wrapper).Count;

            // With the first flag set, a line from (2,2) to (4,4) that stays inside the outline
            // adds no vertex.
            wrapper.AddLines(new[] { Tuple.Create(new XYZ(2, 2, 0), new XYZ(4, 4, 1)) }, true, true);
            Assert.Equal(before, Vertices(wrapper).Count);

            // A line only 0.002 long is expected to give one vertex near (5,5) and no crease.
            wrapper.AddLines(new[] { Tuple.Create(new XYZ(5, 5, 1), new XYZ(5.002, 5, 1)) }, false, true);
            Assert.Single(Vertices(wrapper), v => Math.Abs(v.X - 5) < 0.01 && v.Y == 5);
            Assert.Empty(wrapper.SlabShapeEditor.SlabShapeCreases);
            t.Commit();
        }
    }
}
