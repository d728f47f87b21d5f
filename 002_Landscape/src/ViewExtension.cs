using Autodesk.Revit.DB;

/// <summary>
/// Transforms between model coordinates and a view's own axes (X right, Y up, Z towards the viewer).
/// </summary>
internal static class ViewExtension
{
	public static Transform GetView2WorldTransform(View view) => new Transform(Transform.Identity)
	{
		Origin = view.Origin,
		BasisX = view.UpDirection.CrossProduct(view.ViewDirection),
		BasisY = view.UpDirection,
		BasisZ = view.ViewDirection,
	};

	public static Transform GetWorld2ViewTransform(this View view) => GetView2WorldTransform(view).Inverse;
}
