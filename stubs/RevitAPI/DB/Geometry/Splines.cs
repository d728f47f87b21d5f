// Stand-in for the host's API (Autodesk Revit 2025): ellipses, NURBS curves and Hermite splines.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    // P(t) = Center + RadiusX·cos t·XDirection + RadiusY·sin t·YDirection.
    public partial class Ellipse : Curve
    {
        internal XYZ C, X, Y;
        internal double Rx, Ry;

        internal Ellipse(XYZ center, double rx, double ry, XYZ x, XYZ y, double t0, double t1)
        {
            C = center; Rx = rx; Ry = ry; X = x; Y = y; T0 = t0; T1 = t1;
        }

        public XYZ Center => C;
        public double RadiusX => Rx;
        public double RadiusY => Ry;
        public XYZ XDirection => X;
        public XYZ YDirection => Y;

        // An ellipse or elliptical arc; equal radii give an Arc.
        public static Curve CreateCurve(XYZ center, double radiusX, double radiusY, XYZ xDirection, XYZ yDirection, double startParameter, double endParameter)
        {
            if (!(radiusX > 0 && radiusY > 0)) throw new Exceptions.ArgumentException("The radii must be positive.");
            // A range above 2π throws here, and a range of exactly 2π is kept as given. Revit
            // instead turns a range of 2π or more into an unbound ellipse.
            if (!(endParameter > startParameter) || endParameter - startParameter > 2 * Math.PI + 1e-9)
                throw new Exceptions.ArgumentException("The end parameter must be greater than the start parameter, by 2π at most.");
            XYZ x = xDirection.Normalize(), y = (yDirection - x * yDirection.DotProduct(x)).Normalize();
            if (x.IsZeroLength() || y.IsZeroLength()) throw new Exceptions.ArgumentException("The directions are zero or parallel.");
            endParameter = Math.Min(endParameter, startParameter + 2 * Math.PI);
            Curve c = Math.Abs(radiusX - radiusY) < 1e-9
                ? new Arc(center, radiusX, x, y, startParameter, endParameter, true)
                : (Curve)new Ellipse(center, radiusX, radiusY, x, y, startParameter, endParameter);
            c.ThrowIfShort(c.Length);
            return c;
        }

        internal override double Period => 2 * Math.PI;
        internal override XYZ P(double t) => C + X * (Rx * Math.Cos(t)) + Y * (Ry * Math.Sin(t));
        internal override XYZ D1(double t) => X * (-Rx * Math.Sin(t)) + Y * (Ry * Math.Cos(t));
        internal override XYZ D2(double t) => X * (-Rx * Math.Cos(t)) + Y * (-Ry * Math.Sin(t));
        internal override List<double> Breaks(double a, double b) => Uniform(a, b, Math.Max(4, (int)Math.Ceiling((b - a) / (Math.PI / 8))));

        internal override Curve Copy(Transform transform)
        {
            XYZ x = transform.OfVector(X), y = transform.OfVector(Y);
            return new Ellipse(transform.OfPoint(C), Rx * x.GetLength(), Ry * y.GetLength(), x.Normalize(), y.Normalize(), T0, T1) { Bound = Bound };
        }

        internal override Curve Reversed()
        {
            double shift = -T1 - Geo.Mod(-T1, 2 * Math.PI);
            return new Ellipse(C, Rx, Ry, X, Y.Negate(), -T1 - shift, -T0 - shift);
        }
    }

    // A rational B-spline evaluated with Cox–de Boor basis functions and their derivatives; the
    // raw parameter runs over the knot domain [knots[degree], knots[count]].
    public partial class NurbSpline : Curve
    {
        internal int Deg;
        internal List<XYZ> Ctrl;
        internal List<double> Kn, W;

        private NurbSpline(int degree, List<double> knots, List<XYZ> ctrl, List<double> weights)
        {
            Deg = degree; Kn = knots; Ctrl = ctrl; W = weights;
            T0 = Kn[Deg];
            T1 = Kn[Ctrl.Count];
        }

        public int Degree => Deg;
        public IList<XYZ> CtrlPoints => Ctrl.ToList();
        public IList<double> Knots => Kn.ToList();
        public IList<double> Weights => W.ToList();

        // Degree 3 (fewer control points: one less than their count) on a clamped uniform knot vector over [0, 1].
        public static Curve CreateCurve(IList<XYZ> controlPoints, IList<double> weights)
        {
            // Null control points give an ArgumentException here, and null weights give one from
            // the overload below. Revit throws ArgumentNullException for a null argument.
            int n = controlPoints?.Count ?? 0;
            if (n < 2) throw new Exceptions.ArgumentException("At least two control points are needed.");
            int p = Math.Min(3, n - 1);
            var knots = new List<double>();
            for (int i = 0; i <= p; i++) knots.Add(0);
            for (int i = 1; i < n - p; i++) knots.Add((double)i / (n - p));
            for (int i = 0; i <= p; i++) knots.Add(1);
            return CreateCurve(p, knots, controlPoints, weights);
        }

        public static Curve CreateCurve(int degree, IList<double> knots, IList<XYZ> controlPoints, IList<double> weights)
        {
            // A null knot, control point or weight list gives an ArgumentException here, where
            // Revit throws ArgumentNullException.
            if (degree < 1 || controlPoints == null || knots == null || weights == null || controlPoints.Count < degree + 1
                || knots.Count != controlPoints.Count + degree + 1 || weights.Count != controlPoints.Count
                || weights.Any(w => !(w > 0)) || knots.Zip(knots.Skip(1), (a, b) => b < a).Any(x => x)
                || !(knots[controlPoints.Count] > knots[degree]))
                throw new Exceptions.ArgumentException("The degree, knots, control points and weights do not make a valid NURBS curve.");
            var c = new NurbSpline(degree, knots.ToList(), controlPoints.ToList(), weights.ToList());
            c.ThrowIfShort(c.Length);
            return c;
        }

        private int Span(double t)
        {
            int n = Ctrl.Count - 1;
            if (t >= Kn[n + 1]) { int s = n; while (s > Deg && Kn[s] >= Kn[n + 1]) s--; return s; }
            if (t <= Kn[Deg]) { int s = Deg; while (s < n && Kn[s + 1] <= Kn[Deg]) s++; return s; }
            int lo = Deg, hi = n + 1;
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (t < Kn[mid]) hi = mid; else lo = mid; }
            return lo;
        }

        // Basis functions of the span and their first two derivatives (The NURBS Book, A2.3).
        private double[,] BasisDerivatives(int span, double t)
        {
            int p = Deg, nd = Math.Min(2, p);
            var ndu = new double[p + 1, p + 1];
            var left = new double[p + 1];
            var right = new double[p + 1];
            ndu[0, 0] = 1;
            for (int j = 1; j <= p; j++)
            {
                left[j] = t - Kn[span + 1 - j];
                right[j] = Kn[span + j] - t;
                double saved = 0;
                for (int r = 0; r < j; r++)
                {
                    ndu[j, r] = right[r + 1] + left[j - r];
                    double temp = ndu[r, j - 1] / ndu[j, r];
                    ndu[r, j] = saved + right[r + 1] * temp;
                    saved = left[j - r] * temp;
                }
                ndu[j, j] = saved;
            }
            var ders = new double[3, p + 1];
            for (int j = 0; j <= p; j++) ders[0, j] = ndu[j, p];
            var a = new double[2, p + 1];
            for (int r = 0; r <= p; r++)
            {
                int s1 = 0, s2 = 1;
                a[0, 0] = 1;
                for (int k = 1; k <= nd; k++)
                {
                    double d = 0;
                    int rk = r - k, pk = p - k;
                    if (r >= k) { a[s2, 0] = a[s1, 0] / ndu[pk + 1, rk]; d = a[s2, 0] * ndu[rk, pk]; }
                    int j1 = rk >= -1 ? 1 : -rk, j2 = r - 1 <= pk ? k - 1 : p - r;
                    for (int j = j1; j <= j2; j++) { a[s2, j] = (a[s1, j] - a[s1, j - 1]) / ndu[pk + 1, rk + j]; d += a[s2, j] * ndu[rk + j, pk]; }
                    if (r <= pk) { a[s2, k] = -a[s1, k - 1] / ndu[pk + 1, r]; d += a[s2, k] * ndu[r, pk]; }
                    ders[k, r] = d;
                    (s1, s2) = (s2, s1);
                }
            }
            double f = p;
            for (int k = 1; k <= nd; k++) { for (int j = 0; j <= p; j++) ders[k, j] *= f; f *= p - k; }
            return ders;
        }

        // The point and its first two derivatives from the homogeneous curve A/w.
        private XYZ[] Eval(double t)
        {
            int span = Span(t);
            double[,] ders = BasisDerivatives(span, t);
            var A = new XYZ[3];
            var w = new double[3];
            for (int k = 0; k < 3; k++)
            {
                A[k] = XYZ.Zero;
                for (int j = 0; j <= Deg; j++)
                {
                    int i = span - Deg + j;
                    A[k] += Ctrl[i] * (ders[k, j] * W[i]);
                    w[k] += ders[k, j] * W[i];
                }
            }
            XYZ c0 = A[0] / w[0], c1 = (A[1] - c0 * w[1]) / w[0], c2 = (A[2] - c1 * (2 * w[1]) - c0 * w[2]) / w[0];
            return new[] { c0, c1, c2 };
        }

        internal override XYZ P(double t) => Eval(t)[0];
        internal override XYZ D1(double t) => Eval(t)[1];
        internal override XYZ D2(double t) => Eval(t)[2];

        internal override bool InDomain(double a, double b)
        {
            double eps = 1e-9 * (Kn[Ctrl.Count] - Kn[Deg]);
            return a >= Kn[Deg] - eps && b <= Kn[Ctrl.Count] + eps;
        }

        internal override List<double> Breaks(double a, double b) => Quartered(a, Kn, b);

        internal override Curve Copy(Transform transform) =>
            new NurbSpline(Deg, Kn, Ctrl.Select(transform.OfPoint).ToList(), W) { T0 = T0, T1 = T1, Bound = Bound };

        internal override Curve Reversed()
        {
            double sum = Kn[0] + Kn[Kn.Count - 1];
            return new NurbSpline(Deg, Kn.Select(k => sum - k).Reverse().ToList(), Ctrl.AsEnumerable().Reverse().ToList(), W.AsEnumerable().Reverse().ToList())
            { T0 = sum - T1, T1 = sum - T0 };
        }
    }

    public partial class HermiteSplineTangents
    {
        public XYZ StartTangent { get; set; }
        public XYZ EndTangent { get; set; }
    }

    // A piecewise cubic Hermite curve through its control points. The raw parameter is the
    // cumulative chord length at the points; missing tangents are Bessel's (the derivative of the
    // parabola through neighbouring points). A periodic spline closes from the last point back to
    // the first; internally its point and tangent lists repeat the first at the end.
    public partial class HermiteSpline : Curve
    {
        internal List<XYZ> Pts, Tan;
        internal List<double> Nodes;
        internal bool Periodic;

        private HermiteSpline(List<XYZ> pts, List<XYZ> tan, List<double> nodes, bool periodic)
        {
            Pts = pts; Tan = tan; Nodes = nodes; Periodic = periodic;
            T0 = nodes[0];
            T1 = nodes[nodes.Count - 1];
        }

        public IList<XYZ> ControlPoints => (Periodic ? Pts.Take(Pts.Count - 1) : Pts).ToList();
        public IList<XYZ> Tangents => (Periodic ? Tan.Take(Tan.Count - 1) : Tan).ToList();
        public bool IsPeriodic => Periodic;

        public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic) => Create(controlPoints, periodic, null);

        public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic, HermiteSplineTangents tangents)
        {
            // Null control points become an empty list, so they fail below with an
            // ArgumentException. Revit throws ArgumentNullException instead.
            var pts = controlPoints?.ToList() ?? new List<XYZ>();
            if (periodic && pts.Count > 2 && pts[0].DistanceTo(pts[pts.Count - 1]) <= Tol) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 2 || (periodic && pts.Count < 3)) throw new Exceptions.ArgumentException("Too few control points.");
            if (periodic) pts.Add(pts[0]);
            var nodes = new List<double> { 0 };
            for (int i = 1; i < pts.Count; i++)
            {
                double h = pts[i].DistanceTo(pts[i - 1]);
                if (h <= Tol) throw new Exceptions.ArgumentException("Consecutive control points coincide.");
                nodes.Add(nodes[i - 1] + h);
            }
            int n = pts.Count;
            XYZ Chord(int i) => (pts[i + 1] - pts[i]) / (nodes[i + 1] - nodes[i]);
            XYZ Bessel(int iPrev, int i) // i is the segment after the point, iPrev the one before
            {
                double h0 = nodes[iPrev + 1] - nodes[iPrev], h1 = nodes[i + 1] - nodes[i];
                return (Chord(iPrev) * h1 + Chord(i) * h0) / (h0 + h1);
            }
            var tan = new XYZ[n];
            for (int i = 1; i < n - 1; i++) tan[i] = Bessel(i - 1, i);
            if (periodic) tan[0] = tan[n - 1] = Bessel(n - 2, 0);
            else if (n == 2) tan[0] = tan[1] = Chord(0);
            else
            {
                double h0 = nodes[1] - nodes[0], h1 = nodes[2] - nodes[1], g0 = nodes[n - 2] - nodes[n - 3], g1 = nodes[n - 1] - nodes[n - 2];
                tan[0] = (Chord(0) * (2 * h0 + h1) - Chord(1) * h0) / (h0 + h1);
                tan[n - 1] = (Chord(n - 2) * (2 * g1 + g0) - Chord(n - 3) * g1) / (g0 + g1);
            }
            if (!periodic && tangents?.StartTangent != null) tan[0] = tangents.StartTangent;
            if (!periodic && tangents?.EndTangent != null) tan[n - 1] = tangents.EndTangent;
            var c = new HermiteSpline(pts, tan.ToList(), nodes, periodic);
            c.ThrowIfShort(c.Length);
            return c;
        }

        internal override double Period => Periodic ? Nodes[Nodes.Count - 1] - Nodes[0] : 0;

        // The point and first two derivatives at t, from the segment holding t.
        private XYZ Eval(double t, int order)
        {
            if (Periodic) t = Nodes[0] + Geo.Mod(t - Nodes[0], Period);
            int i = Nodes.BinarySearch(t);
            i = Math.Max(0, Math.Min(Nodes.Count - 2, i < 0 ? ~i - 1 : i));
            double h = Nodes[i + 1] - Nodes[i], s = (t - Nodes[i]) / h;
            XYZ p0 = Pts[i], p1 = Pts[i + 1], m0 = Tan[i] * h, m1 = Tan[i + 1] * h;
            double s2 = s * s, s3 = s2 * s;
            switch (order)
            {
                case 0: return p0 * (2 * s3 - 3 * s2 + 1) + m0 * (s3 - 2 * s2 + s) + p1 * (3 * s2 - 2 * s3) + m1 * (s3 - s2);
                case 1: return (p0 * (6 * s2 - 6 * s) + m0 * (3 * s2 - 4 * s + 1) + p1 * (6 * s - 6 * s2) + m1 * (3 * s2 - 2 * s)) / h;
                default: return (p0 * (12 * s - 6) + m0 * (6 * s - 4) + p1 * (6 - 12 * s) + m1 * (6 * s - 2)) / (h * h);
            }
        }

        internal override XYZ P(double t) => Eval(t, 0);
        internal override XYZ D1(double t) => Eval(t, 1);
        internal override XYZ D2(double t) => Eval(t, 2);

        internal override bool InDomain(double a, double b)
        {
            double eps = 1e-9 * (T1 - T0 + 1);
            return Periodic || (a >= Nodes[0] - eps && b <= Nodes[Nodes.Count - 1] + eps);
        }

        internal override List<double> Breaks(double a, double b)
        {
            int k0 = Periodic ? (int)Math.Floor((a - Nodes[0]) / Period) : 0, k1 = Periodic ? (int)Math.Ceiling((b - Nodes[0]) / Period) : 0;
            return Quartered(a, Enumerable.Range(k0, k1 - k0 + 1).SelectMany(k => Nodes.Select(x => x + k * Period)), b);
        }

        internal override Curve Copy(Transform transform) =>
            new HermiteSpline(Pts.Select(transform.OfPoint).ToList(), Tan.Select(transform.OfVector).ToList(), Nodes, Periodic) { T0 = T0, T1 = T1, Bound = Bound };

        internal override Curve Reversed()
        {
            double sum = Nodes[0] + Nodes[Nodes.Count - 1];
            return new HermiteSpline(Pts.AsEnumerable().Reverse().ToList(), Tan.Select(v => v.Negate()).Reverse().ToList(),
                Nodes.Select(x => sum - x).Reverse().ToList(), Periodic) { T0 = sum - T1, T1 = sum - T0 };
        }
    }
}
