/*
 * Finds a wall chain's top and bottom profiles as (elevation, station) pairs along the chain's
 * joined location path. FindProfilePoints collects 3D points where edges of the walls' up-facing
 * (or down-facing) faces cross each location curve in plan. GetProfiles projects those points onto
 * the path for stations, sorts them, and thins them with CleanupSameSlopePoints. The walls must
 * have location curves that form one chain, because only the first polycurve is used.
 */
using System.Collections.Generic;
using System.Linq;

namespace Landscape.WallEditor.SlopeWall.Services
{
    internal class WallProfileService
    {
        public static void GetProfiles(IEnumerable<Autodesk.Revit.DB.Wall> walls,
            out PolyCurve outPolyCurve,
            out List<(double, double)> topPoints,
            out List<(double, double)> bottomPoints)
        {
            var polyCurves = PolyCurve.FromCurves(walls
    .Select(x => x.Location as Autodesk.Revit.DB.LocationCurve)
    .Select(x => x!.Curve)
    .ToArray(), null)!;
            var polyCurve = polyCurves[0];
            // Each point's elevation is set to the path start height before projecting, so the
            // station comes from its plan position; the tuple keeps the original Z as Item1 and
            // the station as Item2.
            var curveElevation = polyCurve.StartPoint.Z;

            var profilePoints = FindProfilePoints(walls, true);
            topPoints = profilePoints.Select(x =>
                {
                    polyCurve.Project(x.ChangeElevation(curveElevation), out var _, out var station);
                    return (x.Z, station);
                })
                .OrderBy(x => x.station).ToList();
            topPoints = CleanupSameSlopePoints(polyCurve.Length, topPoints);

            profilePoints = FindProfilePoints(walls, false);
            bottomPoints = profilePoints.Select(x =>
                {
                    polyCurve.Project(x.ChangeElevation(curveElevation), out var _, out var station);
                    return (x.Z, station);
                })
                .OrderBy(x => x.station).ToList();
            bottomPoints = CleanupSameSlopePoints(polyCurve.Length, bottomPoints);
            outPolyCurve = polyCurve;
        }
        /// <summary>
        /// Walks backward and keeps the first and last points. It drops a point whose station
        /// nearly matches a neighbour, or whose incoming and outgoing grades agree within 1% of the
        /// path length. With length 100 (tolerance 1), (0,0), (5,10) and (10,20) have equal grades
        /// of 0.5, so the middle point goes.
        /// </summary>
        private static List<(double, double)> CleanupSameSlopePoints(double length, List<(double, double)> points)
        {
            var slopeTolerance = 0.01 * length;
            for (int i = points.Count - 2; i >= 1; i--)
            {
                // remove duplicates
                if (GeometryUtil.IsAlmostEqual(points[i].Item2, points[i + 1].Item2) ||
                    GeometryUtil.IsAlmostEqual(points[i].Item2, points[i - 1].Item2))
                {
                    points.RemoveAt(i);
                }
                else
                {
                    var slope1 = (points[i].Item1 - points[i - 1].Item1) / (points[i].Item2 - points[i - 1].Item2);
                    var slope2 = (points[i + 1].Item1 - points[i].Item1) / (points[i + 1].Item2 - points[i].Item2);
                    if (GeometryUtil.IsAlmostEqual(slope1, slope2, slopeTolerance))
                    {
                        points.RemoveAt(i);
                    }
                }
            }
            return points;
        }
        private static List<Autodesk.Revit.DB.XYZ> FindProfilePoints(
            IEnumerable<Autodesk.Revit.DB.Wall> walls,
            bool isTopFace)
        {
            var profilePoints = new List<Autodesk.Revit.DB.XYZ>();
            foreach (var wall in walls)
            {
                var curve = (wall.Location as Autodesk.Revit.DB.LocationCurve)!.Curve;
                // A face is kept by the Z of its normal at UV (0,0): non-zero, and positive for
                // the top or negative for the bottom. Distinct stops an edge shared by two loops
                // being read twice.
                var tessellatedEdges = wall.GetAllSolids()
                    .SelectMany(x => x.Faces.Cast<Autodesk.Revit.DB.Face>())
                    .Where(x => x.ComputeNormal(Autodesk.Revit.DB.UV.Zero).Z is var z
                            && !GeometryUtil.IsAlmostEqual(z, 0) 
                            && (isTopFace ? z > 0 : z < 0))
                    .SelectMany(x => x.EdgeLoops.Cast<Autodesk.Revit.DB.EdgeArray>())
                    .SelectMany(x => x.Cast<Autodesk.Revit.DB.Edge>())
                    .Distinct()
                    .Select(x => x.AsCurve());

                // Segments are flattened to the height of the location curve's start, so the
                // intersection with the curve is tested in plan.
                var elevation = curve.GetEndPoint(0).Z;
                foreach (var tessellatedEdge in tessellatedEdges)
                {
                    var points = tessellatedEdge.Tessellate();
                    for (int i = 0; i < points.Count - 1; i++)
                    {
                        var p0 = points[i];
                        var p1 = points[i + 1];
                        // Segments with almost no plan length, such as vertical edges, are
                        // skipped, because they give no usable plan line.
                        if (p0.IsTooClose2D(p1)) continue;

                        var t1 = p1 - p0;
                        var p00 = p0.ChangeElevation(elevation);
                        var p11 = p1.ChangeElevation(elevation);
                        var line = Autodesk.Revit.DB.Line.CreateBound(p00, p11);
                        line.Intersect(curve, out var result);
                        if (result is not null && result.Size > 0)
                        {
                            foreach (Autodesk.Revit.DB.IntersectionResult ir in result)
                            {
                                // The normalized parameter along the flattened segment is
                                // reapplied to the 3D segment to recover the edge height at the
                                // crossing.
                                var parameter = line.ComputeNormalizedParameter(ir.UVPoint.U);
                                var newPoint = p0 + t1 * parameter;
                                // The 2D duplicate check runs across all walls, so a point shared
                                // by neighbouring walls is kept once.
                                if (!profilePoints.Any(x => x.IsTooClose2D(newPoint)))
                                {
                                    profilePoints.Add(newPoint);
                                }
                            }
                        }
                    }
                }
            }

            return profilePoints;
        }
    }
}
