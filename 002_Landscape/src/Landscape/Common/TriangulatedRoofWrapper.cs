/*
 * Adapts a footprint roof, optionally seen through a link instance, to the triangulated-element
 * interface. Edges and BoundaryCurves are computed on first read and cached in private fields.
 * Every point or curve is moved by the link transform captured in the constructor, so later
 * changes to the roof or the link are not reflected. Vertical projection and slab-shape point
 * insertion are delegated to the roof element itself.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Landscape.Common
{
    public class TriangulatedRoofWrapper : ITriangulatedElementWrapper
    {
        public Element BaseElement => Roof;
        public FootPrintRoof Roof { get; private set; }

        public RevitLinkInstance LinkInstance { get; private set; }

        public Transform Transform { get; private set; }

        /// <summary>
        /// Holds the top face edges flattened into straight point pairs: a line maps to one pair,
        /// and any other curve is chopped into chords.
        /// </summary>
        public List<Tuple<XYZ, XYZ>> Edges
        {
            get
            {
                if (_Edges is null)
                {
                    // A transform exists only when a link instance was given, and points are then
                    // converted from link to host coordinates.
                    var isFromLink = Transform is not null;

                    var divideCoeff = 1.5;
                    _Edges = new List<Tuple<XYZ, XYZ>>();

                    var edges = Roof?.GetTopFaceEdges();
                    // A null roof or a roof with no edges leaves an empty cached list rather than
                    // null.
                    if (edges?.Count > 0)
                    {
                        foreach (var e in edges)
                        {
                            var prop = e?.AsCurve();
                            if (prop is null) continue;

                            if (prop is Line)
                            {
                                var p1 = isFromLink ? Transform.OfPoint(prop.GetEndPoint(0)) : prop.GetEndPoint(0);
                                var p2 = isFromLink ? Transform.OfPoint(prop.GetEndPoint(1)) : prop.GetEndPoint(1);
                                _Edges.Add(new Tuple<XYZ, XYZ>(p1, p2));
                            }
                            else
                            {
                                // The segment count is length / 1.5, but at least 4. Length 9
                                // gives 6 segments (step 1/6, five inner points plus the closing
                                // chord), and length 3 gives 4. The count can be fractional:
                                // length 8 gives 5.33, so the loop stops at i = 5 and the last
                                // chord is shorter.
                                var divideNum = Math.Max(4, prop.Length / divideCoeff);
                                var step = 1 / (double)divideNum;

                                var p1 = isFromLink ? Transform.OfPoint(prop.GetEndPoint(0)) : prop.GetEndPoint(0);
                                XYZ p2 = null;

                                for (int i = 1; i < divideNum; i++)
                                {
                                    // Normalized parameters run from 0 to 1, so step * i walks
                                    // evenly along the curve, and each point starts the next
                                    // chord.
                                    p2 = isFromLink ? Transform.OfPoint(prop.Evaluate(step * i, true)) : prop.Evaluate(step * i, true);
                                    _Edges.Add(new Tuple<XYZ, XYZ>(p1, p2));
                                    p1 = p2;
                                }
                                // The closing chord ends exactly at the curve's end point rather
                                // than at an evaluated parameter.
                                p2 = isFromLink ? Transform.OfPoint(prop.GetEndPoint(1)) : prop.GetEndPoint(1);
                                _Edges.Add(new Tuple<XYZ, XYZ>(p1, p2));
                            }
                        }
                    }
                }
                return _Edges;
            }
            private set => _Edges = value;
        }


        /// <summary>
        /// Boundary loops ordered by ascending ComputeArea value.
        /// </summary>
        public List<CurveArray> BoundaryCurves
        {
            get
            {
                if (_BoundaryCurves is null)
                {
                    var boundaryCurves = Roof?.GetBoundaryCurves();
                    // A null result is returned without being cached, so the next read queries the
                    // roof again.
                    if (boundaryCurves is null) return null;

                    if (Transform is not null)
                    {
                        // Curves are transformed before loops are built, so every loop is in host
                        // coordinates.
                        boundaryCurves = boundaryCurves.Select(x => x.CreateTransformed(Transform)).ToList();
                    }

                    _BoundaryCurves = boundaryCurves.ToCurveLoops(true)?.Select(x => x.ToCurveArray())?.OrderBy(x => x.ComputeArea())?.ToList();
                }
                return _BoundaryCurves;
            }
            private set => _BoundaryCurves = value;
        }

        public double Thickness => Roof.RoofType.GetThickness();

        public TriangulatedRoofWrapper(FootPrintRoof footPrintRoof, RevitLinkInstance linkInstance)
        {
            Roof = footPrintRoof;
            LinkInstance = linkInstance;
            // This is null when there is no link instance; Edges and BoundaryCurves test it to
            // decide whether to transform.
            Transform = LinkInstance?.GetTransform();
        }


        List<Tuple<XYZ, XYZ>> _Edges;
        List<CurveArray> _BoundaryCurves;

        public XYZ[] GetVerticalProjectionToElement(IList<XYZ> seedPoints, IEnumerable<double> tolerances = null)
        {
            // Projects the seed points vertically onto the roof's faces, with the link instance
            // passed through along with the optional tolerances.
            var res = Roof.GetVerticalProjectionToElement(seedPoints, FindReferenceTarget.Face, true, tolerances, LinkInstance);
            return res;
        }


        public void AddPoints(IList<XYZ> points)
        {
            // Null or empty input returns before the shape editor is touched, so no transaction is
            // opened.
            if (points is null || points.Count <= 0) return;

            var sse = Roof.GetSlabShapeEditor();
            if (sse is null) throw new Exception($"Can not add points to this type of floor '{Roof.RoofType}'");

            // The editor is enabled in its own transaction first; the points are then added
            // outside that transaction, in the caller's context.
            if (!sse.IsEnabled)
            {
                Roof.Document.RunInTransaction("Enable SSE", () => sse.Enable());
            }
            foreach (var p in points)
            {
                sse.AddPoint(p);
            }
        }
    }

}
