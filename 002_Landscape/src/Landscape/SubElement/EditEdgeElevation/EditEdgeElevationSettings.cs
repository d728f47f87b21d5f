/*
 * Holds the edge-elevation options saved by the view model; the defaults pick offset mode,
 * intermediate points and reference by object, with zero offset and slope.
 */
using DA.Common.SavedSettings;

using System.Diagnostics.CodeAnalysis;

namespace Landscape.SubElement.EditEdgeElevation
{
	public class EditEdgeElevationSettings
	{
		public double VerticalOffset { get; set; }
		public bool IsByOffset { get; set; } = true;

		public bool IsBySlope { get; set; }
		public double Slope { get; set; }

		public bool IsAddIntermediatePoints { get; set; } = true;
		public bool IsByEdge { get; set; }
		public bool IsByObject { get; set; } = true;
	}
}
