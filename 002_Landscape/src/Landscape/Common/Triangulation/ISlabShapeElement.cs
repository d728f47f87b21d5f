namespace Landscape.Common.Triangulation;

using Autodesk.Revit.DB;
using DA.Common.Services;

using System.Collections.Generic;

/// <summary>
/// Slab wrapper that exposes boundaries, thickness and shape editing for triangulation.
/// </summary>
internal interface ISlabShapeElement
{
    BoundingBoxXYZ BoundingBox { get; }

    /// <summary>
    /// Loop cong để xác định cao độ hữu hiệu
    /// </summary>
    List<List<Curve>> BoundaryCurves2D { get; }

    /// <summary>
    /// Bounding box của các <b>Curve</b>
    /// </summary>
    MemoryCache<Curve, BoundingBoxUV> CurveBoundingBoxCache { get; }

    List<List<XYZ>> TessellatedBoundaries2D { get; }

    Element BaseElement { get; }

    /// <summary>
    /// Chiều dày SlabShape
    /// </summary>
    double Thickness { get; }

    double BaseOffsetElevation { get; }

    /// <summary>
    /// Revit's SlabShapeEditor adds and moves points and creases on the slab's top face.
    /// </summary>
    SlabShapeEditor SlabShapeEditor { get; }

    string GetBaseElementName();
}
