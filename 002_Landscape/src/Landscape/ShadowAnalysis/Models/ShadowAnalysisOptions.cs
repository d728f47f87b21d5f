/*
 * Settings for one shadow run: the source 3D view, plus the plan view, the filled region type and
 * the switches for optional outputs.
 */
using Landscape.Common.Models;

namespace Landscape.ShadowAnalysis.Models;

internal class ShadowAnalysisOptions
{
	public NameAndId<string> View3D;

	public bool IsCreateFilledRegion;

	public NameAndId<string> PlanView;

	public NameAndId<string> FilledRegionType;

	public bool IsCreateShadow3D;
}
