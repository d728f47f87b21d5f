/*
 * Edits the slab shape of a floor or footprint roof through one type. It exposes the host's
 * thickness, offset, level and cached boundary curves, and adds shape points and split lines.
 * AddLines is the main path. Each input segment is skipped unless its box meets the element's box
 * in plan. Existing vertices on the segment are re-added at the segment's slope.
 * FindXYEdgeIntersection finds where the segment crosses the boundary. Every crossing and both
 * ends go through AddPoint, which snaps to nearby boundary curves or vertices. Consecutive
 * vertices along the segment are then joined by split lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DA.WPF;

namespace Landscape;

public class SlabShapeWrapper
{
    /// <summary>
    /// Plan tolerance in Revit internal units (feet) for treating two XY points as the same and for
    /// treating a vertex as lying on a segment.
    /// </summary>
    private const double epsilon = 0.00001;
    /// <summary>
    /// Segments shorter than this in plan are not drawn as lines; only one of their end points is
    /// added.
    /// </summary>
    private const double shortCurve = 0.003;
    /// <summary>
    /// Lazily filled cache behind BoundaryCurves.
    /// </summary>
    private List<Curve> _BoundaryCurves;

    /// <summary>
    /// Only checks that an editor was obtained; the Floor constructor given null leaves it null.
    /// </summary>
    public bool IsValidObject => SlabShapeEditor != null;

    public SlabShapeEditor SlabShapeEditor { get; private set; }
    public Element BaseElement { get; private set; }
    public bool IsFloor { get; private set; }

    /// <summary>
    /// Falls back to 0 when BaseElement is not of the type IsFloor implies.
    /// </summary>
    public double DefaultThickness
    {
        get
        {
            if (IsFloor)
                return BaseElement is Floor floor ? floor.FloorType.GetThickness() : 0;
            return BaseElement is FootPrintRoof roof ? roof.RoofType.GetThickness() : 0;
        }
    }

    public double Offset
    {
        get
        {
            if (IsFloor)
                return BaseElement is Floor floor ? floor.GetOffset() : 0;
            return BaseElement is FootPrintRoof roof ? roof.GetOffset() : 0;
        }
    }


    public ElementId LevelId
    {
        get
        {
            if (IsFloor)
                return BaseElement is Floor floor ? floor.GetLevel() : ElementId.InvalidElementId;
            return BaseElement is FootPrintRoof roof ? roof.GetLevel() : ElementId.InvalidElementId;
        }
    }

    /// <summary>
    /// Read once and cached, so later changes to the element's outline are not seen. A null result
    /// is not cached and is retried on the next read.
    /// </summary>
    public List<Curve> BoundaryCurves
    {
        get
        {
            if (_BoundaryCurves == null)
                if (IsFloor)
                    _BoundaryCurves = BaseElement is Floor floor ? floor.GetBoundaryCurves() : null;
                else
                    _BoundaryCurves = BaseElement is FootPrintRoof roof ? roof.GetBoundaryCurves() : null;

            return _BoundaryCurves;
        }
    }

    /// <summary>
    /// Accepts a Floor, or a FootPrintRoof that is not an ExtrusionRoof; anything else throws.
    /// </summary>
    public SlabShapeWrapper(Element element)
    {
        if (element is Floor floor)
        {
            BaseElement = element;
            SlabShapeEditor = floor.GetSlabShapeEditor();
            IsFloor = true;
        }
        else if (element is FootPrintRoof roof && !(element is ExtrusionRoof))
        {
            BaseElement = element;
            SlabShapeEditor = roof.GetSlabShapeEditor();
        }
        else
        {
            throw new ArgumentException($"{element} is not valid. Floor or FootPrintRoof is expected");
        }
    }

    /// <summary>
    /// fl may be null, in which case the editor is null and IsValidObject is false.
    /// </summary>
    public SlabShapeWrapper(Floor fl)
    {
        BaseElement = fl;
        SlabShapeEditor = fl?.GetSlabShapeEditor();
        IsFloor = true;
    }

    public SlabShapeWrapper(FootPrintRoof roof)
    {
        BaseElement = roof;
        SlabShapeEditor = roof.GetSlabShapeEditor();
    }

    /// <summary>
    /// Adds a shape point, first snapping it in plan to the nearest boundary curve or existing
    /// vertex within snapTolerence while keeping the point's own Z. Example with tolerance 0.025:
    /// an edge 0.01 away and a vertex 0.02 away gives the projection onto the edge; a vertex 0.005
    /// away beats the edge and is used instead.
    /// </summary>
    public SlabShapeVertex AddPoint(XYZ point, double snapTolerence = 0.025)
    {
        // goal is the point moved to the boundary's elevation, so curve distances measure the
        // offset in plan; this needs at least one boundary curve.
        var goal = point.ChangeElevation(BoundaryCurves.First().GetEndPoint(0).Z);
        var closest = (Distance: double.MaxValue, Point: (XYZ)null, Curve: (Curve)null,
            SlabShapeVertex: (SlabShapeVertex)null);
        foreach (var curve in BoundaryCurves)
        {
            var dis = curve.Distance(goal);
            if (closest.Distance > dis)
            {
                closest.Distance = dis;
                closest.Curve = curve;
            }
        }

        // Only vertices inside a box around the point, grown by twice the tolerance, are compared.
        var bb = XYZExtensions.CreateBoundingBox(point, point).AddOffset(2 * snapTolerence);
        foreach (SlabShapeVertex vertex in SlabShapeEditor.SlabShapeVertices)
            if (bb.IsPoint2DInside(vertex.Position))
            {
                var dis = vertex.Position.ChangeElevation(goal.Z).DistanceTo(goal);
                if (closest.Distance > dis)
                {
                    closest.Distance = dis;
                    closest.SlabShapeVertex = vertex;
                }
            }

        // Beyond the tolerance the point is added exactly as given.
        if (closest.Distance <= snapTolerence)
        {
            if (closest.SlabShapeVertex == null)
                point = closest.Curve.Project(goal).XYZPoint.ChangeElevation(point.Z);
            else
                point = closest.SlabShapeVertex.Position.ChangeElevation(point.Z);
        }

        // Callers treat a null result as a failed add.
        return SlabShapeEditor.AddPoint(point);
    }

    /// <summary>
    /// Returns false only when there are no boundary curves; otherwise true, even if every segment
    /// was skipped or failed. isOnlyAddWhenIntersectBoundary drops segments that cross no boundary
    /// curve. isAddSplitLine controls whether the added vertices are joined.
    /// </summary>
    public bool AddLines(IEnumerable<Tuple<XYZ, XYZ>> lines, bool isOnlyAddWhenIntersectBoundary = false,
        bool isAddSplitLine = true, ProgressInformation progress = null)
    {
        var goal = BaseElement.get_BoundingBox(null);
        var boundaries = BoundaryCurves.ToList();
        if (boundaries == null || boundaries.Count == 0)
            return false;
        // Shared by all segments and keyed by XY, so a crossing already added by an earlier
        // segment reuses that vertex instead of adding another.
        var vertexDic = new XYDictionary<SlabShapeVertex>();
        foreach (var line in lines)
        {
            // Progress advances by one for every input segment, including skipped ones.
            progress?.UpdateProgress(null, 1);
            var startPoint = line.Item1;
            var endPoint = line.Item2;

            // Segments with identical XY ends have no plan direction or slope, so they are
            // skipped.
            if (GeometryUtil.IsAlmostEqual(startPoint.X, endPoint.X, 0.000000001) &&
                GeometryUtil.IsAlmostEqual(startPoint.Y, endPoint.Y, 0.000000001))
                continue;
            var bb = XYZExtensions.CreateBoundingBox(startPoint, endPoint);
            // Segments whose box does not overlap the element's box in plan cannot touch the slab.
            if (goal != null && !goal.IsIntersectIn2D(bb)) continue;
            var start2d = startPoint.ChangeElevation(0);
            var end2d = endPoint.ChangeElevation(0);
            if (start2d.DistanceTo(end2d) < shortCurve)
            {
                // The start point is tried first and the end point only if the start was not
                // added.
                if (AddPoint(startPoint) == null)
                    AddPoint(endPoint);
                continue;
            }

            var line2D = Line.CreateBound(start2d, end2d);
            // Any exception for this segment is swallowed by the empty catch below, and processing
            // moves on to the next segment.
            try
            {
                var vec = new XYZ(endPoint.X - startPoint.X, endPoint.Y - startPoint.Y, 0);
                // Rise over plan run. Example: start (0,0,10) and end (3,4,12) give a run of 5 and
                // a slope of 0.4.
                var slope = (endPoint.Z - startPoint.Z) / vec.GetLength();
                // Existing vertices lying on the segment in plan are re-added at the segment's
                // elevation, with the slope passed scaled by 100.
                foreach (SlabShapeVertex vertex in SlabShapeEditor.SlabShapeVertices)
                    if (bb.IsPoint2DInside(vertex.Position))
                    {
                        var vertexPoint = vertex.Position.ChangeElevation(0);
                        if (line2D.Distance(vertexPoint) < epsilon)
                            SlabShapeEditor.AddPoint(GeometryUtil.GetNewPointBySlope(startPoint, slope * 100,
                                vertex.Position));
                    }

                var intersections = FindXYEdgeIntersection(boundaries, startPoint, endPoint);

                // With no crossings, the segment is dropped when the flag is set; otherwise only
                // its two ends are used.
                if (intersections == null || intersections.Count == 0)
                {
                    if (isOnlyAddWhenIntersectBoundary)
                        continue;
                    intersections ??= [];
                }

                // The ends are placed first and last, but the final order comes from the distance
                // sort below.
                intersections.Insert(0, startPoint);
                intersections.Add(endPoint);
                var vertices = new List<Tuple<double, XYZ, SlabShapeVertex>>();
                // Vertices are created inside this named transaction, and the document is
                // regenerated before split lines are added to them.
                BaseElement.Document.RunInTransaction("Add points", true, () =>
                {
                    foreach (var intersection in intersections)
                    {
                        // sqL is the squared plan distance from the start and serves as the sort
                        // key. Elevation is interpolated along the slope. Continuing the example,
                        // a crossing at (1.5,2) is 2.5 away and gets 10 + 0.4 × 2.5 = 11.
                        var sqL = Math.Pow(intersection.X - startPoint.X, 2) +
                                  Math.Pow(intersection.Y - startPoint.Y, 2);

                        var intersectionLength = Math.Sqrt(sqL);
                        var intersectionElevation = startPoint.Z + slope * intersectionLength;
                        var vertex = vertexDic.Get(intersection);
                        if (vertex == null)
                        {
                            vertex = AddPoint(new XYZ(intersection.X, intersection.Y, intersectionElevation));
                            if (vertex != null)
                                vertexDic.Add(intersection, vertex);
                        }

                        if (vertex != null)
                            vertices.Add(new Tuple<double, XYZ, SlabShapeVertex>(sqL, intersection, vertex));
                    }

                    BaseElement.Document.Regenerate();
                });

                // Sorting by distance from the start and joining neighbours gives one split line
                // per gap; for example, start, one crossing and end give two lines.
                if (isAddSplitLine && vertices.Count >= 2)
                {
                    vertices = vertices.OrderBy(x => x.Item1).ToList();
                    for (var i = 0; i < vertices.Count - 1; i++)
                        SlabShapeEditor.AddSplitLine(vertices[i].Item3, vertices[i + 1].Item3);
                }
            }
            catch (Exception)
            {
            }
        }

        return true;
    }

    /// <summary>
    /// Intersects the segment, flattened to the Z of the first boundary curve's start, with each
    /// boundary curve and collects XY-distinct points. Only the XY of the result matters, because
    /// AddLines recomputes each elevation. Missing inputs give an empty list.
    /// </summary>
    private List<XYZ> FindXYEdgeIntersection(List<Curve> boundaries, XYZ startPoint, XYZ endPoint)
    {
        var retVal = new List<XYZ>();

        void AddIntersectionIfPossible(Line line, Curve curve)
        {
            var result = line.Intersect(curve, out var intersections);
            // Subset or Equal means the segment lies along the curve, so its ends are taken.
            // Superset means the curve lies within the segment, so the curve's ends are taken.
            // Overlap yields the actual intersection points.
            switch (result)
            {
                case SetComparisonResult.Disjoint:
                    break;
                case SetComparisonResult.Subset:
                case SetComparisonResult.Equal:
                    AddPointIfPosible2D(retVal, startPoint);
                    AddPointIfPosible2D(retVal, endPoint);
                    break;
                case SetComparisonResult.Superset:
                    AddPointIfPosible2D(retVal, curve.GetEndPoint(0));
                    AddPointIfPosible2D(retVal, curve.GetEndPoint(1));
                    break;
                case SetComparisonResult.Overlap:
                    foreach (IntersectionResult pointResult in intersections)
                        AddPointIfPosible2D(retVal, pointResult.XYZPoint);
                    break;
            }
        }

        if (boundaries == null || boundaries.Count == 0 || startPoint == null || endPoint == null)
            return retVal;
        var z = boundaries.First().GetEndPoint(0).Z;
        var line = Line.CreateBound(new XYZ(startPoint.X, startPoint.Y, z),
            new XYZ(endPoint.X, endPoint.Y, z));
        var bb = new BoundingBoxXYZ { Min = startPoint, Max = startPoint };
        bb.ExpandToContain(endPoint);
        foreach (var curve in boundaries)
            AddIntersectionIfPossible(line, curve);

        return retVal;
    }

    /// <summary>
    /// Adds the point only if no listed point matches it within epsilon in both X and Y.
    /// </summary>
    private void AddPointIfPosible2D(List<XYZ> pointList, XYZ pointToAdd)
    {
        if (!pointList.Any(p =>
                GeometryUtil.IsAlmostEqual(p.X, pointToAdd.X, epsilon) &&
                GeometryUtil.IsAlmostEqual(p.Y, pointToAdd.Y, epsilon)))
            pointList.Add(pointToAdd);
    }
}
