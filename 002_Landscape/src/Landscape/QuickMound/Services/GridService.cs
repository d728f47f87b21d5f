/*
 * Builds and caches an axis-aligned grid of sample points around a mound origin, clipped to the
 * regions enclosed by a surface's boundary curves. Grid lines are created lazily for each signed
 * integer index in each direction and kept in two dictionaries until the spacing changes. The
 * active point list is rebuilt after a spacing or radius change. While it is built, points that
 * lack a surface height are sent in one batch to the surface's mesh projection, and heights are
 * filled in only where a triangle lies under the point.
 */
using Autodesk.Revit.DB;
using ZENBERA.Revit.ShadowFinder;
using Landscape.QuickMound.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using static Landscape.QuickMound.ViewModels.QuickMoundViewModel;
using SysMath = System.Math;

namespace Landscape.QuickMound.Services
{
    internal class GridService
    {
        private readonly UV origin;
        private readonly QuickMoundSettings settings;
        private readonly UV horizontalVector;
        private readonly UV verticalVector;
        private double spacing;
        public ElementSurfaceService ElementSurfaceService { get; }
        private List<List<Curve>> boundaries => ElementSurfaceService.Boundaries;
        private List<List<XYZ>> tessellatedBoundaries => ElementSurfaceService.TessellatedBoundaries;
        private double radius = 2.0;
        /// <summary>
        /// Keyed by signed grid index. A line depends only on origin, spacing and boundaries, so a
        /// radius change keeps these entries.
        /// </summary>
        private readonly Dictionary<int, GridLine> horizontalGridLines = new Dictionary<int, GridLine>();
        private readonly Dictionary<int, GridLine> verticalGridLines = new Dictionary<int, GridLine>();
        private List<GridPoint> _ActivePoints;
        /// <summary>
        /// Built on first read and then cached. Setting _ActivePoints to null makes the next read
        /// rebuild the list.
        /// </summary>
        public List<GridPoint> ActivePoints => _ActivePoints ?? (_ActivePoints = GetActivePoints());

        public GridService(double spacing, ElementSurfaceService elementSurfaceService, UV origin, QuickMoundSettings settings)
        {
            this.settings = settings;
            this.spacing = spacing;
            this.ElementSurfaceService = elementSurfaceService;
            horizontalVector = UV.BasisU;
            verticalVector = UV.BasisV;
            this.origin = origin;
        }

        public void SetSpacing(double newSpacing)
        {
            // A change that IsAlmostEqual treats as equal keeps every cache.
            if (GeometryUtil.IsAlmostEqual(newSpacing, spacing, 0.01))
            { return; }

            spacing = newSpacing;
            // Every cached line's position depends on spacing, so both dictionaries are emptied
            // along with the point list.
            horizontalGridLines.Clear();
            verticalGridLines.Clear();
            _ActivePoints = null;
        }

        public void SetRadius(double newRadius)
        {
            if (GeometryUtil.IsAlmostEqual(newRadius, radius, 0.01))
            { return; }

            radius = newRadius;
            _ActivePoints = null;
        }

        Func<XYZ[], XYZ[]> pointProjectFunction => ElementSurfaceService.MeshProjectionService.ProjectPoints;

