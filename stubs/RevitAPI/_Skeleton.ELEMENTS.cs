// Stand-in for the host's API (Autodesk Revit 2025): type declarations not yet written out in their own files.
namespace Autodesk.Revit.DB
{
    public class BasePoint : Element { }
    public class BoundarySegment { }
    public class Ceiling : CeilingAndFloor { }
    public class CeilingAndFloor : HostObject { }
    public class CompoundStructure { }
    public class CompoundStructureLayer { }
    public class CurveElement : Element { }
    public class DetailCurve : CurveElement { }
    public class DirectShape : Element { }
    public class ElementType : Element { }
    public class ExtrusionRoof : RoofBase { }
    public class Family : Element { }
    public class FamilyInstance : Instance { }
    public class FamilySymbol : ElementType { }
    public class FilledRegion : Element { }
    public class FilledRegionType : ElementType { }
    public class Floor : CeilingAndFloor { }
    public class FloorType : HostObjAttributes { }
    public class FootPrintRoof : RoofBase { }
    public class GraphicsStyle : Element { }
    public class HostObjAttributes : ElementType { }
    public class HostObject : Element { }
    public class ImportInstance : Instance { }
    public class IndependentTag : Element { }
    public class Instance : Element { }
    public class Level : Element { }
    public class Location : APIObject { }
    public class LocationCurve : Location { }
    public class LocationPoint : Location { }
    public class Material : Element { }
    public class ModelCurve : CurveElement { }
    public class Opening : Element { }
    public class OverrideGraphicSettings { }
    public class PlanViewRange { }
    public class RevitLinkInstance : Instance { }
    public class RoofBase : HostObject { }
    public class RoofType : HostObjAttributes { }
    public class SchedulableField { }
    public class ScheduleDefinition { }
    public class Sketch : Element { }
    public class SketchEditScope : EditScope { public SketchEditScope(Document document, string name) : base(document, name) { } }
    public class SketchPlane : Element { }
    public class SlabShapeCrease { }
    public class SlabShapeCreaseArray { }
    public class SlabShapeEditor { }
    public class SlabShapeVertex { }
    public class SlabShapeVertexArray { }
    public class SpatialElement : Element { }
    public class SpatialElementBoundaryOptions { }
    public class SunAndShadowSettings { }
    public class TextElement : Element { }
    public class TextNote : TextElement { }
    public class TextNoteOptions { }
    public class TextNoteType : ElementType { }
    public class Toposolid : CeilingAndFloor { }
    public class ToposolidType : HostObjAttributes { }
    public class View : Element { }
    public class View3D : View { }
    public class ViewFamilyType : ElementType { }
    public class ViewPlan : View { }
    public class ViewSchedule : View { }
    public class ViewSection : View { }
    public class Wall : HostObject { }
    public enum FamilyPlacementType { }
    public enum FloorFace { }
    public enum HorizontalTextAlignment { }
    public enum LeaderEndCondition { }
    public enum PlanViewPlane { }
    public enum ScheduleFieldType { }
    public enum SlabShapeCreaseType { }
    public enum SlabShapeVertexType { }
    public enum SunAndShadowType { }
    public enum TagOrientation { }
    public enum VerticalTextAlignment { }
    public enum ViewDetailLevel { }
    public enum ViewFamily { }
    public enum ViewType { }
    public enum WallCrossSection { }
}
namespace Autodesk.Revit.DB.Architecture
{
    public class Railing : Element { }
    public class RailingType : ElementType { }
    public class Room : SpatialElement { }
    public class Stairs : Element { }
    public class TopographyEditScope : EditScope { public TopographyEditScope(Document document, string name) : base(document, name) { } }
    public class TopographySurface : Element { }
}
namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : Element { }
}
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { }
}
