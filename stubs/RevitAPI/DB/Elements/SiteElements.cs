// Stand-in for the host's API (Autodesk Revit 2025): levels, rooms, base points, railings, topography and other site elements.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Level : Element
    {
        internal Level(double elevation) { elevation_ = elevation; }

        private double elevation_;

        public double Elevation => elevation_;

        // The elevation base (the project base point) is at the project origin.
        public double ProjectElevation => elevation_;

        /// <summary>
        /// Adds a level (Revit's Level.Create is not part of the stand-in).
        /// </summary>
        internal static Level Create(Document document, double elevation, string name = null)
            => document.AddElement(new Level(elevation) { Name = name ?? "Level " + (document.Elements.OfType<Level>().Count() + 1) });
    }

    public partial class BasePoint : Element
    {
        /// <summary>
        /// The project base point, with its angle to true north (radians) in BASEPOINT_ANGLETON_PARAM.
        /// </summary>
        internal BasePoint(Category category, double angleToTrueNorth = 0)
        {
            Category = category;
            SetParameter(BuiltInParameter.BASEPOINT_ANGLETON_PARAM, angleToTrueNorth, dataType: SpecTypeId.Angle);
        }

        public XYZ Position { get; internal set; } = XYZ.Zero;

        public static BasePoint GetProjectBasePoint(Document document)
            => document.Elements.OfType<BasePoint>().FirstOrDefault(b => b.Category?.Id == new ElementId(BuiltInCategory.OST_ProjectBasePoint));
    }

    /// <summary>
    /// A named placement of the project in the shared coordinates.
    /// </summary>
    public partial class ProjectLocation : Element
    {
        /// <summary>
        /// Maps shared coordinates to the internal ones.
        /// </summary>
        internal Transform SharedToInternal = Transform.Identity;

        public Transform GetTotalTransform() => new Transform(SharedToInternal);
    }

    public partial class SpatialElementBoundaryOptions : APIObject
    {
        public SpatialElementBoundaryOptions() { }
    }

    public partial class BoundarySegment : APIObject
    {
        internal BoundarySegment(Curve curve) { this.curve = curve; }

        private readonly Curve curve;

        public Curve GetCurve() => curve;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : Element
    {
        internal Room() { }

        // No room is made here, so none has a boundary.
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => new List<IList<BoundarySegment>>();
    }

    public partial class Stairs : Element
    {
        internal Stairs() { }
    }

    public partial class Railing : Element
    {
        internal Railing() { }

        internal List<Curve> Path = new List<Curve>();
        private ElementId hostId = ElementId.InvalidElementId;

        public static Railing Create(Document document, CurveLoop curveLoop, ElementId railingTypeId, ElementId baseLevelId)
        {
            if (!(document.GetElement(railingTypeId) is RailingType))
                throw new Exceptions.ArgumentException("railingTypeId is not a railing type.");
            if (!(document.GetElement(baseLevelId) is Level))
                throw new Exceptions.ArgumentException("baseLevelId is not a level.");
            var railing = new Railing
            {
                TypeId = railingTypeId,
                LevelId = baseLevelId,
                Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_StairsRailing),
                Path = curveLoop.ToList(),
            };
            railing.SetParameter(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET, 0.0, dataType: SpecTypeId.Length);
            railing.SetParameter(BuiltInParameter.STAIRS_RAILING_PLACEMENT_OFFSET, 0.0, dataType: SpecTypeId.Length);
            railing.SetParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "");
            return document.AddElement(railing);
        }

        public ElementId HostId
        {
            get => hostId;
            set
            {
                Document?.EnsureModifiable();
                hostId = value ?? ElementId.InvalidElementId;
            }
        }

        public IList<Curve> GetPath() => Path.ToList();

        internal override void MoveBy(XYZ translation)
        {
            Document.EnsureModifiable();
            var transform = Transform.CreateTranslation(translation);
            Path = Path.Select(c => c.CreateTransformed(transform)).ToList();
        }

        public void SetPath(CurveLoop curveLoop)
        {
            Document?.EnsureModifiable();
            Path = curveLoop.ToList();
        }
    }

    /// <summary>
    /// A deprecated topography surface: its points, changed only inside a started TopographyEditScope.
    /// The point list is replaced, never changed in place, so a rollback restores it.
    /// </summary>
    public partial class TopographySurface : Element
    {
        internal TopographySurface() { }

        internal List<XYZ> Points = new List<XYZ>();

        private const double Tolerance = 1e-6;

        /// <summary>
        /// Revit needs at least three points not on one line.
        /// </summary>
        public static TopographySurface Create(Document document, IList<XYZ> points)
        {
            PlanTriangulation.ConvexHull(points);
            var surface = new TopographySurface
            {
                Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Topography),
                Points = Distinct(points),
            };
            surface.SetParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "");
            return document.AddElement(surface);
        }

        public IList<XYZ> GetPoints() => Points.ToList();

        internal override void MoveBy(XYZ translation)
        {
            Document.EnsureModifiable();
            Points = Points.Select(p => p + translation).ToList();
        }

        public IList<XYZ> FindPoints(Outline boundingOutline)
        {
            XYZ min = boundingOutline.MinimumPoint, max = boundingOutline.MaximumPoint;
            return Points.Where(p => p.X >= min.X && p.Y >= min.Y && p.Z >= min.Z && p.X <= max.X && p.Y <= max.Y && p.Z <= max.Z).ToList();
        }

        public void AddPoints(IList<XYZ> points)
        {
            EnsureEditing();
            Points = Distinct(Points.Concat(points));
        }

        public void DeletePoints(IList<XYZ> points)
        {
            EnsureEditing();
            var found = points.Select(Find).ToList();
            if (found.Any(p => p == null)) throw new Exceptions.ArgumentException("A point is not a point of the surface.");
            Points = Points.Where(p => !found.Contains(p)).ToList();
        }

        public void MovePoint(XYZ movePointCurrentLocation, XYZ movePointNewLocation)
        {
            EnsureEditing();
            var found = Find(movePointCurrentLocation) ?? throw new Exceptions.ArgumentException("The point is not a point of the surface.");
            Points = Points.Select(p => ReferenceEquals(p, found) ? movePointNewLocation : p).ToList();
        }

        private (TopographySurface owner, List<XYZ> points, GeometryElement geometry) meshCache;

        /// <summary>
        /// One Mesh: the points' Delaunay triangulation in plan (counter-clockwise seen from above),
        /// the same object until the points change.
        /// </summary>
        public override GeometryElement get_Geometry(Options options)
        {
            lock (this)
            {
                if (meshCache.owner == this && meshCache.points == Points) return meshCache.geometry;
                var triangulation = PlanTriangulation.Delaunay(Points);
                var used = triangulation.Used.OrderBy(i => i).ToList();
                var index = used.Select((p, k) => (p, k)).ToDictionary(x => x.p, x => x.k);
                var mesh = new Mesh(used.Select(i => Points[i]), triangulation.Triangles.SelectMany(t => t.Select(i => index[i])));
                meshCache = (this, Points, new GeometryElement(new GeometryObject[] { mesh }));
                return meshCache.geometry;
            }
        }

        public override BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.Of(Points);

        private XYZ Find(XYZ point) => Points.FirstOrDefault(p => p.IsAlmostEqualTo(point, Tolerance));

        private void EnsureEditing()
        {
            if (!(Document.ActiveEditScope is TopographyEditScope { IsActive: true } scope) || scope.SurfaceId != Id)
                throw new InvalidOperationException("The surface is not being edited in a started TopographyEditScope.");
        }

        private static List<XYZ> Distinct(IEnumerable<XYZ> points)
        {
            var result = new List<XYZ>();
            foreach (var point in points)
                if (!result.Any(p => p.IsAlmostEqualTo(point, Tolerance))) result.Add(point);
            return result;
        }
    }

    public partial class TopographyEditScope : EditScope
    {
        public TopographyEditScope(Document document, string name) : base(document, name) { }

        internal ElementId SurfaceId = ElementId.InvalidElementId;

        public ElementId Start(ElementId topoSurfaceId)
        {
            if (!(Document.GetElement(topoSurfaceId) is TopographySurface))
                throw new Exceptions.ArgumentException("The element is not a topography surface.");
            Begin();
            SurfaceId = topoSurfaceId;
            return topoSurfaceId;
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Duct : Element
    {
        internal Duct() { }
    }
}
