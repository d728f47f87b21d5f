namespace ZENBERA.Revit.Geometry.LoopsBoolean
{
	/// <summary>
	/// Constants used by the curve loop operations
	/// </summary>
	class Constants
	{
		/// <summary>
		/// Minimum distance between two curves to consider them 'different'
		/// </summary>
		public const double MinClearance = 0.0012801325;
	}
}
