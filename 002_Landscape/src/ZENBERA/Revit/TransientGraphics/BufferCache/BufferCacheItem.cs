/*
 * Builds the Revit solids and triangulated meshes shown as transient graphics, and turns a cache
 * item's meshes into rendering buffers. A subclass supplies GenerateMeshes, and
 * GenerateBufferStorage scales it by the view size and hands the result to
 * RenderingPassBufferStorage.ProcessFaces. The nested helper builds each primitive as a Revit
 * solid: a revolved sphere, an extruded cube, a hexagonal swept pipe, a blended arrow tip or a
 * revolved cone. It then triangulates each face of non-negligible area into one MeshInfo. Element
 * geometry is gathered by recursing through GeometryInstances, with a mesh fallback when an
 * element yields no solids.
 */
using Autodesk.Revit.DB;

using ZENBERA.Revit.TransientGraphics.BufferCache;

using Serilog;

using System;
using System.Collections.Generic;
using System.Linq;

using static ZENBERA.Revit.TransientGraphics.TransientGraphicsServer;

namespace ZENBERA.Revit.TransientGraphics.BufferCache
{
    /// <summary>
    /// Subclasses set Color, Size, Transform and Outline and implement GenerateMeshes.
    /// BufferStorages stays null until GenerateBufferStorage runs, and again whenever that call
    /// finds no meshes.
    /// </summary>
    abstract class BufferCacheItem
    {
        protected const double minPointSize = 0.01;
        protected const double minCurveSize = 0.007;

        /// <summary>
        /// sizeFactor is the view's diagonal length, or 1 when no view size is known;
        /// implementations decide how it scales their primitives.
        /// </summary>
        protected abstract MeshInfo[] GenerateMeshes(double sizeFactor);

        public ColorWithTransparency Color { get; protected set; }

        public double Size { get; protected set; }

        public Transform Transform { get; protected set; }

        public Outline Outline { get; protected set; }

        public RenderingPassBufferStorage[] BufferStorages { get; protected set; }

        public void GenerateBufferStorage(double? viewDiagonalLength)
        {
            // A null diagonal falls back to 1, so sizes are passed through unscaled.
            double sizeFactor = viewDiagonalLength ?? 1;
            var meshes = GenerateMeshes(sizeFactor);

            // Clearing to null on a null or empty result keeps buffers from an earlier call from
            // surviving a regeneration that produced nothing.
            if (meshes is null || meshes.Length == 0)
            {
                BufferStorages = null;
                return;
            }

            BufferStorages = RenderingPassBufferStorage.ProcessFaces(meshes.ToArray()).ToArray();
        }

        /// <summary>
        /// Stateless static helpers. Every size and thickness they accept is raised to minSize
        /// before any geometry is built.
        /// </summary>
        protected class PrimitiveService
        {
            /// <summary>
            /// Floor for radii and thicknesses, e.g. a requested thickness of 0.004 becomes 0.01.
            /// </summary>
            const double minSize = 0.01;
            /// <summary>
            /// Serves as the offset for doubled fallback meshes, the minimum solid volume kept by
            /// GetAllSolids, the radius of the arrow tip circle and the tolerance when trimming an
            /// arrow's shaft.
            /// </summary>
            const double shiftDistance = 0.001;

