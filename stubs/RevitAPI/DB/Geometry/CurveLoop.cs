// Stand-in for the host's API (Autodesk Revit 2025): curve loops and curve arrays (contiguity checked), and loop areas.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class CurveLoop : IEnumerable<Curve>
    {
        // Largest gap between consecutive curves of a loop (Revit's vertex tolerance).
        internal const double ContiguityTol = 0.0005233;

        internal readonly List<Curve> Curves = new List<Curve>();

        public CurveLoop() { }

        internal CurveLoop(IEnumerable<Curve> curves) { Curves.AddRange(curves); }

        internal int Count => Curves.Count;

        // Adds a bound curve that starts where the last one ends; throws otherwise.
        public void Append(Curve curve)
        {
            CheckNext(Curves.LastOrDefault(), curve);
            Curves.Add(curve);
        }

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (Curve c in curves) loop.Append(c);
            return loop;
        }

        internal static void CheckNext(Curve last, Curve curve)
        {
            if (curve == null) throw new ArgumentNullException(nameof(curve));
            if (!curve.IsBound) throw new Exceptions.ArgumentException("The curve is unbound.");
            if (last != null && last.GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > ContiguityTol)
                throw new Exceptions.ArgumentException("The curve is not contiguous with the previous curve.");
        }

        public double GetExactLength() => Curves.Sum(c => c.Length);

        public bool IsOpen() => Curves.Count == 0 || Curves[Curves.Count - 1].GetEndPoint(1).DistanceTo(Curves[0].GetEndPoint(0)) > ContiguityTol;

        public IEnumerator<Curve> GetEnumerator() => Curves.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // The same loop run the other way.
        internal CurveLoop Reversed() => new CurveLoop(Curves.AsEnumerable().Reverse().Select(c => c.CreateReversed()));

        // The enclosed area, positive when the loop runs counter-clockwise about
        // normal (default: the loop's own normal, so always positive). Arcs are exact.
        internal static double SignedArea(IList<Curve> curves, XYZ normal = null)
        {
            if (curves.Count == 0) return 0;
            XYZ n = normal ?? LoopNormal(curves);
            XYZ o = curves[0].GetEndPoint(0);
            double area = 0;
            foreach (Curve c in curves)
            {
                if (c is Arc a)
                {
                    double th = a.T1 - a.T0;
                    area += 0.5 * (a.GetEndPoint(0) - o).CrossProduct(a.GetEndPoint(1) - o).DotProduct(n)
                            + a.Normal.DotProduct(n) * 0.5 * a.R * a.R * (th - Math.Sin(th));
                }
                else
                {
                    IList<XYZ> tp = c.Tessellate();
                    for (int i = 0; i + 1 < tp.Count; i++) area += 0.5 * (tp[i] - o).CrossProduct(tp[i + 1] - o).DotProduct(n);
                }
            }
            return area;
        }

        // The unit normal about which the loop runs counter-clockwise (zero when degenerate).
        internal static XYZ LoopNormal(IList<Curve> curves)
        {
            var pts = curves.SelectMany(c => { var t = c.Tessellate(); return t.Take(t.Count - 1); }).ToList();
            return pts.Count < 3 ? XYZ.Zero : Geo.NewellNormal(pts);
        }
    }

    // Curves in order. As the stand-in's contract asks, Append checks that each curve starts
    // where the last one ends; the internal Add does not.
    public partial class CurveArray : APIObject, IEnumerable
    {
        internal readonly List<Curve> Items = new List<Curve>();

        public void Append(Curve curve)
        {
            CurveLoop.CheckNext(Items.LastOrDefault(), curve);
            Items.Add(curve);
        }

        internal void Add(Curve curve) => Items.Add(curve);

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public partial class CurveArrArray : APIObject, IEnumerable
    {
        internal readonly List<CurveArray> Items = new List<CurveArray>();

        internal int Size => Items.Count;

        public void Append(CurveArray array) => Items.Add(array);

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.IFC
{
    public static partial class ExporterIFCUtils
    {
        // The area inside the first loop minus the areas of the others, each positive whatever its orientation.
        public static double ComputeAreaOfCurveLoops(IList<CurveLoop> curveLoops)
        {
            double area = 0;
            for (int i = 0; i < curveLoops.Count; i++)
            {
                double a = Math.Abs(CurveLoop.SignedArea(curveLoops[i].Curves));
                area += i == 0 ? a : -a;
            }
            return area;
        }
    }
}
