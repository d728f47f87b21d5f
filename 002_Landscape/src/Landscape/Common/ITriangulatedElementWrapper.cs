/*
 * Wraps a Revit element, possibly from a linked model, and exposes its thickness, boundary curves,
 * edges and transform, along with vertical projection of seed points onto it and adding points.
 */
namespace Landscape.Common;

using Autodesk.Revit.DB;

using System;
using System.Collections.Generic;

public interface ITriangulatedElementWrapper
{
    double Thickness { get; }

    List<CurveArray> BoundaryCurves { get; }
    List<Tuple<XYZ, XYZ>> Edges { get; }
    Element BaseElement { get; }
    Transform Transform { get; }
    RevitLinkInstance LinkInstance { get; }

    XYZ[] GetVerticalProjectionToElement(IList<XYZ> seedPoints, IEnumerable<double> tolerances = null);

    void AddPoints(IList<XYZ> points);
}