            /// <summary>
            /// Draws an element as a wireframe: each edge of each solid becomes a pipe of
            /// edgeThickness. Elements without solids are drawn from their raw meshes instead, and
            /// any exception thrown inside the try yields an empty sequence.
            /// </summary>
            internal static IEnumerable<MeshInfo> GetPrimitives(Element elem, ColorWithTransparency cwt, Transform transform, double edgeThickness)
            {
                try
                {
                    // The two opposite translations of (0.001, 0.001, 0.001) let each fallback
                    // mesh be drawn twice, once on either side of the original surface.
                    var shift = new XYZ(shiftDistance, shiftDistance, shiftDistance);
                    var tf1 = Transform.CreateTranslation(shift);
                    var tf2 = Transform.CreateTranslation(-shift);

                    if (transform != null && transform != Transform.Identity)
                    {
                        // Multiplying in this order applies the caller's transform first and the
                        // small shift second.
                        tf1 = tf1 * transform;
                        tf2 = tf2 * transform;
                    }

                    // Medium detail without references is requested here, overriding the Fine
                    // default of GetAllSolids.
                    var solids = GetAllSolids(elem, new Options() { ComputeReferences = false, DetailLevel = ViewDetailLevel.Medium });

                    if (solids is null || !solids.Any())
                    {
                        var allMeshes = GetAllMeshes(elem);

                        if (allMeshes is null || !allMeshes.Any())
                        {
                            return Enumerable.Empty<MeshInfo>();
                        }

                        // Every mesh appears twice, once per shifted transform. This sequence is
                        // not materialised, so the transformations run when the caller enumerates
                        // it.
                        var meshes = allMeshes.Select(m => m.get_Transformed(tf1)).Concat(allMeshes.Select(m => m.get_Transformed(tf2)));
                        return meshes.Select(m =>
                        {
                            return new MeshInfo(m, cwt);
                        });
                    }

                    // Each edge is turned into its own curve, so every solid's edge list
                    // contributes one pipe per edge.
                    var curves = solids!
                        .SelectMany(s => s.Edges.Cast<Edge>().Select(e => e.AsCurve()));

                    // The edge path applies only the caller's transform; the 0.001 shifts are used
                    // only by the mesh fallback.
                    if (transform != null && transform != Transform.Identity)
                    {
                        curves = curves
                            .Select(x => x.CreateTransformed(transform));
                    }

                    // ToArray builds every pipe before returning, inside the try, so an exception
                    // rethrown by CreatePipe empties the whole result.
                    return curves
                        .SelectMany(c => GetPrimitives(c, cwt, edgeThickness))
                        .ToArray();
                }
                catch (Exception)
                {
                    return Enumerable.Empty<MeshInfo>();
                }
            }


            /// <summary>
            /// Same solid/mesh selection and error handling as GetPrimitives(Element…). Here,
            /// though, each solid is copied twice with the opposite shifts and its faces are
            /// triangulated directly, rather than its edges being piped.
            /// </summary>
            internal static IEnumerable<MeshInfo> GetPrimitives_OLD(Element elem, ColorWithTransparency cwt, Transform transform)
            {
                try
                {
                    var shift = new XYZ(shiftDistance, shiftDistance, shiftDistance);
                    var tf1 = Transform.CreateTranslation(shift);
                    var tf2 = Transform.CreateTranslation(-shift);

                    if (transform != null && transform != Transform.Identity)
                    {
                        tf1 = tf1 * transform;
                        tf2 = tf2 * transform;
                    }

                    var solids = GetAllSolids(elem, new Options() { ComputeReferences = false, DetailLevel = ViewDetailLevel.Medium });

                    if (solids is null || !solids.Any())
                    {
                        var allMeshes = GetAllMeshes(elem);

                        if (allMeshes is null || !allMeshes.Any())
                        {
                            return Enumerable.Empty<MeshInfo>();
                        }

                        var meshes = allMeshes.Select(m => m.get_Transformed(tf1)).Concat(allMeshes.Select(m => m.get_Transformed(tf2)));
                        return meshes.Select(m =>
                        {
                            return new MeshInfo(m, cwt);
                        });
                    }
                    return solids
                        .Select(s => SolidUtils.CreateTransformed(s, tf1))
                        .Concat(solids.Select(s => SolidUtils.CreateTransformed(s, tf2)))
                        .ToArray()
                        .SelectMany(x => MeshInfosFromSolid(x, cwt));
                }
                catch (Exception)
                {
                    return Enumerable.Empty<MeshInfo>();
                }
            }

            internal static IEnumerable<MeshInfo> GetPrimitives(XYZ point, ColorWithTransparency cwt, double size)
            {
                // Sphere of radius size; 0.005 becomes 0.01.
                return MeshInfosFromSolid(CreateSphereAt(point, size > minSize ? size : minSize), cwt);
            }

            internal static IEnumerable<MeshInfo> GetCubePointPrimitives(XYZ point, ColorWithTransparency cwt, double size)
            {
                // size is a half-edge, so size 0.5 gives a cube 1.0 wide centred on the point.
                return MeshInfosFromSolid(CreateCubeAt(point, size > minSize ? size : minSize), cwt);
            }

            /// <summary>
            /// Creates a pipe representing the curve.
            /// </summary>
            /// <param name="curve">The curve representing the axis of the pipe</param>
            /// <param name="cwt">The Color</param>
            /// <param name="thickness">The sweep of the pipe</param>
            internal static IEnumerable<MeshInfo> GetPrimitives(Curve curve, ColorWithTransparency cwt, double thickness)
            {
                // The thickness becomes the circumradius of the hexagonal cross-section, not a
                // diameter.
                return MeshInfosFromSolid(CreatePipe(curve, thickness > minSize ? thickness : minSize), cwt);
            }

