using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Landscape.Curb;
using Xunit;

namespace Landscape.Tests.CurbPathPlant
{
    public class PathBetweenPointsTests
    {
        private static Reference At(Element e, double x, double y) => new Reference(e, null, new XYZ(x, y, 0));

        private static List<(double, double)> Corners(CurveLoop path)
            => path.Select(c => c.GetEndPoint(0)).Append(path.Last().GetEndPoint(1)).Select(p => (Math.Round(p.X, 6), Math.Round(p.Y, 6))).ToList();

        /// <summary>
        /// By points, as the curb command asks: from the start round the side of the middle pick to the end,
        /// on the floor's sketch loop.
        /// </summary>
        [Fact]
        public void The_curb_path_runs_from_the_start_past_the_middle_pick_to_the_end()
        {
            var site = new Site();
            var floor = site.Floor;
            var path = new PathBetweenPointsService(site.Doc).GetPath(floor, At(floor, 0, 2), new XYZ(0, 2, 0), At(floor, 10, 8), new XYZ(10, 8, 0),
                At(floor, 5, 10), floor.GetTopFaceOuterEdges(), isTryFindSketch: true);

            Assert.Equal(new[] { (0.0, 2.0), (0.0, 10.0), (10.0, 10.0), (10.0, 8.0) }, Corners(path));
        }

        /// <summary>
        /// On the top edges: a start on a corner leaves a point segment there, a start and end on one edge
        /// take the short way when the middle pick lies on it; no edges is an error.
        /// </summary>
        [Fact]
        public void Corners_and_single_edges_split_cleanly_and_no_edges_is_an_error()
        {
            var site = new Site();
            var floor = site.Floor;
            var edges = floor.GetTopFaceOuterEdges();
            var service = new PathBetweenPointsService(site.Doc);

            var fromCorner = service.GetPath(floor, At(floor, 0, 0), new XYZ(0, 0, 0), At(floor, 10, 5), new XYZ(10, 5, 0), At(floor, 5, 10), edges);
            Assert.Equal(new[] { (0.0, 0.0), (0.0, 10.0), (10.0, 10.0), (10.0, 5.0) }, Corners(fromCorner));
            var oneEdge = service.GetPath(floor, At(floor, 2, 10), new XYZ(2, 10, 0), At(floor, 7, 10), new XYZ(7, 10, 0), At(floor, 5, 10), edges);
            Assert.Equal(new[] { (2.0, 10.0), (7.0, 10.0) }, Corners(oneEdge));
            Assert.Equal("Can not find any curve", Assert.Throws<Exception>(() =>
                service.GetPath(floor, At(floor, 0, 2), new XYZ(0, 2, 0), At(floor, 10, 8), new XYZ(10, 8, 0), At(floor, 5, 10), new List<Edge>())).Message);
        }

        /// <summary>
        /// The offsets remembered per curb type: the least recently used go beyond the limit, a limit below
        /// 2 trims nothing, and reading an entry keeps it.
        /// </summary>
        [Fact]
        public void Offset_history_drops_the_least_recently_used_types()
        {
            var history = new OffsetHistory();
            var types = Enumerable.Range(0, 13).Select(i => new RailingType("T" + i)).ToList();
            for (int i = 0; i < 13; i++)
            {
                history.UpsertVerticalOffset(types[i], i);
                history.GetCacheItem(types[i]).LastUsed = new DateTime(2000, 1, 1).AddDays(i);
            }
            history.CleanOldItems(1);
            Assert.NotNull(history.GetCacheItem(types[0]));

            history.CleanOldItems(10);
            Assert.Equal(new[] { 0, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, Enumerable.Range(0, 13).Where(i => history.GetCacheItem(types[i]) != null));
            Assert.Equal(12, history.GetCacheItem(types[12]).VerticalOffset);
        }
    }
}
