/*
 * Calls PointFromCurveService.GetPoints directly on lines, an arc and a spline to pin down how the
 * settings choose points: fixed spacing on lines, a vertical offset, spacing by length on curves
 * and a mid-ordinate limit.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Landscape.Services.PointFromCurve;
using Xunit;

namespace Landscape.Tests.Developer
{
    public class PointFromCurveTests
    {
        [Fact]
        public void A_line_gets_its_ends_and_evenly_spaced_points_between()
        {
            var points = PointFromCurveService.GetPoints(Line.CreateBound(XYZ.Zero, new XYZ(1, 0, 0)),
                new PointFromCurveSettings { IsAddPointOnLine = true, LineSpacing = 0.1 });

            // A 1 ft line at spacing 0.1 gives 11 points from 0 to 1, with both ends included.
            Assert.Equal(Enumerable.Range(0, 11).Select(i => i / 10.0), points.Select(p => System.Math.Round(p.X, 9)));
        }

        [Fact]
        public void The_offset_raises_every_point_a_vertical_line_gives_its_start_and_an_arc_is_spaced_along_its_length()
        {
            var lowered = PointFromCurveService.GetPoints(Line.CreateBound(XYZ.Zero, new XYZ(1, 0, 0)),
                new PointFromCurveSettings { IsAddPointOnLine = true, LineSpacing = 0.5, VerticalOffset = -2 });
            Assert.All(lowered, p => Assert.Equal(-2, p.Z, 9));

            var vertical = PointFromCurveService.GetPoints(Line.CreateBound(XYZ.Zero, new XYZ(0, 0, 5)), new PointFromCurveSettings { IsAddPointOnLine = true });
            // For a line running straight up, only the point count is checked.
            Assert.Single(vertical);

            var halfCircle = Arc.Create(new XYZ(1, 0, 0), new XYZ(-1, 0, 0), new XYZ(0, 1, 0));
            var onArc = PointFromCurveService.GetPoints(halfCircle,
                new PointFromCurveSettings { IsAddPointOnCurve = true, IsCurveSpacing = true, IsCurveMidordinate = false, CurveSpacing = 1 });
            // The half circle is π ≈ 3.14 long; spacing 1 yields 5 points, running from the start
            // (1,0,0) to the end (−1,0,0).
            Assert.Equal(5, onArc.Count);
            Assert.True(onArc.First().IsAlmostEqualTo(new XYZ(1, 0, 0)) && onArc.Last().IsAlmostEqualTo(new XYZ(-1, 0, 0)));
        }

        [Fact]
        public void Mid_ordinate_points_go_on_past_the_turn_of_an_s_curve()
        {
            // The spline bends up and then down, turning near x 4; the check is that points keep
            // coming in the second bend, between x 5 and 7.5.
            var sCurve = HermiteSpline.Create(new[] { XYZ.Zero, new XYZ(2, 1, 0), new XYZ(4, 0, 0), new XYZ(6, -1, 0), new XYZ(8, 0, 0) }, false);

            var points = PointFromCurveService.GetPoints(sCurve, new PointFromCurveSettings { IsAddPointOnCurve = true, IsCurveMidordinate = true, CurveMidordinate = 0.05 });

            Assert.Contains(points, p => p.X > 5 && p.X < 7.5);
        }
    }
}