            internal static IEnumerable<MeshInfo> GetArrowPrimitives(Curve curve, ColorWithTransparency cwt, double thickness, double arrowLength)
            {
                // CreateArrow can return an empty list, which yields no meshes.
                return CreateArrow(curve, thickness > minSize ? thickness : minSize, arrowLength)
                    .SelectMany(solid => MeshInfosFromSolid(solid, cwt));
            }

            /// <summary>
            /// Slider glyph: a sphere of radius size at the origin plus one or two cones along the
            /// direction. With size 1, the positive cone has its base of radius 0.7 at distance 2
            /// and its apex at distance 4.
            /// </summary>
            internal static IEnumerable<MeshInfo> GetAxisSliderPrimitives(XYZ origin, XYZ normalizedDirection, ColorWithTransparency cwt, double size, bool isOneSideArrow)
            {
                // Clamping here fixes the sphere radius and the cone spacing. The cone radius size
                // * 0.7 falls below 0.01 for small sizes and is clamped again inside
                // CreateArrowHead.
                if (size < minSize)
                {
                    size = minSize;
                }

                var solids = new List<Solid>();

                var sphere = CreateSphereAt(origin, size);
                solids.Add(sphere);

                // 生成正向的三角形（arrow 的头部）
                var positiveArrow = CreateArrowHead(origin + normalizedDirection * size * 2,
                                                      origin + normalizedDirection * size * 4,
                                                      size * 0.7);
                solids.Add(positiveArrow);

                // For a two-sided slider, the mirrored cone points the opposite way, with its base
                // at -2·size and its tip at -4·size.
                if (!isOneSideArrow)
                {
                    // 生成反向的三角形（arrow 的头部）
                    var negativeArrow = CreateArrowHead(origin - normalizedDirection * size * 2,
                                                          origin - normalizedDirection * size * 4,
                                                          size * 0.7);
                    solids.Add(negativeArrow);
                }



                return solids.SelectMany(solid => MeshInfosFromSolid(solid, cwt!));
            }

            /// <summary>
            /// Lazy iterator that yields one MeshInfo per face. Faces with an area of 1E-06 or less
            /// are skipped, so degenerate faces produce no triangles.
            /// </summary>
            private static IEnumerable<MeshInfo> MeshInfosFromSolid(Solid solid, ColorWithTransparency cwt)
            {
                foreach (Face face in solid.Faces)
                {
                    if (face.Area > 1E-06)
                    {
                        Mesh mesh = face.Triangulate();
                        yield return new MeshInfo(mesh, cwt);
                    }
                }

            }

            /// <summary>
            /// Revolves a half-disc a full turn about the Z axis through the centre. The profile is
            /// a semicircle from the bottom pole through +X to the top pole, closed by the straight
            /// segment back down the axis.
            /// </summary>
            private static Solid CreateSphereAt(XYZ centre, double radius)
            {
                Frame frame = new Frame(centre, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
                Arc semiCircle = Arc.Create(centre - radius * XYZ.BasisZ, centre + radius * XYZ.BasisZ, centre + radius * XYZ.BasisX);
                Line topHalf = Line.CreateBound(semiCircle.GetEndPoint(1), semiCircle.GetEndPoint(0));
                CurveLoop curveLoop = new CurveLoop();
                curveLoop.Append(semiCircle);
                curveLoop.Append(topHalf);
                List<CurveLoop> profile = new List<CurveLoop>(1) { curveLoop };
                return GeometryCreationUtilities.CreateRevolvedGeometry(frame, profile, 0, 2 * Math.PI);
            }


            /// <summary>
            /// Draws the bottom square in the plane centre.Z - radius and extrudes it 2 * radius
            /// upward, so the cube spans centre ± radius on every axis.
            /// </summary>
            private static Solid CreateCubeAt(XYZ centre, double radius)
            {
                XYZ point1 = new XYZ(centre.X - radius, centre.Y - radius, centre.Z - radius);
                XYZ point2 = new XYZ(centre.X - radius, centre.Y + radius, centre.Z - radius);
                XYZ point3 = new XYZ(centre.X + radius, centre.Y + radius, centre.Z - radius);
                XYZ point4 = new XYZ(centre.X + radius, centre.Y - radius, centre.Z - radius);

                CurveLoop curveLoop = CurveLoop.Create(new List<Curve>()
                {
                     Line.CreateBound(point1, point2),
                     Line.CreateBound(point2, point3),
                     Line.CreateBound(point3, point4),
                     Line.CreateBound(point4, point1),
                });

                return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { curveLoop }, XYZ.BasisZ, 2 * radius);
            }

