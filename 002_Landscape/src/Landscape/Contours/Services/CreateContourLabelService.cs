/*
 * Places elevation labels on existing contours, either at one picked point on a single curve or
 * wherever a drawn segment crosses contour curves in plan. Each path reads the curve's
 * ContourXData, turns it into a SingleContourElevationOption, and hands creation to
 * ContourLabelService.CreateElevationLabel with the contour's id and the text type chosen in the
 * settings.
 */
using ExtensibleStorageExtension.SimpleXData;

namespace Landscape.Contours.Services;

internal class CreateContourLabelService
{
    private readonly ContourLabelService labelService;
    /// <summary>
    /// Limits the segment search to elements carrying ContourXData.
    /// </summary>
    private readonly ElementFilter contourFilter = typeof(ContourXData).GetExtensibleStorageFilter();

    public CreateContourLabelService(ContourLabelService labelService)
    {
        this.labelService = labelService;
    }

    public void CreateContourLabel(
        Document doc,
        Reference reference,
        CreateContourLabelSettings settings
    )
    {
        var curve = doc.GetElement(reference) as ModelCurve;
        ContourXData contourXData = curve.GetXData<ContourXData>();
        // Curves without contour data get no label.
        if (contourXData is null)
            return;

        // An unresolved text type leaves a null id, and the label service then uses the default
        // type.
        var textType = doc.GetElement(settings.TextTypeUniqueId) as TextNoteType;
        var option = new SingleContourElevationOption()
        {
            Elevation = contourXData.Elevation.Value,
            ElevationBase = contourXData.ElevationBase,
        };

        // The picked point is projected onto the curve by the label service.
        _ = labelService.CreateElevationLabel(
            option,
            curve,
            reference.GlobalPoint,
            contourXData.ContourId,
            textType?.Id
        );
    }

    public void CreateContourLabel(
        Document doc,
        XYZ startPoint,
        XYZ endPoint,
        CreateContourLabelSettings settings
    )
    {
        var textTypeId = (doc.GetElement(settings.TextTypeUniqueId) as TextNoteType)?.Id;
        using var line = Line.CreateBound(startPoint, endPoint);
        // Spans every elevation so only the plan extent between the two points matters.
        using var filter = XYZExtensions.CreateOutline(
            startPoint.ChangeElevation(double.MinValue),
            endPoint.ChangeElevation(double.MaxValue)
        );
        var boxFilter = new BoundingBoxIntersectsFilter(filter, 0.1);
        // A curve must pass both the 0.1-tolerance box test and the contour storage test.
        using var filters = new LogicalAndFilter(boxFilter, contourFilter);
        new FilteredElementCollector(doc)
            .WhereElementIsNotElementType()
            .OfClass(typeof(CurveElement))
            .WherePasses(filters)
            .OfType<ModelCurve>()
            .Select(mc =>
            {
                // A curve overlapping the segment in plan is kept with all of its crossing points,
                // so a curve crossed twice gets two labels.
                if (
                    line.IntersectOnPlan(mc.GeometryCurve, out IntersectionResultArray results)
                        == SetComparisonResult.Overlap
                    && results.Size > 0
                )
                    return (mc, results.Cast<IntersectionResult>().Select(ir => ir.XYZPoint));
                return default;
            })
            .Where(x => x.mc is not null || x.Item2 is not null)
            .ToList()
            .ForEach(x =>
            {
                ContourXData contourXData = x.mc.GetXData<ContourXData>();

                if (contourXData is null)
                    return;

                var option = new SingleContourElevationOption()
                {
                    Elevation = contourXData.Elevation.Value,
                    ElevationBase = contourXData.ElevationBase,
                };
                // One label is created per crossing point.
                foreach (XYZ point in x.Item2)
                {
                    _ = labelService.CreateElevationLabel(
                        option,
                        x.mc,
                        point,
                        contourXData.ContourId,
                        textTypeId
                    );
                }
            });
    }
}
