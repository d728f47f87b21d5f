// Stand-in for the host's API (Autodesk Revit 2025): type declarations not yet written out in their own files.
namespace Autodesk.Revit.DB
{
    public class Arc : Curve { }
    public class BoundingBoxUV : APIObject { }
    public class BoundingBoxXYZ : APIObject { }
    public class Color { }
    public class ColorWithTransparency { }
    public class Curve : GeometryObject { }
    public class CurveArrArray { }
    public class CurveArray { }
    public class CurveLoop { }
    public class Edge : GeometryObject { }
    public class EdgeArray { }
    public class EdgeArrayArray { }
    public class Ellipse : Curve { }
    public class ExtrusionAnalyzer { }
    public class Face : GeometryObject { }
    public class FaceArray { }
    public class ForgeTypeId { }
    public class FormatOptions { }
    public class Frame { }
    public class GeometryElement : GeometryObject { }
    public class GeometryInstance : GeometryObject { }
    public class HermiteSpline : Curve { }
    public class HermiteSplineTangents { }
    public class IntersectionResult { }
    public class IntersectionResultArray { }
    public class Line : Curve { }
    public class Mesh : GeometryObject { }
    public class MeshTriangle { }
    public class NurbSpline : Curve { }
    public class Options : APIObject { }
    public class Outline : APIObject { }
    public class PlanarFace : Face { }
    public class Plane : APIObject { }
    public class PolyLine : GeometryObject { }
    public class RuledFace : Face { }
    public class Solid : GeometryObject { }
    public class SolidOrShellTessellationControls { }
    public class SymbolGeometryId { }
    public class Transform : APIObject { }
    public class TriangleInShellComponent { }
    public class TriangulatedShellComponent { }
    public class TriangulatedSolidOrShell { }
    public class UV { }
    public class Units { }
    public class VertexPair { }
    public class XYZ { }
    public enum BooleanOperationsType { }
    public enum DistributionOfNormals { }
    public enum SetComparisonResult { }
    public static class BooleanOperationsUtils { }
    public static class GeometryCreationUtilities { }
    public static class LabelUtils { }
    public static class SolidUtils { }
    public static class SpecTypeId { }
    public static class UnitTypeId { }
    public static class UnitUtils { }
}
namespace Autodesk.Revit.DB.IFC
{
    public static class ExporterIFCUtils { }
}