            private static Solid CreatePipe(Curve centre, double radius)
            {
                // The curve is approximated by its tessellation polyline, so curved axes become
                // chains of straight segments.
                return CreatePipe(centre.Tessellate(), radius);
            }

            /// <summary>
            /// Sweeps a regular hexagon along the polyline through the points. At least two points
            /// are needed, because the first segment sets the profile's orientation.
            /// </summary>
            private static Solid CreatePipe(IList<XYZ> points, double radius)
            {
                var cloop = new CurveLoop();
                for (int i = 1; i < points.Count; i++)
                {
                    cloop.Append(Line.CreateBound(points[i - 1], points[i]));
                }

                var dir = points[1] - points[0];

                // Negating the angle makes a rotation about dir × Z carry the local Z axis onto
                // dir. The profile is built in the local XY plane, so it ends up perpendicular to
                // the first segment.
                var angle = -dir.AngleTo(XYZ.BasisZ);

                var point0 = points[0];

                var tf1 = Transform.CreateTranslation(point0);

                Transform tf;
                if (Math.Abs(angle) > 1E-06)
                {
                    var cross = dir.CrossProduct(XYZ.BasisZ);
                    // When dir is opposite to Z, the cross product vanishes; X is then used as the
                    // rotation axis, still giving a half-turn.
                    tf = tf1 * Transform.CreateRotation(cross.GetLength() < 1E-06 ? XYZ.BasisX : cross, angle);
                }
                else
                {
                    tf = tf1;
                }

                var loop = new CurveLoop();

                var halfValue = 0.5;
                // sin60 is √3/2. For radius 0.01 the vertices are (±0.01, 0) and (±0.005,
                // ±0.00866), all at distance 0.01 from the first point.
                var sin60 = 0.8660254;

                var point1 = tf.OfPoint(new XYZ(-1.0 * radius, 0, 0));
                var point2 = tf.OfPoint(new XYZ(-halfValue * radius, sin60 * radius, 0));      //            3
                var point3 = tf.OfPoint(new XYZ(halfValue * radius, sin60 * radius, 0));      //         2     4
                var point4 = tf.OfPoint(new XYZ(1.0 * radius, 0, 0));      //       1         5
                var point5 = tf.OfPoint(new XYZ(halfValue * radius, -sin60 * radius, 0));      //          0     6
                var point6 = tf.OfPoint(new XYZ(-halfValue * radius, -sin60 * radius, 0));      //            -1
                loop.Append(Line.CreateBound(point1, point2));
                loop.Append(Line.CreateBound(point2, point3));
                loop.Append(Line.CreateBound(point3, point4));
                loop.Append(Line.CreateBound(point4, point5));
                loop.Append(Line.CreateBound(point5, point6));
                loop.Append(Line.CreateBound(point6, point1));

                try
                {
                    // Path index 0 with parameter 0 places the profile at the start of the first
                    // segment, where it was built. Failures are logged at debug level and rethrown
                    // to the caller.
                    return GeometryCreationUtilities.CreateSweptGeometry(cloop, 0, 0, new List<CurveLoop>() { loop });
                }
                catch (Exception err)
                {
                    Log.Logger.Debug(err, "{0} | {1}", err.StackTrace);
                    throw;
                }
            }

