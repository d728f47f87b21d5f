// Stand-in for the host's API (Autodesk Revit 2025): the kinds of change an updater is triggered by.
namespace Autodesk.Revit.DB
{
    public partial class ChangeType
    {
        private readonly string kind;

        private ChangeType(string kind) { this.kind = kind; }

        internal static readonly ChangeType Any = new ChangeType("Any");
        internal static readonly ChangeType Geometry = new ChangeType("Geometry");

        public override string ToString() => kind;
    }
}
