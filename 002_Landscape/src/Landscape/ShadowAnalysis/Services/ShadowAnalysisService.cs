/*
 * Runs a shadow analysis for a set of elements, each paired with its transform, using the sun
 * direction of a chosen 3D view, and reports progress in a window. ShadowFinderUsingClipper
 * returns a ShadowResult. If requested, one transaction then turns that result into filled regions
 * on a plan view and a Generic Model DirectShape. Area totals pass through the injected
 * IUnitConverter for the final summary and for the Comments text stamped on each created element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using ZENBERA.Revit.ShadowFinder;
using DA.WPF;
using Landscape.Common.Models;
using Landscape.Common.Views;
using Landscape.ShadowAnalysis.Models;

namespace Landscape.ShadowAnalysis.Services;

internal class ShadowAnalysisService
{
	/// <summary>
	/// Converts internal areas to display units and supplies the unit symbol for every reported
	/// figure.
	/// </summary>
	private readonly IUnitConverter unitConverter;

	public ShadowAnalysisService(IUnitConverter unitConverter)
	{
		this.unitConverter = unitConverter;
	}

	public async Task ExecuteAsync(Document document, List<(Element element, Transform transform)> baseElements, ShadowAnalysisOptions options)
	{
		// The bar length is 1100 for the analysis plus 100 for each optional output, which matches
		// the 100.0 step each output adds; with both outputs the total is 1300.
		double totalSteps = 1100 + (options.IsCreateFilledRegion ? 100 : 0) + (options.IsCreateShadow3D ? 100 : 0);
		ProgressInformation progress = new ProgressInformation(() => new ProgressWindow(), "Shadow Analysis", totalSteps);
		try
		{
			progress.UpdateProgress("Initializing data");
			// Elements deleted since selection have IsValidObject false, so they are dropped
			// before the analysis.
			baseElements = baseElements.Where(x => x.element.IsValidObject).ToList();
			// The string Id is looked up as a UniqueId; an element that is not a View3D yields
			// null here.
			View3D aView = document.GetElement(options.View3D.Id) as View3D;
			ShadowFinderUsingClipper shadowFinder = new ShadowFinderUsingClipper(ShadowFinderUsingClipper.GetSunDirection(aView).Normalize());
			// Exceptions from the finder are not caught here; they pass to the caller after the
			// finally block disposes the window.
			ShadowResult shadowResult = await shadowFinder.FindShadowAsync(baseElements, aView, progress);
			progress.UpdateProgress("Finished Shadow Analysis");
			// A transaction is opened only when at least one output is requested.
			if (options.IsCreateFilledRegion || options.IsCreateShadow3D)
			{
				// Both outputs share one transaction. Each has its own catch, so a failing output
				// is reported and the other still runs, and each finally advances the bar by 100.
				await ExternalEventUtility.RunInTransaction(() =>
				{
					if (options.IsCreateFilledRegion)
					{
						try
						{
							progress.UpdateProgress("Creating Shadow Filled Region on " + options.PlanView.Name);
							// A nonzero count means some region groups threw and were skipped; the
							// other groups were still created.
							int failedCount = CreateShadowFilledRegion(document, shadowResult, options);
							if (failedCount != 0)
							{
								progress.UpdateProgress($"Failed to create {failedCount} Filled Region");
							}
						}
						catch (Exception ex)
						{
							progress.UpdateProgress("Failed to create Filled Region: " + ex.Message + " " + ex.StackTrace);
						}
						finally
						{
							progress.UpdateProgress(100.0);
						}
					}
					if (options.IsCreateShadow3D)
					{
						try
						{
							progress.UpdateProgress("Creating Shadow 3D as Generic Model");
							CreateShadow3D(document, shadowResult);
						}
						catch (Exception ex)
						{
							progress.UpdateProgress("Failed to create Shadow 3D: " + ex.Message + " " + ex.StackTrace);
						}
						finally
						{
							progress.UpdateProgress(100.0);
						}
					}
				}, document, true, "transaction", false, null);
			}
			// The area summary is logged last, after any output messages.
			progress.UpdateProgress(GetAreaResultText(shadowResult));
			progress.IsShowHistory = true;
			progress.Finish(true);
		}
		finally
		{
			progress?.Dispose();
		}
	}

	/// <summary>
	/// Builds the summary of surface areas and horizontally projected areas. For example, an area
	/// that converts to 12.345 prints as "12.35 " followed by the unit symbol, and a ratio of
	/// 0.4567 prints as "45.7%" because the % format multiplies by 100.
	/// </summary>
	private string GetAreaResultText(ShadowResult shadowResult)
	{
		ShadowAreaResult areaResult = shadowResult.ShadowAreaResult;
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("SHADOW ANALYSIS RESULT:");
		stringBuilder.AppendLine();
		stringBuilder.Append("  SURFACE AREA: ");
		stringBuilder.AppendLine();
		stringBuilder.Append("    - Total Area: ");
		stringBuilder.Append(unitConverter.AreaFromInternal(areaResult.ActualTotalArea).ToString("0.00 "));
		stringBuilder.Append(unitConverter.AreaUnitSymbol);
		stringBuilder.AppendLine();
		stringBuilder.Append("    - Total Shadow Area: ");
		stringBuilder.Append(unitConverter.AreaFromInternal(areaResult.ActualShadowArea).ToString("0.00 "));
		stringBuilder.Append(unitConverter.AreaUnitSymbol);
		stringBuilder.AppendLine();
		stringBuilder.Append("    - Shadow Coverage: ");
		stringBuilder.Append(areaResult.ActualShadowPercent.ToString("0.0%"));
		stringBuilder.AppendLine();
		stringBuilder.Append("  HORIZONTAL AREA (projected on horizontal plane): ");
		stringBuilder.AppendLine();
		stringBuilder.Append("    - Total Horizontal Area: ");
		stringBuilder.Append(unitConverter.AreaFromInternal(areaResult.FlatTotalArea).ToString("0.00 "));
		stringBuilder.Append(unitConverter.AreaUnitSymbol);
		stringBuilder.AppendLine();
		stringBuilder.Append("    - Total Horizontal Shadow Area: ");
		stringBuilder.Append(unitConverter.AreaFromInternal(areaResult.FlatShadowArea).ToString("0.00 "));
		stringBuilder.Append(unitConverter.AreaUnitSymbol);
		stringBuilder.AppendLine();
		stringBuilder.Append("    - Horizontal Shadow Coverage: ");
		stringBuilder.Append(areaResult.FlatShadowPercent.ToString("0.0%"));
		stringBuilder.AppendLine();
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Creates one FilledRegion per outer list of projected loops, turning each inner point list
	/// into a CurveLoop and skipping any that come back null. A group that throws is counted and
	/// skipped, and the count is returned. When no filled region type or plan view is found,
	/// nothing is created and 0 is returned.
	/// </summary>
	private int CreateShadowFilledRegion(Document doc, ShadowResult shadowResult, ShadowAnalysisOptions options)
	{
		int num = 0;
		FilledRegionType filledRegionType = GetFilledRegionType(doc, options);
		ViewPlan viewPlan = GetViewPlan(doc, options);
		// This is computed once, so every region carries the coverage of the whole result, not the
		// coverage of its own group.
		string horizontalShadowCoverageComment = GetHorizontalShadowCoverageComment(shadowResult.ShadowAreaResult);
		foreach (List<List<XYZ>> verticalProjectionLoop in shadowResult.GetVerticalProjectionLoops(0.0))
		{
			List<CurveLoop> list = new List<CurveLoop>();
			try
			{
				foreach (List<XYZ> item in verticalProjectionLoop)
				{
					CurveLoop item2 = ZENBERA.Revit.ShadowFinder.Helpers.PointsToCurveLoop(item);
					if (item2 != null)
					{
						list.Add(item2);
					}
				}
				if (filledRegionType != null && viewPlan != null)
				{
					FilledRegion filledRegion = FilledRegion.Create(doc, filledRegionType.Id, viewPlan.Id, list);
					if (filledRegion != null)
					{
						SetCommentParameter(filledRegion, horizontalShadowCoverageComment);
					}
				}
			}
			catch (Exception)
			{
				num++;
			}
		}
		return num;
	}

	/// <summary>
	/// Writes the instance Comments parameter. A missing parameter or a failing Set is ignored, so
	/// comments never stop element creation.
	/// </summary>
	private void SetCommentParameter(Element element, string commentParameterValue)
	{
		try
		{
			Parameter parameter = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
			if (parameter != null)
			{
				parameter.Set(commentParameterValue);
			}
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// For a flat ratio of 0.25 with converted areas of 10 and 40, this yields "Horizontal Shadow
	/// Coverage: 25.0% = 10.00 X / 40.00 X", where X is AreaUnitSymbol.
	/// </summary>
	private string GetHorizontalShadowCoverageComment(ShadowAreaResult areaResult)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("Horizontal Shadow Coverage: ");
		stringBuilder.Append(areaResult.FlatShadowPercent.ToString("0.0%"));
		stringBuilder.Append(" = ");
		stringBuilder.Append(unitConverter.AreaFromInternal(areaResult.FlatShadowArea).ToString("0.00 "));
		stringBuilder.Append(unitConverter.AreaUnitSymbol);
		stringBuilder.Append(" / ");
		stringBuilder.Append(unitConverter.AreaFromInternal(areaResult.FlatTotalArea).ToString("0.00 "));
		stringBuilder.Append(unitConverter.AreaUnitSymbol);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Uses the same layout as the horizontal text but takes the actual surface areas; this text
	/// goes on the 3D shape.
	/// </summary>
	private string GetActualShadowCoverageComment(ShadowAreaResult areaResult)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("Shadow Coverage: ");
		stringBuilder.Append(areaResult.ActualShadowPercent.ToString("0.0%"));
		stringBuilder.Append(" = ");
		stringBuilder.Append(unitConverter.AreaFromInternal(areaResult.ActualShadowArea).ToString("0.00 "));
		stringBuilder.Append(unitConverter.AreaUnitSymbol);
		stringBuilder.Append(" / ");
		stringBuilder.Append(unitConverter.AreaFromInternal(areaResult.ActualTotalArea).ToString("0.00 "));
		stringBuilder.Append(unitConverter.AreaUnitSymbol);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Builds one Generic Model DirectShape from the shadow solids and tags it with the application
	/// ids and the actual coverage comment.
	/// </summary>
	private void CreateShadow3D(Document document, ShadowResult shadowResult)
	{
		DirectShape directShape = DirectShape.CreateElement(document, new ElementId(BuiltInCategory.OST_GenericModel));
		directShape.ApplicationId = "VelleVia Site Modeller Pro";
		directShape.ApplicationDataId = "Shadow Analysis";
		directShape.SetShape(shadowResult.GetShadowSolids(0.003));
		string actualShadowCoverageComment = GetActualShadowCoverageComment(shadowResult.ShadowAreaResult);
		SetCommentParameter(directShape, actualShadowCoverageComment);
	}

	private SketchPlane GetSketchPlane(ViewPlan viewPlan)
	{
		return viewPlan.SketchPlane ?? SketchPlane.Create(viewPlan.Document, Plane.CreateByNormalAndOrigin(viewPlan.ViewDirection, viewPlan.Origin));
	}

	/// <summary>
	/// Picks a non-template plan view that matches the option by its "ViewType - Name" label, such
	/// as "FloorPlan - Level 1", or by UniqueId, through FirstThenSecondOrDefault. With no match it
	/// falls back to the first non-template plan view found, so regions can land on another view.
	/// It returns null only when no such view exists.
	/// </summary>
	private ViewPlan GetViewPlan(Document doc, ShadowAnalysisOptions options)
	{
		ViewPlan viewPlan = (from x in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).OfType<ViewPlan>()
			where !x.IsTemplate
			select x).FirstThenSecondOrDefault((ViewPlan x) => string.Equals($"{x.ViewType} - {x.Name}", options.PlanView.Name), (ViewPlan x) => string.Equals(x.UniqueId, options.PlanView.Id));
		if (viewPlan == null)
		{
			viewPlan = (from x in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).OfType<ViewPlan>()
				where !x.IsTemplate
				select x).FirstOrDefault();
		}
		return viewPlan;
	}

	/// <summary>
	/// Uses the same lookup as GetViewPlan but for filled region types, matched by Name or
	/// UniqueId, and falls back to the first type in the document.
	/// </summary>
	private static FilledRegionType GetFilledRegionType(Document doc, ShadowAnalysisOptions options)
	{
		FilledRegionType filledRegionType = (from x in new FilteredElementCollector(doc).WhereElementIsElementType().OfClass(typeof(FilledRegionType))
			.OfType<FilledRegionType>()
			select x).FirstThenSecondOrDefault((FilledRegionType x) => string.Equals(x.Name, options.FilledRegionType.Name), (FilledRegionType x) => string.Equals(x.UniqueId, options.FilledRegionType.Id));
		if (filledRegionType == null)
		{
			filledRegionType = new FilteredElementCollector(doc).WhereElementIsElementType().OfClass(typeof(FilledRegionType))
				.OfType<FilledRegionType>()
				.FirstOrDefault();
		}
		return filledRegionType;
	}
}