            /// <summary>
            /// Revolves a right triangle about the start-to-end axis, giving a cone with a base of
            /// radius arrowSize at start and its apex at end.
            /// </summary>
            private static Solid CreateArrowHead(XYZ start, XYZ end, double arrowSize)
            {
                if (arrowSize < minSize)
                {
                    arrowSize = minSize;
                }


                var arrowDirection = end - start;
                var arrowLength = arrowDirection.GetLength();

                arrowDirection = arrowDirection.Normalize();

                // Create the arrowhead triangle
                XYZ arrowNormal = XYZ.BasisZ.CrossProduct(arrowDirection).Normalize();

                if (arrowNormal.IsZeroLength())
                {
                    arrowNormal = XYZ.BasisX.CrossProduct(arrowDirection).Normalize();
                }

                // Local frame with Z along the arrow, X along the perpendicular and Y = Z × X,
                // forming a right-handed basis for the revolution.
                var tansform = new Transform(Transform.Identity)
                {
                    Origin = start,
                    BasisZ = arrowDirection,
                    BasisX = arrowNormal,
                    BasisY = arrowDirection.CrossProduct(arrowNormal),
                };

                Frame frame = new Frame(tansform.Origin, tansform.BasisX, tansform.BasisY, tansform.BasisZ);
                XYZ point0 = tansform.Origin;
                // point1 is the apex on the axis and point2 is the rim of the base circle; the
                // third side of the triangle lies on the axis.
                XYZ point1 = tansform.OfPoint(new XYZ(0, 0, arrowLength));
                XYZ point2 = tansform.OfPoint(new XYZ(arrowSize, 0, 0));

                Line topHalf = Line.CreateBound(point0, point1);
                Line topHalf2 = Line.CreateBound(point1, point2);
                Line topHalf3 = Line.CreateBound(point2, point0);

                CurveLoop curveLoop = new CurveLoop();
                curveLoop.Append(topHalf);
                curveLoop.Append(topHalf2);
                curveLoop.Append(topHalf3);
                List<CurveLoop> profile = new List<CurveLoop>(1) { curveLoop };

                var result = GeometryCreationUtilities.CreateRevolvedGeometry(frame, profile, 0, 2 * Math.PI);
                return result;
            }

            /// <summary>
            /// Builds a shaft pipe plus a blended tip that ends at the curve's end point. For
            /// length 8, arrowLength 3 and thickness 0.05, the head length is min(3, 8/4) = 2, the
            /// head radius is max(0.1, 2/3) ≈ 0.667 and the shaft covers the first 6 units.
            /// </summary>
            private static List<Solid> CreateArrow(Curve curve, double lineThickness, double arrowLength)
            {
                double curveLength = curve.Length;
                arrowLength = Math.Min(arrowLength, curveLength / 4);
                double arrowSize = Math.Max(lineThickness * 2, arrowLength / 3);

                double arrowHeadCurveLength = curveLength - arrowLength;
                // The head is at most a quarter of the curve, so this empty result happens only
                // for curves shorter than about 0.0133.
                if (arrowHeadCurveLength < minSize)
                    return new List<Solid>();

                XYZ end = curve.GetEndPoint(1);
                // The point at this normalized parameter only fixes the tip's direction, as the
                // chord from it to the end point.
                XYZ point1 = curve.Evaluate(arrowHeadCurveLength / curveLength, true);

                XYZ arrowDirectionNormal = (end - point1);
                // Same rotation rule as in CreatePipe: the local Z axis is turned onto the chord
                // and the frame is moved to the curve end.
                var angle = -arrowDirectionNormal.AngleTo(XYZ.BasisZ);

                var tf1 = Transform.CreateTranslation(end);

                Transform tf;
                if (Math.Abs(angle) > 1E-06)
                {
                    var cross = arrowDirectionNormal.CrossProduct(XYZ.BasisZ);
                    tf = tf1 * Transform.CreateRotation(cross.GetLength() < 1E-06 ? XYZ.BasisX : cross, angle);
                }
                else
                {
                    tf = tf1;
                }



                // Two half-circles of radius 0.001 close a tiny circle at the end point, which
                // becomes the sharp tip of the blend.
                Curve arrowTail = Arc.Create(XYZ.Zero - shiftDistance * XYZ.BasisX, XYZ.Zero + shiftDistance * XYZ.BasisX, XYZ.Zero + shiftDistance * XYZ.BasisY).CreateTransformed(tf);
                Curve arrowTail2 = Arc.Create(XYZ.Zero + shiftDistance * XYZ.BasisX, XYZ.Zero - shiftDistance * XYZ.BasisX, XYZ.Zero - shiftDistance * XYZ.BasisY).CreateTransformed(tf);

                CurveLoop arrowTailCurveLoop = new CurveLoop();
                arrowTailCurveLoop.Append(arrowTail);
                arrowTailCurveLoop.Append(arrowTail2);



                // In local coordinates the head base lies arrowLength back along -Z, i.e. back
                // along the chord from the end point.
                XYZ arrowHead = -(XYZ.BasisZ) * arrowLength;
                arrowTail = Arc.Create(arrowHead - arrowSize * XYZ.BasisX, arrowHead + arrowSize * XYZ.BasisX, arrowHead + arrowSize * XYZ.BasisY).CreateTransformed(tf);
                arrowTail2 = Arc.Create(arrowHead + arrowSize * XYZ.BasisX, arrowHead - arrowSize * XYZ.BasisX, arrowHead - arrowSize * XYZ.BasisY).CreateTransformed(tf);

                CurveLoop arrowHeadCurveLoop = new CurveLoop();
                arrowHeadCurveLoop.Append(arrowTail);
                arrowHeadCurveLoop.Append(arrowTail2);

                // Lofts from the tiny tip circle to the base circle of radius arrowSize. The null
                // argument leaves vertex pairing to Revit.
                Solid arrow = GeometryCreationUtilities.CreateBlendGeometry(arrowTailCurveLoop, arrowHeadCurveLoop, null);




                IList<XYZ> curveList = curve.Tessellate();
                List<XYZ> curveList2 = new List<XYZ>();
                double arrowAfterLength = 0;
                // Walks the tessellation backwards from the end, adding segment lengths until they
                // exceed arrowLength. The points before that segment are kept, plus a cut point at
                // the excess distance from point i-1. For points at 0, 1, 2, 3, 4 on a line with
                // arrowLength 1.5, the kept points are 0, 1, 2 plus 2.5, exactly where the head's
                // base begins.
                for (int i = curveList.Count - 1; i >= 1; i--)
                {
                    arrowAfterLength += curveList[i].DistanceTo(curveList[i - 1]);
                    if (arrowAfterLength > arrowLength)
                    {
                        curveList2.AddRange(curveList.Take(i));
                        double length = arrowAfterLength - arrowLength;

                        // A cut point within 0.001 of point i-1 is dropped, so the shaft ends at
                        // that tessellation point.
                        if (length <= shiftDistance)
                        {
                            break;
                        }
                        XYZ arrowAfterStart = curveList[i - 1] + (curveList[i] - curveList[i - 1]).Normalize() * length;
                        curveList2.Add(arrowAfterStart);
                        break;
                    }
                }

                var solid = CreatePipe(curveList2, lineThickness);

                return new List<Solid>() { solid, arrow };
            }


      

