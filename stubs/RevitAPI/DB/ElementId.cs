// Stand-in for the host's API (Autodesk Revit 2025): element ids, compared by value.
namespace Autodesk.Revit.DB
{
    public partial class ElementId
    {
        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public long Value { get; }

        public ElementId(long id) { Value = id; }

        public ElementId(BuiltInCategory category) { Value = (long)category; }

        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }
}
