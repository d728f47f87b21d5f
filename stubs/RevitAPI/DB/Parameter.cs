// Stand-in for the host's API (Autodesk Revit 2025): parameters, stored as plain values.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Parameter : APIObject
    {
        private object value;

        internal Parameter(Element element, Definition definition, object value)
        {
            Element = element;
            Definition = definition;
            this.value = value;
            StorageType = value is double ? StorageType.Double
                : value is int ? StorageType.Integer
                : value is ElementId ? StorageType.ElementId
                : StorageType.String;
        }

        internal Element Element;

        public Definition Definition { get; }

        public StorageType StorageType { get; }

        public ElementId Id => Definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID
            ? new ElementId(d.BuiltInParameter) : Definition.Id ?? ElementId.InvalidElementId;

        public bool HasValue => value != null;

        public double AsDouble() => value is double d ? d : 0;

        public int AsInteger() => value is int i ? i : 0;

        public string AsString() => value as string;

        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;

        public bool Set(double v) => Store(StorageType.Double, v);

        public bool Set(int v) => Store(StorageType.Integer, v);

        public bool Set(string v) => Store(StorageType.String, v);

        public bool Set(ElementId v) => Store(StorageType.ElementId, v);

        private bool Store(StorageType type, object v)
        {
            // There is no read-only check here, so any parameter of matching storage type takes
            // the value, unlike Revit, which throws for a read-only parameter.
            if (type != StorageType) return false;
            Element?.Document?.EnsureModifiable();
            value = v;
            // The level an element stands on is this parameter.
            if (Element != null && v is ElementId id && (Definition as InternalDefinition)?.BuiltInParameter == BuiltInParameter.LEVEL_PARAM) Element.LevelId = id;
            return true;
        }

        internal Parameter CloneFor(Element element) => new Parameter(element, Definition, value);
    }

    public partial class Definition
    {
        internal Definition(string name) { Name = name; }

        public string Name { get; }

        /// <summary>
        /// The spec (SpecTypeId.Length …) set by whoever makes the parameter; null when not set.
        /// </summary>
        internal ForgeTypeId DataType;

        /// <summary>
        /// The id of a non-built-in parameter.
        /// </summary>
        internal ElementId Id;

        public ForgeTypeId GetDataType() => DataType;
    }

    public partial class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, BuiltInParameter builtInParameter) : base(name) { BuiltInParameter = builtInParameter; }

        public BuiltInParameter BuiltInParameter { get; }
    }

    public partial class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> parameters;

        internal ParameterSet(IEnumerable<Parameter> parameters) { this.parameters = new List<Parameter>(parameters); }

        public IEnumerator GetEnumerator() => parameters.GetEnumerator();
    }
}
