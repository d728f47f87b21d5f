/*
 * Wraps a toposolid, floor or footprint roof in one shape, so triangulation code can read its
 * thickness, base elevation, slab shape editor, bounding box and sketch boundaries without knowing
 * the element type. Each constructor fills the same members from that element's own API and defers
 * the boundary work to two Lazy values: the first reads the sketch profile, and the second
 * tessellates those curves. Tessellation goes through a per-curve cache that also feeds the
 * per-curve UV bounding-box cache, so both come from the same tessellation of each curve.
 */
using Autodesk.Revit.DB;

using DA.Common.Services;
using ZENBERA.Revit.Extensions;

namespace Landscape.Common.Triangulation;

internal class SlabShapeElement : ISlabShapeElement
{
    public Element BaseElement { get; }
    public double Thickness { get; }

    public SlabShapeEditor SlabShapeEditor { get; }
    public BoundingBoxXYZ BoundingBox { get; }

    /// <summary>
    /// Reading TessellatedBoundaries2D also forces this value, because its factory reads
    /// BoundaryCurves2D.
    /// </summary>
    public Lazy<List<List<Curve>>> lazyBoundaryCurves2D;
    public Lazy<List<List<XYZ>>> lazyTessellatedBoundaries2D;
    public List<List<Curve>> BoundaryCurves2D => lazyBoundaryCurves2D.Value;
    public List<List<XYZ>> TessellatedBoundaries2D => lazyTessellatedBoundaries2D.Value;
    private MemoryCache<Curve, IList<XYZ>> tessellatedCurvesCache;
    public MemoryCache<Curve, BoundingBoxUV> CurveBoundingBoxCache { get; private set; }

    public double BaseOffsetElevation { get; private set; }

    public SlabShapeElement(Toposolid toposolid)
    {
        BaseElement = toposolid;
        Thickness = toposolid.GetToposolidType().GetThickness();
        // Adds the toposolid's height-above-level parameter to the level's project elevation;
        // floors and roofs use their offset instead. Example: a level at 10 with a height of 0.5
        // gives 10.5.
        BaseOffsetElevation = (toposolid.Document.GetElement(toposolid.LevelId) as Level).ProjectElevation + toposolid.get_Parameter(BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM).AsDouble();
        SlabShapeEditor = toposolid.GetSlabShapeEditor();
        // Passing null requests the element's model bounding box rather than one tied to a view.
        BoundingBox = toposolid.get_BoundingBox(null);
        lazyBoundaryCurves2D = new Lazy<List<List<Curve>>>(() =>
        {
            return GetBoundaryCurves2D(toposolid);
        });
        lazyTessellatedBoundaries2D = new Lazy<List<List<XYZ>>>(() =>
        {
            return GetTesellatedBoundaries2D(BoundaryCurves2D);
        });
        // Each constructor must make this call, because the Lazy factories and
        // CurveBoundingBoxCache read tessellatedCurvesCache, which exists only after it runs.
        SetupCache();
    }

    public SlabShapeElement(Floor floor)
    {
        BaseElement = floor;
        Thickness = floor.FloorType.GetThickness();
        BaseOffsetElevation = (floor.Document.GetElement(floor.LevelId) as Level).ProjectElevation + floor.GetOffset();
        SlabShapeEditor = floor.GetSlabShapeEditor();
        BoundingBox = floor.get_BoundingBox(null);
        lazyBoundaryCurves2D = new Lazy<List<List<Curve>>>(() =>
        {
            return GetBoundaryCurves2D(floor);
        });
        lazyTessellatedBoundaries2D = new Lazy<List<List<XYZ>>>(() =>
        {
            return GetTesellatedBoundaries2D(BoundaryCurves2D);
        });
        SetupCache();
    }

    public SlabShapeElement(FootPrintRoof roof)
    {
        BaseElement = roof;
        Thickness = roof.RoofType.GetThickness();
        BaseOffsetElevation = (roof.Document.GetElement(roof.LevelId) as Level).ProjectElevation + roof.GetOffset();
        SlabShapeEditor = roof.GetSlabShapeEditor();
        BoundingBox = roof.get_BoundingBox(null);
        lazyBoundaryCurves2D = new Lazy<List<List<Curve>>>(() =>
        {
            return GetBoundaryCurves2D(roof);
        });
        lazyTessellatedBoundaries2D = new Lazy<List<List<XYZ>>>(() =>
        {
            return GetTesellatedBoundaries2D(BoundaryCurves2D);
        });
        SetupCache();
    }

