using System.Collections.Generic;
using Autodesk.Revit.DB;
using ZENBERA.Revit.Geometry;

internal static class PointInPolygon
{
	/// <summary>
	/// True when the point lies strictly inside the polygon in plan (a point on its boundary is not inside).
	/// </summary>
	public static bool IsInPolygon(this XYZ point, List<XYZ> polygon) => point.PointLocationInPolygon(polygon) == 1;
}
