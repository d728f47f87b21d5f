// Stand-in for the host's API (Autodesk Revit 2025): element filters.
namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter : System.IDisposable
    {
        internal ElementFilter() { }

        public abstract bool PassesFilter(Element element);

        public void Dispose() { }
    }
}
