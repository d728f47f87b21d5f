// Stand-in for the host's API (Autodesk Revit 2025): a document's settings (its categories).
namespace Autodesk.Revit.DB
{
    public partial class Settings : APIObject
    {
        internal Settings(Document document)
        {
            Document = document;
            Categories = new Categories(document);
        }

        internal Document Document { get; }

        public Categories Categories { get; }
    }
}
