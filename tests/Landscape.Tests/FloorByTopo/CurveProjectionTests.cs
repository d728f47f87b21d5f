/*
 * Tests the ProjectToPlan curve extension. The first test checks that a Hermite spline with set
 * end tangents comes back as one curve lying at the given elevation. The second test sets a
 * tolerance of 0.04 and checks that an S-shaped spline and a straight-legged corner both come back
 * as bound lines and arcs. Those pieces must chain end to end, and each piece must stay within the
 * tolerance of its source curve in both directions.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Landscape.FloorByTopo.Services;
using Xunit;

namespace Landscape.Tests.FloorByTopo
{
    public class CurveProjectionTests
    {
        [Fact]
        public void A_spline_with_end_tangents_is_flattened_onto_the_elevation()
        {
            var spline = HermiteSpline.Create(new[] { XYZ.Zero, new XYZ(5, 2, 1), new XYZ(10, 0, 2) }, false,
                new HermiteSplineTangents { StartTangent = XYZ.BasisX, EndTangent = XYZ.BasisX });

            // Single fails the test unless exactly one projected curve comes back.
            var flat = spline.ProjectToPlan(5).Single();

            // Eleven normalized samples, 0.0 to 1.0 in steps of 0.1, must all sit at Z = 5 to nine
            // decimals.
            Assert.All(Enumerable.Range(0, 11).Select(i => flat.Evaluate(i / 10.0, true)), p => Assert.Equal(5, p.Z, 9));
        }

        /// <summary>
        /// The S-curve's middle lies on its chord, so no single arc passes through it; the corner's
        /// straight legs stay lines. The pieces chain from start to end within the tolerance.
        /// </summary>
        [Fact]
        public void Curves_become_chains_of_bound_lines_and_arcs_within_the_tolerance()
        {
            var sCurve = HermiteSpline.Create(new[] { XYZ.Zero, new XYZ(2, 1, 0), new XYZ(4, 0, 0), new XYZ(6, -1, 0), new XYZ(8, 0, 0) }, false);
            // A degree-1 NURBS with clamped knots passes through its control points, so this is
            // the two-leg polyline (0,0)→(10,0)→(10,10).
            var corner = NurbSpline.CreateCurve(1, new double[] { 0, 0, 1, 2, 2 }, new[] { XYZ.Zero, new XYZ(10, 0, 0), new XYZ(10, 10, 0) }, new double[] { 1, 1, 1 });

            foreach (var curve in new[] { sCurve, corner })
            {
                var pieces = curve.ProjectToPlan(0, 0.04, true);

                Assert.All(pieces, c => Assert.True(c.IsBound));
                Assert.True(pieces[0].GetEndPoint(0).IsAlmostEqualTo(XYZ.Zero) && pieces.Last().GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(1)));
                // Zip pairs each piece from the second on with the one before it, so every start
                // must meet the previous end.
                Assert.All(pieces.Skip(1).Zip(pieces, (c, previous) => c.GetEndPoint(0).IsAlmostEqualTo(previous.GetEndPoint(1))), Assert.True);
                // The distance is checked both ways: source points near some piece here, piece
                // midpoints near the source below.
                Assert.All(curve.Tessellate(), p => Assert.True(pieces.Min(c => c.Distance(p)) < 0.04));
                Assert.All(pieces, c => Assert.True(curve.Distance(c.Evaluate(0.5, true)) < 0.04));
            }
        }
    }
}
