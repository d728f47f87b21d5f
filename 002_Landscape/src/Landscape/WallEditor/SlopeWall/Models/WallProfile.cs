/*
 * Models a wall's long profile along a plan path. The constructor samples the path into (station,
 * plan point) pairs, and the Points list holds control points (station, elevation) with straight
 * grades between them. GetElevationAtStation interpolates between control points, and ReOrderPoint
 * keeps Points sorted by station after a point moves. GetActualCurves and GetPointsInRange drape
 * the sampled path over those grades, both through GetTessellatedPointsInRange, which clips the
 * samples to a station range. Points starts empty, so callers must fill it in station order before
 * any query, and Dispose releases and clears it.
 */
using Autodesk.Revit.DB;
using Landscape.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Line = Autodesk.Revit.DB.Line;

namespace Landscape.WallEditor.SlopeWall.Models
{
    internal class WallProfile : IDisposable
    {
        private readonly PolyCurve polyCurve;
        /// <summary>
        /// Pairs of (distance along the path, plan point) in rising station order; the last entry
        /// is the path end at station polyCurve.Length.
        /// </summary>
        private readonly List<(double, XYZ)> tessellatedPoints;
        public List<WallProfilePoint> Points { get; private set; } = new List<WallProfilePoint>();

        public WallProfile(PolyCurve polyCurve)
        {
            this.polyCurve = polyCurve;
            tessellatedPoints = TessellatePolyCurve(polyCurve);
        }
        /// <summary>
        /// A line adds only its start point, since nothing between its ends changes direction; the
        /// next curve or the final append supplies its end.
        /// </summary>
        private List<(double, XYZ)> TessellatePolyCurve(PolyCurve polyCurve)
        {
            var points = new List<(double, XYZ)>();
            double accumulatedStation = 0;
            foreach (Curve curve in polyCurve)
            {
                switch (curve)
                {
                    case Line line:
                        points.Add((accumulatedStation, line.GetEndPoint(0)));
                        accumulatedStation += line.Length;
                        break;
                    default:
                        var tessellatedPoints = curve.Tessellate();

                        // Walks backward, so each removal leaves the indices still to visit
                        // unchanged; index 0 and the last index are never removed. For 7 points it
                        // removes 5, 3 and 1, leaving 0, 2, 4 and 6.
                        if (tessellatedPoints.Count > 4)
                        {
                            for (var i = tessellatedPoints.Count - 2; i > 0; i -= 2)
                            {
                                tessellatedPoints.RemoveAt(i);
                            }
                        }
                        var curveLengths = Enumerable.Range(0, tessellatedPoints.Count - 1)
                            .Select(i => tessellatedPoints[i].DistanceTo(tessellatedPoints[i + 1]))
                            .ToArray();
                        var tessellatedPolylineLength = curveLengths.Sum();
                        // Chords are shorter than the arc, so each chord is scaled to make this
                        // curve's stations add up to its true length; chords summing to 9.8 on a
                        // 10-long curve are scaled by about 1.0204.
                        var adjustmentFactor = curve.Length / tessellatedPolylineLength;
                        // The curve's last sample is skipped because the next curve's first point,
                        // or the final append, lies at the same place.
                        for (int i = 0; i < tessellatedPoints.Count - 1; i++)
                        {
                            points.Add((accumulatedStation, tessellatedPoints[i]));
                            accumulatedStation += curveLengths[i] * adjustmentFactor;
                        }
                        break;
                }
            }
            points.Add((polyCurve.Length, polyCurve.EndPoint));
            return points;
        }
        /// <summary>
        /// Clamps to the first or last elevation outside the control range. Otherwise it
        /// interpolates linearly: with points (0, 10) and (20, 14), station 5 gives 10 + 0.2 × 5 =
        /// 11. Points must not be empty.
        /// </summary>
        public double GetElevationAtStation(double station)
        {
            if (station <= Points[0].Station) return Points[0].Elevation;
            if (station >= Points[Points.Count - 1].Station) return Points[Points.Count - 1].Elevation;

            for (var i = 1; i < Points.Count; i++)
            {
                if (Points[i].Station > station)
                {
                    var p0 = Points[i - 1];
                    var p1 = Points[i];

                    if (GeometryUtil.IsAlmostEqual(p0.Elevation, p1.Elevation))
                    {
                        return p0.Elevation;
                    }

                    // Calculate slope at the station using point values
                    var slope = ((p1.Elevation - p0.Elevation) / 
                        (p1.Station - p0.Station));
                    return p0.Elevation + slope * (station - p0.Station);
                }
            }
            return Points[Points.Count - 1].Elevation;
        }
        /// <summary>
        /// Moves a control point whose station changed so that Points stays sorted by station; the
        /// start and end points are pinned.
        /// </summary>
        public void ReOrderPoint(WallProfilePoint point)
        {
            if (point.IsStartPoint || point.IsEndPoint) return; // Do not change the ordr of the start & end point

            var currentIndex = Points.IndexOf(point);
            if (currentIndex < 0) throw new Exception("The point does not belong to this wall profile");

            // Indices of every other point, so the moved point cannot bracket itself when its
            // neighbours are searched.
            var ignoredIndex = Enumerable.Range(0, Points.Count).Where(x => x != currentIndex).ToArray();
            // Stays 0 when no bracket is found, which places the point right after the first
            // point.
            var insertionIndex = 0;
            for (var i = 0; i < ignoredIndex.Length - 1; i++)
            {
                if (Points[ignoredIndex[i]].Station <= point.Station && point.Station < Points[ignoredIndex[i + 1]].Station)
                {
                    insertionIndex = ignoredIndex[i];
                    break;
                }
            }
            if (insertionIndex + 1 == currentIndex) return; // Already in correct order

            // The order of removal and insertion depends on direction. Moving backward, removing
            // first leaves the target slot unchanged. Moving forward, inserting first leaves
            // currentIndex on the old copy. With stations [0,10,20,30,40], changing index 1 to 25
            // gives insertionIndex 2; inserting at 3 and then removing index 1 yields 0, 20, 25,
            // 30, 40.
            if (insertionIndex < currentIndex)
            {
                Points.RemoveAt(currentIndex);
                Points.Insert(insertionIndex + 1, point);
            }
            else
            {
                Points.Insert(insertionIndex + 1, point);
                Points.RemoveAt(currentIndex);
            }
        }
        /// <summary>
        /// Builds 3D lines for the whole path, one run for each pair of neighbouring control
        /// points. Each run follows the sampled plan path, raised onto the straight grade between
        /// that pair.
        /// </summary>
        public List<Line> GetActualCurves()
        {
            var points = new List<Line>();
            for (int i = 0; i < Points.Count - 1; i++)
            {
                var point0 = Points[i];
                var point1 = Points[i + 1];
                points.AddRange(GetLinesInRange(point0, point1));
            }
            return points;
        }
        private IEnumerable<Line> GetLinesInRange(WallProfilePoint wallPoint0, WallProfilePoint wallPoint1)
        {
            // The grade is rise over run, and each sample's height is measured from the first
            // point: with elevations 10 to 14 over stations 0 to 20, a sample at 5 sits at 11.
            var slope = (wallPoint1.Elevation - wallPoint0.Elevation) / (wallPoint1.Station - wallPoint0.Station);

            var points = GetTessellatedPointsInRange(wallPoint0.Station, wallPoint1.Station)
                .Select(x=> x.Item2.ChangeElevation(wallPoint0.Elevation + slope * (x.Item1 - wallPoint0.Station)))
                .ToArray();
            for (int i = 0; i < points.Length - 1; i++)
            {
                yield return Line.CreateBound(points[i], points[i + 1]);
            }
        }
        /// <summary>
        /// Returns draped samples and the control points inside the range, sorted by station. A
        /// sample lying beyond the last control point's station gets no grade and is dropped.
        /// </summary>
        public List<(double station, XYZ location)> GetPointsInRange(double startStation, double endStation)
        {
            var points = new List<(double, XYZ)>();

            var wallPoints = GetTessellatedPointsInRange(startStation, endStation);
            var index = 0;
            for (int i = 0; i < Points.Count - 1; i++)
            {
                var p0 = Points[i];
                var p1 = Points[i + 1];
                // The index only moves forward, so the samples, already in station order, are
                // shared out to the control segments in one pass.
                if (p0.Station <= wallPoints[index].Item1 && wallPoints[index].Item1 < p1.Station)
                {
                    var slope = (p1.Elevation - p0.Elevation) / (p1.Station - p0.Station);

                    while (p0.Station <= wallPoints[index].Item1 && wallPoints[index].Item1 < p1.Station)
                    {
                        var v = wallPoints[index];
                        var p = v.Item2.ChangeElevation(p0.Elevation + slope * (v.Item1 - p0.Station));

                        points.Add((v.Item1, p));

                        index++;
                        if (index >= wallPoints.Count) break;
                    }
                }
                if (index >= wallPoints.Count) break;
            }

            points.AddRange(Points.Where(x => startStation <= x.Station && x.Station <= endStation)
                .Select(x => (x.Station, x.GetLocation())));

            points = points.OrderBy(x => x.Item1).ToList();

            // Keeps the first and last entries and removes interior entries within 0.0026 of a
            // neighbour, walking backward. For stations 0, 1, 1.001 and 2, the 1.001 entry goes
            // first, after which 1 has no close neighbour and stays.
            for (int i = points.Count - 2; i >= 1; i--)
            {
                if (Math.Abs(points[i].Item1 - points[i + 1].Item1) < 0.0026 ||
                    Math.Abs(points[i].Item1 - points[i - 1].Item1) < 0.0026)
                {
                    points.RemoveAt(i);
                }
            }

            return points;
        }
        /// <summary>
        /// Clips the samples to [startStation, endStation]. Each end snaps to a sample within
        /// 0.0026 or is placed by linear interpolation on its bracketing chord. For samples A at 10
        /// and B at 20, a start of 14 gives A + 0.4 × (B − A). It throws when either end lies off
        /// the path.
        /// </summary>
        private List<(double, XYZ)> GetTessellatedPointsInRange(double startStation, double endStation)
        {
            var points = new List<(double, XYZ)>();

            var index = -1;
            for (int i = 0; i < tessellatedPoints.Count - 1; i++)
            {
                if (GeometryUtil.IsAlmostEqual(tessellatedPoints[i].Item1, startStation, 0.0026))
                {
                    points.Add((startStation, tessellatedPoints[i].Item2));
                    index = i;
                    break;
                }
                else if (tessellatedPoints[i].Item1 < startStation && startStation < tessellatedPoints[i + 1].Item1)
                {
                    var dv = tessellatedPoints[i + 1].Item2 - tessellatedPoints[i].Item2;
                    var p = (startStation - tessellatedPoints[i].Item1) / (tessellatedPoints[i + 1].Item1 - tessellatedPoints[i].Item1);
                    var point = tessellatedPoints[i].Item2 + dv * p;

                    points.Add((startStation, point));
                    index = i;
                    break;
                }
            }
            if (index < 0)
            {
                throw new Exception($"Can not get start point in range {startStation} - {endStation}");
            }

            var endIndex = -1;
            // The end search starts at the start's segment, so the end can't resolve before the
            // start.
            for (int i = index; i < tessellatedPoints.Count - 1; i++)
            {
                if (GeometryUtil.IsAlmostEqual(tessellatedPoints[i + 1].Item1, endStation, 0.0026))
                {
                    points.Add((endStation, tessellatedPoints[i + 1].Item2));
                    endIndex = i;
                    break;
                }
                else if (tessellatedPoints[i].Item1 < endStation && endStation < tessellatedPoints[i + 1].Item1)
                {
                    var dv = tessellatedPoints[i + 1].Item2 - tessellatedPoints[i].Item2;
                    var p = (endStation - tessellatedPoints[i].Item1) / (tessellatedPoints[i + 1].Item1 - tessellatedPoints[i].Item1);
                    var point = tessellatedPoints[i].Item2 + dv * p;

                    points.Add((endStation, point));
                    endIndex = i;
                    break;                
                }
            }
            if (endIndex < 0)
            {
                throw new Exception($"Can not get end point in range {startStation} - {endStation}");
            }

            // Skips the start sample (or the sample just before the start), since the start entry
            // already covers it.
            index++;
            for (int i = index; i <= endIndex; i++)
            {
                points.Add((tessellatedPoints[i].Item1, tessellatedPoints[i].Item2));
            }
            // Only the two end entries are present, already in order.
            if (points.Count == 2) return points;

            // Entries were added as start, end, then the interior samples, so they must be sorted
            // here.
            points = points.OrderBy(x => x.Item1).ToList();
            // The interior neighbour is dropped rather than the end entry, so the exact requested
            // stations stay.
            if (points[1].Item1 - points[0].Item1 < 0.0026)
            {
                points.RemoveAt(1);
            }
            if (points[points.Count - 1].Item1 - points[points.Count - 2].Item1 < 0.0026)
            {
                points.RemoveAt(points.Count - 2);
            }
            // The second removal can take the start when only three entries were present, leaving
            // one.
            if (points.Count < 2) throw new Exception("Can not get wall points, points are too close to each other");

            return points;
        }
        /// <summary>
        /// Disposes each control point, then empties the list.
        /// </summary>
        public void Dispose()
        {
            if (Points is not null)
            {
                foreach (var point in Points)
                {
                    point.Dispose();
                }
                Points.Clear();
            }
        }
    }
}
