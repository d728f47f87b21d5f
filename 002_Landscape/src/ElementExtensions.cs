using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

/// <summary>
/// Element helpers: vertical projection onto the element, its top faces, level and offset,
/// dependents, bounding box, CAD blocks.
/// </summary>
internal static class ElementExtensions
{
	/// <summary>
	/// The point moved vertically onto the element; null when no face of it lies above or below
	/// the point (it is outside the element in plan).
	/// </summary>
	public static XYZ GetVerticalProjectionToElement(this Element element, XYZ point, FindReferenceTarget targetType = FindReferenceTarget.Face, bool fromTop = true, IList<double> tolerances = null)
		=> element.GetVerticalProjectionToElement(new[] { point }, targetType, fromTop, tolerances)[0];

	/// <summary>
	/// Per point, the point at the height where a vertical line through it meets the element
	/// (the highest hit, or the lowest when not fromTop), or null. When the point itself misses,
	/// it is nudged in X and Y by each pair of the tolerances and the first nudge that hits
	/// counts. With linkInstance, the element lies in that link and the points are in host
	/// coordinates.
	/// </summary>
	public static XYZ[] GetVerticalProjectionToElement(this Element element, IList<XYZ> points, FindReferenceTarget targetType = FindReferenceTarget.Face, bool fromTop = true, IEnumerable<double> tolerances = null, RevitLinkInstance linkInstance = null)
	{
		var result = new XYZ[points.Count];
		var document = linkInstance?.Document ?? element.Document;
		var offsets = new[] { 0.0 }.Concat(tolerances ?? Enumerable.Empty<double>()).Distinct().ToList();
		var nudges = (from dx in offsets from dy in offsets select (dx, dy)).ToList();
		bool IsElement(ReferenceWithContext hit) => hit.GetReference() is var x
			&& (linkInstance == null ? x.LinkedElementId == ElementId.InvalidElementId : x.ElementId == linkInstance.Id && x.LinkedElementId == element.Id);
		void Project(View3D view)
		{
			var intersector = new ReferenceIntersector(new ElementIdSetFilter(new[] { element.Id }), targetType, view) { FindReferencesInRevitLinks = linkInstance != null };
			for (int i = 0; i < points.Count; i++)
			{
				var point = points[i];
				var hit = nudges.Select(n => intersector.FindVerticalHit(new XYZ(point.X + n.dx, point.Y + n.dy, point.Z), IsElement, fromTop)).FirstOrDefault(x => x != null);
				if (hit != null) result[i] = new XYZ(point.X, point.Y, hit.GetReference().GlobalPoint.Z);
			}
		}
		// The intersector needs a 3D view; without one, a view is made in a transaction that is rolled back.
		var view3D = document.ActiveView as View3D ?? document.OfType<View3D>().FirstOrDefault(x => !x.IsTemplate);
		if (view3D != null)
			Project(view3D);
		else if (document.OfType<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional) is ViewFamilyType viewType)
			document.NewTransaction("Vertical projection", () => Project(View3D.CreateIsometric(document, viewType.Id)));
		return result;
	}

	/// <summary>
	/// The highest hit that passes the filter on the vertical line through origin (the farthest
	/// one up, else the nearest one down), or the lowest when not fromTop; null when none.
	/// </summary>
	public static ReferenceWithContext FindVerticalHit(this ReferenceIntersector intersector, XYZ origin, Func<ReferenceWithContext, bool> filter, bool fromTop = true)
	{
		var first = fromTop ? XYZ.BasisZ : -XYZ.BasisZ;
		return intersector.Find(origin, first).Where(filter).OrderByDescending(x => x.Proximity).FirstOrDefault()
			?? intersector.Find(origin, -first).Where(filter).OrderBy(x => x.Proximity).FirstOrDefault();
	}

	/// <summary>
	/// The upward-facing faces of the element's solids (instances included).
	/// </summary>
	public static IEnumerable<Face> GetTopFaces(this Element element)
		=> element.GetAllSolids().SelectMany(x => x.Faces.Cast<Face>()).Where(x => x.ComputeNormal(UV.Zero).Z > 1e-6);

	/// <summary>
	/// Every edge of the top faces; an edge between two top faces comes once per face.
	/// </summary>
	public static List<Edge> GetTopFaceEdges(this Element element)
		=> element.GetTopFaces().SelectMany(x => x.EdgeLoops.Cast<EdgeArray>()).SelectMany(x => x.Cast<Edge>()).ToList();

	/// <summary>
	/// The outline of the top faces (outer boundary and openings): the edges only one top face has.
	/// </summary>
	public static List<Edge> GetTopFaceOuterEdges(this Element element)
		=> element.GetTopFaceEdges().GroupBy(x => x).Where(x => x.Count() == 1).Select(x => x.Key).ToList();

	public static ElementId GetLevel(this Element element) => element.LevelId;

	/// <summary>
	/// The height offset from the level (floors, toposolids); 0 for other elements.
	/// </summary>
	public static double GetOffset(this Element element)
		=> (element.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM) ?? element.get_Parameter(BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM))?.AsDouble() ?? 0;

	public static void SetLevel(this Floor floor, ElementId levelId) => floor.get_Parameter(BuiltInParameter.LEVEL_PARAM)?.Set(levelId);

	/// <summary>
	/// The elements deleted along with the floor that pass the filter, found by deleting it in a
	/// transaction that is rolled back.
	/// </summary>
	public static IList<ElementId> GetDependentElementsCustom(this Floor floor, ElementFilter filter)
	{
		var document = floor.Document;
		ICollection<ElementId> deleted = null;
		document.NewTransaction("Dependent elements", () => deleted = document.Delete(floor.Id));
		return deleted.Where(x => x != floor.Id && filter.PassesFilter(document.GetElement(x))).ToList();
	}

	public static BoundingBoxXYZ GetBoundingBox(this Element element) => element.get_BoundingBox(null);

	/// <summary>
	/// The blocks of an imported CAD file: the name after the file's extension in the block
	/// symbol's name ("site.dwg.Tree01" gives "Tree01") and the block's placement in the model.
	/// </summary>
	public static IEnumerable<(string Name, Transform Transform)> GetBlocks(this ImportInstance importInstance)
	{
		if (!(importInstance.get_Geometry(new Options())?.FirstOrDefault(x => x is GeometryInstance) is GeometryInstance main)) yield break;
		foreach (var block in main.GetSymbolGeometry().OfType<GeometryInstance>())
		{
			var symbolName = block.GetDocument().GetElement(block.GetSymbolGeometryId().SymbolId)?.Name ?? "";
			var index = new[] { ".dwg", ".dxf", ".dgn" }.Select(x => symbolName.IndexOf(x, StringComparison.OrdinalIgnoreCase)).Where(x => x >= 0).DefaultIfEmpty(-1).First();
			if (index >= 0) yield return (symbolName.Substring(index + 4).Trim(' ', '.'), main.Transform.Multiply(block.Transform));
		}
	}

	/// <summary>
	/// The curves of the roof's footprint sketch.
	/// </summary>
	public static List<Curve> GetBoundaryCurves(this FootPrintRoof roof)
		=> roof.GetSketch().SelectMany(sketch => sketch.Profile.Cast<CurveArray>()).SelectMany(curves => curves.Cast<Curve>()).ToList();

	/// <summary>
	/// The total width of the type's layers.
	/// </summary>
	public static double GetThickness(this HostObjAttributes type) => type.GetCompoundStructure()?.GetWidth() ?? 0;

	/// <summary>
	/// Gives the element the values of the parameters it shares with source (same id and storage
	/// type); read-only ones and ones without a value are left.
	/// </summary>
	public static void CopyParametersFrom(this Element element, Element source)
	{
		foreach (Parameter from in source.Parameters)
		{
			var to = element.Parameters.Cast<Parameter>().FirstOrDefault(x => x.Id == from.Id && x.StorageType == from.StorageType);
			if (to == null || to.IsReadOnly || !from.HasValue) continue;
			_ = from.StorageType switch
			{
				StorageType.Double => to.Set(from.AsDouble()),
				StorageType.Integer => to.Set(from.AsInteger()),
				StorageType.ElementId => to.Set(from.AsElementId()),
				StorageType.String => to.Set(from.AsString()),
				_ => false,
			};
		}
	}
}
