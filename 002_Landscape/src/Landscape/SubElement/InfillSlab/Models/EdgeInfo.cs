/*
 * Wraps one Revit edge with its curve, moved by an optional transform, and caches the curve's
 * endpoints. It lazily computes a plan projection of the curve and the edge's stable reference
 * string. ReverseCurve flips the curve and swaps the endpoints together, so the two stay
 * consistent. RegenerateCurve2Ds recomputes the projection from the current curve and overwrites
 * the cache on every call.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace Landscape.SubElement.InfillSlab.Models;

internal class EdgeInfo
{
    private string stableRepresentation;
    private List<Curve> _Curve2Ds;
    public Document ActiveDoc { get; }
    public Transform Transform { get; }
    public Edge Edge { get; private set; }
    public Curve Curve { get; private set; }
    public XYZ StartPoint { get; private set; }
    public XYZ EndPoint { get; private set; }
    public List<Curve> Curve2Ds => _Curve2Ds ?? (_Curve2Ds = RegenerateCurve2Ds());
    /// <summary>
    /// Computed once from the edge's own reference, not the transformed curve, so it names the edge
    /// in its source document.
    /// </summary>
    public string StableRepresentation => stableRepresentation ?? (stableRepresentation = Edge.Reference.ConvertToStableRepresentation(ActiveDoc));
    public EdgeInfo(Document activeDoc, Transform transform, Edge edge)
    {
        ActiveDoc = activeDoc;
        Transform = transform;
        Edge = edge;

        Curve = Edge.AsCurve();
        // An identity transform would only copy the curve, so it is skipped; StartPoint and
        // EndPoint are then taken from whichever curve results.
        if (Transform != null && Transform != Transform.Identity)
        {
            Curve = Curve.CreateTransformed(Transform);
        }

        StartPoint = Curve.GetEndPoint(0);
        EndPoint = Curve.GetEndPoint(1);
    }
    public void ReverseCurve()
    {
        Curve = Curve.CreateReversed();
        var temp = StartPoint;
        StartPoint = EndPoint;
        EndPoint = temp;
    }

    public List<Curve> RegenerateCurve2Ds()
    {
        // A null result becomes an exception instead of an empty list, so callers never receive a
        // null cache.
        var tmpCurve2Ds = CurveProjection.ProjectToPlan(Curve, 0, 0.04, false);
        if (tmpCurve2Ds == null)
            throw new Exception("Can not get 2D representation of the Edge");

        _Curve2Ds = tmpCurve2Ds;
        return _Curve2Ds;
    }
}
