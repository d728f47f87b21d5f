/*
 * Joins open PolyCurves into closed loops by a depth-first search over shared endpoints.
 * FindClosedPolyCurves takes pieces in list order as seeds. PathInfo tracks the two free ends of
 * the growing chain, and each PolycurveInfo's IsSelected flag marks the pieces currently in it.
 * Backtracking restores the ends from a cache kept per piece. When a chain closes, its pieces are
 * joined onto the seed PolyCurve and taken out of the pool. A seed that closes nothing is dropped,
 * and exceptions are logged as warnings rather than thrown.
 */
using Autodesk.Revit.DB;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.CAD.FloorFrmCAD.Services
{
    internal class ClosedPolycurveFinder
    {
        /// <summary>
        /// ExtractClosedPolyCurve returns the seed PolyCurve object itself after calling
        /// TryAddPolyCurve on it.
        /// </summary>
        class PathInfo
        {
            public PathInfo(PolyCurve polycurve)
            {
                PolyCurve = polycurve;
                StartPoint = PolyCurve.StartPoint;
                EndPoint = PolyCurve.EndPoint;
            }
            public PolyCurve PolyCurve { get; set; }

            public XYZ StartPoint { get; set; }
            public XYZ EndPoint { get; set; }

            public bool IsClosed => StartPoint.IsAlmostEqualTo(EndPoint);

            /// <summary>
            /// Holds the chain ends as they were before each piece was added, so Remove can undo
            /// that one step.
            /// </summary>
            Dictionary<PolycurveInfo, (XYZ startPoint, XYZ endPoint)> cachedEndPoints = new();
            public List<PolycurveInfo> Path { get; } = new List<PolycurveInfo>();

            /// <summary>
            /// Endpoints are tested in a fixed order: start to start, start to end, end to start,
            /// end to end. The first match moves that free end to the piece's far end. For example,
            /// chain (0,0)→(1,0) with piece (1,0)→(1,1) matches end to start, and the end becomes
            /// (1,1). An already selected piece is rejected.
            /// </summary>
            public bool TryAdd(PolycurveInfo polycurveInfo)
            {
                if (polycurveInfo.IsSelected)
                    return false;

                bool isSuccess = false;
                var pc = polycurveInfo.PolyCurve;
                if (StartPoint.IsAlmostEqualTo(pc.StartPoint))
                {
                    isSuccess = true;
                    cachedEndPoints.Add(polycurveInfo, (StartPoint, EndPoint));
                    StartPoint = pc.EndPoint;
                }
                else if (StartPoint.IsAlmostEqualTo(pc.EndPoint))
                {
                    isSuccess = true;
                    cachedEndPoints.Add(polycurveInfo, (StartPoint, EndPoint));
                    StartPoint = pc.StartPoint;
                }
                else if (EndPoint.IsAlmostEqualTo(pc.StartPoint))
                {
                    isSuccess = true;
                    cachedEndPoints.Add(polycurveInfo, (StartPoint, EndPoint));
                    EndPoint = pc.EndPoint;
                }
                else if (EndPoint.IsAlmostEqualTo(pc.EndPoint))
                {
                    isSuccess = true;
                    cachedEndPoints.Add(polycurveInfo, (StartPoint, EndPoint));
                    EndPoint = pc.StartPoint;
                }

                if (isSuccess)
                {
                    polycurveInfo.IsSelected = true;
                    Path.Add(polycurveInfo);
                }
                return isSuccess;
            }

            /// <summary>
            /// Restores the ends cached for this piece, so it must be the most recently added one,
            /// which is how FindClosedPath calls it.
            /// </summary>
            public void Remove(PolycurveInfo polycurveInfo)
            {
                (XYZ startPoint, XYZ endPoint) = cachedEndPoints[polycurveInfo];
                (StartPoint, EndPoint) = (startPoint, endPoint);
                cachedEndPoints.Remove(polycurveInfo);

                Path.Remove(polycurveInfo);
                polycurveInfo.IsSelected = false;
            }

            /// <summary>
            /// 파라미터에 있는 curveInfos에서 closed PolyCurve를 찾아서 제거합니다.
            /// </summary>
            public PolyCurve ExtractClosedPolyCurve(List<PolycurveInfo> curveInfos)
            {
                if (!IsClosed)
                    throw new Exception("The polycurve is not closed");

                // 닫힌 패스의 정보를 미리 캡처
                List<PolycurveInfo> curvesForJoin = Path.ToList();

                // Pieces are joined in the order they were added. Each is removed from the pool
                // first, so later seeds never reuse it, even if a join then throws.
                foreach (var info in curvesForJoin)
                {
                    curveInfos.Remove(info);
                    if (!PolyCurve.TryAddPolyCurve(info.PolyCurve))
                        throw new Exception("Can not join polycurve path");
                }

                return PolyCurve;
            }
        }

        class PolycurveInfo
        {
            public PolyCurve PolyCurve { get; set; }

            public bool IsSelected { get; set; }

            public int Index { get; set; }
        }

        internal static List<PolyCurve> FindClosedPolyCurves(IEnumerable<PolyCurve> pcs)
        {
            var list_PolyCurves = new List<PolyCurve>();
            // Each input piece gets its own PolycurveInfo, so selection flags do not leak between
            // calls.
            var polycurveInfos = pcs.Select(x => new PolycurveInfo { PolyCurve = x }).ToList();

            while (polycurveInfos.Count > 0)
            {
                var pathInfo = new PathInfo(polycurveInfos[0].PolyCurve);
                // The seed leaves the pool before searching, so it is never offered to itself.
                polycurveInfos.RemoveAt(0);

                try
                {
                    // A seed that is closed already, such as a split circle, is taken without a
                    // search.
                    if (pathInfo.IsClosed || FindClosedPath(pathInfo, polycurveInfos))
                    {
                        list_PolyCurves.Add(pathInfo.ExtractClosedPolyCurve(polycurveInfos));
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Logger?.Warning(ex, "Failed to find closed path");
                }
            }

            return list_PolyCurves;
        }

        static bool FindClosedPath(PathInfo path, List<PolycurveInfo> curveInfos)
        {
            if (path.IsClosed)
                return true;

            if (curveInfos.Count == 0)
                return false;

            // Tries every unselected piece in pool order. On success it recurses, and on a dead
            // end it removes the piece and tries the next one, so the first closing chain found
            // wins. An exception for one candidate is logged, and the search moves on.
            foreach (var info in curveInfos.Where(x => x.IsSelected == false))
            {
                try
                {
                    if (path.TryAdd(info))
                    {
                        if (FindClosedPath(path, curveInfos))
                        {
                            return true;
                        }

                        path.Remove(info);
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Logger?.Warning(ex, "Failed to find closed path");
                }
            }


            return false;
        }
    }
}
