/*
 * Tests the slab simplifier, which drops interior shape points that lie too close together. The
 * first case runs the whole service on a real floor and counts what survives. The second checks
 * the pairwise rule on bare SlabVertex values along the x axis, switching options one at a time so
 * that each refusal reason is exercised on its own.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using SlabShapeElementFactory = Landscape.Common.Triangulation.SlabShapeElementFactory;
using Landscape.SubElement.SimplifySlab;
using Landscape.Tests.SharedCode;
using Xunit;

namespace Landscape.Tests.InfillSimplifyMatch
{
    public class SimplifySlabTests
    {
        [Fact]
        public void Of_two_interior_points_closer_than_the_distance_one_is_deleted_and_the_corners_stay()
        {
            var doc = new Application().NewDocument();
            using var t = new Transaction(doc, "t");
            t.Start();
            var floor = Floor.Create(doc, new List<CurveLoop> { CurveLoop.Create(Shapes.Rectangle(0, 0, 10, 10)) }, doc.AddElement(new FloorType("F", 1)).Id, Level.Create(doc, 0).Id);
            // The factory's editor is used here in place of the floor's own editor, so that the
            // service receives it directly.
            var editor = SlabShapeElementFactory.Create(floor).SlabShapeEditor;
            editor.AddPoint(new XYZ(5, 5, 0));
            editor.AddPoint(new XYZ(5, 5.2, 0));

            // The points at (5,5) and (5,5.2) are 0.2 apart, which is within the default distance.
            // Exactly one is removed, and the return value counts it.
            Assert.Equal(1, new SimplifySlabService().Simplify(editor, new SimplifyOptions()));

            var types = editor.SlabShapeVertices.Cast<SlabShapeVertex>().Select(x => x.VertexType).ToList();
            // The four corners of the 10 × 10 rectangle are never removed.
            Assert.Equal(4, types.Count(x => x == SlabShapeVertexType.Corner));
            Assert.Equal(1, types.Count(x => x == SlabShapeVertexType.Interior));
            t.Commit();
        }

        [Fact]
        public void A_point_goes_only_within_the_distance_and_height_band_and_never_a_corner_or_a_spared_split_line_end()
        {
            // Places each vertex on the x axis, so the x value is the plan distance from a vertex
            // at 0.
            SlabVertex Vertex(double x, double z = 0, SlabShapeVertexType type = SlabShapeVertexType.Interior, bool onSplitLine = false)
                => new SlabVertex { Position = new XYZ(x, 0, z), Type = type, IsOnSplitLine = onSplitLine };
            var options = new SimplifyOptions();

            // At 0.5 apart the pair is beyond the default distance. Both the result and the out
            // flag are false, so the flag is true only for a pair that is in range.
            Assert.False(Vertex(0).CanBeRemoved(Vertex(0.5), options, out var other));
            Assert.False(other);
            // The pair is in range, so the flag is true, but a corner receiver may not go.
            Assert.False(Vertex(0, 0, SlabShapeVertexType.Corner).CanBeRemoved(Vertex(0.2), options, out other));
            Assert.True(other);
            // A split-line neighbour does not protect the receiver while IsRemovePointOnSplitLine
            // keeps its default.
            Assert.True(Vertex(0).CanBeRemoved(Vertex(0.2, 0, SlabShapeVertexType.Interior, true), options, out other));
            Assert.True(other);
            options.IsRemovePointOnSplitLine = false;
            // With the option off, a receiver on a split line is spared even though the pair is in
            // range.
            Assert.False(Vertex(0, 0, SlabShapeVertexType.Interior, true).CanBeRemoved(Vertex(0.2), options, out other));
            Assert.True(other);
            options.IsIgnoreOnElevationDifference = true;
            // A 2 ft height gap puts the pair outside the band, so the flag is false as well as
            // the result.
            Assert.False(Vertex(0, 2).CanBeRemoved(Vertex(0.2), options, out other));
            Assert.False(other);
        }
    }
}
