/*
 * Tests the edge-matching solver that raises a floor's shape points to meet a reference floor's
 * top. The Floors helper builds both floors inside a transaction it never closes, so each test's
 * later edits happen in that same transaction. Vertices turns the result into sorted, rounded
 * triples, which can be compared whole with an expected list. The first case covers a fully
 * covered floor with a height offset. The second covers a partial overlap, where new points appear
 * on the edges, and then a solver run against a deleted reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Landscape.SubElement.MatchFloorEdge;
using Landscape.Tests.SharedCode;
using Xunit;

namespace Landscape.Tests.InfillSimplifyMatch
{
    public class MatchFloorEdgeTests
    {
        // Floor A (0..10) with its editor on, at z 0, and reference floor B with its top at z 2; in a transaction left open.
        private static (Floor a, Floor b) Floors(Document doc, double b0, double b1)
        {
            // Started and never committed or disposed, so the Solver calls in each test run inside
            // this open transaction.
            new Transaction(doc, "t").Start();
            var type = doc.AddElement(new FloorType("F", 1)).Id;
            var a = Floor.Create(doc, new List<CurveLoop> { CurveLoop.Create(Shapes.Rectangle(0, 0, 10, 10)) }, type, Level.Create(doc, 0).Id);
            var b = Floor.Create(doc, new List<CurveLoop> { CurveLoop.Create(Shapes.Rectangle(b0, b0, b1, b1)) }, type, Level.Create(doc, 2).Id);
            // The shape editor must be on before the Solver runs, because the tests read A's
            // points through it afterwards.
            a.GetSlabShapeEditor().Enable();
            doc.Regenerate();
            return (a, b);
        }

        /// <summary>
        /// Rounding to six places and sorting the tuples makes the comparison independent of vertex
        /// order and of floating-point noise.
        /// </summary>
        private static List<(double, double, double)> Vertices(Floor floor) => floor.GetSlabShapeEditor().SlabShapeVertices.Cast<SlabShapeVertex>()
            .Select(x => (Math.Round(x.Position.X, 6), Math.Round(x.Position.Y, 6), Math.Round(x.Position.Z, 6))).OrderBy(x => x).ToList();

        [Fact]
        public void The_corners_of_a_floor_under_the_reference_go_to_its_top_plus_the_offset()
        {
            var (a, b) = Floors(new Application().NewDocument(), -5, 15);

            Assert.True(new Solver(a, b, 0.5).IsSuccess);

            // B spans -5..15, so all four corners of A lie under it and each goes to B's top (2)
            // plus the 0.5 offset, giving 2.5.
            Assert.Equal(new[] { (0.0, 0.0, 2.5), (0, 10, 2.5), (10, 0, 2.5), (10, 10, 2.5) }, Vertices(a));
        }

        [Fact]
        public void Sketch_crossings_get_points_at_the_reference_height_and_a_deleted_reference_changes_nothing()
        {
            var (a, b) = Floors(new Application().NewDocument(), 5, 15);

            Assert.True(new Solver(a, b, 0).IsSuccess);

            // B covers only 5..10 of A. The corner (10,10) rises to 2, and A's edges cross B's
            // sketch at (5,10) and (10,5), which gain points at height 2. The other three corners
            // stay at 0.
            Assert.Equal(new[] { (0.0, 0.0, 0.0), (0, 10, 0), (5, 10, 2), (10, 0, 0), (10, 5, 2), (10, 10, 2) }, Vertices(a));
            var before = Vertices(a);
            a.Document.Delete(b.Id);
            // With the reference gone the run fails, and the vertices compared next must not have
            // been moved.
            Assert.False(new Solver(a, b, 0).IsSuccess);
            Assert.Equal(before, Vertices(a));
        }
    }
}
