// Stand-in for the host's API (Autodesk Revit 2025): the curve base (evaluation, bounds, projection, intersection) and intersection results.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    // A parametric curve P(t). Subclasses give the point and the first two derivatives at a raw
    // parameter; bounds, lengths, tessellation, projection and intersection are built on them here
    // (Line and Arc replace the numeric parts with closed forms).
    public abstract partial class Curve : GeometryObject
    {
        // Application.ShortCurveTolerance: shorter curves cannot be made.
        internal const double ShortCurveTolerance = 0.00256026455729167;

        // Distance under which points count as the same in intersections and contiguity checks.
        internal const double Tol = 1e-6;

        // Largest distance between a tessellation and its curve.
        internal const double TessTol = 1e-3;

        internal double T0, T1;
        internal bool Bound = true;

        public Reference Reference { get; internal set; }

        internal abstract XYZ P(double t);
        internal abstract XYZ D1(double t);
        internal abstract XYZ D2(double t);

        // The parameter period of a cyclic curve, 0 otherwise.
        internal virtual double Period => 0;

        // A transformed copy with the same parameter range (new identity, no reference).
        internal abstract Curve Copy(Transform transform);

        internal abstract Curve Reversed();

        public bool IsBound => Bound;

        public bool IsCyclic => Period > 0;

        public bool IsClosed => Bound ? (Period > 0 ? T1 - T0 >= Period - 1e-9 : P(T0).DistanceTo(P(T1)) <= Tol) : Period > 0;

        public double Length => Bound ? LengthBetween(T0, T1) : Period > 0 ? LengthBetween(0, Period) : double.PositiveInfinity;

        public double ApproximateLength => Length;

        public double GetEndParameter(int index) => index == 0 ? T0 : index == 1 ? T1 : throw new ArgumentOutOfRangeException(nameof(index));

        public XYZ GetEndPoint(int index)
        {
            if (!Bound) throw new InvalidOperationException("The curve is unbound.");
            return P(GetEndParameter(index));
        }

        public XYZ Evaluate(double parameter, bool normalized) => P(normalized ? ComputeRawParameter(parameter) : parameter);

        // Origin: the point; BasisX, BasisY: first and second derivatives with respect to the raw
        // parameter; BasisZ: their cross product (the binormal direction, zero on a line).
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double t = normalized ? ComputeRawParameter(parameter) : parameter;
            XYZ d1 = D1(t), d2 = D2(t);
            return new Transform(P(t), d1, d2, d1.CrossProduct(d2));
        }

        public double ComputeRawParameter(double normalizedParameter)
        {
            CheckDomain();
            return T0 + normalizedParameter * (T1 - T0);
        }

        public double ComputeNormalizedParameter(double rawParameter)
        {
            CheckDomain();
            return (rawParameter - T0) / (T1 - T0);
        }

        private void CheckDomain()
        {
            if (!Bound && Period == 0) throw new InvalidOperationException("The curve is unbound.");
        }

        // Sets the bounds. Throws when end ≤ start, when the range exceeds a cyclic curve's period
        // or a spline's domain, or when the piece is shorter than ShortCurveTolerance.
        public void MakeBound(double startParameter, double endParameter)
        {
            if (!(endParameter > startParameter))
                throw new Exceptions.ArgumentException("The end parameter must be greater than the start parameter.");
            if (Period > 0 && endParameter - startParameter > Period + 1e-9)
                throw new Exceptions.ArgumentException("The parameter range exceeds the period of the curve.");
            if (!InDomain(startParameter, endParameter))
                throw new Exceptions.ArgumentException("The parameters are outside the domain of the curve.");
            ThrowIfShort(LengthBetween(startParameter, endParameter));
            T0 = startParameter;
            T1 = endParameter;
            Bound = true;
        }

        internal virtual bool InDomain(double a, double b) => true;

        public IList<XYZ> Tessellate()
        {
            CheckDomain();
            return TessParams().Select(P).ToList();
        }

        public IntersectionResult Project(XYZ point)
        {
            double t = ClosestParam(point);
            XYZ q = P(t);
            return new IntersectionResult { XYZPoint = q, Parameter = t, Distance = q.DistanceTo(point) };
        }

        public double Distance(XYZ point) => Project(point).Distance;

        public Curve Clone()
        {
            var c = (Curve)MemberwiseClone();
            c.Identity = c;
            c.Reference = null;
            return c;
        }

        public Curve CreateTransformed(Transform transform) => Copy(transform);

        public Curve CreateReversed()
        {
            if (!Bound) throw new InvalidOperationException("The curve is unbound.");
            return Reversed();
        }

        public SetComparisonResult Intersect(Curve curve) => Intersect(curve, out _);

        // Overlap: crossing or touching points (in the array, U on this curve, V on the argument);
        // Subset: parallel lines with one common point (in the array), or this line inside the
        // unbound argument; Superset: the bound argument inside this unbound line; Equal: the
        // curves share a stretch; Disjoint: nothing in common (array null).
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            var hits = new List<IntersectionResult>();
            SetComparisonResult result = CurveIntersections.Intersect(this, curve, hits);
            resultArray = hits.Count > 0 ? new IntersectionResultArray(hits) : null;
            return result;
        }

        // ---- numeric machinery, replaced by closed forms where cheap ----

        // Parameters splitting [a, b] into pieces smooth enough for quadrature and tessellation.
        internal virtual List<double> Breaks(double a, double b) => Uniform(a, b, 16);

        internal static List<double> Uniform(double a, double b, int n) => Enumerable.Range(0, n + 1).Select(i => i == n ? b : a + (b - a) * i / n).ToList();

        // [a, b] cut at the cuts inside it (knots, nodes), each piece split in four.
        internal static List<double> Quartered(double a, IEnumerable<double> cuts, double b)
        {
            List<double> ends = cuts.Where(x => x > a && x < b).Distinct().OrderBy(x => x).Prepend(a).Append(b).ToList();
            var res = new List<double> { a };
            for (int i = 0; i + 1 < ends.Count; i++) res.AddRange(Uniform(ends[i], ends[i + 1], 4).Skip(1));
            return res;
        }

        private static readonly double[] GaussX = { -0.9061798459386640, -0.5384693101056831, 0, 0.5384693101056831, 0.9061798459386640 };
        private static readonly double[] GaussW = { 0.2369268850561891, 0.4786286704993665, 0.5688888888888889, 0.4786286704993665, 0.2369268850561891 };

        internal virtual double LengthBetween(double a, double b) => Integrate(t => D1(t).GetLength(), a, b);

        // ∫ f(t) dt over [a, b] by 5-point Gauss–Legendre on the pieces of Breaks.
        internal double Integrate(Func<double, double> f, double a, double b)
        {
            List<double> br = Breaks(a, b);
            double sum = 0;
            for (int i = 0; i + 1 < br.Count; i++)
            {
                double m = (br[i] + br[i + 1]) / 2, h = (br[i + 1] - br[i]) / 2;
                for (int k = 0; k < 5; k++) sum += GaussW[k] * h * f(m + h * GaussX[k]);
            }
            return sum;
        }

        // The parameter range: the bounds, or one period of an unbound cyclic curve.
        internal double StartT => Bound ? T0 : 0;
        internal double EndT => Bound ? T1 : Period;

        // Parameters of the tessellation points: the pieces of Breaks halved until each chord stays
        // within TessTol of the curve.
        internal virtual List<double> TessParams()
        {
            List<double> br = Breaks(StartT, EndT);
            var res = new List<double> { br[0] };
            for (int i = 0; i + 1 < br.Count; i++) Refine(br[i], br[i + 1], P(br[i]), P(br[i + 1]), 0, res);
            return res;
        }

        private void Refine(double a, double b, XYZ pa, XYZ pb, int depth, List<double> res)
        {
            double m = (a + b) / 2;
            XYZ pm = P(m);
            if (depth < 12 && (Geo.DistanceToSegment(pm, pa, pb) > TessTol || Geo.DistanceToSegment(P((a + m) / 2), pa, pb) > TessTol
                               || Geo.DistanceToSegment(P((m + b) / 2), pa, pb) > TessTol))
            {
                Refine(a, m, pa, pm, depth + 1, res);
                Refine(m, b, pm, pb, depth + 1, res);
            }
            else res.Add(b);
        }

        // The raw parameter of the closest point, within the bounds.
        internal virtual double ClosestParam(XYZ p)
        {
            List<double> ts = TessParams();
            double best = ts[0], bestD = double.MaxValue;
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                XYZ a = P(ts[i]), b = P(ts[i + 1]);
                double f = Geo.SegmentFraction(p, a, b), d = (a + (b - a) * f).DistanceTo(p);
                if (d < bestD) { bestD = d; best = ts[i] + f * (ts[i + 1] - ts[i]); }
            }
            double t = best;
            for (int it = 0; it < 30; it++)
            {
                XYZ c = P(t) - p, d1 = D1(t);
                double h = D2(t).DotProduct(c) + d1.DotProduct(d1);
                if (h <= 0) break;
                double step = d1.DotProduct(c) / h;
                t = Math.Max(StartT, Math.Min(EndT, t - step));
                if (Math.Abs(step) < 1e-14 * Math.Max(1, Math.Abs(t))) break;
            }
            if (P(t).DistanceTo(p) > P(best).DistanceTo(p)) t = best;
            return t;
        }

        // Brings t into the bounds (a cyclic curve's parameter by whole periods)
        // and says whether it was within them, allowing Tol in length.
        internal bool FitParam(ref double t)
        {
            double tol = Tol / Math.Max(D1(t).GetLength(), 1e-12);
            if (Period > 0)
            {
                t = StartT + Geo.Mod(t - StartT, Period);
                if (!Bound) return true;
                if (t <= T1 + tol) { t = Math.Min(t, T1); return true; }
                if (t >= T0 + Period - tol) { t = T0; return true; }
                return false;
            }
            if (!Bound) return true;
            if (t < T0 - tol || t > T1 + tol) return false;
            t = Math.Max(T0, Math.Min(T1, t));
            return true;
        }

        internal void ThrowIfShort(double length)
        {
            if (!(length >= ShortCurveTolerance))
                throw new Exceptions.ArgumentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
        }
    }

    public enum SetComparisonResult
    {
        LeftEmpty = 1,
        RightEmpty = 2,
        BothEmpty = 3,
        Subset = 4,
        Superset = 8,
        Overlap = 16,
        Disjoint = 32,
        Equal = 64
    }

    public partial class IntersectionResult : APIObject
    {
        internal IntersectionResult() { }

        public XYZ XYZPoint { get; internal set; }
        public UV UVPoint { get; internal set; }
        public double Parameter { get; internal set; }
        public double Distance { get; internal set; }
    }

    public partial class IntersectionResultArray : APIObject, IEnumerable
    {
        internal readonly List<IntersectionResult> Items;

        internal IntersectionResultArray(IEnumerable<IntersectionResult> items) { Items = items.ToList(); }

        public int Size => Items.Count;

        public IntersectionResult get_Item(int index) => Items[index];

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    // Small vector helpers shared by the geometry types.
    internal static partial class Geo
    {
        internal static double Mod(double a, double m) { double r = a % m; return r < 0 ? r + m : r; }

        // The fraction 0…1 along segment ab of the point closest to p.
        internal static double SegmentFraction(XYZ p, XYZ a, XYZ b)
        {
            XYZ ab = b - a;
            double l2 = ab.DotProduct(ab);
            return l2 == 0 ? 0 : Math.Max(0, Math.Min(1, (p - a).DotProduct(ab) / l2));
        }

        internal static double DistanceToSegment(XYZ p, XYZ a, XYZ b) => (a + (b - a) * SegmentFraction(p, a, b)).DistanceTo(p);

        // Closest points of segments p1q1 and p2q2 as fractions s, t; returns their distance.
        internal static double SegmentSegment(XYZ p1, XYZ q1, XYZ p2, XYZ q2, out double s, out double t)
        {
            XYZ d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            double a = d1.DotProduct(d1), e = d2.DotProduct(d2), f = d2.DotProduct(r);
            if (a <= 1e-30 && e <= 1e-30) { s = t = 0; return r.GetLength(); }
            if (a <= 1e-30) { s = 0; t = Math.Max(0, Math.Min(1, f / e)); }
            else
            {
                double c = d1.DotProduct(r);
                if (e <= 1e-30) { t = 0; s = Math.Max(0, Math.Min(1, -c / a)); }
                else
                {
                    double b = d1.DotProduct(d2), den = a * e - b * b;
                    s = den > 1e-30 ? Math.Max(0, Math.Min(1, (b * f - c * e) / den)) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Math.Max(0, Math.Min(1, -c / a)); }
                    else if (t > 1) { t = 1; s = Math.Max(0, Math.Min(1, (b - c) / a)); }
                }
            }
            return (p1 + d1 * s).DistanceTo(p2 + d2 * t);
        }

        // The unit normal of a closed polygon by Newell's method (zero when degenerate); it points
        // so that the polygon runs counter-clockwise about it.
        internal static XYZ NewellNormal(IList<XYZ> pts)
        {
            double x = 0, y = 0, z = 0;
            XYZ o = pts[0];
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ a = pts[i] - o, b = pts[(i + 1) % pts.Count] - o;
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x, y, z).Normalize();
        }
    }
}
