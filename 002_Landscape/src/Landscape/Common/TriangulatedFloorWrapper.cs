/*
 * Presents a floor, optionally from a linked document, as a triangulated element: top-face edges
 * as point pairs, the boundary as plan curve loops, the type's thickness, and projection and
 * point-adding operations. Edges and BoundaryCurves are built on first read and cached. Both map
 * geometry through the link transform captured in the constructor. Curved top edges are split into
 * chords so every edge is a straight pair of points. AddPoints needs the floor's slab shape editor
 * and enables it in a separate transaction before adding points.
 */
using Autodesk.Revit.DB;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.Common
{
    public class TriangulatedFloorWrapper : ITriangulatedElementWrapper
    {
        public Element BaseElement => Floor;

        public Floor Floor { get; private set; }
        public RevitLinkInstance LinkInstance { get; private set; }
        public Transform Transform { get; private set; }

        private List<Tuple<XYZ, XYZ>> _Edges;

        public List<Tuple<XYZ, XYZ>> Edges
        {
            get
            {
                if (_Edges == null)
                {
                    var transform = Transform != null;
                    // Target chord length for splitting curved edges, in the same units as
                    // curve.Length.
                    var edgeLenPrecision = 1.5;

                    // The list is created before the floor is queried. A missing floor, or one
                    // with no top-face edges, therefore caches an empty list rather than null.
                    _Edges = new List<Tuple<XYZ, XYZ>>();

                    var list = this.Floor?.GetTopFaceEdges();
                    if (list?.Count > 0)
                    {
                        foreach (Edge item in list)
                        {
                            var curve = item?.AsCurve();
                            if (curve != null)
                            {
                                if (curve is Line)
                                {
                                    var endPt0 = transform ? Transform.OfPoint(curve.GetEndPoint(0)) : curve.GetEndPoint(0);
                                    var endPt1 = transform ? Transform.OfPoint(curve.GetEndPoint(1)) : curve.GetEndPoint(1);

                                    _Edges.Add(new Tuple<XYZ, XYZ>(endPt0, endPt1));
                                }
                                else
                                {
                                    // Example: a 9-unit arc gives cnt = 6 and delta = 1/6, so
                                    // interior points at 1/6 to 5/6 plus the two ends make six
                                    // chords. A 3-unit arc is raised to the minimum of 4 chords. A
                                    // 10-unit arc gives cnt ≈ 6.67 with interior points at 0.15 to
                                    // 0.9, leaving a shorter last chord from 0.9 to the end.
                                    var cnt = Math.Max(4, (curve.Length / edgeLenPrecision));
                                    var delta = 1d / cnt;
                                    XYZ pt0 = transform ? Transform.OfPoint(curve.GetEndPoint(0)) : curve.GetEndPoint(0), pt1 = null;
                                    for (int i = 1; i < cnt; i++)
                                    {
                                        pt1 = transform ? Transform.OfPoint(curve.Evaluate(delta * i, true)) : curve.Evaluate(delta * i, true);
                                        _Edges.Add(new Tuple<XYZ, XYZ>(pt0, pt1));
                                        pt0 = pt1;
                                    }
                                    // The end point is taken directly rather than evaluated, so
                                    // the chain closes exactly on the curve's end.
                                    pt1 = transform ? Transform.OfPoint(curve.GetEndPoint(1)) : curve.GetEndPoint(1);
                                    _Edges.Add(new Tuple<XYZ, XYZ>(pt0, pt1));
                                }
                            }
                        }
                    }
                }
                return _Edges;
            }
            private set { _Edges = value; }
        }

        private List<CurveArray> _BoundaryCurves;

        public List<CurveArray> BoundaryCurves
        {
            get
            {
                if (_BoundaryCurves == null)
                {
                    var list = this.Floor?.GetBoundaryCurves();
                    // Returns without caching, so the floor is asked again on the next read.
                    if (list == null) { return null; }
                    if (Transform != null)
                    {
                        list = list.Select(x => x.CreateTransformed(Transform)).ToList();
                    }
                    // The curves, already in link coordinates when linked, are joined into loops,
                    // converted to curve arrays and sorted by ascending area.
                    _BoundaryCurves = list.ToCurveLoops(true)?.Select(x => x.ToCurveArray())?.OrderBy(TopographyUtil.ComputeArea)?.ToList();
                }
                return _BoundaryCurves;
            }
            private set { _BoundaryCurves = value; }
        }

        /// <summary>
        /// Thickness comes from the floor's type, so every floor of one type reports the same
        /// value.
        /// </summary>
        public double Thickness => this.Floor.FloorType.GetThickness();

        public TriangulatedFloorWrapper(Floor floor, RevitLinkInstance linkInstance)
        {
            Floor = floor;
            LinkInstance = linkInstance;
            Transform = this.LinkInstance?.GetTransform();
        }

        public XYZ[] GetVerticalProjectionToElement(IList<XYZ> seedPoints, IEnumerable<double> tolerances = null)
        {
            // Projection targets the floor's faces and passes the link instance and tolerances
            // through.
            return this.Floor.GetVerticalProjectionToElement(seedPoints, targetType: FindReferenceTarget.Face, tolerances: tolerances, linkInstance: LinkInstance);
        }

        public void AddPoints(IList<XYZ> points)
        {
            // Null or empty input returns before the editor is touched, so no transaction is
            // opened.
            if (points == null || points.Count <= 0) return;
            var sse = this.Floor.GetSlabShapeEditor();
            if (sse == null)
            {
                // Floors without a slab shape editor cannot take points, so this throws rather
                // than skipping them.
                throw new Exception($"Can not add points to this type of floor '{this.Floor.FloorType}'");
            }
            else
            {
                if (!sse.IsEnabled)
                {
                    // Enabling runs in its own transaction named "Enable SSE" before any point is
                    // added. The points themselves are added after it, outside that transaction.
                    this.Floor.Document.RunInTransaction("Enable SSE", () => sse.Enable());
                }
                foreach (var pt in points)
                {
                    sse.AddPoint(pt);
                }
            }
        }
    }
}
