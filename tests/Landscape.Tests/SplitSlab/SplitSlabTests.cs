/*
 * Runs the slab-splitting, chain-selection and failure-preprocessing services against an in-memory
 * Revit document. Each test builds floors and model lines, runs SplitSlabService, SelectionService
 * or SketchFailuresPreprocessor, and checks the resulting floors through the loop areas of their
 * sketches. The floor type and level come from the constructor, and every later edit goes through
 * Run so that it happens inside its own committed transaction. Where a check sorts the areas, it
 * does not depend on which resulting floor is the original.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using DA.WPF;
using Landscape.Slab.SplitSlab;
using Landscape.Slab.SplitSlab.Services;
using Landscape.Tests.SharedCode;
using Xunit;
using ZENBERA.Revit.Geometry.LoopsBoolean;

namespace Landscape.Tests.SplitSlab
{
    public class SplitSlabTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own document.
        /// </summary>
        private readonly Document doc = new Application().NewDocument();
        private readonly ElementId typeId, levelId;

        /// <summary>
        /// Created in one committed transaction so that AddFloor can use this type and level for
        /// every floor it makes.
        /// </summary>
        public SplitSlabTests()
        {
            using var t = new Transaction(doc, "t");
            t.Start();
            typeId = doc.AddElement(new FloorType("F", 1)).Id;
            levelId = Level.Create(doc, 0).Id;
            t.Commit();
        }

        /// <summary>
        /// Wraps one edit in its own started and committed transaction and hands back whatever the
        /// edit returned. Callers that only need the side effect still return a value so the
        /// generic parameter can be inferred.
        /// </summary>
        private T Run<T>(System.Func<T> make)
        {
            using var t = new Transaction(doc, "t");
            t.Start();
            var result = make();
            t.Commit();
            return result;
        }

        /// <summary>
        /// Each list becomes one CurveLoop: the first is the outer boundary, and any later ones
        /// serve as holes in the hole and island tests.
        /// </summary>
        private Floor AddFloor(params List<Curve>[] loops) => Run(() => Floor.Create(doc, loops.Select(CurveLoop.Create).ToList(), typeId, levelId));

        /// <summary>
        /// Lines lie at elevation zero on a new horizontal sketch plane through the origin.
        /// </summary>
        private CurveElement AddLine(double x0, double y0, double x1, double y1)
            => Run(() => doc.Create.NewModelCurve(Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)), SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero))));

        // Per floor, the absolute areas of its sketch loops.
        private List<double[]> Areas() => new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>()
            .Select(f => ((Sketch)doc.GetElement(f.SketchId)).Profile.Cast<CurveArray>().Select(a => System.Math.Round(System.Math.Abs(new Loop(a.Cast<Curve>().ToCurveLoop(false, true)).CalculareArea()), 6)).ToArray()).ToList();

        [Fact]
        public void A_line_across_a_floor_splits_it_into_the_original_and_a_copy()
        {
            var floor = AddFloor(Shapes.Rectangle(0, 0, 10, 10));
            var line = AddLine(5, -1, 5, 11);

            // The cut at x = 5 overshoots both edges of the 10 by 10 square by 1, so the square
            // must end up as two floors with one loop of 50 each.
            new SplitSlabService(doc, new ProgressInformation(null)).SplitSlabByCurves(floor, new[] { line });

            Assert.Equal(new[] { new[] { 50.0 }, new[] { 50.0 } }, Areas());
        }

        [Fact]
        public void A_line_that_misses_leaves_the_floor_and_a_two_segment_chain_cuts_off_a_corner()
        {
            var floor = AddFloor(Shapes.Rectangle(0, 0, 10, 10));
            var service = new SplitSlabService(doc, new ProgressInformation(null));

            // The line at x = 12 lies wholly outside the square, so the floor stays one loop of
            // area 100.
            service.SplitSlabByCurves(floor, new[] { AddLine(12, -1, 12, 11) });
            Assert.Equal(new[] { new[] { 100.0 } }, Areas());

            // The two segments meet at (5, 5) and together cut out the corner x 5..10, y 0..5.
            // That gives 25 for the piece and 100 - 25 = 75 for the rest.
            service.SplitSlabByCurves(floor, new[] { AddLine(5, -1, 5, 5), AddLine(5, 5, 11, 5) });
            Assert.Equal(new[] { 25.0, 75.0 }, Areas().Select(a => a.Single()).OrderBy(a => a));
        }

        [Fact]
        public void A_cut_through_or_along_a_hole_opens_the_hole_into_the_parts()
        {
            // Both floors carry a 2 by 2 hole of area 4. The first cut crosses the middle of its
            // hole, and the second runs along its hole's left edge at x = 25.
            var through = AddFloor(Shapes.Rectangle(0, 0, 10, 10), Shapes.Rectangle(4, 4, 6, 6));
            var along = AddFloor(Shapes.Rectangle(20, 0, 30, 10), Shapes.Rectangle(25, 4, 27, 6));

            new SplitSlabService(doc, new ProgressInformation(null)).SplitSlabByCurves(through, new[] { AddLine(5, -1, 5, 11) });
            new SplitSlabService(doc, new ProgressInformation(null)).SplitSlabByCurves(along, new[] { AddLine(25, -1, 25, 11) });

            // Through the hole, each half is 50 - 2 = 48. Along it, the left half is a plain 50
            // and the right half is 50 - 4 = 46. Single() also requires that every part has one
            // loop, so no hole survives as an inner loop.
            Assert.Equal(new[] { 46.0, 48, 48, 50 }, Areas().Select(a => System.Math.Round(a.Single(), 1)).OrderBy(a => a));
        }

        [Fact]
        public void A_shape_edited_floor_keeps_its_heights_along_the_cut()
        {
            var floor = AddFloor(Shapes.Rectangle(0, 0, 10, 10));
            // ToList forces the lazy Select to run inside Run's transaction. The two points raise
            // the x = 10 edge to 2.
            Run(() => new[] { 0.0, 10 }.Select(y => floor.GetSlabShapeEditor().AddPoint(new XYZ(10, y, 2))).ToList());

            new SplitSlabService(doc, new ProgressInformation(null)).SplitSlabByCurves(floor, new[] { AddLine(5, -1, 5, 11) });

            // Both parts must read 1 at (5, 5), the midpoint of the rise to 2, so neither part
            // loses the slope along the new edge.
            foreach (var f in new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>())
                Assert.Equal(1, f.GetVerticalProjectionPoint(new XYZ(5, 5, 0), FloorFace.Top).Z, 6);
        }

        [Fact]
        public void Islands_become_floors_of_their_own_with_their_holes_and_a_single_loop_stays()
        {
            // One floor with two islands, the first holding a 1 by 1 hole, plus one plain
            // single-loop floor. All the outer squares have area 16.
            var islands = AddFloor(Shapes.Rectangle(0, 0, 4, 4), Shapes.Rectangle(1, 1, 2, 2), Shapes.Rectangle(6, 0, 10, 4));
            var single = AddFloor(Shapes.Rectangle(0, 6, 4, 10));

            new SplitSlabService(doc, new ProgressInformation(null)).SplitSlabsByIsland(new CeilingAndFloor[] { islands, single });

            // Each floor's loop areas are joined as text. The island with the hole keeps both
            // loops as "16,1", while the other island and the untouched single floor each give
            // "16".
            Assert.Equal(new[] { "16", "16", "16,1" }, Areas().Select(a => string.Join(",", a)).OrderBy(a => a));
        }

        [Fact]
        public void Only_joined_model_curves_on_horizontal_planes_in_the_active_view_are_chained()
        {
            var first = AddLine(0, 0, 5, 0);
            // The first line touches the second at (5, 0) and the third at (0, 0), and the third
            // touches the fourth at (-5, 0), so all four form one chain.
            var joined = new[] { first, AddLine(5, 0, 5, 5), AddLine(-5, 0, 0, 0), AddLine(-5, -5, -5, 0) };
            // This line shares no end with the chain, so it must stay out of the result.
            AddLine(6, 6, 9, 9);
            Run(() =>
            {
                var view = doc.AddElement(new ViewPlan());
                doc.ActiveView = view;
                var wall = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisX, new XYZ(-5, 0, 0)));
                // The detail curve starts at the second line's end (5, 5), and the vertical model
                // curve starts at the fourth line's end (-5, 0). Both touch the chain, so each
                // must be left out for its kind or its vertical plane.
                doc.Create.NewDetailCurve(view, Line.CreateBound(new XYZ(5, 5, 0), new XYZ(9, 5, 0)));
                return doc.Create.NewModelCurve(Line.CreateBound(new XYZ(-5, 0, 0), new XYZ(-5, 0, 3)), wall);
            });

            var chain = new SelectionService(new Autodesk.Revit.UI.UIDocument(doc)).GetConnectedCurveElementsInView(first);

            // Ids are sorted on both sides so the order of the chain does not matter.
            Assert.Equal(joined.Select(c => c.Id).OrderBy(id => id.Value), chain.Select(c => c.Id).OrderBy(id => id.Value));
        }

        [Fact]
        public void The_sketch_preprocessor_deletes_known_warnings_and_leaves_others()
        {
            // Builds an accessor holding a single message of the given failure kind.
            FailuresAccessor Accessor(FailureDefinitionId id) => new FailuresAccessor(doc, new[] { new FailureMessageAccessor(id, null, false) });
            var overlap = Accessor(BuiltInFailures.OverlapFailures.FloorsOverlap);
            var other = Accessor(BuiltInFailures.InaccurateFailures.InaccurateLine);

            // The overlap warning is deleted and the commit proceeds, while the inaccurate-line
            // warning is kept and processing continues.
            Assert.Equal(FailureProcessingResult.ProceedWithCommit, new SketchFailuresPreprocessor().PreprocessFailures(overlap));
            Assert.Empty(overlap.GetFailureMessages());
            Assert.Equal(FailureProcessingResult.Continue, new SketchFailuresPreprocessor().PreprocessFailures(other));
            Assert.Single(other.GetFailureMessages());
        }
    }
}