            #region collect Geometry

            /// <summary>
            /// Recursive collector. Solids whose volume is 0.001 or less are skipped, and family
            /// instances are expanded through GetInstanceGeometry at every nesting level.
            /// </summary>
            public static List<Solid> GetAllSolids(GeometryElement ge)
            {
                List<Solid> solids = new List<Solid>();
                foreach (GeometryObject go in ge)
                {
                    if (go is Solid s && s.Volume > shiftDistance)
                    {
                        solids.Add(s);
                        continue;
                    }
                    //go is family type, this enables to obtain new solids
                    if (go is GeometryInstance gi)
                    {
                        var ge2 = gi.GetInstanceGeometry();
                        if (ge2 != null)
                        {
                            solids.AddRange(GetAllSolids(ge2));
                        }
                    }
                }
                return solids;
            }

            /// <summary>
            /// Defaults to Fine detail with references. Returns null when the element has no
            /// geometry, as opposed to an empty list when it has geometry but no qualifying solids.
            /// </summary>
            public static List<Solid> GetAllSolids(Element e, Options opt = null)
            {
                if (opt == null)
                    opt = new Options() { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };

                if (e.get_Geometry(opt) == null) return null;

               
               
                return GetAllSolids(e.get_Geometry(opt));

            }

            /// <summary>
            /// Same recursion as GetAllSolids, keeping only meshes with at least one triangle.
            /// </summary>
            public static List<Mesh> GetAllMeshes(GeometryElement ge)
            {
                List<Mesh> meshes = new List<Mesh>();
                foreach (GeometryObject go in ge)
                {
                    if (go is Mesh m && m.NumTriangles > 0)
                    {
                        meshes.Add(m);
                        continue;
                    }
                    //go is family type, this enables to obtain new meshes
                    if (go is GeometryInstance gi)
                    {
                        var ge2 = gi.GetInstanceGeometry();
                        if (ge2 != null)
                        {
                            meshes.AddRange(GetAllMeshes(ge2));
                        }
                    }
                }
                return meshes;
            }

            /// <summary>
            /// Same defaults and null-versus-empty rule as GetAllSolids(Element, Options).
            /// </summary>
            public static List<Mesh> GetAllMeshes(Element e, Options opt = null)
            {
                if (opt == null)
                    opt = new Options() { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };

                if (e.get_Geometry(opt) == null) return null;



                return GetAllMeshes(e.get_Geometry(opt));

            }
            #endregion
        }
    }
}
