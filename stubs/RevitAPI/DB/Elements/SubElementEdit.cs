// Stand-in for the host's API (Autodesk Revit 2025): what the slab sub-element tools call beyond the rest (a text note by type).
namespace Autodesk.Revit.DB
{
    public partial class TextNote
    {
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
            => Create(document, viewId, position, text, new TextNoteOptions(typeId));
    }
}
