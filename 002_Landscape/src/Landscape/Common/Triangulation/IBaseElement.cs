/*
 * Describes an element for triangulation: its thickness, mesh info, the element with its transform
 * and link instance, and vertical projection of seed points onto it, with optional tolerances.
 */
namespace Landscape.Common.Triangulation;

using Autodesk.Revit.DB;

using System.Collections.Generic;

internal interface IBaseElement
{
    /// <summary>
    /// Chiều dày element
    /// </summary>
    double Thickness { get; }

    MeshInfo MeshInfo { get; }

    Element BaseElement { get; }

    Transform Transform { get; }

    RevitLinkInstance LinkInstance { get; }

    XYZ[] GetVerticalProjectionToElement(IList<XYZ> seedPoints, IEnumerable<double> tolerances = null);
}
