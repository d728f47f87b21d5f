/*
 * Turns a Revit curve into sample points. The start and end points are always included. Straight
 * lines can get evenly spaced points. Other curves can get either evenly spaced points or points
 * picked from their tessellation wherever the bend grows past a midordinate tolerance or the
 * turning direction flips. The result is de-duplicated by plan X/Y and can be lifted by a vertical
 * offset, all driven by PointFromCurveSettings.
 */
using Autodesk.Revit.DB;

namespace Landscape.Services.PointFromCurve;

internal class PointFromCurveService
{
    /// <summary>
    /// Spacings, tolerances and chord lengths at or below this length are treated as zero.
    /// </summary>
    private const double minLength = 0.003;

    public static List<XYZ> GetPoints(Curve curve, PointFromCurveSettings options)
    {
        var points = new List<XYZ>();

        var start = curve.GetEndPoint(0);
        var end = curve.GetEndPoint(1);

        var outline = new Outline(start, end);
        points.Add(start);
        if (curve is Line)
        {
            // The plan-coincidence check keeps le below from being zero, which would make the
            // interval infinite.
            if (options.IsAddPointOnLine && options.LineSpacing > minLength && !start.IsAlmostEquals2D(end))
            {
                // Drops the end to the start's elevation, so spacing is measured in plan. A sloped
                // line still gets points at plan spacing.
                var le = start.DistanceTo(end.ChangeElevation(start.Z));
                // Converts the spacing to a step in normalized parameter. For example, 0.656 ft
                // spacing on a 2 ft line gives a 0.328 step and points at 0.328, 0.656 and 0.984.
                var interval = options.LineSpacing / le;
                var param = interval;
                while (param < 1)
                {
                    var point = curve.Evaluate(param, true);
                    points.Add(point);
                    param += interval;
                }
            }
        }
        else
        {
            var tessellates = curve.Tessellate();
            var minX = tessellates.Min(x => x.X);
            var minY = tessellates.Min(x => x.Y);
            var maxX = tessellates.Max(x => x.X);
            var maxY = tessellates.Max(x => x.Y);
            outline.AddPoint(new XYZ(minX, minY, 0));
            outline.AddPoint(new XYZ(maxX, maxY, 0));

            if (options.IsAddPointOnCurve)
            {
                var planarPoints =
                    tessellates.Select(x => x.ChangeElevation(0)).ToArray();

                // Fixed spacing takes precedence when both curve modes are enabled.
                if (options.IsCurveSpacing && options.CurveSpacing is > minLength)
                {
                    var totalLength = 0.0;
                    // Plan length of the tessellated polyline, used as the curve length for the
                    // parameter step.
                    for (var i = planarPoints.Length - 2; i >= 0; i--)
                        totalLength += planarPoints[i].DistanceTo(planarPoints[i + 1]);
                    var interval = options.CurveSpacing / totalLength;
                    var param = interval;
                    while (param < 1)
                    {
                        var point = curve.Evaluate(param, true);
                        points.Add(point);
                        param += interval;
                    }
                }
                else if (options.IsCurveMidordinate && options.CurveMidordinate > minLength)
                {
                    // Walks the tessellation from vertex i, extending a chord to vertex j until a
                    // stop is found. The walk then restarts from the vertex where it stopped.
                    var count = tessellates.Count;
                    for (var i = 0; i < count - 1; i++)
                    {
                        // At the second-to-last vertex, that vertex is kept and the walk ends.
                        if (i == count - 2)
                        {
                            points.Add(tessellates[i]);
                            break;
                        }

                        var a = (planarPoints[i + 1] - planarPoints[i]).AngleOnPlaneTo((planarPoints[i + 2] - planarPoints[i + 1]), XYZ.BasisZ);
                        // Turn sign at a vertex: 0 for straight or reversed, -1 for one turning
                        // side, 1 for the other. A run that starts straight has sign 0, so its
                        // product is never negative and inflections are not detected for it.
                        var isIncrease = a == 0 || a == Math.PI ? 0 : a < Math.PI ? -1 : 1;
                        var isFind = false;
                        for (var j = i + 1; j < count - 1; j++)
                        {
                            a = (planarPoints[j] - planarPoints[j - 1])
                                .AngleOnPlaneTo((planarPoints[j + 1] - planarPoints[j]), XYZ.BasisZ);
                            var tempIsIncrease = a == 0 || a == Math.PI ? 0 : a < Math.PI ? -1 : 1;
                            // Opposite turn signs mark an inflection. That vertex is kept, and i =
                            // j - 1 makes the next outer pass start at j.
                            if (tempIsIncrease * isIncrease < 0)
                            {
                                points.Add(tessellates[j]);
                                i = j - 1;
                                isFind = true;
                                break;
                            }

                            isFind = false;
                            if ((planarPoints[i].DistanceTo(planarPoints[j])) > minLength)
                            {
                                var line = Line.CreateBound(planarPoints[i], planarPoints[j]);
                                for (var k = i + 1; k < j; k++)
                                {
                                    // Any intermediate vertex farther from the chord than
                                    // CurveMidordinate ends the run. The vertex just before j is
                                    // kept, and the outer loop's increment restarts from j - 1.
                                    if (line.Distance(planarPoints[k]) > options.CurveMidordinate)
                                    {
                                        points.Add(tessellates[j - 1]);
                                        i = j - 1 - 1;
                                        isFind = true;
                                        break;
                                    }
                                }
                            }

                            if (isFind)
                                break;
                        }

                        // When the inner walk reaches the end without a stop, no further points
                        // are added.
                        if (!isFind)
                            break;
                    }
                }
            }
        }
        points.Add(end);
        var planPointComparer = XYZEqualOnPlan.Instance;
        // Distinct keeps the first point at each plan position. On a closed curve, the end
        // coincides with the start and is dropped.
        if (options.VerticalOffset.IsAlmostEqual(0))
            return points.Distinct(planPointComparer).ToList();
        return points.Distinct(planPointComparer).Select(x => x.ChangeElevation(x.Z + options.VerticalOffset)).ToList();
    }
}

internal class XYZEqualInPlan : EqualityComparer<XYZ>
{
    public override bool Equals(XYZ p1, XYZ p2)
    {
        // Z is ignored, so points stacked vertically compare equal.
        return p1.X.IsAlmostEqual(p2.X) && p1.Y.IsAlmostEqual(p2.Y);
    }

    public override int GetHashCode(XYZ obj)
    {
        return obj == null ? 0 : obj.X.GetHashCode() << 4 + obj.Y.GetHashCode();
    }
}
