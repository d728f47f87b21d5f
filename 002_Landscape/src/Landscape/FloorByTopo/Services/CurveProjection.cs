/*
 * Flattens Revit curves onto a horizontal plane at a given elevation. ProjectToPlan is the entry
 * point and sends each curve type to a helper. Lines, horizontal arcs, Hermite splines, NURBS and
 * horizontal ellipses are rebuilt exactly. Other curves are tessellated and refit through
 * ProjectApproximately. When line-and-arc output is requested, the flattened samples are fitted
 * greedily with lines and arcs, each within the given tolerance. A null result means the flattened
 * curve is shorter than minLength or has too few distinct points.
 */
using GeometryUtil = Landscape.FloorByTopo.Services.GeometryUtil;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Landscape.FloorByTopo.Services
{
    public static class CurveProjection
    {
        /// <summary>
        /// Flattened chords shorter than this are dropped. During fitting, samples this close to
        /// the current start are skipped over.
        /// </summary>
        const double minLength = 0.002560265;

        public static List<Curve>? ProjectToPlan(this Curve curve, double elevation = 0, double tolerance = 0.04, bool isConvertToLineAndArc = false)
        {
            if (curve is Line line)
            {
                return ProjectLine(curve, elevation, minLength);
            }
            else if (curve is Arc arc && GeometryUtil.IsAlmostEqual(arc.Normal.X, 0) && GeometryUtil.IsAlmostEqual(arc.Normal.Y, 0))
            {
                // An arc with a vertical normal already lies in a horizontal plane, so it goes to
                // ChangeCurveElevation whole rather than being resampled.
                return new() { arc.ChangeCurveElevation(elevation) };
            }
            else if (isConvertToLineAndArc == false)
            {
                if (curve is HermiteSpline hermiteSpline)
                {
                    return ProjectHermiteSpline(hermiteSpline, elevation);
                }
                if (curve is NurbSpline nurbSpline)
                {
                    return new() { ProjectNurbSpline(nurbSpline, elevation) };
                }
                if (curve is Ellipse ellipse)
                {
                    return ProjectEllipse(ellipse, elevation);
                }
                // Any other curve type, or a non-horizontal arc, is resampled into a Hermite
                // spline.
                return ProjectApproximately(curve, elevation);
            }
            else
            {
                // The flattened tessellation samples feed the fitting loop below, which consumes
                // them from the front.
                List<XYZ>? points = curve.Tessellate()?.Select(x => x.ChangeElevation(elevation)).ToList();
                var p0 = curve.GetEndPoint(0).ChangeElevation(elevation);
                var p1 = curve.Evaluate(0.5, true).ChangeElevation(elevation);
                var p2 = curve.GetEndPoint(1).ChangeElevation(elevation);
                // A curve whose flattened ends nearly meet, such as a closed loop, gives null even
                // if it has length in plan.
                if (p0.DistanceTo(p2) < minLength)
                {
                    return null;
                }

                var line2 = Line.CreateBound(p0, p2);
                // When every sample after the first lies within tolerance of the chord, the chord
                // alone is returned.
                if (points is not null && points.Skip(1).Any(x => !IsPointOnCurve(x, line2, tolerance)) == false)
                {
                    return new List<Curve>() { line2 };
                }

                // The arc runs through the flattened midpoint, so a flattened shape that is one
                // arc is kept as one arc; a midpoint on the chord gives no arc.
                Arc? arc2 = null;
                try
                {
                    arc2 = Arc.Create(p0, p2, p1);
                }
                catch (Exception)
                {
                }
                if (arc2 is not null && points is not null && points.Skip(1).Any(x => !IsPointOnCurve(x, arc2, tolerance)) == false)
                {
                    return new List<Curve>() { arc2 };
                }

                // Greedy fit: each pass fits one line or arc from points[0] as far along the
                // samples as tolerance allows, then drops the covered samples.
                var curves = new List<Curve>();
                do
                {
                    int index = 1;
                    Curve? fitted = null;
                    while (index < points.Count - 1 && points[0].DistanceTo(points[index]) < minLength)
                    {
                        index++;
                    }
                    // Only samples near the current start remain. The previous curve is stretched
                    // to the final sample instead of adding a tiny piece. If nothing was fitted
                    // yet, the list is returned empty.
                    if (index == points.Count - 1 && points[0].DistanceTo(points[index]) < minLength)
                    {
                        if (curves.Count > 0)
                        {
                            curves[curves.Count - 1] = GeometryUtil.ScaleCurveToFit(curves[curves.Count - 1], points.Last());
                        }
                        return curves;
                    }

                    double lineDeviation = 0;
                    // Extends the line one sample at a time until some inner sample deviates by
                    // tolerance or more, or the points run out; the accepted line is the last one
                    // within tolerance, bound from the start to its end sample.
                    while (true)
                    {
                        var candidateLine = Line.CreateBound(points[0], points[index]);
                        double deviation = 0;
                        for (int k = 1; k < index; k++)
                        {
                            deviation = Math.Max(deviation, candidateLine.Distance(points[k]));
                        }
                        // A failing candidate is discarded only when an earlier one passed. The
                        // first candidate is always kept, so each pass yields some curve.
                        if (deviation >= tolerance && fitted is not null)
                        {
                            candidateLine.Dispose();
                            index--;
                            break;
                        }
                        fitted?.Dispose();
                        fitted = candidateLine;
                        lineDeviation = deviation;
                        // A deviation at or above tolerance here can only come from that first
                        // candidate.
                        if (deviation >= tolerance || index == points.Count - 1)
                        {
                            break;
                        }
                        index++;
                    }

                    // An arc needs at least one inner sample to be checked against. With index 1
                    // the line is kept.
                    if (index > 1)
                    {
                        // Tries an arc through the start, the end and the sample halfway between
                        // them; the last arc within tolerance replaces the line only if it reaches
                        // further or fits closer.
                        int arcIndex = index;
                        Arc? fittedArc = null;
                        double fittedArcDeviation = 0;
                        // Arc.Create throws for collinear points. The exception is caught, so the
                        // line found above is used. For example, five collinear samples give one
                        // line spanning all of them.
                        try
                        {
                            while (true)
                            {
                                // The third point is the sample halfway by index. For example,
                                // arcIndex 6 uses points[3].
                                var candidateArc = Arc.Create(points[0], points[arcIndex], points[arcIndex / 2]);
                                double arcDeviation = 0;
                                for (int k = 1; k < arcIndex; k++)
                                {
                                    arcDeviation = Math.Max(arcDeviation, candidateArc.Distance(points[k]));
                                }
                                // On failure, the search rolls back to the last arc that passed
                                // and stops at the next check.
                                if (arcDeviation >= tolerance && fittedArc is not null)
                                {
                                    candidateArc.Dispose();
                                    candidateArc = fittedArc;
                                    arcDeviation = fittedArcDeviation;
                                    arcIndex--;
                                }
                                if (arcDeviation >= tolerance || arcIndex == points.Count - 1 || candidateArc == fittedArc)
                                {
                                    // The arc wins only if it covers more samples than the line or
                                    // has a smaller worst deviation over its own samples.
                                    if (arcIndex > index || arcDeviation < lineDeviation)
                                    {
                                        fitted = candidateArc;
                                        index = arcIndex;
                                    }
                                    break;
                                }
                                fittedArc?.Dispose();
                                fittedArc = candidateArc;
                                fittedArcDeviation = arcDeviation;
                                arcIndex++;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    curves.Add(fitted!);
                    // Removes samples 0 to index-1 and keeps the end sample. That sample becomes
                    // the next start, so consecutive curves share endpoints.
                    points.RemoveRange(0, index);
                } while (points.Count > 1);
                return curves;
            }
        }

        /// <summary>
        /// Both endpoints are flattened. A line shorter than minLength after flattening gives null.
        /// </summary>
        private static List<Curve>? ProjectLine(Curve curve, double elevation, double minLength)
        {
            var p0 = curve.GetEndPoint(0).ChangeElevation(elevation);
            var p1 = curve.GetEndPoint(1).ChangeElevation(elevation);
            if (p0.DistanceTo(p1) < minLength)
            {
                return null;
            }
            return new() { Line.CreateBound(p0, p1) };
        }

        #region Approximate curves

        /// <summary>
        /// A point counts as on the curve when its distance to the curve is within tolerance of
        /// zero.
        /// </summary>
        private static bool IsPointOnCurve(XYZ point, Curve curve, double tolerance = 0.04)
            => curve.Distance(point).IsAlmostEqual(0, tolerance);

        /// <summary>
        /// The exact rebuild is used only when the first and last control points match the curve's
        /// ends, in either order. Otherwise the curve is resampled. Control points are flattened to
        /// newElevation.
        /// </summary>
        public static List<Curve>? ProjectHermiteSpline(this HermiteSpline spl, double newElevation = 0)
        {
            List<XYZ> controlPoints = new();
            var start = spl.GetEndPoint(0);
            var end = spl.GetEndPoint(1);
            if (!(spl.ControlPoints[0].IsAlmostEqualTo(start) && spl.ControlPoints[spl.ControlPoints.Count - 1].IsAlmostEqualTo(end)) &&
                !(spl.ControlPoints[0].IsAlmostEqualTo(end) && spl.ControlPoints[spl.ControlPoints.Count - 1].IsAlmostEqualTo(start)))
            {
                return ProjectApproximately(spl, newElevation);
            }
            foreach (var cp in spl.ControlPoints)
            {
                controlPoints.Add(new XYZ(cp.X, cp.Y, newElevation));
            }
            if (spl.Tangents is not null && spl.Tangents.Count >= 2)
            {
                HermiteSplineTangents tangents = new();
                var startTangent = spl.Tangents.First();
                // The tangent's Z is dropped before normalising, so it lies in the plane.
                startTangent = startTangent.ChangeElevation().Normalize();
                var endTangent = spl.Tangents.Last();
                endTangent = endTangent.ChangeElevation().Normalize();
                tangents.StartTangent = startTangent;
                tangents.EndTangent = endTangent;
            
                var newSpl = HermiteSpline.Create(controlPoints, spl.IsPeriodic, tangents);
                // When the new spline has as many tangents as the old one, the inner tangents are
                // copied with Z dropped. The loop runs from the second-to-last index down to 1,
                // leaving the normalised end tangents in place.
                if (spl.Tangents.Count == newSpl.Tangents.Count)
                {
                    for (int index = spl.Tangents.Count - 2; index >= 1; index--)
                    {
                        newSpl.Tangents[index] = spl.Tangents[index].ChangeElevation();
                    }
                }
                return new() { newSpl };
            }
            // Without at least two stored tangents, the spline is rebuilt from the flattened
            // control points alone.
            var newSpl3 = HermiteSpline.Create(controlPoints, spl.IsPeriodic);
            return new() { newSpl3 };
        }

        /// <summary>
        /// Flattening is an affine map, so moving only the control points flattens a NURBS curve
        /// exactly. Degree, knots and weights are reused unchanged.
        /// </summary>
        public static NurbSpline ProjectNurbSpline(this NurbSpline spl, double newElevation = 0)
        {
            var knots = spl.Knots.Cast<double>().ToList();
            var weights = spl.Weights.Cast<double>().ToList();
            var Ctrl = spl.CtrlPoints.Select(x => x.ChangeElevation(newElevation)).ToList();
            var newSpl = NurbSpline.CreateCurve(spl.Degree, knots, Ctrl, weights);
            return (NurbSpline)newSpl;

        }

        public static List<Curve>? ProjectEllipse(this Ellipse ellipse, double newElevation = 0)
        {
            // The ellipse's plane is horizontal only when the cross product of its axes has no X
            // or Y part. A tilted ellipse is resampled instead.
            var p = ellipse.XDirection.CrossProduct(ellipse.YDirection);
            if (!p.X.IsAlmostEqual(0) || !p.Y.IsAlmostEqual(0))
            {
                return ProjectApproximately(ellipse, newElevation);
            }
            // Axes have Z dropped and are re-normalised. Radii and end parameters are reused, so
            // the same arc span is kept.
            var xDir = ellipse.XDirection.ChangeElevation().Normalize();
            var yDir = ellipse.YDirection.ChangeElevation().Normalize();

            var r1 = ellipse.RadiusX;
            var r2 = ellipse.RadiusY;

            var startParam = ellipse.GetEndParameter(0);
            var endParam = ellipse.GetEndParameter(1);
            var curve = Ellipse.CreateCurve(ellipse.Center.ChangeElevation(newElevation), r1, r2, xDir, yDir, startParam, endParam) as Ellipse;
            return new() { curve };
        }

        public static List<Curve>? ProjectApproximately(this Curve curve, double newElevation = 0)
        {
            // Unlike ProjectToPlan, no null check is applied to the tessellation here.
            var pp = curve.Tessellate().Select(x => x.ChangeElevation(newElevation)).ToList();
            var last = pp[pp.Count - 1];
            // Walks backward and compares each sample with the last one kept. Samples too close to
            // it in plan are removed, so the curve's end point is always kept. For example, in A,
            // B, C with B near C in plan, B is dropped.
            for (int i = pp.Count - 2; i >= 0; i--)
            {
                if (pp[i].Distance2dToSquared(last) < 6.76E-06)
                {
                    pp.RemoveAt(i);
                }
                else
                {
                    last = pp[i];
                }
            }
            // Fewer than two distinct points cannot define a spline, so null is returned.
            if (pp.Count < 2) { return null; }

            var spl = HermiteSpline.Create(pp, false);
            return  new() { spl };
        }


        #endregion
    }

}
