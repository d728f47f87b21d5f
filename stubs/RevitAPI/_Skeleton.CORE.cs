// Stand-in for the host's API (Autodesk Revit 2025): type declarations not yet written out in their own files.
namespace Autodesk.Revit.ApplicationServices
{
    public class Application { }
}
namespace Autodesk.Revit.Attributes
{
    public class TransactionAttribute { }
    public enum TransactionMode { }
}
namespace Autodesk.Revit.DB
{
    public class AddInId { }
    public class BoundingBoxIntersectsFilter : ElementFilter { public override bool PassesFilter(Element element) => throw new System.NotImplementedException(); }
    public class BuiltInFailures { public class FloorFailures { } public class InaccurateFailures { } public class OverlapFailures { } public class RoofFailures { } public class SketchFailures { } public class SlabShapeFailures { } }
    public class Categories { }
    public class Category { }
    public class CategoryNameMap { }
    public class ElementCategoryFilter : ElementFilter { public override bool PassesFilter(Element element) => throw new System.NotImplementedException(); }
    public class ElementClassFilter : ElementFilter { public override bool PassesFilter(Element element) => throw new System.NotImplementedException(); }
    public class ElementIdSetFilter : ElementFilter { public override bool PassesFilter(Element element) => throw new System.NotImplementedException(); }
    public class ElementMulticategoryFilter : ElementFilter { public override bool PassesFilter(Element element) => throw new System.NotImplementedException(); }
    public class ElementSet { }
    public class FailureDefinitionId { }
    public class FailureMessageAccessor { }
    public class FailuresAccessor { }
    public class FilteredElementCollector { }
    public class LogicalAndFilter : ElementFilter { public override bool PassesFilter(Element element) => throw new System.NotImplementedException(); }
    public class LogicalOrFilter : ElementFilter { public override bool PassesFilter(Element element) => throw new System.NotImplementedException(); }
    public class ReferenceIntersector { }
    public class ReferenceWithContext { }
    public class UpdaterData { }
    public class UpdaterId { }
    public enum ChangePriority { }
    public enum ElementTypeGroup { }
    public enum FailureResolutionType { }
    public enum FindReferenceTarget { }
    public enum GraphicsStyleType { }
    public interface IFailuresPreprocessor { }
    public interface IUpdater { }
    public static class ElementTransformUtils { }
    public static class UpdaterRegistry { }
}
namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs { }
    public class DocumentClosedEventArgs { }
    public class DocumentClosingEventArgs : RevitAPIPreDocEventArgs { }
    public class RevitAPIPreDocEventArgs { }
}
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class ExtensibleStorageFilter : ElementFilter { public override bool PassesFilter(Element element) => throw new System.NotImplementedException(); }
    public class Schema { }
}
