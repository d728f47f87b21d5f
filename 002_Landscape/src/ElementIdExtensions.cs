using Autodesk.Revit.DB;

/// <summary>
/// Element id comparisons and conversions by the id's number.
/// </summary>
internal static class ElementIdExtensions
{
	/// <summary>
	/// A null other gives false. A null id still throws.
	/// </summary>
	public static bool IsEquals(this ElementId id, ElementId other) => other is not null && id.Value == other.Value;

	public static bool IsEquals(this ElementId id, long value) => id.Value == value;

	/// <summary>
	/// Categories and built-in parameters are matched by the enum's numeric value.
	/// </summary>
	public static bool IsEquals(this ElementId id, BuiltInCategory category) => id.Value == (long)category;

	public static bool IsEquals(this ElementId id, BuiltInParameter parameter) => id.Value == (long)parameter;

	public static long GetValue(this ElementId id) => id.Value;

	public static ElementId CreateElementId(this long value) => new ElementId(value);
}
