// Stand-in for the host's API (Autodesk Revit 2025): the kinds of change an updater is triggered by.
namespace Autodesk.Revit.DB
{
    public partial class ChangeType
    {
        private ChangeType() { }

        internal static readonly ChangeType Any = new ChangeType();
        internal static readonly ChangeType Geometry = new ChangeType();
    }
}
