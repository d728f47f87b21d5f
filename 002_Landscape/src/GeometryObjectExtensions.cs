using Autodesk.Revit.DB;

/// <summary>
/// Geometry behind a reference, and edge comparison by shape.
/// </summary>
internal static class GeometryObjectExtensions
{
	/// <summary>
	/// The referenced piece of geometry, in the link document's coordinates for a reference into a link.
	/// </summary>
	public static GeometryObject GetGeometryObject(this Reference reference, Document document)
	{
		var element = document.GetElementAndLinkInstance(reference, out var linkInstance);
		return element?.GetGeometryObjectFromReference(linkInstance == null ? reference : reference.CreateReferenceInLink());
	}

	/// <summary>
	/// True for the same edge although the objects differ (a picked edge and one read from the
	/// element's geometry): the same end points, either way round, and the same midpoint.
	/// </summary>
	public static bool IsEquals(this Edge edge, Edge other)
	{
		if (edge == other) return true;
		if (other == null) return false;
		Curve a = edge.AsCurve(), b = other.AsCurve();
		const double tolerance = 1e-6;
		bool ends = (a.GetEndPoint(0).IsAlmostEqualTo(b.GetEndPoint(0), tolerance) && a.GetEndPoint(1).IsAlmostEqualTo(b.GetEndPoint(1), tolerance))
			|| (a.GetEndPoint(0).IsAlmostEqualTo(b.GetEndPoint(1), tolerance) && a.GetEndPoint(1).IsAlmostEqualTo(b.GetEndPoint(0), tolerance));
		return ends && a.Evaluate(0.5, true).IsAlmostEqualTo(b.Evaluate(0.5, true), tolerance);
	}
}
