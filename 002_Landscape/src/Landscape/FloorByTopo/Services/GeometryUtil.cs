using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Landscape.Common.Services;
using ZENBERA.Revit.Geometry;

namespace Landscape.FloorByTopo.Services
{
    /// <summary>
    /// Geometry helpers shared across the add-in, callable statically or as extension methods.
    /// </summary>
    public static class GeometryUtil
    {
        /// <summary>
        /// Default tolerance of IsAlmostEqual: the value most explicit callers pass, and the host's
        /// own default for XYZ.IsAlmostEqualTo.
        /// </summary>
        private const double DefaultTolerance = 1e-9;

        /// <summary>
        /// The host's vertex tolerance: points closer than this to a loop lie on it.
        /// </summary>
        private const double VertexTolerance = 0.0005233;

        public static bool IsAlmostEqual(this double a, double b, double tolerance = DefaultTolerance)
            => Math.Abs(a - b) <= tolerance;

        /// <summary>
        /// A line gets both ends at elevation z, so a sloped line is flattened; any other curve is
        /// moved vertically so its start lies at z.
        /// </summary>
        public static Curve ChangeCurveElevation(this Curve curve, double z = 0)
        {
            XYZ p0 = curve.GetEndPoint(0), p1 = curve.GetEndPoint(1);
            if (curve is Line)
                return Line.CreateBound(new XYZ(p0.X, p0.Y, z), new XYZ(p1.X, p1.Y, z));
            return curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z - p0.Z)));
        }

        /// <summary>
        /// Splits the curve at the point nearest the given one: curve1 runs from the start to it,
        /// curve2 from it to the end; a half shorter than the host's short curve tolerance is null.
        /// </summary>
        public static void Split(this Curve curve, XYZ point, out Curve curve1, out Curve curve2)
        {
            double t = curve.Project(point).Parameter, s = curve.ComputeNormalizedParameter(t) * curve.Length;
            curve1 = s < ShortCurveTolerance ? null : Piece(curve, curve.GetEndParameter(0), t);
            curve2 = curve.Length - s < ShortCurveTolerance ? null : Piece(curve, t, curve.GetEndParameter(1));
        }

        private const double ShortCurveTolerance = 0.00256026455729167;

        private static Curve Piece(Curve curve, double start, double end)
        {
            var piece = curve.Clone();
            piece.MakeBound(start, end);
            return piece;
        }

        /// <summary>
        /// The solids with faces in the element's geometry, nested instances included. Without
        /// options, references are computed (callers pick and compare edges). Empty when the
        /// element has no geometry.
        /// </summary>
        public static List<Solid> GetAllSolids(this Element element, Options options = null)
        {
            var solids = new List<Solid>();
            AddSolids(element.get_Geometry(options ?? new Options { ComputeReferences = true }), solids);
            return solids;
        }

        private static void AddSolids(GeometryElement geometry, List<Solid> solids)
        {
            if (geometry is null) return;
            foreach (var geometryObject in geometry)
            {
                if (geometryObject is Solid solid && solid.Faces.Size > 0)
                    solids.Add(solid);
                else if (geometryObject is GeometryInstance instance)
                    AddSolids(instance.GetInstanceGeometry(), solids);
            }
        }

        /// <summary>
        /// The sketches that depend on the element (a slab's boundary sketch); empty for an
        /// element without one.
        /// </summary>
        public static List<Sketch> GetSketch(this Element element)
            => element.GetDependentElements(new ElementClassFilter(typeof(Sketch)))
                .Select(id => element.Document.GetElement(id))
                .OfType<Sketch>()
                .ToList();

        public static IList<Mesh> GetTopoMesh(this TopographySurface topography)
            => topography.get_Geometry(new Options()).OfType<Mesh>().ToList();

        /// <summary>
        /// Plane space to world: origin, X and Y vectors and normal of the plane.
        /// </summary>
        public static Transform GetTransform(this Plane plane)
        {
            var transform = Transform.CreateTranslation(plane.Origin);
            transform.BasisX = plane.XVec;
            transform.BasisY = plane.YVec;
            transform.BasisZ = plane.Normal;
            return transform;
        }

        /// <summary>
        /// The box around the curves' tessellated points.
        /// </summary>
        public static BoundingBoxXYZ GetBoundingBox(this IEnumerable<Curve> curves) => curves.SelectMany(x => x.Tessellate()).GetBoundingBox();

        /// <summary>
        /// The axis-aligned box around the points.
        /// </summary>
        public static BoundingBoxXYZ GetBoundingBox(this IEnumerable<XYZ> corners)
        {
            var points = corners.ToList();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        /// <summary>
        /// The point at towards' plan position whose height rises from start by slope percent of
        /// the plan distance, e.g. slope 5 over a run of 10 rises 0.5.
        /// </summary>
        public static XYZ GetNewPointBySlope(XYZ start, double slope, XYZ towards)
        {
            double dx = towards.X - start.X, dy = towards.Y - start.Y;
            return new XYZ(towards.X, towards.Y, start.Z + slope / 100 * Math.Sqrt(dx * dx + dy * dy));
        }

        /// <summary>
        /// Chains curves that meet end to end, each chain ordered and oriented head to tail (curves
        /// are reversed where needed), so a closed chain can make a CurveLoop. A chain stops
        /// growing once it closes.
        /// </summary>
        public static List<List<Curve>> GroupConnectedCurves(this IEnumerable<Curve> curves)
            => PolyCurve.FromCurves(curves).Select(x => x.GetCurves()).ToList();

        /// <summary>
        /// Whether the point lies inside the closed loop in plan (the point is taken to the loop's
        /// elevation). A point on the loop counts as inside only with includeBoundary.
        /// </summary>
        public static bool IsPointInsideLoop(this IEnumerable<Curve> loop, XYZ point, bool includeBoundary = true)
        {
            var location = point.PointLocationInCurveLoop(loop, VertexTolerance);
            return location > 0 || includeBoundary && location == 0;
        }

        /// <summary>
        /// Plan loops as outer loops with their holes, largest first: a loop inside an outer loop
        /// and none of its holes is a hole of it, else (an island in a hole, or apart) a new outer loop.
        /// </summary>
        public static List<Tuple<CurveLoop, List<CurveLoop>>> GroupCurveLoops(this IEnumerable<CurveLoop> curveLoops)
            => curveLoops.GetFlattenGroupByCurveLoop(x => x)
                .Select(g => Tuple.Create(g.MainLoopObject, g.InnerGroups.Select(h => h.MainLoopObject).ToList())).ToList();

        /// <summary>
        /// Stretches the curve so it keeps its start and ends at newEnd: a line is rebuilt, any
        /// other curve is turned and scaled about its start. newEnd is expected near the old end.
        /// </summary>
        public static Curve ScaleCurveToFit(Curve curve, XYZ newEnd) => curve.AlignScaleEndPoint(newEnd);
    }
}
