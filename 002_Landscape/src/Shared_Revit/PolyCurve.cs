using System.Collections;

namespace Shared_Revit
{
    /// <summary>
    /// Curves joined end to end, each running from where the one before ends. A parameter is a
    /// length along the chain; a normalized one is that length over Length. The XY_ members
    /// measure lengths on plan (X and Y only).
    /// </summary>
    public class PolyCurve : IEnumerable<Curve>
    {
        // Largest gap between two ends that are joined (Revit's vertex tolerance, in feet).
        private const double JoinTolerance = 0.0005233;

        private readonly List<Curve> curves;
        private double[] planLengths;

        /// <summary>
        /// references: one per curve (any may be null); by default each curve's own Reference.
        /// </summary>
        public PolyCurve(IEnumerable<Curve> curves, List<Reference> references = null)
        {
            this.curves = curves?.ToList() ?? new List<Curve>();
            References = references ?? this.curves.Select(c => c.Reference).ToList();
        }

        public PolyCurve(Curve curve, Reference reference) : this(new[] { curve }, new List<Reference> { reference }) { }

        /// <summary>
        /// The references the curves came from, in the order of the curves.
        /// </summary>
        public List<Reference> References { get; private set; }

        public XYZ StartPoint => curves.FirstOrDefault()?.GetEndPoint(0);

        public XYZ EndPoint => curves.LastOrDefault()?.GetEndPoint(1);

        public double Length => curves.Sum(c => c.Length);

        public double XYLength => PlanLengths.Sum();

        public List<Curve> GetCurves() => new List<Curve>(curves);

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Joins curves that meet end to end into chains; curves that meet none stay chains of one.
        /// references: one per curve; by default each curve's own Reference. Null for null curves.
        /// </summary>
        public static List<PolyCurve> FromCurves(IEnumerable<Curve> curves, List<Reference> references = null)
        {
            if (curves == null) return null;
            var pieces = curves.Select((c, i) => new PolyCurve(c, references != null ? references[i] : c.Reference)).ToList();
            var chains = new List<PolyCurve>();
            while (pieces.Count > 0)
            {
                var chain = pieces[0];
                pieces.RemoveAt(0);
                for (var i = 0; i < pieces.Count; i++)
                {
                    if (!chain.TryAddPolyCurve(pieces[i])) continue;
                    pieces.RemoveAt(i);
                    i = -1;
                }
                chains.Add(chain);
            }
            return chains;
        }

        /// <summary>
        /// Joins other at whichever end of this chain it touches, turned round if need be. False
        /// when it touches neither end, or when this chain is already closed.
        /// </summary>
        public bool TryAddPolyCurve(PolyCurve other)
        {
            if (curves.Count == 0 || other.curves.Count == 0 || Touches(EndPoint, StartPoint)) return false;
            bool atEnd, reverse;
            if (Touches(EndPoint, other.StartPoint)) (atEnd, reverse) = (true, false);
            else if (Touches(EndPoint, other.EndPoint)) (atEnd, reverse) = (true, true);
            else if (Touches(StartPoint, other.EndPoint)) (atEnd, reverse) = (false, false);
            else if (Touches(StartPoint, other.StartPoint)) (atEnd, reverse) = (false, true);
            else return false;
            curves.InsertRange(atEnd ? curves.Count : 0,
                reverse ? other.curves.AsEnumerable().Reverse().Select(c => c.CreateReversed()) : other.curves);
            References.InsertRange(atEnd ? References.Count : 0,
                reverse ? other.References.AsEnumerable().Reverse() : other.References);
            planLengths = null;
            return true;
        }

        private static bool Touches(XYZ a, XYZ b) => a.IsAlmostEqualTo(b, JoinTolerance);

        public XYZ Evaluate(double parameter, bool normalized)
        {
            var (curve, local) = Locate(normalized ? parameter * Length : parameter, false);
            return curve.Evaluate(local, true);
        }

        /// <summary>
        /// The derivatives of the curve at that point (BasisX along the chain).
        /// </summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var (curve, local) = Locate(normalized ? parameter * Length : parameter, false);
            return curve.ComputeDerivatives(local, true);
        }

