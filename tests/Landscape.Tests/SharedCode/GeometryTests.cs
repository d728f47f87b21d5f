/*
 * Tests plan-geometry helpers on shapes built at Z = 0 by Shapes.Polygon and Shapes.Rectangle. It
 * covers point-in-loop classification, union, intersection and cut on Loop objects, and splitting
 * a loop group with a closed cutter. It also covers grouping Clipper PathD outlines into outlines
 * with their holes, and nesting CurveLoops into outlines with inner groups.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Clipper2Lib;
using Landscape.Common.Services;
using Xunit;
using ZENBERA.Revit.Geometry;
using ZENBERA.Revit.Geometry.LoopsBoolean;
using ZENBERA.Revit.ShadowFinder;
using Helpers = ZENBERA.Revit.ShadowFinder.Helpers;
using static Landscape.Tests.SharedCode.Shapes;

namespace Landscape.Tests.SharedCode
{
    public class PointInCurveLoopTests
    {
        [Fact]
        public void A_point_is_inside_outside_or_on_the_loop_at_the_loop_level()
        {
            var square = Rectangle(0, 0, 10, 10);
            // The result is 1 for inside, -1 for outside and 0 for on the loop.
            Assert.Equal(1, new XYZ(5, 5, 0).PointLocationInCurveLoop(square));
            Assert.Equal(-1, new XYZ(15, 5, 0).PointLocationInCurveLoop(square));
            // A point 0.004 beyond the edge at x = 10 still counts as on the loop.
            Assert.Equal(0, new XYZ(10.004, 5, 0).PointLocationInCurveLoop(square));
            // A point with Z = 3 above the Z = 0 loop is still classed as inside.
            Assert.Equal(1, new XYZ(5, 5, 3).PointLocationInCurveLoop(square));
        }

        [Fact]
        public void A_horizontal_edge_on_the_ray_does_not_change_the_answer()
        {
            // The ray from (-1, 1) runs along the edge (0,1)-(2,1), which is the loop's last curve.
            var loop = Polygon((2, 1), (2, 2), (4, 2), (4, 0), (0, 0), (0, 1));
            Assert.Equal(-1, new XYZ(-1, 1, 0).PointLocationInCurveLoop(loop));
            // The point (3, 1) lies on the same ray line as the edge yet inside the shape.
            Assert.Equal(1, new XYZ(3, 1, 0).PointLocationInCurveLoop(loop));
        }
    }

    public class LoopsBooleanTests
    {
        private static double Area(System.Collections.Generic.IEnumerable<Loop> loops) => loops.Sum(l => l.CalculareArea());

        [Fact]
        public void Overlapping_squares_unite_intersect_and_cut()
        {
            // The two 2 by 2 squares overlap in a 1 by 1 square, so the union is 4 + 4 − 1 = 7,
            // the intersection is 1 and the cut is 4 − 1 = 3.
            Assert.Equal(7, Area(LoopsBooleanService.Union(new[] { Loop(0, 0, 2, 2) }, new[] { Loop(1, 1, 3, 3) })), 6);
            Assert.Equal(1, Area(LoopsBooleanService.Intersect(new[] { Loop(0, 0, 2, 2) }, new[] { Loop(1, 1, 3, 3) })), 6);
            Assert.Equal(3, Area(new[] { Loop(0, 0, 2, 2) }.Cut(new[] { Loop(1, 1, 3, 3) })), 6);
        }

        [Fact]
        public void A_cutter_touching_a_hole_opens_it_into_the_outline()
        {
            var outer = Loop(0, 0, 6, 6);
            // Reversing both the curve order and each curve gives the hole the opposite
            // orientation to the outer loop.
            var hole = new Loop(Rectangle(1, 1, 5, 5).AsEnumerable().Reverse().Select(c => c.CreateReversed()));
            // The cutter is the strip x = 2..3, y = −1..1; it crosses the outer bottom edge at y =
            // 0 and reaches the hole's bottom edge at y = 1.
            var cutter = new Loop(Polygon((2, 1), (3, 1), (3, -1), (2, -1)));

            var result = new[] { outer, hole }.Cut(new[] { cutter });

            Assert.Single(result);
            // The area is 36 − 16 for the hole, minus the 1 by 1 cut between y = 0 and 1, giving
            // 19 as a single loop.
            Assert.Equal(19, result[0].CalculareArea(), 6);
        }

        [Fact]
        public void A_crossing_closed_cutter_splits_a_group_into_outside_and_inside()
        {
            // The cutter overlaps the 4 by 4 square in a 2 by 2 part, leaving 16 − 4 = 12 outside
            // and 4 inside.
            var groups = new LoopSplittingService().SplitCurveLoopGroup(new() { Loop(0, 0, 4, 4) }, Loop(2, 1, 6, 3));

            Assert.Equal(2, groups.Count);
            Assert.Equal(12, Area(groups[0]), 6);
            Assert.Equal(4, Area(groups[1]), 6);
        }
    }

    public class GroupingTests
    {
        private static PathD Path(double x0, double y0, double x1, double y1, bool counterClockwise = true)
        {
            // With y up, these corners run counterclockwise; reversing the list makes them
            // clockwise.
            var path = new PathD { new PointD(x0, y0), new PointD(x1, y0), new PointD(x1, y1), new PointD(x0, y1) };
            if (!counterClockwise) path.Reverse();
            return path;
        }

        [Fact]
        public void Overlapping_shadow_paths_join_and_holes_go_to_their_nearest_outline()
        {
            var joined = new PathsGroupingService(new[] { Path(0, 0, 2, 2), Path(1, 1, 3, 3) }, 6).Execute();
            Assert.Single(joined);
            Assert.Empty(joined[0].Item2);
            // Math.Abs is used because the sign of the area follows the path's orientation.
            Assert.Equal(7, Math.Abs(Helpers.GetArea(joined[0].Item1)), 6);

            // The clockwise 2..8 square is a hole in the 10 by 10 square, and the 4..6 square is
            // an island inside that hole.
            var islandInHole = new PathsGroupingService(new[] { Path(0, 0, 10, 10), Path(2, 2, 8, 8, false), Path(4, 4, 6, 6) }, 6).Execute();
            Assert.Equal(2, islandInHole.Count);
            Assert.Single(islandInHole.Single(g => Math.Abs(Helpers.GetArea(g.Item1)) > 50).Item2);
            Assert.Empty(islandInHole.Single(g => Math.Abs(Helpers.GetArea(g.Item1)) < 5).Item2);
        }

        /// <summary>
        /// The hole's last edge runs a thousandth inside the outline's edge from (0, 0) down, so the
        /// two are snapped together and the hole opens into the outline, keeping its corner (5, -5).
        /// </summary>
        [Fact]
        public void A_hole_a_hair_inside_the_outline_opens_into_it_with_all_its_corners()
        {
            var outline = new PathD { new PointD(-1, 3), new PointD(0, 0), new PointD(0, -10), new PointD(10, -10), new PointD(10, 3) };
            var hole = new PathD { new PointD(0.001, 2), new PointD(5, 2), new PointD(5, -5), new PointD(0.001, -5) };

            var group = new PathsGroupingService(new[] { outline, hole }, 6).Execute().Single();

            Assert.Empty(group.Item2);
            Assert.Contains(group.Item1, p => p.x == 5 && p.y == -5);
            // By the shoelace formula the outline's area is 131.5; the hole counts as 5 by 7 once
            // its edge is snapped to x = 0.
            Assert.Equal(131.5 - 7 * 5, Math.Abs(Helpers.GetArea(group.Item1)), 2);
        }

        [Fact]
        public void Nested_loops_become_outlines_with_their_holes()
        {
            var loops = new[] { Rectangle(0, 0, 10, 10), Rectangle(1, 1, 9, 9), Rectangle(2, 2, 8, 8) }
                .Select(c => CurveLoop.Create(c)).ToList();

            // The innermost loop lies inside the middle loop's hole, so it comes back as its own
            // top-level group.
            var groups = loops.GetFlattenGroupByCurveLoop(x => x, true, false);

            Assert.Equal(2, groups.Count);
            Assert.Same(loops[0], groups[0].MainLoopObject);
            Assert.Same(loops[1], groups[0].InnerGroups.Single().MainLoopObject);
            Assert.Same(loops[2], groups[1].MainLoopObject);
            Assert.Empty(groups[1].InnerGroups);
        }
    }
}
