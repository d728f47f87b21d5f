// Stand-in for the host's API (Autodesk Revit 2025): host objects (floors, toposolids, roofs, walls) and openings.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class HostObject : Element
    {
        internal HostObject() { }

        /// <summary>
        /// The sketch holding the boundary (floors, toposolids, footprint roofs), or invalid.
        /// </summary>
        internal ElementId ProfileSketchId = ElementId.InvalidElementId;

        // Shape-editing state, kept on the element (lists replaced, never changed in place) so a
        // rollback restores it.
        internal bool ShapeEnabled;
        internal List<SlabShapeVertex> ShapeVertices = new List<SlabShapeVertex>();
        internal List<SlabShapeCrease> ShapeCreases = new List<SlabShapeCrease>();
        private SlabShapeEditor shapeEditor;

        internal SlabShapeEditor ShapeEditor => shapeEditor ?? (shapeEditor = new SlabShapeEditor(this));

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
            var offset = get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM) ?? get_Parameter(BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM);
            if (Math.Abs(translation.Z) > 1e-9 && offset == null)
                throw new NotImplementedException("Moving a host with no height offset vertically.");
            offset?.Set(offset.AsDouble() + translation.Z);
            sketch.TransformBy(Transform.CreateTranslation(new XYZ(translation.X, translation.Y, 0)));
            var moved = ShapeVertices.ToDictionary(v => v, v => new SlabShapeVertex(v.Position + translation, v.VertexType));
            ShapeVertices = moved.Values.ToList();
            ShapeCreases = ShapeCreases.Select(c => new SlabShapeCrease(c.Curve.CreateTransformed(Transform.CreateTranslation(translation)),
                c.EndPointList.Select(v => moved.TryGetValue(v, out var m) ? m : v), c.CreaseType)).ToList();
        }

        /// <summary>
        /// The copy gets its own sketch and shape editor.
        /// </summary>
        internal override ICollection<ElementId> CopyBy(XYZ translation)
        {
            var ids = base.CopyBy(XYZ.Zero).ToList();
            var copy = (HostObject)Document.GetElement(ids[0]);
            copy.shapeEditor = null;
            if (Document.GetElement(ProfileSketchId) is Sketch sketch)
            {
                var sketchIds = sketch.CopyFor(copy);
                copy.ProfileSketchId = sketchIds[0];
                ids.AddRange(sketchIds);
            }
            if (!translation.IsZeroLength()) copy.MoveBy(translation);
            return ids;
        }

        /// <summary>
        /// Derived from the sketch, level, height offset, type thickness and shape: not modelled yet.
        /// </summary>
        public override GeometryElement get_Geometry(Options options) => throw new NotImplementedException("Derived host-object geometry.");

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

    public class CeilingAndFloor : HostObject
    {
        internal CeilingAndFloor() { }
    }

    public class Floor : CeilingAndFloor
    {
        internal Floor() { }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            if (!(document.GetElement(floorTypeId) is FloorType type))
                throw new Exceptions.ArgumentException("floorTypeId is not a floor type.");
            var floor = new Floor();
            floor.SetParameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, 0.0, dataType: SpecTypeId.Length);
            var thickness = type.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? type.Structure?.GetWidth() ?? 0;
            floor.SetParameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, thickness, dataType: SpecTypeId.Length);
            return CreateSketched(document, floor, profile, floorTypeId, levelId, BuiltInCategory.OST_Floors);
        }

        public FloorType FloorType => Document?.GetElement(TypeId) as FloorType;

        public ElementId SketchId => ProfileSketchId;

        public SlabShapeEditor GetSlabShapeEditor() => ShapeEditor;

        public XYZ GetVerticalProjectionPoint(XYZ point, FloorFace floorFace) => throw new NotImplementedException("Projection onto the derived floor faces.");
    }

    public class Ceiling : CeilingAndFloor
    {
        internal Ceiling() { }
    }

    public class Toposolid : CeilingAndFloor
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

        public static Toposolid Create(Document document, IList<CurveLoop> profileLoops, IList<XYZ> points, ElementId topoTypeId, ElementId levelId)
            => throw new NotImplementedException("Toposolid from points (triangulation).");

        public static Toposolid Create(Document document, IList<XYZ> points, ElementId topoTypeId, ElementId levelId)
            => throw new NotImplementedException("Toposolid from points (triangulation).");

        /// <summary>
        /// The toposolid this one subdivides, or invalid.
        /// </summary>
        public ElementId HostTopoId { get; internal set; } = ElementId.InvalidElementId;

        public ElementId SketchId => ProfileSketchId;

        public IList<ElementId> GetSubDivisionIds()
            => Document.Elements.OfType<Toposolid>().Where(t => t.HostTopoId == Id).Select(t => t.Id).ToList();

        public SlabShapeEditor GetSlabShapeEditor() => ShapeEditor;
    }

    public class RoofBase : HostObject
    {
        internal RoofBase() { }

        public RoofType RoofType => Document?.GetElement(TypeId) as RoofType;

        public SlabShapeEditor GetSlabShapeEditor() => ShapeEditor;
    }

    public class FootPrintRoof : RoofBase
    {
        internal FootPrintRoof() { }

        /// <summary>
        /// A flat footprint roof on the level (Revit's NewFootPrintRoof is not part of the stand-in).
        /// </summary>
        internal static FootPrintRoof Create(Document document, IList<CurveLoop> footPrint, ElementId roofTypeId, ElementId levelId)
            => CreateSketched(document, new FootPrintRoof(), footPrint, roofTypeId, levelId, BuiltInCategory.OST_Roofs);
    }

    public class ExtrusionRoof : RoofBase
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

    public class Wall : HostObject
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

    public class Opening : Element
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
            if (Document.GetElement(SketchId) is Sketch sketch)
            {
                var sketchIds = sketch.CopyFor(copy);
                copy.SketchId = sketchIds[0];
                ids.AddRange(sketchIds);
            }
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
        Invalid = -1,
        Corner = 0,
        Edge = 1,
        Interior = 2,
    }

    public enum SlabShapeCreaseType
    {
        UserDrawn = 2,
    }

    public class SlabShapeVertex : APIObject
    {
        internal SlabShapeVertex(XYZ position, SlabShapeVertexType vertexType)
        {
            Position = position;
            VertexType = vertexType;
        }

        public XYZ Position { get; internal set; }

        public SlabShapeVertexType VertexType { get; internal set; }
    }

    public class SlabShapeCrease : APIObject
    {
        internal SlabShapeCrease(Curve curve, IEnumerable<SlabShapeVertex> endPoints, SlabShapeCreaseType creaseType)
        {
            Curve = curve;
            EndPointList = endPoints.ToList();
            CreaseType = creaseType;
        }

        internal readonly List<SlabShapeVertex> EndPointList;

        public Curve Curve { get; }

        public SlabShapeCreaseType CreaseType { get; }

        public SlabShapeVertexArray EndPoints => new SlabShapeVertexArray(EndPointList);
    }

    public class SlabShapeVertexArray : APIObject, System.Collections.IEnumerable
    {
        private readonly List<SlabShapeVertex> items;

        internal SlabShapeVertexArray(IEnumerable<SlabShapeVertex> items) { this.items = items.ToList(); }

        public int Size => items.Count;

        public System.Collections.IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class SlabShapeCreaseArray : APIObject, System.Collections.IEnumerable
    {
        private readonly List<SlabShapeCrease> items;

        internal SlabShapeCreaseArray(IEnumerable<SlabShapeCrease> items) { this.items = items.ToList(); }

        public System.Collections.IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>
    /// The shape editor of a slab; its state lives on the slab. The vertex and crease arrays are
    /// snapshots, so adding while enumerating is safe.
    /// </summary>
    public class SlabShapeEditor : APIObject
    {
        internal SlabShapeEditor(HostObject host) { Host = host; }

        internal HostObject Host { get; }

        public bool IsEnabled => Host.ShapeEnabled;

        public SlabShapeVertexArray SlabShapeVertices => new SlabShapeVertexArray(Host.ShapeEnabled ? Host.ShapeVertices : new List<SlabShapeVertex>());

        public SlabShapeCreaseArray SlabShapeCreases => new SlabShapeCreaseArray(Host.ShapeEnabled ? Host.ShapeCreases : new List<SlabShapeCrease>());

        public void Enable() => throw new NotImplementedException("Shape editing: corner vertices from the derived slab.");

        public SlabShapeVertex AddPoint(XYZ location) => throw new NotImplementedException("Shape editing: adding points.");

        public IList<SlabShapeCrease> AddSplitLine(SlabShapeVertex startVertex, SlabShapeVertex endVertex) => throw new NotImplementedException("Shape editing: split lines.");

        public void ModifySubElement(SlabShapeVertex vertex, double offset) => throw new NotImplementedException("Shape editing: vertex offsets.");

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
