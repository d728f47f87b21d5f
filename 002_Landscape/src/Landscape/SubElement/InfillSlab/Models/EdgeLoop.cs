/*
 * Grows a chain of EdgeInfo from one seed edge by attaching edges at either open end within 0.001.
 * Each attached edge is reversed where needed so the chain runs start to end in list order.
 * IsClosed reports when the chain's ends have met. The 2D loop is built lazily from each edge's
 * projected curves, in chain order.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.SubElement.InfillSlab.Models;

internal class EdgeLoop
{
    private CurveLoop _CurveLoop2D;
    public List<EdgeInfo> EdgeInfos { get; private set; }
    public XYZ StartPoint { get; private set; }
    public XYZ EndPoint { get; private set; }
    public CurveLoop CurveLoop2D => _CurveLoop2D ?? (_CurveLoop2D = ReGenerateCurveLoop());
    private const double pointTolerance = 0.001;
    public EdgeLoop(EdgeInfo edgeInfo)
    {
        EdgeInfos = new List<EdgeInfo> { edgeInfo };
        StartPoint = edgeInfo.StartPoint;
        EndPoint = edgeInfo.EndPoint;
    }

    /// <summary>
    /// Uses Revit's default comparison tolerance rather than pointTolerance.
    /// </summary>
    public bool IsClosed() => EndPoint.IsAlmostEqualTo(StartPoint);

    /// <summary>
    /// Tries the four end matches in order and uses the first hit, so an edge touching both ends is
    /// attached at the start. Example: the loop starts at A and the new edge runs A→B. It is
    /// reversed to B→A and inserted first, and the loop start becomes B.
    /// </summary>
    public bool TryConnect(EdgeInfo edgeInfo)
    {
        //connect to start
        if (StartPoint.IsEqual(edgeInfo.StartPoint, pointTolerance))
        {
            edgeInfo.ReverseCurve();
            EdgeInfos.Insert(0, edgeInfo);
            StartPoint = edgeInfo.StartPoint;
            return true;
        }

        if (StartPoint.IsEqual(edgeInfo.EndPoint, pointTolerance))
        {
            EdgeInfos.Insert(0, edgeInfo);
            StartPoint = edgeInfo.StartPoint;
            return true;
        }

        //connect to end
        if (EndPoint.IsEqual(edgeInfo.StartPoint, pointTolerance))
        {
            EdgeInfos.Add(edgeInfo);
            EndPoint = edgeInfo.EndPoint;
            return true;
        }

        if (EndPoint.IsEqual(edgeInfo.EndPoint, pointTolerance))
        {
            edgeInfo.ReverseCurve();
            EdgeInfos.Add(edgeInfo);
            EndPoint = edgeInfo.EndPoint;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reprojects every edge before flattening, so reversals made by TryConnect are reflected.
    /// CurveLoop.Create needs the curves contiguous in this order.
    /// </summary>
    public CurveLoop ReGenerateCurveLoop()
    {
        var curves = (from x in EdgeInfos
                      from y in x.RegenerateCurve2Ds()
                      select y).ToArray();
        _CurveLoop2D = CurveLoop.Create(curves);
        return _CurveLoop2D;
    }
}