        /// <summary>
        /// The closest point of the chain to point, its distance to point and its normalized parameter.
        /// </summary>
        public XYZ Project(XYZ point, out double distance, out double normalizedParameter)
        {
            IntersectionResult best = null;
            double before = 0, bestAt = 0;
            foreach (var curve in curves)
            {
                var result = curve.Project(point);
                if (best == null || result.Distance < best.Distance)
                {
                    best = result;
                    bestAt = before + curve.ComputeNormalizedParameter(result.Parameter) * curve.Length;
                }
                before += curve.Length;
            }
            distance = best.Distance;
            normalizedParameter = bestAt / before;
            return best.XYZPoint;
        }

        public double Distance(XYZ point) => curves.Min(c => c.Distance(point));

        /// <summary>
        /// The point at a normalized plan parameter (a share of XYLength).
        /// </summary>
        public XYZ XY_Evaluate(double normalizedParameter) => XY_ComputeOffset(normalizedParameter, true, 0).Origin;

        /// <summary>
        /// A frame at a plan parameter: BasisX the plan tangent, BasisZ up, BasisY to the left; the
        /// origin is the point moved offset to the right on plan (Revit's offset side for an upward
        /// reference).
        /// </summary>
        public Transform XY_ComputeOffset(double parameter, bool normalized, double offset)
        {
            var (curve, local) = Locate(normalized ? parameter * XYLength : parameter, true);
            var tangent = curve.ComputeDerivatives(local, true).BasisX;
            var planTangent = new XYZ(tangent.X, tangent.Y, 0).Normalize();
            var frame = Transform.Identity;
            frame.Origin = curve.Evaluate(local, true) + planTangent.CrossProduct(XYZ.BasisZ) * offset;
            frame.BasisX = planTangent;
            frame.BasisY = XYZ.BasisZ.CrossProduct(planTangent);
            return frame;
        }

        /// <summary>
        /// The chain as a curve loop: curves no longer than tolerance are left out, and lines are
        /// stretched over gaps up to tolerance. The loop is left open when its ends lie farther
        /// apart; a wider gap inside throws.
        /// </summary>
        public CurveLoop ToCurveLoop(double tolerance)
        {
            var list = curves.Where(c => c.Length > tolerance).ToList();
            var n = list.Count;
            var closed = n > 1 && list[n - 1].GetEndPoint(1).DistanceTo(list[0].GetEndPoint(0)) <= tolerance;
            // Where list[k - 1] meets list[k]; a line gives way to the curve it meets.
            XYZ Joint(int k)
            {
                if (!closed && k == 0) return list[0].GetEndPoint(0);
                if (!closed && k == n) return list[n - 1].GetEndPoint(1);
                Curve before = list[(k + n - 1) % n], after = list[k % n];
                if (before.GetEndPoint(1).DistanceTo(after.GetEndPoint(0)) > tolerance)
                    throw new InvalidOperationException("The curves are not joined end to end.");
                return before is Line ? after.GetEndPoint(0) : before.GetEndPoint(1);
            }
            var loop = new CurveLoop();
            for (var k = 0; k < n; k++)
                loop.Append(list[k] is Line ? Line.CreateBound(Joint(k), Joint(k + 1)) : list[k]);
            return loop;
        }

        // Plan length per curve: Simpson's rule on the plan speed (exact for lines and level arcs).
        private double[] PlanLengths => planLengths ??= curves.Select(curve =>
        {
            const int steps = 32;
            double t0 = curve.GetEndParameter(0), h = (curve.GetEndParameter(1) - t0) / steps, sum = 0;
            for (var i = 0; i <= steps; i++)
            {
                var d = curve.ComputeDerivatives(t0 + i * h, false).BasisX;
                sum += (i == 0 || i == steps ? 1 : i % 2 == 1 ? 4 : 2) * Math.Sqrt(d.X * d.X + d.Y * d.Y);
            }
            return sum * h / 3;
        }).ToArray();

        // The curve at length s along the chain (plan length when onPlan) and the normalized
        // parameter on it there, the share of that curve's length.
        private (Curve curve, double local) Locate(double s, bool onPlan)
        {
            var lengths = onPlan ? PlanLengths : curves.Select(c => c.Length).ToArray();
            var i = 0;
            for (; i < curves.Count - 1 && s > lengths[i]; i++) s -= lengths[i];
            return (curves[i], lengths[i] > 0 ? s / lengths[i] : 0);
        }
    }
}
