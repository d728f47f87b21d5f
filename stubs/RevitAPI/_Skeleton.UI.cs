// Stand-in for the host's API (Autodesk Revit 2025): type declarations not yet written out in their own files.
namespace Autodesk.Revit.DB
{
    public abstract class RenderNode { }
    public class CustomExporter { }
    public class FaceNode : RenderNode { }
    public class GroupNode : RenderNode { }
    public class InstanceNode : GroupNode { }
    public class LightNode : RenderNode { }
    public class LinkNode : GroupNode { }
    public class MaterialNode : RenderNode { }
    public class PolymeshTopology { }
    public class RPCNode : RenderNode { }
    public class Rectangle { }
    public class ViewNode : RenderNode { }
    public enum DisplayStyle { }
    public enum RenderNodeAction { }
    public interface IExportContext { }
}
namespace Autodesk.Revit.DB.DirectContext3D
{
    public class Buffer { }
    public class EffectInstance { }
    public class IndexBuffer : Buffer { }
    public class IndexLine { }
    public class IndexStreamLine { }
    public class IndexStreamTriangle { }
    public class IndexTriangle { }
    public class VertexBuffer : Buffer { }
    public class VertexFormat { }
    public class VertexPositionColored { }
    public class VertexStreamPositionColored { }
    public enum PrimitiveType { }
    public enum VertexFormatBits { }
    public interface IDirectContext3DServer { }
    public static class DrawContext { }
}
namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalService { }
    public class ExternalServiceId { }
    public class ExternalServices { public static class BuiltInExternalServices { } }
    public class MultiServerService : ExternalService { }
    public interface IExternalServer { }
    public static class ExternalServiceRegistry { }
}
namespace Autodesk.Revit.UI
{
    public class ExternalCommandData { }
    public class RibbonItem { }
    public class RibbonPanel { }
    public class UIApplication { }
    public class UIControlledApplication { }
    public class UIDocument { }
    public class UIView { }
    public enum Result { }
    public interface IExternalApplication { }
    public interface IExternalCommand { }
}
namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs { }
    public class ViewActivatedEventArgs { }
}
namespace Autodesk.Revit.UI.Selection
{
    public class PickedBox { }
    public class Selection { }
    public enum ObjectSnapTypes { }
    public enum ObjectType { }
    public enum PickBoxStyle { }
    public interface ISelectionFilter { }
}
namespace Autodesk.Windows
{
    public class RibbonItem { }
    public static class ComponentManager { }
}
namespace UIFrameworkServices
{
    public static class QuickAccessToolBarService { }
}
