/*
 * Checks EditEdgeSlopeService on a flat 10 by 10 floor, together with PointSnappingService's
 * end-point snapping. The path runs along two edges from (0, 0) via (10, 0) to (10, 10), a total
 * length of 20. Heights are read at the slab vertices the service leaves behind.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Landscape.SubElement.EditEdgeSlope;
using Xunit;

namespace Landscape.Tests.SubElement
{
    public class EditEdgeSlopeTests
    {
        [Fact]
        public void Edge_slope_grades_the_path_from_the_start_point_by_the_offset_or_to_the_end_point()
        {
            var (doc, floor) = SubElementEditTests.Floor10x10();
            XYZ start = new XYZ(0, 0, 0), corner = new XYZ(10, 0, 0), end = new XYZ(10, 10, 4);
            var path = CurveLoop.Create(new List<Curve> { Line.CreateBound(start, corner), Line.CreateBound(corner, end.ChangeElevation(0)) });
            var reversed = CurveLoop.Create(new List<Curve> { Line.CreateBound(end.ChangeElevation(0), corner), Line.CreateBound(corner, start) });
            using var t = new Transaction(doc, "t");
            t.Start();
            var service = new EditEdgeSlopeService(doc);
            // By offset, the end gets the start's height + 2, and the corner, halfway along the
            // 20-long path, gets 1.
            service.Execute(new EditEdgeSlopeSettings { IsByOffset = true, VerticalOffset = 2 }, path, new Reference(floor), start, new Reference(floor), end);
            Assert.Equal(1, SubElementEditTests.HeightAt(floor, 10, 0), 6);
            Assert.Equal(2, SubElementEditTests.HeightAt(floor, 10, 10), 6);

            // By end point, the grade runs from 0 at the start to the end's Z of 4, which puts the
            // corner at 2. The loop is given reversed, so the grade follows the picked start and
            // end rather than the loop's direction.
            service.Execute(new EditEdgeSlopeSettings { IsByOffset = false }, reversed, new Reference(floor), start, new Reference(floor), end);
            Assert.Equal(0, SubElementEditTests.HeightAt(floor, 0, 0), 6);
            Assert.Equal(2, SubElementEditTests.HeightAt(floor, 10, 0), 6);
            Assert.Equal(4, SubElementEditTests.HeightAt(floor, 10, 10), 6);

            // Picks within 0.7 % of the view diagonal of a curve end snap to it.
            Assert.True(PointSnappingService.TrySnapToCurveEndPoint(new XYZ(0.5, 0, 0), path.First(), Transform.Identity, 100).IsAlmostEqualTo(start));
            // With a diagonal of 100 the threshold is 0.7. A pick 0.5 from the start snaps, while
            // a pick at 1 does not and comes back unchanged.
            Assert.True(PointSnappingService.TrySnapToCurveEndPoint(new XYZ(1, 0, 0), path.First(), Transform.Identity, 100).IsAlmostEqualTo(new XYZ(1, 0, 0)));
        }
    }
}
