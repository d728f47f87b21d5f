/*
 * Models one line of a grid over a mound in UV coordinates, split into valid segments given as
 * point pairs. A position on the line is its projection onto Direction from Origin divided by
 * Spacing, so whole numbers fall on grid points. For a given radius around moundOrigin, the line
 * returns grid points, segment ends and the circle's crossings, each tagged with a GridPointType.
 * The line's own Parameter, times Spacing, is compared with the radius to skip lines outside the
 * circle.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.QuickMound.Models
{
    internal class GridLine
    {
        /// <summary>
        /// Reused list that GetRadiusPoints clears and refills; the same list instance is returned
        /// on each call.
        /// </summary>
        private List<GridPoint> radiusPoints { get; } = new List<GridPoint>();

        private readonly UV moundOrigin;

        public GridLine(UV moundOrigin, UV gridLineOrigin, UV vector, double spacing, List<(UV, UV)> validRanges)
        {
            this.moundOrigin = moundOrigin;
            Origin = gridLineOrigin;
            Direction = vector;
            Spacing = spacing;
            // Origin, Direction, Spacing and moundOrigin are assigned before the ranges are built,
            // because each PointRange converts its ends through PointToGridPoint, which reads
            // those values.
            pointRanges = validRanges.Select(x => new PointRange(x.Item1, x.Item2, this)).ToList();
        }
        private readonly List<PointRange> pointRanges;
        public UV Origin { get; }
        public double Spacing { get; }
        public UV Direction { get; }
        public double Parameter { get; set; }

        public IEnumerable<GridPoint> GetAllPoints(double radius)
        {
            // A line whose Parameter times Spacing exceeds the radius yields nothing at all, so
            // its ranges are never asked for points.
            if (Parameter * Spacing > radius)
            {
                return Enumerable.Empty<GridPoint>();
            }
            else
            {
                return pointRanges.Where(x => x.IsInThisRange(radius)).SelectMany(x => x.GetPoints(radius))
                    .Concat(GetRadiusPoints(radius));
            }
        }
        public IEnumerable<GridPoint> GetRangeEndPointsAndRadiusPoints(double radius)
        {
            if (Parameter * Spacing > radius)
            {
                return Enumerable.Empty<GridPoint>();
            }
            else
            {
                return pointRanges.Where(x => x.IsInThisRange(radius)).SelectMany(x => x.GetEndPoints(radius))
                    .Concat(GetRadiusPoints(radius));
            }
        }
        private double previousRadius = -1;
        public IEnumerable<GridPoint> GetRadiusPoints(double radius)
        {
            if (!previousRadius.IsAlmostEqual(radius))
            {
                radiusPoints.Clear();
                var c = radius / Spacing;
                // Treats Parameter as the line's offset in spacing units and applies Pythagoras.
                // For example, with Spacing 2, Parameter 3 and radius 10: c is 5, the result is
                // sqrt(25 − 9) = 4, and crossings are looked for at parameters +4 and −4.
                var parameterAtRadius = Math.Sqrt(Math.Pow(c, 2) - Math.Pow(Parameter, 2));
                var s = pointRanges.Where(x => x.IsInThisRange(radius)).SelectMany(x => x.GetRadiusPoints(parameterAtRadius));
                radiusPoints.AddRange(s);
            }
            return radiusPoints;
        }
        /// <summary>
        /// One valid segment of the parent line, stored so that Start has the smaller parameter.
        /// </summary>
        class PointRange
        {
            private readonly GridLine gridLine;

            private GridPoint Start { get; }
            private GridPoint End { get; }

            public PointRange(UV point1, UV point2, GridLine gridLine)
            {
                this.gridLine = gridLine;
                var p1 = PointToGridPoint(point1);
                var p2 = PointToGridPoint(point2);
                // Ordering the ends lets the range tests in GetRadiusPoints and the loop in
                // GetPoints assume Start.Parameter <= End.Parameter.
                if (p1.Parameter < p2.Parameter)
                {
                    Start = p1;
                    End = p2;
                }
                else
                {
                    Start = p2;
                    End = p1;
                }

                // Only the two ends are tagged AtRangeEnds here. Interior grid points created
                // later get no type from this class.
                Start.PointType = GridPointType.AtRangeEnds;
                End.PointType = GridPointType.AtRangeEnds;
            }
            private GridPoint PointToGridPoint(UV point)
            {
                // For example, with Origin (0,0), Direction (1,0) and Spacing 2, the point (5,0)
                // gets parameter 2.5 and lies midway between grid points 2 and 3.
                return new GridPoint
                {
                    Location = point,
                    DistanceToMound = gridLine.moundOrigin.DistanceTo(point),
                    ParentGridLine = gridLine,
                    Parameter = gridLine.Direction.DotProduct(point - gridLine.Origin) / gridLine.Spacing,
                };
            }
            public bool IsInThisRange(double radius)
            {
                //only one side or none of the 2 ranges are infinite
                if (Start.Parameter.IsAlmostEqual(0) || End.Parameter.IsAlmostEqual(0))
                {
                    return true;
                }

                else if (Start.Parameter * End.Parameter < 0)
                {
                    return true;
                }
                else if (Math.Min(Start.DistanceToMound, End.DistanceToMound) <= radius)
                {
                    return true;
                }
                return false;
            }
            public IEnumerable<GridPoint> GetRadiusPoints(double parameterAtRadius)
            {
                var pointList = Enumerable.Empty<GridPoint>();
                // Strict bounds leave out a crossing that lands exactly on an end, since that end
                // is already in the results as an AtRangeEnds point.
                if (Start.Parameter < parameterAtRadius && parameterAtRadius < End.Parameter)
                {
                    var p11 = PointToGridPoint(gridLine.Origin + parameterAtRadius * gridLine.Spacing * gridLine.Direction);
                    p11.PointType = GridPointType.AtRadius;
                    pointList = pointList.Append(p11);
                }
                // The circle crosses the line symmetrically about Origin, so the negated parameter
                // is tested for the second crossing.
                parameterAtRadius = -parameterAtRadius;
                if (Start.Parameter < parameterAtRadius && parameterAtRadius < End.Parameter)
                {
                    var p11 = PointToGridPoint(gridLine.Origin + parameterAtRadius * gridLine.Spacing * gridLine.Direction);
                    p11.PointType = GridPointType.AtRadius;
                    pointList = pointList.Append(p11);
                }
                return pointList;
            }
            List<GridPoint> AllPoints { get; set; }
            public IEnumerable<GridPoint> GetPoints(double radius)
            {
                // The full point list is built once, on the first call, without regard to the
                // radius. Later calls only filter it.
                if (AllPoints is null)
                {
                    //start and end points are part of the validRanges
                    //so no need to limit their distance
                    AllPoints = new List<GridPoint> { Start };
                    var start = Math.Ceiling(Start.Parameter);
                    //magic number  0.0052 yields in a separation of around 1/300 inch
                    //it is possible the point end up out of alignment by 0.01mm but only for up to 32000 grids in both directions
                    //as radially 32k squared would be 32million*3.14 i.e. area of 100 million square feet,
                    //this is not sensitive enough to influence real implementation
                    if (Math.Abs(start - Start.Parameter) * gridLine.Spacing < 0.0052)
                    {
                        // For example, with Spacing 2 and Start.Parameter 1.9999, the ceiling is 2
                        // and the gap is 0.0001 × 2 = 0.0002, below 0.0052. The first interior
                        // point moves to 3 so it does not nearly duplicate Start.
                        start++;
                    }
                    var end = Math.Floor(End.Parameter);
                    if (Math.Abs(end - End.Parameter) * gridLine.Spacing < 0.0052)
                    {
                        // Mirror of the start adjustment, so the last interior point does not
                        // nearly duplicate End.
                        end--;
                    }
                    // When the range holds no usable whole parameter, start exceeds end, the loop
                    // does not run, and only Start and End are listed.
                    for (var i = start; i <= end; i++)
                    {
                        var pt = PointToGridPoint(gridLine.Origin + i * gridLine.Spacing * gridLine.Direction);
                        AllPoints.Add(pt);
                    }
                    AllPoints.Add(End);
                }
                // Start and End are kept only when within the radius, like every other point.
                return AllPoints.Where(x => x.DistanceToMound <= radius);
            }

            public IEnumerable<GridPoint> GetEndPoints(double radius)
            {
                // Returns only the ends within the radius, in Start-then-End order, or an empty
                // sequence when neither qualifies.
                var includeStart = Start.DistanceToMound <= radius;
                var includeEnd = End.DistanceToMound <= radius;
                if (!includeStart && !includeEnd)
                {
                    return Enumerable.Empty<GridPoint>();
                }
                List<GridPoint> results = new List<GridPoint>();
                if (includeStart) { results.Add(Start); }
                if (includeEnd) { results.Add(End); }
                return results;
            }
        }
    }
}
