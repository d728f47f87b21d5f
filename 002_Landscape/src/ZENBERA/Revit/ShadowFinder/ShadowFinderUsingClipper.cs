/*
 * Computes, for each triangle of the top faces of chosen base elements, the part that other
 * elements shade from the sun or the part left lit. InitializeBasePlaneAndTransforms first builds
 * a plane facing against SunDirection through the bottom centre of the base elements' boxes, and
 * stores transforms between world and plane coordinates; every later step reads those properties,
 * so it must run first in each public Find call. Base and subject surfaces are triangulated in
 * plane space, where Z serves as the ray direction: subject triangles are flattened to 2D paths,
 * merged with Clipper unions, then intersected with or subtracted from each base triangle,
 * projected back along plane Z and mapped to world loops. The async and non-shadow entry points
 * process base triangles in parallel and report progress for a preparation phase and a shadow
 * phase.
 */
using Autodesk.Revit.DB;
using ZENBERA.Clipper2Lib;
using ZENBERA.Revit;
using DA.WPF;
using Landscape.Common.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZENBERA.Revit.ShadowFinder
{
    /// <summary>
    /// Keeps the sun direction for its lifetime; BasePlane and both transforms are overwritten at
    /// the start of each public FindShadow, FindShadowAsync or FindNonShadow call and read by every
    /// later step of that call.
    /// </summary>
    internal class ShadowFinderUsingClipper
    {
        /// <summary>
        /// Decimal-place precision handed to every Clipper Union, Intersect and Difference here;
        /// Clipper2's double-path operations scale coordinates by ten to this power and round, so
        /// plane-space coordinates are effectively rounded to six decimals before clipping.
        /// </summary>
        public const int ClipperPrecision = 6;
        /// <summary>
        /// Serves two roles: the length of the test segment cast along SunDirection in IsPointBelow
        /// and FindProjectPoint, and the total progress budget of the shadow phase, split evenly
        /// over base triangles (1000 / 250 triangles = 4 per triangle).
        /// </summary>
        private const double pointTestingLength = 1000;
        /// <summary>
        /// Pairs one mesh's triangles with the box of its vertices, so FindShadow and FindNonShadow
        /// can skip a whole face with one 2D box test before touching its triangles.
        /// </summary>
        private class TriangulatedFace
        {
            public List<ZENBERA.Revit.ShadowFinder.DATriangle> Triangles { get; private set; }
            public BoundingBoxXYZ BoundingBox { get; private set; }
            /// <summary>
            /// Mesh subjects keep every triangle; solid faces pass true, so only triangles whose
            /// normal has a positive, nonzero plane-space Z are kept. The box always comes from all
            /// mesh vertices, including those of dropped triangles.
            /// </summary>
            public TriangulatedFace(Mesh mesh, bool PositiveNormalOnly = false)
            {
                Triangles = PositiveNormalOnly
                    ? GetTriangles(mesh).Where(x => x.Normal.Z > 0 && !x.Normal.IsZeroLength()).ToList()
                    : GetTriangles(mesh);
                BoundingBox = GetBoundingBox(mesh);
            }
			/// <summary>
			/// Reads each triangle's vertices in mesh order. For OnePerFace meshes every triangle
			/// gets the normal at index 0; otherwise the normal is the unnormalised cross product
			/// (p1 − p0) × (p2 − p1), whose sign follows winding: for p0 (0,0,0), p1 (1,0,0), p2
			/// (1,1,0) it is (0,0,1), with length twice the triangle's area. A triangle whose read
			/// or construction throws is dropped, so the list can be shorter than NumTriangles.
			/// </summary>
			internal static List<DATriangle> GetTriangles(Mesh mesh)
			{
				int numTriangles = mesh.NumTriangles;
				var triangles = new List<DATriangle>();

				XYZ defaultNormal = mesh.GetNormal(0); // avoid repeated calls when faces are planar

				for (var index = 0; index < numTriangles; index++)
				{
					try
					{
						var triangle = mesh.get_Triangle(index);
						XYZ p0 = triangle.get_Vertex(0);
						XYZ p1 = triangle.get_Vertex(1);
						XYZ p2 = triangle.get_Vertex(2);

						XYZ normal;
						if (mesh.DistributionOfNormals == DistributionOfNormals.OnePerFace)
						{
							normal = defaultNormal;
						}
						else
						{
							// Compute normal directly from triangle
							normal = (p1 - p0).CrossProduct(p2 - p1);
						}

						triangles.Add(new DATriangle(p0, p1, p2, normal));
					}
					catch (Exception)
					{
						// Some meshes contain degenerate triangles; ignore them silently
					}
				}

				return triangles;
			}

			/// <summary>
			/// Scans the vertices directly, so the box is in whatever coordinates the mesh is in;
			/// callers pass meshes already moved into plane space. With no vertices the result is
			/// inverted, Min at double.MaxValue and Max at double.MinValue.
			/// </summary>
			private BoundingBoxXYZ GetBoundingBox(Mesh mesh)
            {
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                int vertexCount = mesh.Vertices.Count;
                for (int i = 0; i < vertexCount; i++)
                {
                    var v = mesh.Vertices[i];
                    if (v.X < minX) minX = v.X;
                    if (v.Y < minY) minY = v.Y;
                    if (v.Z < minZ) minZ = v.Z;
                    if (v.X > maxX) maxX = v.X;
                    if (v.Y > maxY) maxY = v.Y;
                    if (v.Z > maxZ) maxZ = v.Z;
                }

                return new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, maxZ) };
            }
        }

        /// <summary>
        /// Builds a world vector along which sunlight travels. North is BasisY turned by the
        /// project base point's angle; it is tilted up by the altitude about the equally turned X
        /// axis, then turned about world Z by 2π − azimuth so Revit's clockwise azimuth becomes a
        /// counter-clockwise rotation, and finally negated. Example with angle 0, altitude 30°,
        /// azimuth 90°: north (0,1,0) tilts to (0,0.866,0.5), a 270° turn gives (0.866,0,0.5),
        /// pointing east and up toward the sun, and the result is (−0.866,0,−0.5).
        /// </summary>
        public static XYZ GetSunDirection(View view)
        {
            // Get sun direction
            SunAndShadowSettings settings = view.SunAndShadowSettings;

            // Get rotation Transform from BasePoint.Angle
            var rotationTransform = Autodesk.Revit.DB.Transform.Identity;
            BasePoint basePoint = new FilteredElementCollector(view.Document)
                .OfCategory(BuiltInCategory.OST_ProjectBasePoint)
                .OfType<BasePoint>()
                .FirstOrDefault();
            if (basePoint != null) // Unlikely to be null but never be too safe
            {
                // The base point's angle, in Revit's internal radians, turns BasisY and BasisX so
                // that north and the altitude axis follow the project's rotation.
                double angle = basePoint.get_Parameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM).AsDouble();
                rotationTransform = Transform.CreateRotation(XYZ.BasisZ, angle); // Rotate Transform instead
            }

            XYZ northDirection = rotationTransform.OfVector(XYZ.BasisY);

            // Altitude // Rotate around the rotated BasisX
            var altitudeAngle = settings.SunAndShadowType == SunAndShadowType.Lighting
                ? settings.Altitude
                : settings.GetFrameAltitude(settings.ActiveFrame);

            // Altitude comes from the fixed setting for Lighting studies, otherwise from the
            // active frame of the sun study; rotating about the turned X axis lifts north toward
            // +Z without swinging it sideways.
            var altitudeRotation = Transform.CreateRotation(rotationTransform.OfVector(XYZ.BasisX), altitudeAngle).OfVector(northDirection);

            // Azimuth // Rotate around the standard BasisZ // Have to be clockwise to meet the definition of Revit
            double azimuthAngle = settings.SunAndShadowType == SunAndShadowType.Lighting
                ? settings.Azimuth
                : settings.GetFrameAzimuth(settings.ActiveFrame);
            // Revit.sun-settings.azimuth is clock wise. While translating coordinates in transform is clock wise as well.
            double azimuthModified = (2 * Math.PI) - azimuthAngle;

            // Azimuth is likewise fixed or taken from the active frame; this turn is about world
            // Z, and Negate flips the vector pointing at the sun into the direction light travels.
            var rotatedVector = (Transform.CreateRotation(XYZ.BasisZ, azimuthModified).OfVector(altitudeRotation)).Negate();

            return rotatedVector;
        }

        /// <summary>
        /// Plane through the bottom centre of the base elements' boxes with normal −SunDirection;
        /// null until the first Find call.
        /// </summary>
        public Plane BasePlane { get; private set; }
        /// <summary>
        /// Built from BasePlane by GeometryUtil.GetTransform; maps plane-space loops and triangles
        /// back to world.
        /// </summary>
        public Transform Plane2WorldTransform { get; private set; }
        /// <summary>
        /// Inverse of Plane2WorldTransform; subject meshes, base meshes and boxes all pass through
        /// it, so shadow tests can work in plane XY and drop plane Z.
        /// </summary>
        public Transform World2PlaneTransform { get; private set; }
        public XYZ SunDirection { get; }

        /// <summary>
        /// Stored as given, without normalising; its negation becomes BasePlane's normal.
        /// </summary>
        public ShadowFinderUsingClipper(XYZ sunDirection)
        {
            SunDirection = sunDirection;
        }

        /// <summary>
        /// Collects visible elements of the view through ExternalEventUtility.Run and awaits it,
        /// then drops base elements and elements whose boxes miss every base box. Returns null when
        /// no candidates remain. Otherwise each base triangle yields its shadow loops or, when none
        /// are found, the triangle with null loops, so lit triangles appear in the result too.
        /// Triangles whose work throws are logged and left out, and results come from a
        /// ConcurrentBag, so their order does not follow baseTriangles.
        /// </summary>
        public async Task<ShadowResult?> FindShadowAsync(IList<(Element element, Autodesk.Revit.DB.Transform? transform)> baseElements, View3D view, ProgressInformation progress = null)
        {
            progress?.UpdateProgress("Preparing for Shadow Finding");
            // Must come before the box transform below and before any triangulation, since both
            // read World2PlaneTransform.
            InitializeBasePlaneAndTransforms(baseElements, out BoundingBoxXYZ[] boundingBoxes);

            // Get All Element need to test
            boundingBoxes = boundingBoxes.Select(bb => Helpers.TransformBoundingBox(bb, World2PlaneTransform)).ToArray();

            (Element element, Autodesk.Revit.DB.Transform? transform)[] subjects = null;
            await ExternalEventUtility.Run(() =>
            {
                subjects = VisibleElementCollector.GetVisible3DElementsInView(view)
                .ToArray();

            });

            subjects = subjects.Where(x => !IsBaseElement(x, baseElements))
                .Where(x => IsBoundingBoxIntersect(x, boundingBoxes)).ToArray();

            if (subjects == null || subjects.Length == 0) return null;

            ZENBERA.Revit.ShadowFinder.DATriangle[] baseTriangles = GetTopFaceTrianglesFromBaseElements(baseElements);
            TriangulatedFace[] subjectTriangulatedFaces = GetTriangulatedFacesFromShadowSubjects(subjects, progress);

            progress?.UpdateProgress("Finding Shadow");

            // Spreads the 1000-unit shadow-phase budget over base triangles; with zero triangles
            // the double division yields infinity, but no iteration reports it.
            double progressIncrement = pointTestingLength / baseTriangles.Length;

            var shadowOnFaces = new ConcurrentBag< ShadowOnFace>();
            // Each base triangle is clipped on its own against the same subject faces and
            // transforms, so iterations meet only when adding to the bag and reporting progress.
            System.Threading.Tasks.Parallel.ForEach(baseTriangles, x =>
            {
                try
                {
                    var paths = FindShadow(subjectTriangulatedFaces, x);
                    var shadowOnFace = PlaneLoopsToShadowOnFace(x, paths);

                    if (shadowOnFace != null && shadowOnFace.Loops?.Count > 0)
                    {
                        shadowOnFaces.Add(shadowOnFace);
                    }
                    else
                    {
                        // Without shadow the triangle is still returned, in world coordinates with
                        // null loops, unless its normal is zero length.
                        var subjectFreeFace = new ShadowOnFace(x.CreateTransformed(Plane2WorldTransform), null);
                        if (!subjectFreeFace.Normal.IsZeroLength()) shadowOnFaces.Add(subjectFreeFace);
                    }
                }
                catch (Exception e)
                {
                    Serilog.Log.Logger.Error(e, "Failed to find shadow on face");
                }
                finally
                {
                    // Runs in finally so failed triangles still advance progress and the phase
                    // reaches its full budget.
                    progress?.UpdateProgress(progressIncrement);
                }
            });

            if (shadowOnFaces.Count == 0) return null;

            return new ShadowResult()
            {
                Shadows = shadowOnFaces.ToList()
            };
        }

        /// <summary>
        /// Sequential variant: collects visible elements directly, applies the same base and box
        /// filters, and keeps only triangles that have shadow loops, so unlike FindShadowAsync lit
        /// triangles are absent. Returns null when no candidates or no shadowed triangles remain.
        /// </summary>
        public ShadowResult? FindShadow(IList<(Element element, Autodesk.Revit.DB.Transform? transform)> baseElements, View3D view)
        {
			InitializeBasePlaneAndTransforms(baseElements, out BoundingBoxXYZ[] boundingBoxes);

            // Get All Element need to test
            boundingBoxes = boundingBoxes.Select(bb => Helpers.TransformBoundingBox(bb, World2PlaneTransform)).ToArray();

            var subjects = VisibleElementCollector.GetVisible3DElementsInView(view)
                .Where(x => !IsBaseElement(x, baseElements))
                .Where(x => IsBoundingBoxIntersect(x, boundingBoxes))
                .ToArray();
            if (subjects.Length == 0) return null;

            ZENBERA.Revit.ShadowFinder.DATriangle[] baseTriangles = GetTopFaceTrianglesFromBaseElements(baseElements);
            TriangulatedFace[] subjectTriangulatedFaces = GetTriangulatedFacesFromShadowSubjects(subjects);

            List<ShadowOnFace> shadowOnFaces = baseTriangles
                .Select(x => PlaneLoopsToShadowOnFace(x, FindShadow(subjectTriangulatedFaces, x)))
                .Where(x => x != null).ToList();

            if (shadowOnFaces.Count == 0) return null;

            return new ShadowResult()
            {
                Shadows = shadowOnFaces
            };
        }

        /// <summary>
        /// Returns the lit parts of base triangles. Subjects come from the caller and get the same
        /// base and box filtering; with null or no remaining subjects every base triangle comes
        /// back whole, its three world corners forming its one loop. isTakingTopPartOnly chooses
        /// whether subject triangles are first cut to what lies above the base triangle or used
        /// whole. Triangles with no lit loops are kept with null loops, as in FindShadowAsync.
        /// </summary>
        public ShadowResult? FindNonShadow(IList<(Element element, Autodesk.Revit.DB.Transform? transform)> baseElements, IList<(Element element, Autodesk.Revit.DB.Transform? transform)>? subjects
            , bool isTakingTopPartOnly = true, ProgressInformation progress = null)
        {
            progress?.UpdateProgress("Preparing for Shadow Finding");
            InitializeBasePlaneAndTransforms(baseElements, out BoundingBoxXYZ[] boundingBoxes);

            // Get All Element need to test
            boundingBoxes = boundingBoxes.Select(bb => Helpers.TransformBoundingBox(bb, World2PlaneTransform)).ToArray();
            if (subjects != null)
            {
                subjects = subjects.Where(x => !IsBaseElement(x, baseElements))
              .Where(x => IsBoundingBoxIntersect(x, boundingBoxes)).ToArray();
            }

            ZENBERA.Revit.ShadowFinder.DATriangle[] baseTriangles = GetTopFaceTrianglesFromBaseElements(baseElements);
            
			if (subjects == null || subjects.Count == 0)
            {
                return new ShadowResult()
                {
                    Shadows = baseTriangles.Select(x => x.CreateTransformed(Plane2WorldTransform))
                    .Select(x => new ShadowOnFace(x, new List<List<XYZ>>() { new() { x.P0, x.P1, x.P2 } })).ToList()
                };
            }

            TriangulatedFace[] subjectTriangulatedFaces = GetTriangulatedFacesFromShadowSubjects(subjects, progress);

            progress?.UpdateProgress("Finding Shadow");

            double progressIncrement = pointTestingLength / baseTriangles.Length;

            var nonshadowOnFaces = new ConcurrentBag<ShadowOnFace>();
            System.Threading.Tasks.Parallel.ForEach(baseTriangles, x =>
            {
                try
                {
                    var nonPaths = FindNonShadow(subjectTriangulatedFaces, x, isTakingTopPartOnly);
                    var nonShadowOnFace = PlaneLoopsToShadowOnFace(x, nonPaths);

                    if (nonShadowOnFace != null && nonShadowOnFace.Loops?.Count > 0)
                    {
                        nonshadowOnFaces.Add(nonShadowOnFace);
                    }
                    else
                    {
                        // A triangle without lit loops, including one facing away from plane +Z,
                        // is kept with null loops when its normal is nonzero.
                        var subjectFreeFace = new ShadowOnFace(x.CreateTransformed(Plane2WorldTransform), null);
                        if (!subjectFreeFace.Normal.IsZeroLength()) nonshadowOnFaces.Add(subjectFreeFace);
                    }
                }
                catch (Exception e)
                {
                    Serilog.Log.Logger.Error(e, "Failed to find non shadow on face");
                }
                finally
                {
                    progress?.UpdateProgress(progressIncrement);
                }
            });
            if (nonshadowOnFaces.Count == 0) return null;

            return new ShadowResult()
            {
                Shadows = nonshadowOnFaces.ToList()
            };
        }

        /// <summary>
        /// Matches by element id plus document path, so an element with the same id in another
        /// document is not treated as a base.
        /// </summary>
        private bool IsBaseElement((Element element, Autodesk.Revit.DB.Transform? Transform)
            subject, IList<(Element element, Autodesk.Revit.DB.Transform? Transform)> baseElements)
        {
            return baseElements.Any(x => x.element.Id.IsEquals(subject.element.Id)
            && string.Equals(x.element.Document.PathName, subject.element.Document.PathName));
        }
        
        /// <summary>
        /// Moves the subject's model box into plane space, applying the subject's own transform
        /// first when present (World2PlaneTransform * transform applies the right-hand transform
        /// first). Keeps the subject when its plane-space top reaches at least the bottom of some
        /// base box and their footprints overlap in plane XY. Elements with no box, or whose test
        /// throws, are excluded.
        /// </summary>
        private bool IsBoundingBoxIntersect((Element element, Autodesk.Revit.DB.Transform? Transform) elementInfo, BoundingBoxXYZ[] boundingBoxes)
        {
            try
            {

                var bb = elementInfo.element.get_BoundingBox(null);
                if (bb == null) return false;

                var transform = elementInfo.Transform == null ? World2PlaneTransform : World2PlaneTransform * elementInfo.Transform;
                bb = Helpers.TransformBoundingBox(bb, transform);

                return boundingBoxes.Any(x => bb.Max.Z >= x.Min.Z && x.IsIntersectIn2D(bb));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Variant for caller-given subjects with no base or box filtering, run sequentially; the
        /// bounding boxes are discarded. Only shadowed triangles are returned, and null means none.
        /// </summary>
        public ShadowResult? FindShadow(IList<(Element element, Autodesk.Revit.DB.Transform? transform)> baseElements
            , IList<(Element element, Autodesk.Revit.DB.Transform? transform)> subjects)
        {
            InitializeBasePlaneAndTransforms(baseElements, out var _);

            ZENBERA.Revit.ShadowFinder.DATriangle[] baseTriangles = GetTopFaceTrianglesFromBaseElements(baseElements);
            TriangulatedFace[] subjectTriangulatedFaces = GetTriangulatedFacesFromShadowSubjects(subjects);

            List<ShadowOnFace> shadowOnFaces = baseTriangles
                .Select(x => PlaneLoopsToShadowOnFace(x, FindShadow(subjectTriangulatedFaces, x)))
                .Where(x => x != null).ToList();

            if (shadowOnFaces.Count == 0) return null;

            return new ShadowResult()
            {
                Shadows = shadowOnFaces
            };
        }

        /// <summary>
        /// Maps loops from plane to world and pairs them with the world-space triangle. Returns
        /// null for null or empty paths, and also when the built ShadowOnFace reports no loops or a
        /// zero normal, so callers can treat null as nothing to record.
        /// </summary>
        private ShadowOnFace PlaneLoopsToShadowOnFace(ZENBERA.Revit.ShadowFinder.DATriangle topFaceTriangle, List<List<XYZ>> paths)
        {
            if (paths != null && paths.Count > 0)
            {
                var pathsInWorld = paths
                .Select(path => path.Select(point => Plane2WorldTransform.OfPoint(point)).ToList()).ToList();
                var sbadowOnFace = new ShadowOnFace(topFaceTriangle.CreateTransformed(Plane2WorldTransform), pathsInWorld);
                if (sbadowOnFace.Loops?.Count > 0 && !sbadowOnFace.Normal.IsZeroLength())
                {
                    return sbadowOnFace;
                }
            }

            return null;
        }

        /// <summary>
        /// Triangulates all subject faces into plane space. With progress, the phase budget of 100
        /// is split by subject count and reported once per subject as SelectMany pulls it; for
        /// example, 4 subjects report 25 each. ToArray forces this, and the lazy face work in
        /// GetTriangulatedFaces, to happen before the method returns.
        /// </summary>
        private TriangulatedFace[] GetTriangulatedFacesFromShadowSubjects(IList<(Element element, Autodesk.Revit.DB.Transform? transform)> subjects, ProgressInformation? progress = null)
        {
            if (progress == null)
            {
                return subjects.SelectMany(subject => GetTriangulatedFaces(subject, World2PlaneTransform)).ToArray();
            }
            else
            {
                double increment = (100.0 / subjects.Count);

                return subjects.SelectMany(subject =>
                {
                    progress.UpdateProgress(increment);
                   return GetTriangulatedFaces(subject, World2PlaneTransform);
                }).ToArray();
            }
        }

        /// <summary>
        /// Gathers base surfaces from two sources: every mesh in the element geometry, kept whole,
        /// and only the top faces of every solid as chosen by ElementEdgeLoopService.GetTopFaces,
        /// triangulated. Both apply the element's own transform when it is set and not Identity,
        /// are then moved into plane space and split by TriangulatedFace.GetTriangles, so normals
        /// follow the mesh's normal distribution or winding. IncludeNonVisibleObjects is on, so
        /// geometry not normally shown is included too.
        /// </summary>
        private ZENBERA.Revit.ShadowFinder.DATriangle[] GetTopFaceTrianglesFromBaseElements(IList<(Element element, Autodesk.Revit.DB.Transform transform)> baseElements)
        {
            var options = new Options()
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = true
            };

			// if location is hosting AdaptiveComponentInstanceUtils.HasReferencePoint. then i need to take its transforms to account
			Mesh[] baseMeshes = baseElements
				.Select(x =>
				{
					if (x.transform != null && x.transform != Transform.Identity)
					{
						return GetAllMeshes(x.element, options).Select(mesh => mesh.get_Transformed(x.transform));
					}
					else
					{
						return GetAllMeshes(x.element, options);
					}
				}).SelectMany(x => x).ToArray();

            var baseSolids = baseElements
				.Select(x =>
				{
					if (x.transform != null && x.transform != Transform.Identity)
					{
						return GeometryUtil.GetAllSolids(x.element, options)
							.Select(solid => SolidUtils.CreateTransformed(solid, x.transform))
							.ToList();
					}
					else
					{
						return GeometryUtil.GetAllSolids(x.element, options);
					}
				});

            // World2PlaneTransform is applied after each element transform, to the combined
            // sequence of solid top faces and meshes.
            return baseSolids
				.SelectMany(x => x) // Flatten solids
                .Select(x=>ElementEdgeLoopService.GetTopFaces(x)).SelectMany(x => x) //Take top faces
				.Select(x => x.Triangulate())
				.Concat(baseMeshes)
				.Select(x => x.get_Transformed(World2PlaneTransform))
				.SelectMany(x => TriangulatedFace.GetTriangles(x)).ToArray();
        }

        /// <summary>
        /// With no options, Fine detail and computed references are used. Returns null when the
        /// element has no geometry, otherwise a list that may be empty.
        /// </summary>
        private static List<Mesh> GetAllMeshes(Element element, Options opt = null)
        {
            if (opt == null)
            {
                opt = new Options
                {
                    ComputeReferences = true,
                    DetailLevel = ViewDetailLevel.Fine
                };
            }
            GeometryElement geomElem = element.get_Geometry(opt);
            if (geomElem == null)
                return null;

            List<Mesh> result = new List<Mesh>();
            GetGeoMeshes(geomElem, ref result);

            return result;
        }

        /// <summary>
        /// Depth-first walk that appends Mesh objects. Solids and other types are skipped, and
        /// geometry from GetInstanceGeometry is recursed into, so nested family meshes are included
        /// in their placed coordinates.
        /// </summary>
        internal static void GetGeoMeshes(GeometryElement geoElem, ref List<Mesh> result)
        {
            foreach (GeometryObject geom in geoElem)
            {
                var m = geom as Mesh;
                if (m != null)
                {
                    result.Add(m);
                }
                else
                {
                    var inst = geom as GeometryInstance;

                    if (inst != null && inst.GetInstanceGeometry() != null)
                    {
                        GetGeoMeshes(inst.GetInstanceGeometry(), ref result);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only for geometry whose graphics style category is a lighting fixture
        /// source or a door or window glass projection; GetTriangulatedFaces skips objects for
        /// which this is true. Invalid style ids, non-GraphicsStyle elements, a null category and
        /// any exception give false, so such geometry stays in the test.
        /// </summary>
        internal static bool IsSubjectTest(Document doc, GeometryObject go)
        {
            if (go.GraphicsStyleId == ElementId.InvalidElementId) return false;
            try
            {
                var graphicsStyle = doc.GetElement(go.GraphicsStyleId) as GraphicsStyle;

                if (graphicsStyle == null) return false;

                // Exclude geometry of these categories from shadow testing
                if (graphicsStyle.GraphicsStyleCategory != null)
                {
                    if (graphicsStyle.GraphicsStyleCategory.Id.IsEquals(BuiltInCategory.OST_LightingFixtureSource)
                        || graphicsStyle.GraphicsStyleCategory.Id.IsEquals(BuiltInCategory.OST_DoorsGlassProjection)
                        || graphicsStyle.GraphicsStyleCategory.Id.IsEquals(BuiltInCategory.OST_WindowsGlassProjection))
                        return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Cleans a polygon loop in place; lists under three points are left unchanged. Trailing
        /// points equal to the first are dropped while more than two remain, then consecutive
        /// near-equal points are removed walking backward, so removals do not shift indices still
        /// to be visited. Example: A,B,B,C,A becomes A,B,B,C, then A,B,C. The second pass can leave
        /// fewer than three points, so TakeTopPart checks the count afterwards.
        /// </summary>
        internal static void RemoveDuplicatePoints(ref List<XYZ> points)
        {
            if (points.Count < 3)
            {
                return;
            }

            while (points.Count > 2)
            {
                if (points[0].IsAlmostEqualTo(points[points.Count - 1]))
                {
                    points.RemoveAt(points.Count - 1);
                    continue;
                }

                break;
            }

            if (points.Count < 3)
            {
                return;
            }

            for (int i = points.Count - 1; i >= 1; i--)
            {
                if (points[i - 1].IsAlmostEqualTo(points[i]))
                {
                    points.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Boxes come from get_BoundingBox(null), mapped through the element's own transform when
        /// it is set and not Identity, and are returned in world coordinates; callers move them
        /// into plane space themselves. The plane's normal is −SunDirection and its origin the
        /// point from FindBottomCenter, and World2PlaneTransform is the inverse of the transform
        /// built from that plane.
        /// </summary>
        private void InitializeBasePlaneAndTransforms(IList<(Element element, Autodesk.Revit.DB.Transform transform)> baseElements, out BoundingBoxXYZ[] baseElementsBoundingBoxes)
        {
            // Base elements, base triangles and projection plane
            BoundingBoxXYZ[] allBBs = baseElements.Select(x =>
            {
                var bb = x.element.get_BoundingBox(null);

                // if location is hosting AdaptiveComponentInstanceUtils.HasReferencePoint. then i need to take its transforms to account
                if (x.transform != null && x.transform != Transform.Identity)
                {
                    bb = Helpers.TransformBoundingBox(bb, x.transform);
                }

                return bb;
            }).ToArray();

            XYZ bottomCenter = FindBottomCenter(allBBs);
   
            BasePlane = Plane.CreateByNormalAndOrigin(-SunDirection, bottomCenter);

            Plane2WorldTransform = GeometryUtil.GetTransform(BasePlane);
            World2PlaneTransform = Plane2WorldTransform.Inverse;
            baseElementsBoundingBoxes = allBBs;
        }

        /// <summary>
        /// Returns the shaded loops on one base triangle, in plane coordinates. A triangle whose
        /// normal has clearly negative plane Z (beyond 1e-9) is returned whole as shaded, while
        /// near-vertical ones go through clipping. Subject faces whose box misses the triangle's
        /// box in 2D are skipped. For each other face, the part of each subject triangle kept by
        /// DATriangle.TakeTopPart is flattened to a 2D path, and the face's paths are added to a
        /// running union. The union is intersected with the base path, and each piece is projected
        /// back onto the triangle along plane Z, dropping failed projections.
        /// </summary>
        private List<List<XYZ>> FindShadow(IList<TriangulatedFace> subjectTriangulatedFaces, ZENBERA.Revit.ShadowFinder.DATriangle baseTriangle)
        {
            if (!GeometryUtil.IsAlmostEqual(baseTriangle.Normal.Z, 0, 1.0e-09) && baseTriangle.Normal.Z < 0)
            {
                return new List<List<XYZ>>() { new() { baseTriangle.P0, baseTriangle.P1, baseTriangle.P2 } };
            }

            PathsD baseD = new();
            // Every path is made counter-clockwise, so that under NonZero fill overlapping paths
            // add up instead of cancelling: a clockwise path over a counter-clockwise one would
            // sum to a winding of zero and open a hole. A base triangle with no usable path gives
            // null, which callers treat as no shadow.
            PathD basePath = Helpers.EnsureCounterClockwise(baseTriangle.Get2DPathD());
            if (basePath == null) return null;
            baseD.Add(basePath);

            PathsD maxFaceD = new();

            for (int i = 0; i < subjectTriangulatedFaces.Count; i++)
            {
                TriangulatedFace subjectTriangulatedFace = subjectTriangulatedFaces[i];
                if (baseTriangle.BoundingBox.IsIntersectIn2D(subjectTriangulatedFace.BoundingBox))
                {
                    PathsD tempD = new();
                    foreach (ZENBERA.Revit.ShadowFinder.DATriangle triangle in subjectTriangulatedFace.Triangles)
                    {
                        var points = baseTriangle.TakeTopPart(triangle);

                        if (points != null)
                        {
                            var path = Helpers.EnsureCounterClockwise(Helpers.PointsTo2DPathD(points));
                            if (path != null)
                            {
                                tempD.Add(path);
                            }
                        }
                    }
                    if (tempD.Count >= 1)
                    {
                        // Union per face merges that face's triangles with everything gathered so
                        // far, so maxFaceD stays a set of merged polygons instead of growing by
                        // every triangle.
                        maxFaceD = Clipper.Union(maxFaceD, tempD, FillRule.NonZero, ClipperPrecision);
                    }
                }
            }

            // Intersection trims the union to the base triangle; when nothing overlaps the result
            // is an empty list, not null.
            PathsD pathsInBaseD = Clipper.Intersect(maxFaceD, baseD, FillRule.NonZero, ClipperPrecision);
            XYZ projectDirection = XYZ.BasisZ;
            var result = pathsInBaseD
                .Select(path => baseTriangle.Project(path, projectDirection))
                .Where(x => x != null)
                .ToList();

            return result;
        }

        /// <summary>
        /// Lit counterpart of FindShadow. A triangle facing clearly away from plane +Z has no lit
        /// part and returns null; with no subject faces the whole triangle is lit; base paths under
        /// three points give null. When isTakingTopPartOnly is false, every subject triangle is
        /// used whole, including parts below the base triangle. The lit area is the base path minus
        /// the union of subject paths.
        /// </summary>
        private List<List<XYZ>> FindNonShadow(IList<TriangulatedFace> subjectTriangulatedFaces, ZENBERA.Revit.ShadowFinder.DATriangle baseTriangle, bool isTakingTopPartOnly = true)
        {
            if (!GeometryUtil.IsAlmostEqual(baseTriangle.Normal.Z, 0, 1.0e-09) && baseTriangle.Normal.Z < 0)
            {
                return null;
            }

            if(subjectTriangulatedFaces == null || subjectTriangulatedFaces.Count == 0)
            {
                return new List<List<XYZ>>() { new() { baseTriangle.P0, baseTriangle.P1, baseTriangle.P2 } };
            }

            PathsD baseD = new();
            PathD basePath = Helpers.EnsureCounterClockwise(baseTriangle.Get2DPathD());
            if(basePath == null || basePath.Count < 3) return null;
            baseD.Add(basePath);

            PathsD maxFaceD = new();

            for (int i = 0; i < subjectTriangulatedFaces.Count; i++)
            {
                TriangulatedFace subjectTriangulatedFace = subjectTriangulatedFaces[i];
                if (baseTriangle.BoundingBox.IsIntersectIn2D(subjectTriangulatedFace.BoundingBox))
                {
                    PathsD tempD = new PathsD();
                    foreach (ZENBERA.Revit.ShadowFinder.DATriangle triangle in subjectTriangulatedFace.Triangles)
                    {
                        var points = isTakingTopPartOnly ? baseTriangle.TakeTopPart(triangle) : new XYZ[] { triangle.P0, triangle.P1, triangle.P2 };
                        if (points != null)
                        {
                            var path = Helpers.EnsureCounterClockwise(Helpers.PointsTo2DPathD(points));
                            if (path != null)
                            {
                                tempD.Add(path);
                            }
                        }
                    }
                    if (tempD.Count >= 1)
                    {
                        maxFaceD = Clipper.Union(maxFaceD, tempD, FillRule.NonZero, ClipperPrecision);
                    }
                }
            }

            // Difference keeps the base area not covered; with an empty union it returns the base
            // path itself.
            PathsD pathsInBaseD = Clipper.Difference(baseD, maxFaceD, FillRule.NonZero, ClipperPrecision);
            XYZ projectDirection = XYZ.BasisZ;
            var result = pathsInBaseD
                .Select(path => baseTriangle.Project(path, projectDirection))
                .Where(x => x != null)
                .ToList();

            return result;
        }

        /// <summary>
        /// Lazy iterator: errors while collecting geometry are swallowed, and the subject then
        /// yields nothing. A mesh yields one face holding all its triangles; a solid yields one
        /// face per face, triangulated, moved into plane space and kept only where normals have
        /// positive plane Z. Objects for which IsSubjectTest is true are skipped. Because it is
        /// lazy, these Revit calls happen when the caller enumerates.
        /// </summary>
        private IEnumerable<TriangulatedFace> GetTriangulatedFaces((Element element, Autodesk.Revit.DB.Transform transform) subject, Transform worldToPlanetransform)
        {
            List<GeometryObject> wantSubjects = null;
            try
            {
                wantSubjects = GetSolidsOrMeshes(subject.element, transform: subject.transform);
            }
            catch (Exception)
            {
            }

            if (wantSubjects == null || wantSubjects.Count <= 0) yield break;

            var doc = subject.element.Document;

            foreach (var go in wantSubjects)
            {
                if (go is Mesh mesh)
                {
                    if (IsSubjectTest(doc, go)) continue;
                    yield return new TriangulatedFace(mesh.get_Transformed(worldToPlanetransform));

                }
                else if (go is Solid solid)
                {
                    if (IsSubjectTest(doc, go)) continue;
                    foreach (Face face in solid.Faces)
                    {
                        var faceMesh = face.Triangulate();
                        if (faceMesh == null) continue;
                        faceMesh = faceMesh.get_Transformed(worldToPlanetransform);
                        yield return new TriangulatedFace(faceMesh,true);
                    }
                } 
            }
        }

        /// <summary>
        /// Z is the lowest of the boxes' Min.Z and Max.Z values; X and Y are the unweighted mean of
        /// box centres, so a large and a small box count equally. Example: a box centred at (0,0)
        /// with Min.Z 3 and one centred at (10,4) with Min.Z 1 give (5,2,1). An empty list divides
        /// 0 by 0 and gives NaN coordinates.
        /// </summary>
        private XYZ FindBottomCenter(IList<BoundingBoxXYZ> allBBs)
        {
            double minZ = double.MaxValue;

            double accX = 0, accY = 0;

            for (int i = 0; i < allBBs.Count; i++)
            {
                var bb = allBBs[i];
                if (bb.Min.Z < minZ)
                {
                    minZ = bb.Min.Z;
                }
                if (bb.Max.Z < minZ)
                {
                    minZ = bb.Max.Z;
                }

                accX += (bb.Min.X + bb.Max.X) / 2;
                accY += (bb.Min.Y + bb.Max.Y) / 2;
            }

            var count = allBBs.Count;
            accX /= count;
            accY /= count;

            return new XYZ(accX, accY, minZ);
        }

        /// <summary>
        /// Intersects the subject with the base solid; an empty or near-zero-volume (1e-9)
        /// intersection means no cut and a null remainder. Otherwise the remainder is the subject
        /// minus that intersection, and isCut is true. Any exception from the Boolean operations
        /// gives the no-cut result.
        /// </summary>
        public void FindTopSolidParts(Solid subjectSolid, Solid unionBaseSolid
            , out bool isCut, out Solid remainingSolid)
        {
            try
            {
                // This may crash Revit, not active in multi-thread
                Solid cutResult = BooleanOperationsUtils.ExecuteBooleanOperation(subjectSolid, unionBaseSolid, BooleanOperationsType.Intersect);

                if (cutResult == null || GeometryUtil.IsAlmostEqual(cutResult.Volume, 0, 1.0E-9))
                {
                    remainingSolid = null;
                    isCut = false;

                    return;
                }

                // This may crash Revit, not active in multi-thread
                remainingSolid = BooleanOperationsUtils.ExecuteBooleanOperation(subjectSolid, cutResult, BooleanOperationsType.Difference);

                isCut = true;
            }
            catch (Exception)
            {
                remainingSolid = null;
                isCut = false;

            }
        }

        /// <summary>
        /// Tessellates with LevelOfDetail 0.5, the middle of Revit's 0 to 1 range. Returns null
        /// when the solid can't be tessellated; triangles from every shell component are built from
        /// their three vertices without a normal, and a triangle whose read fails is skipped.
        /// </summary>
        private List<ZENBERA.Revit.ShadowFinder.DATriangle> GetTrianglesFromSolid(Solid solid)
        {
            if (!SolidUtils.IsValidForTessellation(solid)) return null;

            List<ZENBERA.Revit.ShadowFinder.DATriangle> rlt = new();
            SolidOrShellTessellationControls STriangles = new() { LevelOfDetail = 0.5 };
            TriangulatedSolidOrShell triangles = SolidUtils.TessellateSolidOrShell(solid, STriangles);

            var nbShellCompo = triangles.ShellComponentCount;
            for (int i = 0; i < nbShellCompo; i++)
            {
                var triangleComponent = triangles.GetShellComponent(i);
                int nb = triangleComponent.TriangleCount;
                for (int j = 0; j < nb; j++)
                {
                    try
                    {
                        var triangle = triangleComponent.GetTriangle(j);
                        XYZ p1 = triangleComponent.GetVertex(triangle.VertexIndex0);
                        XYZ p2 = triangleComponent.GetVertex(triangle.VertexIndex1);
                        XYZ p3 = triangleComponent.GetVertex(triangle.VertexIndex2);
                        rlt.Add(new ZENBERA.Revit.ShadowFinder.DATriangle(p1, p2, p3));
                    }
                    catch (Exception)
                    {
                    }

                }
            }
            return rlt;
        }

        /// <summary>
        /// Keeps the part of a triangle that lies above topFaces by IsPointBelow's ray test, as a
        /// list of triangles. All three corners above returns the triangle itself, and none above
        /// returns null. Otherwise each edge contributes its above part, and the points are
        /// de-duplicated and fanned into triangles. Example: P0 above, P1 and P2 not: the edges
        /// give P0,X01 and X20,P0 and nothing for P1–P2; the closing P0 is removed, and one
        /// triangle P0,X01,X20 results.
        /// </summary>
        private List<ZENBERA.Revit.ShadowFinder.DATriangle> TakeTopPart(ZENBERA.Revit.ShadowFinder.DATriangle triangle, Autodesk.Revit.DB.Face[] topFaces)
        {
            // Return the part of the segment which is above
            XYZ[] TakeTopSegment(XYZ p0, bool p0_Ablove, XYZ p1, bool p1_Ablove, Autodesk.Revit.DB.Face[] f)
            {
                if (p0_Ablove && p1_Ablove)
                {
                    return new XYZ[] { p0, p1 };
                }

                if (!p0_Ablove && !p1_Ablove)
                {
                    return null;
                }

                XYZ pin = null;
                using (var l = Line.CreateBound(p0, p1))
                    for (int i = f.Length - 1; i >= 0; i--)
                    {
                        {
                            if (f[i].Intersect(l, out var results) == SetComparisonResult.Overlap && results != null && results.Size > 0)
                            {
                                pin = results.get_Item(0).XYZPoint;

                                break;
                            }
                        }
                    }

                if (pin == null)
                {
                    return new XYZ[] { p0, p1 };
                }

                if (p0_Ablove)
                {
                    return new XYZ[] { p0, pin };
                }

                return new XYZ[] { pin, p1 };
            }

            // Fan triangulation from the first point: n points give n−2 triangles, so A,B,C,D
            // gives ABC and ACD.
            List<ZENBERA.Revit.ShadowFinder.DATriangle> GetTriangles(List<XYZ> points)
            {
                var subTriangles = new List<ZENBERA.Revit.ShadowFinder.DATriangle>();
                if (points.Count == 3)
                {
                    subTriangles.Add(new ZENBERA.Revit.ShadowFinder.DATriangle(
                        points[0], points[1], points[2]));
                }
                else
                {
                    XYZ p0 = points[0];
                    for (int i = 1; i < points.Count - 1; i++)
                    {
                        subTriangles.Add(new ZENBERA.Revit.ShadowFinder.DATriangle(p0, points[i], points[i + 1]));
                    }
                }

                return subTriangles;
            }

            #region Body

            // A corner counts as above when IsPointBelow is false, that is, when its ray along
            // SunDirection meets some top face.
            bool p0_Above = !IsPointBelow(triangle.P0, topFaces);
            bool p1_Above = !IsPointBelow(triangle.P1, topFaces);
            bool p2_Above = !IsPointBelow(triangle.P2, topFaces);

            if(p0_Above && p1_Above && p2_Above)
            {
                return new List<ZENBERA.Revit.ShadowFinder.DATriangle>() { triangle };
            }

            if (!p0_Above && !p1_Above && !p2_Above)
            {
                return null;
            }

            var points = new List<XYZ>();
            var pts = TakeTopSegment(triangle.P0, p0_Above, triangle.P1, p1_Above, topFaces);
            if(pts != null) points.AddRange(pts);
            pts = TakeTopSegment(triangle.P1, p1_Above, triangle.P2, p2_Above, topFaces);
            if (pts != null) points.AddRange(pts);
            pts = TakeTopSegment(triangle.P2, p2_Above, triangle.P0, p0_Above, topFaces);
            if (pts != null) points.AddRange(pts);

            RemoveDuplicatePoints(ref points);
            if (points.Count < 3) return null;

            return GetTriangles(points);
            #endregion
        }

        /// <summary>
        /// Casts a 1000-unit segment from the point along SunDirection; returns false as soon as
        /// any face overlaps it, and true when none does or the array is empty.
        /// </summary>
        private bool IsPointBelow(XYZ point, Autodesk.Revit.DB.Face[] topFaces)
        {
            using (var line = Autodesk.Revit.DB.Line.CreateBound(point, point + SunDirection * pointTestingLength))
                for (int j = topFaces.Length - 1; j >= 0; j--)
                {
                    if (topFaces[j].Intersect(line) == SetComparisonResult.Overlap)
                    {
                        return false;
                    }
                }

            return true;
        }

        /// <summary>
        /// Performs the same segment test as IsPointBelow and returns the same value.
        /// </summary>
        private bool FindProjectPoint(XYZ point, Autodesk.Revit.DB.Face[] topFaces)
        {
            using (var line = Autodesk.Revit.DB.Line.CreateBound(point, point + SunDirection * pointTestingLength))
                for (int j = topFaces.Length - 1; j >= 0; j--)
                {
                    if (topFaces[j].Intersect(line) == SetComparisonResult.Overlap)
                    {
                        return false;
                    }
                }

            return true;
        }

        /// <summary>
        /// Sets Z to 0; together with XYZToPointD, which discards Z, this converts between Revit
        /// points and Clipper PointD.
        /// </summary>
        private XYZ PointDToXYZ(PointD pointD)
        {
            return new XYZ(pointD.x, pointD.y, 0);
        }

        private PointD XYZToPointD(XYZ point)
        {
            return new PointD(point.X, point.Y);
        }

        /// <summary>
        /// Intersects the bound line from point to point + direction with the plane; any result
        /// other than Overlap throws.
        /// </summary>
        private XYZ ProjectPointOntoPlane(XYZ point, Plane plane, XYZ direction)
        {

            if (Autodesk.Revit.DB.Line.CreateBound(point, point + direction)
                .Intersect(plane, true, out XYZ projected) == SetComparisonResult.Overlap)
            {
                return projected;
            }

            throw new Exception("Can not project point to plane");
        }

        /// <summary>
        /// Recursive helper: adds every solid and mesh, each passed through the transform when it
        /// is set and not Identity, and recurses into instance geometry with the same transform.
        /// Unlike the element overload, zero-volume solids are kept here.
        /// </summary>
        private void GetSolidsOrMeshes(GeometryElement geometryInstance, Autodesk.Revit.DB.Transform transform, ref List<GeometryObject> geometryObjects)
        {
            foreach (GeometryObject geometryObject in geometryInstance)
            {
                if (geometryObject is Solid solid)
                {
                    if (transform != null && transform != Transform.Identity)
                    {
                        solid = SolidUtils.CreateTransformed(solid, transform);
                    }
                    geometryObjects.Add(solid);
                }

                if (geometryObject is Mesh mesh)
                {
                    if (transform != null && transform != Transform.Identity)
                    {
                        mesh = mesh.get_Transformed(transform);
                    }

                    geometryObjects.Add(mesh);
                }

                if (geometryObject is GeometryInstance geometryInstance1)
                {
                    this.GetSolidsOrMeshes(geometryInstance1.GetInstanceGeometry(), transform, ref geometryObjects);
                }
            }
        }

        /// <summary>
        /// Collects subject geometry at Fine detail, with references off and non-visible objects
        /// excluded, unless options are given. Top-level solids with near-zero volume (1e-9) are
        /// dropped, meshes are kept, and instances are expanded through the recursive overload. The
        /// element's own transform is applied to each object when it is set and not Identity.
        /// </summary>
        private List<GeometryObject> GetSolidsOrMeshes(Element element, Autodesk.Revit.DB.Transform transform = null, Options options = null)
        {
            GeometryElement geometryInstance = element.get_Geometry(options ?? new Options
            {
                ComputeReferences = false,
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = false
            });

            var geometryObjects = new List<GeometryObject>();
            foreach (GeometryObject geometryObject in geometryInstance)
            {
                if (geometryObject is Solid solid && !GeometryUtil.IsAlmostEqual(solid.Volume, 0, 1.0E-9))
                {
                    if (transform != null && transform != Transform.Identity)
                    {
                        solid = SolidUtils.CreateTransformed(solid, transform);
                    }
                    geometryObjects.Add(solid);
                    continue;
                }

                if (geometryObject is Mesh mesh)
                {
                    if (transform != null && transform != Transform.Identity)
                    {
                        mesh = mesh.get_Transformed(transform);
                    }
                    geometryObjects.Add(mesh);
                    continue;
                }

                if (geometryObject is GeometryInstance geometryInstance1)
                {
                    GetSolidsOrMeshes(geometryInstance1.GetInstanceGeometry(), transform, ref geometryObjects);
                }
            }
            return geometryObjects;
        }
    }
}
