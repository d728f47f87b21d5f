// Stand-in for the host's API (Autodesk Revit 2025): an extensible storage entity, the values of a schema's fields.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>
    /// Elements keep copies of entities, so changing an entity changes no element until SetEntity.
    /// </summary>
    public partial class Entity
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>
        /// An invalid entity (GetEntity gives one when the element holds none of the schema).
        /// </summary>
        internal Entity() { }

        public Entity(Schema schema) { Schema = schema ?? throw new ArgumentNullException(nameof(schema)); }

        public Schema Schema { get; }

        public bool IsValid() => Schema != null;

        public FieldType Get<FieldType>(string fieldName)
            => values.TryGetValue(FieldOf<FieldType>(fieldName), out var value) ? (FieldType)value : default;

        public void Set<FieldType>(string fieldName, FieldType value) => values[FieldOf<FieldType>(fieldName)] = value;

        internal Entity Copy()
        {
            var copy = new Entity(Schema);
            foreach (var pair in values) copy.values.Add(pair.Key, pair.Value);
            return copy;
        }

        private string FieldOf<FieldType>(string fieldName)
        {
            if (!IsValid()) throw new InvalidOperationException("The entity is not valid.");
            if (!Schema.Fields.TryGetValue(fieldName, out var type)) throw new Exceptions.ArgumentException($"The schema has no field named {fieldName}.");
            if (type != typeof(FieldType)) throw new Exceptions.ArgumentException($"The field {fieldName} holds {type.Name}, not {typeof(FieldType).Name}.");
            return fieldName;
        }
    }

    /// <summary>
    /// An element that only holds entities.
    /// </summary>
    public partial class DataStorage : Element
    {
        internal DataStorage() { }

        public static DataStorage Create(Document document) => document.AddElement(new DataStorage());
    }
}
