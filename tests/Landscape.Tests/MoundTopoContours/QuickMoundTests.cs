/*
 * Checks the quick mound tool on a floor. Mound builds a new document with a 20 by 20 floor on a
 * level at 3. It sets the view model's radius, height and grid spacing, places a mound at a point,
 * and applies the grid points the way the pick loop does. It then returns the slab shape vertices.
 * The tests check where the mound's vertices land and the shape of the normalized height curve.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Landscape.QuickMound.Services;
using Landscape.QuickMound.ViewModels;
using Landscape.Tests.SharedCode;
using Xunit;

namespace Landscape.Tests.MoundTopoContours
{
    public class QuickMoundTests
    {
        /// <summary>
        /// A 20×20 floor with its top at z=3, a mound of radius 2, height 1 on a 0.5 grid at the
        /// point, applied as the pick loop applies it; returns the floor's shape vertices.
        /// </summary>
        private static List<XYZ> Mound(XYZ point)
        {
            var application = new Application();
            var doc = application.NewDocument();
            Floor floor;
            using (var t = new Transaction(doc, "floor"))
            {
                t.Start();
                var type = doc.AddElement(new FloorType("F", 1));
                floor = Floor.Create(doc, new List<CurveLoop> { CurveLoop.Create(Shapes.Rectangle(0, 0, 20, 20)) }, type.Id, Level.Create(doc, 3).Id);
                t.Commit();
            }
            var vm = new QuickMoundViewModel(new UnitConverter(new UIApplication(application) { ActiveUIDocument = new UIDocument(doc) }), null);
            vm.Settings.Radius = 2;
            vm.Settings.Height = 1;
            vm.Settings.GridSpacing = 0.5;
            // SetNewMound builds the grid around the point over the floor surface; only grid
            // points that got an OriginalZ are passed on to ApplyPoints.
            vm.SetNewMound(point, new ElementSurfaceService(floor));
            vm.GridService.ElementSurfaceService.ApplyPoints(vm.GridService.ActivePoints.Where(x => x.OriginalZ.HasValue).ToList(), vm.ElevationCalculator, vm.Settings, point);
            return floor.GetSlabShapeEditor().SlabShapeVertices.Cast<SlabShapeVertex>().Select(v => v.Position).ToList();
        }

        [Fact]
        public void A_mound_rises_to_its_height_at_the_point_and_falls_to_the_surface_at_its_radius()
        {
            // Keeps only vertices strictly inside the outline, leaving out the corner and edge
            // vertices of the 20 by 20 floor.
            var added = Mound(new XYZ(10, 10, 3)).Where(p => p.X > 0 && p.X < 20 && p.Y > 0 && p.Y < 20).ToList();

            Assert.Contains(added, p => p.IsAlmostEqualTo(new XYZ(10, 10, 4)));
            Assert.True(added.Count > 20);
            // The 2.0001 bound leaves room for rounding at the radius, and every added vertex must
            // lie between the floor top at 3 and the peak at 4.
            Assert.All(added, p => Assert.True(new XYZ(p.X - 10, p.Y - 10, 0).GetLength() <= 2.0001 && p.Z >= 3 - 1e-9 && p.Z <= 4 + 1e-9));
        }

        [Fact]
        public void A_grid_point_close_to_the_last_boundary_point_is_dropped()
        {
            // Grid lines cross the edge x=0 at y = 8.5 … 11.5; the grid column x=0.03 lies 0.03 from each crossing.
            var vertices = Mound(new XYZ(1.03, 10, 3));

            // The column at x=0.03 lies 0.03 from the crossings at (0, 8.5) and (0, 11.5), so a
            // 0.06 search radius takes in both; exactly one vertex must remain near each.
            foreach (var y in new[] { 8.5, 11.5 })
                Assert.Equal(1, vertices.Count(p => new XYZ(p.X, p.Y - y, 0).GetLength() < 0.06));
        }

        [Fact]
        public void The_height_curve_is_one_at_the_top_zero_at_the_edge_and_follows_the_curvatures()
        {
            var calculator = new ElevationCalculator();
            // Input is the distance from the centre as a fraction of the radius: 0 gives the top,
            // 1 the edge, and 0.425 about half height to two decimals.
            Assert.Equal(1, calculator.GetNormalizedHeight(0));
            Assert.Equal(0, calculator.GetNormalizedHeight(1));
            Assert.Equal(0.5, calculator.GetNormalizedHeight(0.425), 2);

            // Raising TopCurvature to 80 lifts the height at the same 0.425 above 0.6.
            calculator.TopCurvature = 80;
            Assert.True(calculator.GetNormalizedHeight(0.425) > 0.6);
        }
    }
}
