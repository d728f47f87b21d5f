// Stand-in for the host's API (Autodesk Revit 2025): lines and arcs, and curve-curve intersection (closed form for line/arc pairs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    // P(t) = base + t·Direction with a unit Direction, so the raw parameter is a length; a bound
    // line made from two points runs from 0 at the first to its length at the second.
    public partial class Line : Curve
    {
        internal XYZ Base, Dir;

        internal Line(XYZ basePoint, XYZ unitDirection, double t0, double t1, bool bound)
        {
            Base = basePoint; Dir = unitDirection; T0 = t0; T1 = t1; Bound = bound;
        }

        public XYZ Origin => Bound ? P(T0) : Base;

        public XYZ Direction => Dir;

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1 == null || endpoint2 == null) throw new ArgumentNullException(endpoint1 == null ? nameof(endpoint1) : nameof(endpoint2));
            double length = endpoint1.DistanceTo(endpoint2);
            var line = new Line(endpoint1, (endpoint2 - endpoint1).Normalize(), 0, length, true);
            line.ThrowIfShort(length);
            return line;
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            // Neither origin nor direction is checked for null here, unlike Revit, which throws
            // ArgumentNullException for a null argument; in this stub a null origin is kept as the
            // line's base, and a null direction reaches the IsZeroLength call instead.
            if (direction.IsZeroLength()) throw new Exceptions.ArgumentException("The direction is a zero-length vector.");
            return new Line(origin, direction.Normalize(), 0, 0, false);
        }

        internal override XYZ P(double t) => Base + Dir * t;
        internal override XYZ D1(double t) => Dir;
        internal override XYZ D2(double t) => XYZ.Zero;
        internal override double LengthBetween(double a, double b) => b - a;
        internal override List<double> TessParams() => new List<double> { T0, T1 };

        internal override double ClosestParam(XYZ p)
        {
            double t = (p - Base).DotProduct(Dir);
            return Bound ? Math.Max(T0, Math.Min(T1, t)) : t;
        }

        internal double DistanceToLine(XYZ p) => (p - Base).CrossProduct(Dir).GetLength();

        internal override Curve Copy(Transform transform)
        {
            XYZ d = transform.OfVector(Dir);
            double s = d.GetLength();
            return new Line(transform.OfPoint(Base), d / s, T0 * s, T1 * s, Bound);
        }

        internal override Curve Reversed() => new Line(P(T1), Dir.Negate(), 0, T1 - T0, true);
    }

    // P(t) = Center + Radius·(cos t·X + sin t·Y), t in radians, counter-clockwise about Normal = X × Y.
    public partial class Arc : Curve
    {
        internal XYZ C, XDir, YDir;
        internal double R;

        internal Arc(XYZ center, double radius, XYZ xDir, XYZ yDir, double t0, double t1, bool bound)
        {
            C = center; R = radius; XDir = xDir; YDir = yDir; T0 = t0; T1 = t1; Bound = bound;
        }

        public XYZ Center => C;
        public double Radius => R;
        public XYZ Normal => XDir.CrossProduct(YDir);

        // An arc in the plane, from startAngle to endAngle
        // (radians about the plane's normal from its XVec); a range of 2π makes a full circle.
        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle)
        {
            if (!(radius > 0)) throw new Exceptions.ArgumentException("The radius must be positive.");
            if (!(endAngle > startAngle) || endAngle - startAngle > 2 * Math.PI + 1e-9)
                throw new Exceptions.ArgumentException("The end angle must be greater than the start angle, by 2π at most.");
            // The plane is not checked for null, unlike Revit, which throws ArgumentNullException;
            // here a null plane gets past the radius and angle checks and fails only when
            // plane.Origin is read.
            var arc = new Arc(plane.Origin, radius, plane.XVec, plane.YVec, startAngle, Math.Min(endAngle, startAngle + 2 * Math.PI), true);
            arc.ThrowIfShort(arc.Length);
            return arc;
        }

        // The arc from end0 through pointOnArc to
        // end1; its X axis points at end0, so it runs from 0 to its sweep angle.
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            // None of the three points is checked for null here, unlike Revit, which throws
            // ArgumentNullException for a null argument.
            XYZ a = end0 - end1, b = pointOnArc - end1, axb = a.CrossProduct(b);
            XYZ n = (pointOnArc - end0).CrossProduct(end1 - pointOnArc);
            if (axb.GetLength() < 1e-12 || n.GetLength() < 1e-12 || a.GetLength() < ShortCurveTolerance)
                throw new Exceptions.ArgumentException("The points are collinear or coincide; no arc passes through them.");
            XYZ center = end1 + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(axb) / (2 * axb.DotProduct(axb));
            double r = center.DistanceTo(end0);
            XYZ x = (end0 - center).Normalize(), y = n.Normalize().CrossProduct(x);
            var arc = new Arc(center, r, x, y, 0, 0, true);
            arc.T1 = Geo.Mod(arc.AngleOf(end1), 2 * Math.PI);
            arc.ThrowIfShort(arc.Length);
            return arc;
        }

        internal double AngleOf(XYZ p) { XYZ v = p - C; return Math.Atan2(v.DotProduct(YDir), v.DotProduct(XDir)); }

        internal override double Period => 2 * Math.PI;
        internal override XYZ P(double t) => C + (XDir * Math.Cos(t) + YDir * Math.Sin(t)) * R;
        internal override XYZ D1(double t) => (YDir * Math.Cos(t) - XDir * Math.Sin(t)) * R;
        internal override XYZ D2(double t) => (XDir * Math.Cos(t) + YDir * Math.Sin(t)) * -R;
        internal override double LengthBetween(double a, double b) => R * (b - a);

        internal override List<double> TessParams()
        {
            double sweep = EndT - StartT, step = TessTol < 2 * R ? 2 * Math.Acos(1 - TessTol / R) : Math.PI;
            int n = (int)Math.Min(2000, Math.Max(Math.Ceiling(sweep / (Math.PI / 8)), Math.Ceiling(sweep / step)));
            return Uniform(StartT, EndT, Math.Max(n, 1));
        }

        internal override double ClosestParam(XYZ p)
        {
            XYZ v = p - C;
            double x = v.DotProduct(XDir), y = v.DotProduct(YDir);
            if (Math.Abs(x) < 1e-15 && Math.Abs(y) < 1e-15) return StartT;
            double t = StartT + Geo.Mod(Math.Atan2(y, x) - StartT, 2 * Math.PI);
            if (!Bound || t <= T1) return t;
            return P(T0).DistanceTo(p) <= P(T1).DistanceTo(p) ? T0 : T1;
        }

        internal override Curve Copy(Transform transform)
        {
            XYZ x = transform.OfVector(XDir), y = transform.OfVector(YDir);
            double s = x.GetLength();
            return new Arc(transform.OfPoint(C), R * s, x / s, y.Normalize(), T0, T1, Bound);
        }

        // The same points in the opposite order: Y and the normal flip and t maps to −t, shifted
        // by whole turns so the start angle lies in [0, 2π).
        internal override Curve Reversed()
        {
            double shift = -T1 - Geo.Mod(-T1, 2 * Math.PI);
            return new Arc(C, R, XDir, YDir.Negate(), -T1 - shift, -T0 - shift, true);
        }
    }

    // Curve-curve intersection: closed forms for line/arc pairs, Newton refinement of
    // tessellation crossings otherwise.
    internal static partial class CurveIntersections
    {
        private const double Tol = Curve.Tol;

        internal static SetComparisonResult Intersect(Curve a, Curve b, List<IntersectionResult> hits)
        {
            if (a is Line la && b is Line lb) return LineLine(la, lb, hits);
            if (a is Line l1 && b is Arc c1) return LineArc(l1, c1, hits, false);
            if (a is Arc c2 && b is Line l2) return LineArc(l2, c2, hits, true);
            if (a is Arc x && b is Arc y) return ArcArc(x, y, hits);
            return Numeric(a, b, hits);
        }

        // Records a hit at raw parameters u (on a) and v (on b); a hit within Tol of an end point
        // takes that end's exact parameter and point. Points closer than Tol are one hit.
        private static void AddHit(List<IntersectionResult> hits, Curve a, double u, Curve b, double v, XYZ p)
        {
            if (!a.FitParam(ref u) || !b.FitParam(ref v)) return;
            bool snapped = false;
            if (a.Bound)
            {
                if (p.DistanceTo(a.P(a.T0)) <= Tol) { u = a.T0; p = a.P(u); snapped = true; }
                else if (p.DistanceTo(a.P(a.T1)) <= Tol) { u = a.T1; p = a.P(u); snapped = true; }
            }
            if (b.Bound)
            {
                XYZ q0 = b.P(b.T0), q1 = b.P(b.T1);
                if (p.DistanceTo(q0) <= Tol) { v = b.T0; if (!snapped) p = q0; }
                else if (p.DistanceTo(q1) <= Tol) { v = b.T1; if (!snapped) p = q1; }
            }
            if (hits.Any(h => h.XYZPoint.DistanceTo(p) <= Tol)) return;
            hits.Add(new IntersectionResult { XYZPoint = p, UVPoint = new UV(u, v), Parameter = u, Distance = 0 });
        }

        private static void AddSwapped(List<IntersectionResult> hits, bool swap, Curve a, double u, Curve b, double v, XYZ p)
        {
            if (swap) AddHit(hits, b, v, a, u, p); else AddHit(hits, a, u, b, v, p);
        }

        private static SetComparisonResult LineLine(Line a, Line b, List<IntersectionResult> hits)
        {
            bool parallel = a.Dir.CrossProduct(b.Dir).GetLength() < 1e-9
                || (a.Bound && b.Bound && a.DistanceToLine(b.P(b.T0)) <= Tol && a.DistanceToLine(b.P(b.T1)) <= Tol
                    && b.DistanceToLine(a.P(a.T0)) <= Tol && b.DistanceToLine(a.P(a.T1)) <= Tol);
            if (parallel)
            {
                if (a.DistanceToLine(b.Bound ? b.P(b.T0) : b.Base) > Tol) return SetComparisonResult.Disjoint;
                if (!a.Bound && !b.Bound) return SetComparisonResult.Equal;
                if (!b.Bound) return SetComparisonResult.Subset;
                if (!a.Bound) return SetComparisonResult.Superset;
                double s0 = (b.P(b.T0) - a.Base).DotProduct(a.Dir), s1 = (b.P(b.T1) - a.Base).DotProduct(a.Dir);
                double lo = Math.Min(s0, s1), hi = Math.Max(s0, s1);
                double overlap = Math.Min(hi, a.T1) - Math.Max(lo, a.T0);
                if (overlap > Tol) return SetComparisonResult.Equal;
                if (overlap < -Tol) return SetComparisonResult.Disjoint;
                double u = Math.Abs(hi - a.T0) <= Tol ? a.T0 : a.T1;
                XYZ p = a.P(u);
                AddHit(hits, a, u, b, b.ClosestParam(p), p);
                return hits.Count > 0 ? SetComparisonResult.Subset : SetComparisonResult.Disjoint;
            }
            XYZ w = a.Base - b.Base;
            double dd = a.Dir.DotProduct(b.Dir), d = a.Dir.DotProduct(w), e = b.Dir.DotProduct(w), den = 1 - dd * dd;
            double s = (dd * e - d) / den, t = (e - dd * d) / den;
            XYZ p1 = a.P(s);
            if (p1.DistanceTo(b.P(t)) > Tol) return SetComparisonResult.Disjoint;
            AddHit(hits, a, s, b, t, p1);
            return hits.Count > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }

        // Parameters on l where it meets the circle of c.
        private static List<double> LineCircle(Line l, Arc c)
        {
            var ts = new List<double>();
            XYZ n = c.Normal;
            double dn = l.Dir.DotProduct(n);
            bool inPlane = l.Bound
                ? Math.Abs((l.P(l.T0) - c.C).DotProduct(n)) <= Tol && Math.Abs((l.P(l.T1) - c.C).DotProduct(n)) <= Tol
                : Math.Abs(dn) < 1e-9 && Math.Abs((l.Base - c.C).DotProduct(n)) <= Tol;
            if (inPlane)
            {
                double t0 = -l.Dir.DotProduct(l.Base - c.C);
                XYZ f = l.P(t0) - c.C;
                double delta = (f - n * f.DotProduct(n)).GetLength();
                if (delta > c.R + Tol) return ts;
                if (delta >= c.R - Tol) { ts.Add(t0); return ts; }
                double h = Math.Sqrt(c.R * c.R - delta * delta);
                ts.Add(t0 - h);
                ts.Add(t0 + h);
            }
            else if (Math.Abs(dn) > 1e-12)
            {
                double t = -(l.Base - c.C).DotProduct(n) / dn;
                if (Math.Abs(l.P(t).DistanceTo(c.C) - c.R) <= Tol) ts.Add(t);
            }
            return ts;
        }

        private static SetComparisonResult LineArc(Line l, Arc c, List<IntersectionResult> hits, bool swap)
        {
            foreach (double t in LineCircle(l, c))
            {
                XYZ p = l.P(t);
                AddSwapped(hits, swap, l, t, c, c.AngleOf(p), p);
            }
            return hits.Count > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }

        private static SetComparisonResult ArcArc(Arc a, Arc b, List<IntersectionResult> hits)
        {
            XYZ n1 = a.Normal, n2 = b.Normal;
            var points = new List<XYZ>();
            if (n1.CrossProduct(n2).GetLength() < 1e-9)
            {
                if (Math.Abs((b.C - a.C).DotProduct(n1)) > Tol) return SetComparisonResult.Disjoint;
                XYZ dc = b.C - a.C;
                dc -= n1 * dc.DotProduct(n1);
                double D = dc.GetLength();
                if (D <= Tol && Math.Abs(a.R - b.R) <= Tol) return SameCircle(a, b, hits);
                if (D <= Tol || D > a.R + b.R + Tol || D < Math.Abs(a.R - b.R) - Tol) return SetComparisonResult.Disjoint;
                XYZ u = dc / D, v = n1.CrossProduct(u);
                double x = (D * D + a.R * a.R - b.R * b.R) / (2 * D), h = Math.Sqrt(Math.Max(0, a.R * a.R - x * x));
                points.Add(a.C + u * x + v * h);
                if (h > Tol) points.Add(a.C + u * x - v * h);
            }
            else
            {
                // The line where the two planes meet, cut with the first circle, kept where on the second.
                XYZ dir = n1.CrossProduct(n2).Normalize();
                double c1 = n1.DotProduct(a.C), c2 = n2.DotProduct(b.C), d12 = n1.DotProduct(n2), det = 1 - d12 * d12;
                XYZ p0 = n1 * ((c1 - c2 * d12) / det) + n2 * ((c2 - c1 * d12) / det);
                var line = new Line(p0, dir, 0, 0, false);
                points.AddRange(LineCircle(line, a).Select(line.P).Where(p => Math.Abs(p.DistanceTo(b.C) - b.R) <= Tol));
            }
            foreach (XYZ p in points) AddHit(hits, a, a.AngleOf(p), b, b.AngleOf(p), p);
            return hits.Count > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }

        // Arcs on one circle: Equal when they share a stretch, else Overlap at common end points.
        private static SetComparisonResult SameCircle(Arc a, Arc b, List<IntersectionResult> hits)
        {
            if (!a.Bound || !b.Bound) return SetComparisonResult.Equal;
            bool StrictlyOn(Arc arc, XYZ p)
            {
                double t = arc.T0 + Geo.Mod(arc.AngleOf(p) - arc.T0, 2 * Math.PI), tol = Tol / arc.R;
                return t > arc.T0 + tol && t < arc.T1 - tol;
            }
            XYZ a0 = a.P(a.T0), a1 = a.P(a.T1), b0 = b.P(b.T0), b1 = b.P(b.T1);
            if (StrictlyOn(b, a0) || StrictlyOn(b, a1) || StrictlyOn(a, b0) || StrictlyOn(a, b1)
                || StrictlyOn(b, a.P((a.T0 + a.T1) / 2)) || StrictlyOn(a, b.P((b.T0 + b.T1) / 2)))
                return SetComparisonResult.Equal;
            foreach (XYZ p in new[] { a0, a1, b0, b1 }) AddHit(hits, a, a.AngleOf(p), b, b.AngleOf(p), p);
            return hits.Count > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }

        // Pairs of tessellation segments that come close seed a Gauss-Newton solve of A(s) = B(t).
        private static SetComparisonResult Numeric(Curve a, Curve b, List<IntersectionResult> hits)
        {
            a = BoundFor(a, b);
            b = BoundFor(b, a);
            List<double> ta = a.TessParams(), tb = b.TessParams();
            List<XYZ> pa = ta.Select(a.P).ToList(), pb = tb.Select(b.P).ToList();
            var seeds = new List<(double s, double t)>();
            for (int i = 0; i + 1 < pa.Count; i++)
                for (int j = 0; j + 1 < pb.Count; j++)
                    if (Geo.SegmentSegment(pa[i], pa[i + 1], pb[j], pb[j + 1], out double fs, out double ft) <= 4 * Curve.TessTol)
                        seeds.Add((ta[i] + fs * (ta[i + 1] - ta[i]), tb[j] + ft * (tb[j + 1] - tb[j])));
            foreach (var (s0, t0) in seeds)
            {
                double s = s0, t = t0;
                for (int it = 0; it < 40; it++)
                {
                    XYZ f = a.P(s) - b.P(t), da = a.D1(s), db = b.D1(t);
                    double m11 = da.DotProduct(da), m12 = -da.DotProduct(db), m22 = db.DotProduct(db);
                    double r1 = -da.DotProduct(f), r2 = db.DotProduct(f), det = m11 * m22 - m12 * m12;
                    if (Math.Abs(det) < 1e-30) break;
                    double ds = (r1 * m22 - m12 * r2) / det, dt = (m11 * r2 - m12 * r1) / det;
                    s += ds; t += dt;
                    if (Math.Abs(ds) * Math.Sqrt(m11) + Math.Abs(dt) * Math.Sqrt(m22) < 1e-12) break;
                }
                XYZ p = a.P(s);
                if (p.DistanceTo(b.P(t)) <= Tol) AddHit(hits, a, s, b, t, p);
            }
            return hits.Count > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint;
        }

        // An unbound line bounded to cover the other curve's reach, for the numeric search.
        private static Curve BoundFor(Curve c, Curve other)
        {
            if (c.Bound || !(c is Line l)) return c;
            List<double> ts = other.TessParams().Select(t => (other.P(t) - l.Base).DotProduct(l.Dir)).ToList();
            return new Line(l.Base, l.Dir, ts.Min() - 1, ts.Max() + 1, true);
        }
    }
}
