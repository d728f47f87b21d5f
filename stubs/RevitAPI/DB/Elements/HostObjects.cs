// Stand-in for the host's API (Autodesk Revit 2025): host objects (floors, toposolids, roofs, walls) and openings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class HostObject : Element
    {
        internal HostObject() { }

        /// <summary>
        /// The sketch holding the boundary (floors, toposolids, footprint roofs), or invalid.
        /// </summary>
        internal ElementId ProfileSketchId = ElementId.InvalidElementId;

        // Shape-editing state. The vertices are handles the add-in keeps: they change in place,
        // and Snapshot/Restore carry their values so a rollback restores them.
        internal bool ShapeEnabled;
        internal List<SlabShapeVertex> ShapeVertices = new List<SlabShapeVertex>();
        internal List<SlabShapeCrease> ShapeCreases = new List<SlabShapeCrease>();
        private List<(double x, double y, double offset, SlabShapeVertexType type)> vertexState;
        private SlabShapeEditor shapeEditor;

        internal SlabShapeEditor ShapeEditor => shapeEditor ?? (shapeEditor = new SlabShapeEditor(this));

        internal override Element Snapshot()
        {
            var copy = (HostObject)base.Snapshot();
            copy.ShapeVertices = ShapeVertices.ToList();
            copy.ShapeCreases = ShapeCreases.ToList();
            copy.vertexState = ShapeVertices.Select(v => (v.X, v.Y, v.Offset, v.VertexType)).ToList();
            return copy;
        }

        internal override void Restore(Element snapshot)
        {
            base.Restore(snapshot);
            var state = (HostObject)snapshot;
            ShapeVertices = state.ShapeVertices.ToList();
            ShapeCreases = state.ShapeCreases.ToList();
            for (int i = 0; i < ShapeVertices.Count; i++)
                (ShapeVertices[i].X, ShapeVertices[i].Y, ShapeVertices[i].Offset, ShapeVertices[i].VertexType) = state.vertexState[i];
        }

        /// <summary>
        /// A sketched host moves its sketch in plan and its height offset vertically; shape points move along.
        /// </summary>
        internal override void MoveBy(XYZ translation)
        {
            if (!(Document.GetElement(ProfileSketchId) is Sketch sketch))
            {
                base.MoveBy(translation);
                return;
            }
            Document.EnsureModifiable();
            var offset = HeightOffsetParameter;
            if (Math.Abs(translation.Z) > 1e-9 && offset == null)
                throw new NotImplementedException("Moving a host with no height offset vertically.");
            offset?.Set(offset.AsDouble() + translation.Z);
            sketch.TransformBy(Transform.CreateTranslation(new XYZ(translation.X, translation.Y, 0)));
            foreach (var vertex in ShapeVertices)
            {
                vertex.X += translation.X;
                vertex.Y += translation.Y;
            }
        }

        /// <summary>
        /// The copy gets its own sketch, shape editor and vertices.
        /// </summary>
        internal override ICollection<ElementId> CopyBy(XYZ translation)
        {
            var ids = base.CopyBy(XYZ.Zero).ToList();
            var copy = (HostObject)Document.GetElement(ids[0]);
            copy.shapeEditor = null;
            copy.geometryCache = default;
            var twins = ShapeVertices.ToDictionary(v => v, v => new SlabShapeVertex(copy, v.X, v.Y, v.Offset, v.VertexType));
            copy.ShapeVertices = ShapeVertices.Select(v => twins[v]).ToList();
            copy.ShapeCreases = ShapeCreases.Select(c => new SlabShapeCrease(twins[c.Start], twins[c.End])).ToList();
            if (Document.GetElement(ProfileSketchId) is Sketch sketch) copy.ProfileSketchId = sketch.CopyFor(copy, ids);
            if (!translation.IsZeroLength()) copy.MoveBy(translation);
            return ids;
        }

        /// <summary>
        /// Turns shape editing on with a Corner vertex at each corner of the sketch (outer loop and
        /// holes) at the base; nothing when it is on.
        /// </summary>
        internal void EnableShape()
        {
            Document.EnsureModifiable();
            if (ShapeEnabled) return;
            ShapeEnabled = true;
            foreach (var curve in (PlanLoops(false) ?? new List<List<Curve>>()).SelectMany(l => l))
            {
                var corner = curve.GetEndPoint(0);
                if (!ShapeVertices.Any(v => Distance(v, corner) <= PlanTolerance))
                    ShapeVertices.Add(new SlabShapeVertex(this, corner.X, corner.Y, 0, SlabShapeVertexType.Corner));
            }
        }

        private static double Distance(SlabShapeVertex vertex, XYZ point) => PlanTriangulation.PlanDistance(new XYZ(vertex.X, vertex.Y, 0), point);

        /// <summary>
        /// SlabShapeEditor.AddPoint: moves the vertex within PlanTolerance in plan to the point's
        /// height, else adds an Edge vertex (put onto the boundary when within PlanTolerance of it)
        /// or an Interior one; null outside the slab (openings included).
        /// </summary>
        internal SlabShapeVertex AddShapePoint(XYZ location, List<List<Curve>> loops = null)
        {
            Document.EnsureModifiable();
            if (!ShapeEnabled) EnableShape();
            loops = loops ?? PlanLoops() ?? throw new InvalidOperationException("The slab has no profile.");
            var flat = new XYZ(location.X, location.Y, 0);
            var type = SlabShapeVertexType.Interior;
            var hit = loops.SelectMany(l => l).Select(c => c.Project(flat)).OrderBy(r => r.Distance).FirstOrDefault();
            if (hit != null && hit.Distance <= PlanTolerance)
            {
                type = SlabShapeVertexType.Edge;
                if (ShapeVertices.All(v => Distance(v, flat) > PlanTolerance)) flat = hit.XYZPoint;
            }
            var vertex = ShapeVertices.Where(v => Distance(v, flat) <= PlanTolerance).OrderBy(v => Distance(v, flat)).FirstOrDefault();
            if (vertex == null)
            {
                if (type == SlabShapeVertexType.Interior && !InsidePlan(loops, flat)) return null;
                ShapeVertices.Add(vertex = new SlabShapeVertex(this, flat.X, flat.Y, 0, type));
            }
            vertex.Offset = location.Z - ShapeBase;
            return vertex;
        }

        /// <summary>
        /// Adds a host sketched on a horizontal plane at the level's elevation.
        /// </summary>
        internal static T CreateSketched<T>(Document document, T host, IList<CurveLoop> loops, ElementId typeId, ElementId levelId, BuiltInCategory category) where T : HostObject
        {
            if (loops == null || loops.Count == 0 || loops.Any(l => l == null || !l.Any()))
                throw new Exceptions.ArgumentException("The profile is empty.");
            if (!(document.GetElement(levelId) is Level level))
                throw new Exceptions.ArgumentException("levelId is not a level.");
            host.TypeId = typeId;
            host.LevelId = levelId;
            host.Category = document.Settings.Categories.get_Item(category);
            host.SetParameter(BuiltInParameter.LEVEL_PARAM, levelId);
            host.SetParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "");
            document.AddElement(host);
            var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.ProjectElevation));
            host.ProfileSketchId = Sketch.Create(document, host, loops.Select(l => l.Cast<Curve>()), plane).Id;
            return host;
        }
    }

    public partial class CeilingAndFloor : HostObject
    {
        internal CeilingAndFloor() { }
    }

    public partial class Floor : CeilingAndFloor
    {
        internal Floor() { }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            if (!(document.GetElement(floorTypeId) is FloorType type))
                throw new Exceptions.ArgumentException("floorTypeId is not a floor type.");
            var floor = new Floor();
            floor.SetParameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, 0.0, dataType: SpecTypeId.Length);
            var thickness = type.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? type.Structure.GetWidth();
            floor.SetParameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, thickness, dataType: SpecTypeId.Length);
            return CreateSketched(document, floor, profile, floorTypeId, levelId, BuiltInCategory.OST_Floors);
        }

        public FloorType FloorType => Document?.GetElement(TypeId) as FloorType;

        public ElementId SketchId => ProfileSketchId;

        public SlabShapeEditor GetSlabShapeEditor() => ShapeEditor;

        /// <summary>
        /// The point on the top surface straight above or below point; null outside the floor in plan (in a hole too).
        /// </summary>
        public XYZ GetVerticalProjectionPoint(XYZ point, FloorFace floorFace) => TopPointAt(point);
    }

    public partial class Ceiling : CeilingAndFloor
    {
        internal Ceiling() { }
    }

    public partial class Toposolid : CeilingAndFloor
    {
        internal Toposolid() { }

        public static Toposolid Create(Document document, IList<CurveLoop> profileLoops, ElementId topoTypeId, ElementId levelId)
        {
            if (!(document.GetElement(topoTypeId) is ToposolidType))
                throw new Exceptions.ArgumentException("topoTypeId is not a toposolid type.");
            var toposolid = new Toposolid();
            toposolid.SetParameter(BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM, 0.0, dataType: SpecTypeId.Length);
            return CreateSketched(document, toposolid, profileLoops, topoTypeId, levelId, BuiltInCategory.OST_Toposolid);
        }

        /// <summary>
        /// A shape-edited toposolid: Corner vertices at the loops' corners, their heights from the
        /// points' Delaunay surface (outside it, the nearest point's), then a vertex per point inside
        /// the loops (a later point at an earlier one's plan position moves that vertex).
        /// </summary>
        public static Toposolid Create(Document document, IList<CurveLoop> profileLoops, IList<XYZ> points, ElementId topoTypeId, ElementId levelId)
        {
            if (points == null || points.Any(p => p == null)) throw new Exceptions.ArgumentException("The points are missing.");
            var toposolid = Create(document, profileLoops, topoTypeId, levelId);
            PlanTriangulation surface = null;
            try { surface = PlanTriangulation.Delaunay(points); } catch (Exceptions.ArgumentException) { }
            toposolid.EnableShape();
            foreach (var corner in toposolid.ShapeVertices)
            {
                var at = corner.Position;
                var height = surface?.HeightAt(at) ?? points.OrderBy(p => PlanTriangulation.PlanDistance(p, at)).FirstOrDefault()?.Z;
                if (height != null) corner.Offset = height.Value - toposolid.ShapeBase;
            }
            var loops = toposolid.PlanLoops();
            foreach (var point in points) toposolid.AddShapePoint(point, loops);
            return toposolid;
        }

        /// <summary>
        /// A toposolid over the points' convex hull in plan; ArgumentException for fewer than three points not on one line.
        /// </summary>
        public static Toposolid Create(Document document, IList<XYZ> points, ElementId topoTypeId, ElementId levelId)
        {
            var hull = PlanTriangulation.ConvexHull(points).Select(i => new XYZ(points[i].X, points[i].Y, 0)).ToList();
            var loop = new CurveLoop(hull.Select((p, k) => (Curve)Line.CreateBound(p, hull[(k + 1) % hull.Count])));
            return Create(document, new List<CurveLoop> { loop }, points, topoTypeId, levelId);
        }

        /// <summary>
        /// The toposolid this one subdivides, or invalid.
        /// </summary>
        public ElementId HostTopoId { get; internal set; } = ElementId.InvalidElementId;

        public ElementId SketchId => ProfileSketchId;

        public IList<ElementId> GetSubDivisionIds()
            => Document.Elements.OfType<Toposolid>().Where(t => t.HostTopoId == Id).Select(t => t.Id).ToList();

        public SlabShapeEditor GetSlabShapeEditor() => ShapeEditor;
    }

    public partial class RoofBase : HostObject
    {
        internal RoofBase() { }

        public RoofType RoofType => Document?.GetElement(TypeId) as RoofType;

        public SlabShapeEditor GetSlabShapeEditor() => ShapeEditor;
    }

    public partial class FootPrintRoof : RoofBase
    {
        internal FootPrintRoof() { }
    }

    public partial class ExtrusionRoof : RoofBase
    {
        internal ExtrusionRoof() { }
    }

    public enum FloorFace
    {
        Top = 0,
    }

    public enum WallCrossSection
    {
        Vertical = 0,
    }

    public partial class Wall : HostObject
    {
        /// <summary>
        /// A straight-profile wall on its location curve from the base level up to height
        /// (unconnected top); add it with Document.AddElement.
        /// </summary>
        internal Wall(Curve location, ElementId baseLevelId, double height, double width)
        {
            Location = new LocationCurve(location) { Element = this };
            LevelId = baseLevelId;
            Width = width;
            SetParameter(BuiltInParameter.WALL_BASE_CONSTRAINT, baseLevelId);
            SetParameter(BuiltInParameter.WALL_BASE_OFFSET, 0.0, dataType: SpecTypeId.Length);
            SetParameter(BuiltInParameter.WALL_HEIGHT_TYPE, ElementId.InvalidElementId);
            SetParameter(BuiltInParameter.WALL_TOP_OFFSET, 0.0, dataType: SpecTypeId.Length);
            SetParameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM, height, dataType: SpecTypeId.Length);
            SetParameter(BuiltInParameter.WALL_BOTTOM_IS_ATTACHED, 0);
            SetParameter(BuiltInParameter.WALL_TOP_IS_ATTACHED, 0);
            SetParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "");
        }

        public double Width { get; internal set; }

        public bool IsStackedWall { get; internal set; }

        public WallCrossSection CrossSection { get; set; } = WallCrossSection.Vertical;
    }

    public partial class Opening : Element
    {
        internal Opening() { }

        public Element Host => Document?.GetElement(HostId);

        internal ElementId HostId = ElementId.InvalidElementId;

        public ElementId SketchId { get; internal set; } = ElementId.InvalidElementId;

        /// <summary>
        /// The sketch's curves, loop after loop.
        /// </summary>
        public CurveArray BoundaryCurves
        {
            get
            {
                var array = new CurveArray();
                if (Document?.GetElement(SketchId) is Sketch sketch)
                    foreach (var loop in sketch.Loops())
                        foreach (var curve in loop) array.Add(curve.GeometryCurve);
                return array;
            }
        }

        internal override bool IsDependentOn(Element owner) => owner.Id == HostId;

        internal override void MoveBy(XYZ translation)
        {
            Document.EnsureModifiable();
            (Document.GetElement(SketchId) as Sketch)?.TransformBy(Transform.CreateTranslation(translation));
        }

        internal override ICollection<ElementId> CopyBy(XYZ translation)
        {
            var ids = base.CopyBy(XYZ.Zero).ToList();
            var copy = (Opening)Document.GetElement(ids[0]);
            if (Document.GetElement(SketchId) is Sketch sketch) copy.SketchId = sketch.CopyFor(copy, ids);
            if (!translation.IsZeroLength()) copy.MoveBy(translation);
            return ids;
        }

        /// <summary>
        /// An opening cut through host by profile, sketched on a horizontal plane at the profile's height.
        /// </summary>
        internal static Opening Create(Document document, Element host, IList<Curve> profile)
        {
            if (host == null || profile == null || profile.Count == 0)
                throw new Exceptions.ArgumentException("The host or the profile is missing.");
            var opening = document.AddElement(new Opening { HostId = host.Id, LevelId = host.LevelId });
            var plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, profile[0].GetEndPoint(0).Z));
            opening.SketchId = Sketch.Create(document, opening, new[] { profile }, plane).Id;
            return opening;
        }
    }

    public enum SlabShapeVertexType
    {
        Corner = 0,
        Edge = 1,
        Interior = 2,
    }

    public enum SlabShapeCreaseType
    {
        UserDrawn = 2,
    }

    /// <summary>
    /// A shape point: a handle whose plan position and offset above the slab's base change in place.
    /// </summary>
    public partial class SlabShapeVertex : APIObject
    {
        internal SlabShapeVertex(HostObject host, double x, double y, double offset, SlabShapeVertexType vertexType)
        {
            Host = host;
            X = x;
            Y = y;
            Offset = offset;
            VertexType = vertexType;
        }

        internal readonly HostObject Host;

        internal double X, Y, Offset;

        public XYZ Position => new XYZ(X, Y, Host.ShapeBase + Offset);

        public SlabShapeVertexType VertexType { get; internal set; }
    }

    public partial class SlabShapeCrease : APIObject
    {
        internal SlabShapeCrease(SlabShapeVertex start, SlabShapeVertex end)
        {
            Start = start;
            End = end;
        }

        internal readonly SlabShapeVertex Start, End;

        /// <summary>
        /// The line between the end points' current positions.
        /// </summary>
        public Curve Curve => Line.CreateBound(Start.Position, End.Position);

        public SlabShapeCreaseType CreaseType => SlabShapeCreaseType.UserDrawn;

        public SlabShapeVertexArray EndPoints => new SlabShapeVertexArray(new[] { Start, End });
    }

    public partial class SlabShapeVertexArray : APIObject, System.Collections.IEnumerable
    {
        private readonly List<SlabShapeVertex> items;

        internal SlabShapeVertexArray(IEnumerable<SlabShapeVertex> items) { this.items = items.ToList(); }

        public int Size => items.Count;

        public System.Collections.IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public partial class SlabShapeCreaseArray : APIObject, System.Collections.IEnumerable
    {
        private readonly List<SlabShapeCrease> items;

        internal SlabShapeCreaseArray(IEnumerable<SlabShapeCrease> items) { this.items = items.ToList(); }

        public System.Collections.IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>
    /// The shape editor of a slab; its state lives on the slab. The vertex and crease arrays are
    /// snapshots, so adding while enumerating is safe.
    /// </summary>
    public partial class SlabShapeEditor : APIObject
    {
        internal SlabShapeEditor(HostObject host) { Host = host; }

        internal HostObject Host { get; }

        public bool IsEnabled => Host.ShapeEnabled;

        public SlabShapeVertexArray SlabShapeVertices => new SlabShapeVertexArray(Host.ShapeEnabled ? Host.ShapeVertices : new List<SlabShapeVertex>());

        public SlabShapeCreaseArray SlabShapeCreases => new SlabShapeCreaseArray(Host.ShapeEnabled ? Host.ShapeCreases : new List<SlabShapeCrease>());

        public void Enable() => Host.EnableShape();

        public SlabShapeVertex AddPoint(XYZ location) => Host.AddShapePoint(location);

        /// <summary>
        /// Creases from startVertex to endVertex, split at the vertices on the way (within
        /// PlanTolerance in plan); existing ones are not made again. Equal vertices: an empty list.
        /// </summary>
        public IList<SlabShapeCrease> AddSplitLine(SlabShapeVertex startVertex, SlabShapeVertex endVertex)
        {
            Host.Document.EnsureModifiable();
            Own(startVertex);
            Own(endVertex);
            var made = new List<SlabShapeCrease>();
            if (startVertex == endVertex) return made;
            XYZ a = startVertex.Position, b = endVertex.Position;
            double Along(SlabShapeVertex v) => ((v.X - a.X) * (b.X - a.X) + (v.Y - a.Y) * (b.Y - a.Y)) / Math.Pow(PlanTriangulation.PlanDistance(a, b), 2);
            var chain = Host.ShapeVertices.Where(v => v != startVertex && v != endVertex && Along(v) > 0 && Along(v) < 1
                    && Math.Abs((b.X - a.X) * (v.Y - a.Y) - (b.Y - a.Y) * (v.X - a.X)) / PlanTriangulation.PlanDistance(a, b) <= HostObject.PlanTolerance)
                .OrderBy(Along).Prepend(startVertex).Append(endVertex).ToList();
            for (int i = 0; i + 1 < chain.Count; i++)
            {
                if (Host.ShapeCreases.Any(c => c.Start == chain[i] && c.End == chain[i + 1] || c.Start == chain[i + 1] && c.End == chain[i])) continue;
                var crease = new SlabShapeCrease(chain[i], chain[i + 1]);
                Host.ShapeCreases.Add(crease);
                made.Add(crease);
            }
            return made;
        }

        /// <summary>
        /// Puts the vertex at the slab's base (level elevation plus height offset) plus offset.
        /// </summary>
        public void ModifySubElement(SlabShapeVertex vertex, double offset)
        {
            Host.Document.EnsureModifiable();
            Own(vertex).Offset = offset;
        }

        private SlabShapeVertex Own(SlabShapeVertex vertex)
            => vertex != null && Host.ShapeVertices.Contains(vertex) ? vertex : throw new Exceptions.ArgumentException("The vertex is not a shape vertex of this slab.");

        /// <summary>
        /// Removes every point and split line and disables shape editing (Revit docs).
        /// </summary>
        public void ResetSlabShape()
        {
            Host.Document?.EnsureModifiable();
            Host.ShapeEnabled = false;
            Host.ShapeVertices = new List<SlabShapeVertex>();
            Host.ShapeCreases = new List<SlabShapeCrease>();
        }
    }
}
