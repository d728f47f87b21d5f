// Stand-in for the host's API (Autodesk Revit 2025): elements, kept in a document's in-memory store.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Element : IDisposable
    {
        /// <summary>
        /// Parameters by id (a built-in parameter's id is its enum number).
        /// </summary>
        internal Dictionary<long, Parameter> ParameterTable = new Dictionary<long, Parameter>();

        internal ElementId TypeId = ElementId.InvalidElementId;

        /// <summary>
        /// Made by a creation method or a test, then added to a document with Document.AddElement.
        /// </summary>
        internal Element() { }

        public Document Document { get; internal set; }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

        public string UniqueId { get; internal set; }

        public virtual string Name { get; set; } = "";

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
        /// Adds or replaces a built-in parameter holding value (double, int, string or ElementId).
        /// </summary>
        internal Parameter SetParameter(BuiltInParameter parameterId, object value, string name = null)
        {
            var parameter = new Parameter(this, new InternalDefinition(name ?? parameterId.ToString(), parameterId), value);
            ParameterTable[(long)parameterId] = parameter;
            return parameter;
        }

        /// <summary>
        /// The element's geometry, or null for an element that has none.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options) => null;

        public virtual BoundingBoxXYZ get_BoundingBox(View view) => null;

        public GeometryObject GetGeometryObjectFromReference(Reference reference) => throw new NotImplementedException();

        public IList<ElementId> GetDependentElements(ElementFilter filter)
            => Document.Elements.Where(e => e.IsDependentOn(this) && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList();

        /// <summary>
        /// True for an element that belongs to owner: deleted with it and listed by
        /// GetDependentElements (a slab's sketch, a sketch's curves).
        /// </summary>
        internal virtual bool IsDependentOn(Element owner) => false;

        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => new List<ElementId>();

        public static ChangeType GetChangeTypeAny() => ChangeType.Any;

        public static ChangeType GetChangeTypeGeometry() => ChangeType.Geometry;

        /// <summary>
        /// A copy of this element's state, for a transaction's rollback.
        /// </summary>
        internal virtual Element Snapshot()
        {
            var copy = (Element)MemberwiseClone();
            copy.ParameterTable = ParameterTable.ToDictionary(p => p.Key, p => p.Value.CloneFor(copy));
            return copy;
        }

        /// <summary>
        /// Puts back the state of a snapshot taken by Snapshot.
        /// </summary>
        internal virtual void Restore(Element snapshot)
        {
            for (var type = GetType(); type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    field.SetValue(this, field.GetValue(snapshot));
            }
            foreach (var parameter in ParameterTable.Values) parameter.Element = this;
        }

        public void Dispose() { }
    }
}