        private List<GridPoint> GetActivePoints()
        {
            // This is the number of lines on each side of the origin. Radius 2 and spacing 0.5
            // give 4, so indices -4 to 4 produce nine lines in each direction.
            var halfCount = (int)SysMath.Floor(radius / spacing);
            var rs = Enumerable.Range(-halfCount, 2 * halfCount + 1);
            var points = rs.SelectMany(parameter =>
            {
                var horizontalLine = GetHorizontalGridLine(parameter);
                var verticalLine = GetVerticalGridLine(parameter);
                // For each index, the horizontal line contributes all its points within the
                // radius, while the vertical line contributes only its range end points and radius
                // points.
                var g = Enumerable.Concat(horizontalLine.GetAllPoints(radius), verticalLine.GetRangeEndPointsAndRadiusPoints(radius));
                return g;
            }).ToList();

            // Only points without a height are projected. Points that already have an OriginalZ
            // keep it.
            var pointsNeedProject = points.Where(x => !x.OriginalZ.HasValue).ToArray();
            if (pointsNeedProject.Length > 0)
            {
                // Projection input is the plan location at Z 0. The result array follows this
                // order, so index i maps back to pointsNeedProject[i].
                var xyzToProject = pointsNeedProject.Select(x => new XYZ(x.Location.U, x.Location.V, 0)).ToArray();

                var projectPointResults = pointProjectFunction.Invoke(xyzToProject);

                for (int i = 0; i < pointsNeedProject.Length; i++)
                {
                    var r = projectPointResults[i];
                    // A null result means no triangle lies under the point. Its OriginalZ stays
                    // null, and ApplyToSurface later filters it out.
                    if (r != null)
                    {
                        pointsNeedProject[i].OriginalZ = r.Z;
                    }
                }
            }

            return points;
        }

        private GridLine GetHorizontalGridLine(int parameter)
        {
            if (!horizontalGridLines.ContainsKey(parameter))
            {
                // Horizontal lines run along U and are offset along V. Index 2 with spacing 0.5
                // starts at origin + (0, 1).
                var o = origin + parameter * spacing * verticalVector;
                horizontalGridLines.Add(parameter, CreateGridLine(parameter, o, horizontalVector));
            }

            return horizontalGridLines[parameter];
        }

        private GridLine GetVerticalGridLine(int parameter)
        {
            if (!verticalGridLines.ContainsKey(parameter))
            {
                // Vertical lines run along V and are offset along U by the same index times
                // spacing.
                var o = origin + parameter * spacing * horizontalVector;
                verticalGridLines.Add(parameter, CreateGridLine(parameter, o, verticalVector));
            }

            return verticalGridLines[parameter];
        }

        private GridLine CreateGridLine(double gridLineParameter, UV gridLineOrigin, UV gridLineDirection)
        {
            // The unbound XY line at Z 0 is intersected with every boundary curve. The hits are
            // ordered by UVPoint.U, so neighbouring hits bound candidate segments along the line.
            var xline = Line.CreateUnbound(UV2XYZ(gridLineOrigin), UV2XYZ(gridLineDirection));
            var points = boundaries
                .SelectMany(x => x)
                .Select(x =>
                {
                    if (xline.Intersect(x, out var result) != SetComparisonResult.Disjoint)
                    {
                        return result;
                    }
                    return null;
                })
                .Where(x => x != null && x.Size > 0)
                .SelectMany(x => x.Cast<IntersectionResult>())
                .OrderBy(x => x.UVPoint.U)
                .Select(x => x.XYZPoint)
                .ToList();

            //creating segments:
            var segments = new List<(UV startPoint, UV endPoint)>();
            for (int i = 0; i < points.Count - 1; i++)
            {
                var p1 = points[i];
                var p2 = points[i + 1];
                // Coincident hits, such as where the line crosses a vertex shared by two curves,
                // would make a zero-length segment, so they are skipped.
                if (p1.IsAlmostEqualTo(p2))
                {
                    continue;
                }
                var midPoint = (p1 + p2) / 2;
                // The midpoint is tested against every tessellated loop, and an odd count means it
                // lies inside the region. A midpoint inside the outer loop and one hole gives 2,
                // so that gap is dropped.
                if (tessellatedBoundaries.Where(bdry => PointInPolygon.IsInPolygon(midPoint, bdry)).Count() % 2 == 1)
                {
                    segments.Add((XYZ2UV(p1), XYZ2UV(p2)));
                }
            }

            // Parameter records the grid index of the line.
            var line = new GridLine(origin, gridLineOrigin, gridLineDirection, spacing, segments) { Parameter = gridLineParameter };
            return line;
        }

        private XYZ UV2XYZ(UV uv) => new XYZ(uv.U, uv.V, 0);

        private UV XYZ2UV(XYZ xyz) => new UV(xyz.X, xyz.Y);
    }
}
