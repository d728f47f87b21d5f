// Stand-in for the host's API (Autodesk Revit 2025): elements, kept in a document's in-memory store.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>
        /// Parameters by id (a built-in parameter's id is its enum number).
        /// </summary>
        internal Dictionary<long, Parameter> ParameterTable = new Dictionary<long, Parameter>();

        /// <summary>
        /// Extensible storage entities by schema Guid.
        /// </summary>
        internal Dictionary<Guid, Entity> EntityTable = new Dictionary<Guid, Entity>();

        /// <summary>
        /// Pieces of geometry that references were made to; a stable representation names one by its index here.
        /// </summary>
        internal List<GeometryObject> ReferencedGeometry = new List<GeometryObject>();

        internal ElementId TypeId = ElementId.InvalidElementId;

        /// <summary>
        /// Made by a creation method or a test, then added to a document with Document.AddElement.
        /// </summary>
        internal Element() { }

        public Document Document { get; internal set; }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

        public string UniqueId { get; internal set; }

        public string Name { get; set; } = "";

        public Category Category { get; internal set; }

        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;

        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;

        public Location Location { get; internal set; }

        public bool Pinned { get; set; }

        public bool IsValidObject { get; internal set; } = true;

        public ParameterSet Parameters => new ParameterSet(ParameterTable.Values);

        public ElementId GetTypeId() => TypeId;

        public ElementId ChangeTypeId(ElementId typeId)
        {
            Document?.EnsureModifiable();
            TypeId = typeId;
            return typeId;
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
            => ParameterTable.TryGetValue((long)parameterId, out var parameter) ? parameter : null;

        /// <summary>
        /// Adds or replaces a built-in parameter holding value (double, int, string or ElementId);
        /// the name defaults to Revit's English one.
        /// </summary>
        internal Parameter SetParameter(BuiltInParameter parameterId, object value, string name = null, ForgeTypeId dataType = null)
            => ParameterTable[(long)parameterId] = new Parameter(this, new InternalDefinition(name ?? BuiltInParameterNames.Get(parameterId), parameterId) { DataType = dataType }, value);

        private static readonly Dictionary<string, long> namedParameterIds = new Dictionary<string, long>();

        /// <summary>
        /// Adds or replaces a non-built-in (family or project) parameter; one name has one positive id everywhere.
        /// </summary>
        internal Parameter AddParameter(string name, object value, ForgeTypeId dataType = null)
        {
            long key;
            lock (namedParameterIds)
                if (!namedParameterIds.TryGetValue(name, out key)) namedParameterIds[name] = key = 900000000 + namedParameterIds.Count;
            return ParameterTable[key] = new Parameter(this, new InternalDefinition(name, BuiltInParameter.INVALID) { DataType = dataType, Id = new ElementId(key) }, value);
        }

        /// <summary>
        /// The element's geometry, or null for an element that has none.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options) => null;

        public virtual BoundingBoxXYZ get_BoundingBox(View view) => null;

        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference?.GeometryObject;

        public IList<ElementId> GetDependentElements(ElementFilter filter)
            => Document.Elements.Where(e => e.IsDependentOn(this) && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList();

        /// <summary>
        /// True for an element that belongs to owner: deleted with it and listed by
        /// GetDependentElements (a view's own elements, a slab's sketch, a sketch's curves).
        /// </summary>
        internal virtual bool IsDependentOn(Element owner) => owner.Id == OwnerViewId;

        /// <summary>
        /// A copy of the element's entity of the schema, or an invalid entity.
        /// </summary>
        public Entity GetEntity(Schema schema) => EntityTable.TryGetValue(schema.GUID, out var entity) ? entity.Copy() : new Entity();

        public void SetEntity(Entity entity)
        {
            if (!entity.IsValid()) throw new Exceptions.ArgumentException("The entity is not valid.");
            Document?.EnsureModifiable();
            EntityTable[entity.Schema.GUID] = entity.Copy();
        }

        public bool DeleteEntity(Schema schema)
        {
            Document?.EnsureModifiable();
            return EntityTable.Remove(schema.GUID);
        }

        /// <summary>
        /// The materials of the type's layers; nothing is painted here, so painted materials are none.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
            => returnPaintMaterials || !(Document?.GetElement(TypeId) is HostObjAttributes type) ? new List<ElementId>()
                : type.Structure.GetLayers().Select(l => l.MaterialId).Where(id => id != ElementId.InvalidElementId).Distinct().ToList();

        public static ChangeType GetChangeTypeAny() => ChangeType.Any;

        public static ChangeType GetChangeTypeGeometry() => ChangeType.Geometry;

        // ElementTransformUtils calls these; element kinds override what they support.

        internal virtual void MoveBy(XYZ translation)
        {
            Document?.EnsureModifiable();
            if (Location == null) throw new NotImplementedException($"The stand-in cannot move a {GetType().Name}.");
            Location.Move(translation);
        }

        internal virtual void RotateBy(Line axis, double angle)
        {
            Document?.EnsureModifiable();
            if (Location == null) throw new NotImplementedException($"The stand-in cannot rotate a {GetType().Name}.");
            Location.TransformBy(Location.RotationAbout(axis, angle));
        }

        /// <summary>
        /// Mirrors this element in place (ElementTransformUtils.MirrorElement calls it on a fresh copy).
        /// </summary>
        internal virtual void MirrorBy(Plane plane)
        {
            Document?.EnsureModifiable();
            if (Location == null) throw new NotImplementedException($"The stand-in cannot mirror a {GetType().Name}.");
            Location.TransformBy(Location.ReflectionIn(plane));
        }

        /// <summary>
        /// Adds a copy of this element (and of what it owns) to its document, moved by translation;
        /// returns the new ids, this element's copy first. The default copies through Snapshot.
        /// </summary>
        internal virtual ICollection<ElementId> CopyBy(XYZ translation)
        {
            var copy = Snapshot();
            copy.IsValidObject = true;
            copy.ReferencedGeometry = new List<GeometryObject>();
            Document.AddElement(copy);
            if (!translation.IsZeroLength()) copy.MoveBy(translation);
            return new List<ElementId> { copy.Id };
        }

        /// <summary>
        /// A copy of this element's state, for a transaction's rollback.
        /// </summary>
        internal virtual Element Snapshot()
        {
            var copy = (Element)MemberwiseClone();
            copy.ParameterTable = ParameterTable.ToDictionary(p => p.Key, p => p.Value.CloneFor(copy));
            copy.EntityTable = new Dictionary<Guid, Entity>(EntityTable);
            Location.Snapshot(this, copy);
            return copy;
        }

        /// <summary>
        /// Puts back the state of a snapshot taken by Snapshot.
        /// </summary>
        internal virtual void Restore(Element snapshot)
        {
            var held = Location;
            for (var type = GetType(); type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    field.SetValue(this, field.GetValue(snapshot));
            }
            foreach (var parameter in ParameterTable.Values) parameter.Element = this;
            Location.Restore(this, held);
        }
    }

    /// <summary>
    /// Passed to IExternalCommand.Execute.
    /// </summary>
    public partial class ElementSet : APIObject
    {
        internal ElementSet() { }
    }
}
