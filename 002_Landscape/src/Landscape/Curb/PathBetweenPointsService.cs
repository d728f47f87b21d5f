/*
 * Builds a plan-view path along an element's boundary, either the whole loop or only the stretch
 * between two picked points. GetCurveLoopFromElement supplies the boundary curves, using floor or
 * footprint roof sketch boundaries when asked and otherwise projecting the given edges to plan.
 * The two-point GetPath wraps the curves in CurveSegment and splits the loop at the start and end
 * points. It then chains segments outward from the start until each chain reaches the end, and
 * keeps the chain that passes nearest the mid reference point. CurveSegment keeps its endpoints
 * even without a curve, so zero-length pieces from splitting at a vertex still link the chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Landscape.Curb
{
    class PathBetweenPointsService
    {
        private readonly Document doc;
        public PathBetweenPointsService(Document document)
        {
            doc = document;
        }

        /// <summary>
        /// Returns the whole boundary found for the reference, untrimmed.
        /// </summary>
        public CurveLoop GetPath(Element elem, Reference reference, List<Edge> edgeLoop, bool isTryFindSketch = false)
        {
            var curveLoop = GetCurveLoopFromElement(elem, reference, edgeLoop, isTryFindSketch);
            return curveLoop.ToCurveLoop();
        }

        //This function will return list of curve that start from and end by specific points
        public CurveLoop GetPath(Element elem, Reference startReference, XYZ startPoint, Reference endReference, XYZ endPoint, 
            Reference midReference, List<Edge> edgeLoop, bool isTryFindSketch = false)
        {
            var curveLoop = GetCurveLoopFromElement(elem, startReference, edgeLoop, isTryFindSketch)
                ?.Select(x => new CurveSegment(x))
                .ToList();
            
            if (curveLoop?.Any() != true)
            {
                throw new Exception("Can not find any curve");
            }
            
            //Normalize z points
            double z = curveLoop.First().Curve.GetEndPoint(0).Z;
            // All three points are moved to the loop's elevation so distance and IsAlmostEqualTo
            // tests compare positions within the plane of the curves.
            startPoint = startPoint.ChangeElevation(z);
            endPoint = endPoint.ChangeElevation(z);
            var midPoint = midReference.GlobalPoint.ChangeElevation(z);
            
            //Find the start point
            int index = curveLoop.MinIndex(x => x.Curve.Distance(startPoint));
            if (index < 0)
            {
                throw new Exception("Start point is not on the boundary loop");
            }
            
            // The segment nearest the start point is split; both returned pieces begin at the
            // split location, one running back along the first half and one forward along the
            // second half.
            curveLoop[index].Split(startPoint, out var curveSegment1, out var curveSegment2);
            // The split location replaces the picked point so later IsAlmostEqualTo matches use
            // the coordinate the curve pieces actually share.
            startPoint = curveSegment1.StartPoint;
            curveLoop.RemoveAt(index);
            curveLoop.Add(curveSegment1);
            curveLoop.Add(curveSegment2);

            //Find the end point
            index = curveLoop.MinIndex(x => x.Curve?.Distance(endPoint) ?? double.MaxValue);
            // Point-only segments have no Curve and rank as double.MaxValue, so the end point
            // snaps to a real curve whenever one exists.
            if (index < 0)
            {
                throw new Exception("End point is not on the boundary loop");
            }
            
            curveLoop[index].Split(endPoint, out curveSegment1, out curveSegment2);
            // After the split, both pieces start at the end point's split location.
            endPoint = curveSegment1.StartPoint;
            curveLoop.RemoveAt(index);
            
            //split boundary loop into 2 segment
            curveSegment1.Reverse();
            // Reversing both end pieces makes each one finish at endPoint, so a chain walking from
            // the start can reach the end around either side of the loop. Reverse does nothing to
            // a point-only piece.
            curveSegment2.Reverse();
            curveLoop.Add(curveSegment1);
            curveLoop.Add(curveSegment2);
            
            // Collect the segments that begin at the start point
            var startCurves = new List<CurveSegment>();
            // Walking backwards keeps RemoveAt from skipping items. The matches are typically the
            // two pieces of the start split, one for each direction around the loop.
            for (int i = curveLoop.Count - 1; i >= 0; i--)
            {
                if (startPoint.IsAlmostEqualTo(curveLoop[i].StartPoint, 1e-07))
                {
                    startCurves.Add(curveLoop[i]);
                    curveLoop.RemoveAt(i);
                }
            }

            //Combine result list
            var result = new List<List<CurveSegment>> ();
            
            // Combine straight lines that come from the same point into a single curve.
            foreach (var curveSegment in startCurves)
            {
                var path = new List<CurveSegment> { curveSegment };
                // Each start segment grows a chain by repeatedly finding a remaining segment that
                // touches the chain's current end point.
                var point = curveSegment.EndPoint;

                // This code will assemble every other segment together
                for (int i = 0; i < curveLoop.Count; i++)
                {
                    // A chain stops as soon as its open end reaches the end point, leaving the
                    // other side's segments for the other chain.
                    if (point.IsAlmostEqualTo(endPoint, 1e-07))
                    {
                        break;
                    }

                    if (point.IsAlmostEqualTo(curveLoop[i].StartPoint, 1e-07))
                    {
                        point = curveLoop[i].EndPoint;
                        path.Add(curveLoop[i]);
                        curveLoop.RemoveAt(i);
                        // Setting i to -1 restarts the scan at index 0 after the loop increment,
                        // because removing a segment changes the list and an earlier segment may
                        // now connect. For segments A→B, C→D and B→C stored in that order, the
                        // chain from A takes A→B, then rescans and finds B→C, then rescans and
                        // finds C→D.
                        i = -1;
                        continue;
                    }

                    if (point.IsAlmostEqualTo(curveLoop[i].EndPoint, 1e-07))
                    {
                        // A segment touching the chain by its end point is flipped so that the
                        // chain keeps running in one direction.
                        curveLoop[i].Reverse();
                        point = curveLoop[i].EndPoint;
                        path.Add(curveLoop[i]);
                        curveLoop.RemoveAt(i);
                        i = -1;
                        continue;
                    }
                }
                // A chain is kept even if it ran out of segments before reaching the end point.
                result.Add(path);
            }
            
            // Choose the best path from assembled curve. 
            //The best path is the path that nearest the midpoint of two points.
            var bestPath = result.MinItem(path =>
                path.Min(segment => segment.Curve?.Distance(midPoint) ?? double.MaxValue));
            
            //Finalize the output
            CurveLoop resultCurveLoop = new CurveLoop();
            // Point-only segments have no curve and are skipped, so a zero-length piece from
            // splitting exactly at a vertex adds nothing to the result.
            foreach (var x in bestPath)
            {
                if (x.Curve != null)
                {
                    resultCurveLoop.Append(x.Curve);
                }
            }
            
            return resultCurveLoop;
        }
        
        /// <summary>
        /// Returns the boundary as a flat list of curves. The sketch lookup is tried first when
        /// requested, and the projected edges are used whenever that lookup gives no match.
        /// </summary>
        private List<Curve> GetCurveLoopFromElement(Element elem, Reference reference, List<Edge> edgeLoop, bool isTryFindSketch)
        {
            if (isTryFindSketch)
            {
                var curveLoops = elem switch
                {
                    Floor floor => floor.GetBoundaryCurves().GroupConnectedCurves(),
                    FootPrintRoof roof => roof.GetBoundaryCurves().GroupConnectedCurves(),
                    _ => null
                };

                if (curveLoops?.Count > 0)
                {
                    // The picked point is dropped to the sketch elevation, and the first connected
                    // group with a curve within 0.0001 of it is taken as the loop containing the
                    // pick.
                    var point = reference.GlobalPoint.ChangeElevation(curveLoops.First().First().GetEndPoint(0).Z);
                    foreach (var item in curveLoops)
                    {
                        if (item.Any(x => x.Distance(point) < 0.0001))
                        {
                            return item;
                        }
                    }
                }
            }
            
            // Projecting an edge to plan may give several curves or none, so null results and null
            // curves are filtered out before flattening.
            return edgeLoop
                .Select(x => x.AsCurve().ProjectToPlan())
                .Where(x => x != null)
                .SelectMany(x => x)
                .Where(x => x != null)
                .ToList();
        }
        
        /// <summary>
        /// A curve together with its start and end points, or a bare point with no curve, so that a
        /// split at a vertex can still be represented in a chain.
        /// </summary>
        private class CurveSegment
        {
            private Curve _curve;
            public XYZ StartPoint { get; private set; }
            public XYZ EndPoint { get; private set; }
            public Curve Curve
            {
                get => _curve;
                // Endpoints are refreshed only for a non-null curve, so a point-only segment keeps
                // the point from its constructor.
                private set
                {
                    _curve = value;
                    if (value != null)
                    {
                        StartPoint = value.GetEndPoint(0);
                        EndPoint = value.GetEndPoint(1);
                    }
                }
            }

            public CurveSegment(Curve curve)
            {
                Curve = curve;
            }

            public CurveSegment(XYZ point)
            {
                StartPoint = point;
                EndPoint = point;
            }

            /// <summary>
            /// Swapping the points first and then reassigning Curve leaves the endpoints consistent
            /// with the reversed curve. A point-only segment is left untouched.
            /// </summary>
            public void Reverse()
            {
                if (Curve != null)
                {
                    var temp = StartPoint;
                    StartPoint = EndPoint;
                    EndPoint = temp;
                    Curve = Curve.CreateReversed();
                }
            }

            /// <summary>
            /// Both output segments start at the split point: the first half is reversed to begin
            /// there. If the split falls at the curve's start, curve1 is null and the first output
            /// becomes a point at curve2's start. If it falls at the end, the second output becomes
            /// a point at curve1's end.
            /// </summary>
            public void Split(XYZ pointOnCurve, out CurveSegment curveSegment1, out CurveSegment curveSegment2)
            {
                Curve.Split(pointOnCurve, out var curve1, out var curve2);
                curveSegment1 = curve1 == null
                    ? new CurveSegment(curve2.GetEndPoint(0))
                    : new CurveSegment(curve1.CreateReversed());
                curveSegment2 = curve2 == null
                    ? new CurveSegment(curve1.GetEndPoint(1))
                    : new CurveSegment(curve2);
            }
        }
    }
}
