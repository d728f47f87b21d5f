// Stand-in for the host's API (Autodesk Revit 2025): the document's creation methods.
namespace Autodesk.Revit.Creation
{
    public class ItemFactoryBase
    {
        internal ItemFactoryBase(DB.Document document) { Document = document; }

        internal DB.Document Document { get; }
    }

    public class Document : ItemFactoryBase
    {
        internal Document(DB.Document document) : base(document) { }
    }
}