    private void SetupCache()
    {
        tessellatedCurvesCache = new MemoryCache<Curve, IList<XYZ>>((c) =>
        {
            return c.Tessellate();
        });

        CurveBoundingBoxCache = new MemoryCache<Curve, BoundingBoxUV>((c) =>
        {
            // The box is computed from the tessellated points, so it encloses those sample points
            // rather than the exact curve.
            return BoundingBoxUVFromPoints(tessellatedCurvesCache.Get(c));
        });
    }

    private List<List<Curve>> GetBoundaryCurves2D(Element element)
    {
        // Only the first sketch is used. An element with no sketch throws here instead of yielding
        // empty boundaries.
        var boundarySketch = GeometryUtil.GetSketch(element)?.FirstOrDefault();
        if (boundarySketch is null)
            throw new Exception("Can not get boundary sketch");

        // Each CurveArray in the profile becomes one loop, and every curve in it is passed through
        // ChangeCurveElevation.
        return boundarySketch.Profile.Cast<CurveArray>()
                             .Select(x => x.Cast<Curve>()
                                           .Select(c => c.ChangeCurveElevation())
                                           .ToList())
                             .ToList();
    }

    private List<List<XYZ>> GetTesellatedBoundaries2D(List<List<Curve>> boundaries)
    {
        return boundaries.Select(bdr =>
        {
            // For curves joined end to start, skipping each curve's first point drops the point it
            // shares with the previous curve's end. Example: a square of four lines, each
            // tessellated to two points, gives P1, P2, P3, P0, and appending P1 closes the ring
            // with five points. An empty loop stays empty.
            var points = bdr.SelectMany(c => tessellatedCurvesCache.Get(c).Skip(1)).ToList();
            if (points.Any()) // left main point - right main point - points from curve 1 - right main point - leftmain point - points from curve 2 - left main point (actual right main point) - ..... - left main point - right main point - points from curve n - leftmain point (actual right main point) - points from curve n-1. Duplicate point will be in effect if we do not skip 1 above.
                points.Add(points[0]); // last point is not closed with main point, so we do it manually
            return points;
        }).ToList();
    }

    /// <summary>
    /// Builds a 3D box from the per-axis minimum and maximum of the points. With no points the
    /// extremes stay at MaxValue and MinValue, giving an inverted box.
    /// </summary>
    private BoundingBoxXYZ BoundingBoxFromPoints(IEnumerable<XYZ> points)
    {
        var minX = double.MaxValue; var minY = double.MaxValue; var minZ = double.MaxValue;
        var maxX = double.MinValue; var maxY = double.MinValue; var maxZ = double.MinValue;
        foreach (var point in points)
        {
            if (point.X < minX)
                minX = point.X;

            if (point.Y < minY)
                minY = point.Y;

            if (point.Z < minZ)
                minZ = point.Z;

            if (point.X > maxX)
                maxX = point.X;

            if (point.Y > maxY)
                maxY = point.Y;

            if (point.Z > maxZ)
                maxZ = point.Z;
        }

        return new XYZ(minX, minY, minZ).CreateBoundingBox(new XYZ(maxX, maxY, maxZ));
    }

    /// <summary>
    /// Only X and Y reach the result, as U and V. With no points the box is inverted, as in
    /// BoundingBoxFromPoints.
    /// </summary>
    private BoundingBoxUV BoundingBoxUVFromPoints(IEnumerable<XYZ> points)
    {
        var minX = double.MaxValue; var minY = double.MaxValue; var minZ = double.MaxValue;
        var maxX = double.MinValue; var maxY = double.MinValue; var maxZ = double.MinValue;
        foreach (var point in points)
        {
            if (point.X < minX)
                minX = point.X;

            if (point.Y < minY)
                minY = point.Y;

            if (point.Z < minZ)
                minZ = point.Z;

            if (point.X > maxX)
                maxX = point.X;

            if (point.Y > maxY)
                maxY = point.Y;

            if (point.Z > maxZ)
                maxZ = point.Z;
        }

        return new BoundingBoxUV(minX, minY, maxX, maxY);
    }
    /// <summary>
    /// Maps the wrapped element's type to a fixed label and throws NotSupportedException for any
    /// other type.
    /// </summary>
    public string GetBaseElementName()
    {
        if (BaseElement is FootPrintRoof)
            return "Roof";
        if (BaseElement is Floor)
            return "Floor";
        if (BaseElement is Toposolid)
            return "Toposolid";

        throw new NotSupportedException(BaseElement?.GetType() + " is not supported");
    }
}
