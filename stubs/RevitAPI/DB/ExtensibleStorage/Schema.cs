// Stand-in for the host's API (Autodesk Revit 2025): extensible storage schemas, kept in memory for the run as Revit keeps them for the session.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> schemas = new Dictionary<Guid, Schema>();

        internal Schema(Guid guid, Dictionary<string, Type> fields) { GUID = guid; Fields = fields; }

        public Guid GUID { get; }

        /// <summary>
        /// Field types by field name.
        /// </summary>
        internal Dictionary<string, Type> Fields { get; }

        /// <summary>
        /// The schema with this GUID in memory, or null.
        /// </summary>
        public static Schema Lookup(Guid guid)
        {
            lock (schemas) return schemas.TryGetValue(guid, out var schema) ? schema : null;
        }

        /// <summary>
        /// Tests running in parallel share the store, so the first schema of a GUID wins.
        /// </summary>
        internal static Schema Register(Schema schema)
        {
            lock (schemas) return schemas.TryGetValue(schema.GUID, out var first) ? first : schemas[schema.GUID] = schema;
        }
    }

    public partial class SchemaBuilder
    {
        private readonly Guid guid;
        private readonly Dictionary<string, Type> fields = new Dictionary<string, Type>();
        private string name;

        public SchemaBuilder(Guid guid) { this.guid = guid; }

        public SchemaBuilder SetSchemaName(string schemaName)
        {
            name = CheckName(schemaName);
            return this;
        }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (fields.ContainsKey(CheckName(fieldName))) throw new Exceptions.ArgumentException($"The schema already has a field named {fieldName}.");
            fields[fieldName] = fieldType;
            return new FieldBuilder();
        }

        public Schema Finish()
        {
            if (name == null) throw new InvalidOperationException("The schema has no name.");
            return Schema.Register(new Schema(guid, new Dictionary<string, Type>(fields)));
        }

        // Revit takes letters, digits and underscores, not starting with a digit.
        private static string CheckName(string name)
            => !string.IsNullOrEmpty(name) && !char.IsDigit(name[0]) && name.All(c => char.IsLetterOrDigit(c) || c == '_')
                ? name : throw new Exceptions.ArgumentException($"'{name}' is not a valid schema or field name.");
    }

    public partial class FieldBuilder
    {
        internal FieldBuilder() { }
    }
}
