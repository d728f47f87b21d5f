// Stand-in for the host's API (Autodesk Revit 2025): a document's settings (its categories).
namespace Autodesk.Revit.DB
{
    public partial class Settings : APIObject
    {
        internal Settings(Document document) { Categories = new Categories(document); }

        public Categories Categories { get; }
    }
}
