/*
 * Assigns elevations to contour chains, either one chain at a picked point or a series of chains
 * crossed by a picked polyline, and keeps their labels and line style in step. Each chain gets a
 * new Guid; labels already attached are found and rewritten under it, a new label may be added,
 * then ContourService moves the curves and the line style may change. Labels are looked up before
 * the curves move, and rewriting them under the new Guid keeps them matched to the chain's new
 * ContourId.
 */
using ExtensibleStorageExtension.SimpleXData;

namespace Landscape.Contours.Services;

internal class SetContourElevationService
{
    private readonly ContourService _contourService;
    private readonly ContourLabelService _contourLabelService;

    private readonly ExtensibleStorageFilter labelFilter =
        typeof(ContourLabelXData).GetExtensibleStorageFilter();

    public SetContourElevationService(
        ContourService contourService,
        ContourLabelService contourLabelService
    )
    {
        _contourService = contourService;
        _contourLabelService = contourLabelService;
    }

    public void CreateSingle(
        SetContourElevationOptions setContourOptions,
        ModelCurve modelCurve,
        XYZ pickedPoint
    )
    {
        if (setContourOptions is null)
            throw new ArgumentNullException(nameof(setContourOptions));
        if (modelCurve is null)
            throw new ArgumentNullException(nameof(modelCurve));

        Document doc = modelCurve.Document;
        // The whole connected chain moves, not just the picked curve.
        IEnumerable<ModelCurve> curves = _contourService.GetConnectedModelCurveInView(modelCurve);

        // A single chain always takes the option at index 0.
        SingleContourElevationOption option =
            setContourOptions.ContourElevationOption.GetSingleContourElevationOption(0);

        // Replaces the chain's previous ContourId for both curves and labels.
        Guid newGuid = Guid.NewGuid();
        // contour labels before change the elevation
        var attachedLabels = _contourLabelService.GetActtachedLabels(curves);
        // Outside a plan view no labels are found, so nothing is rewritten.
        if (attachedLabels.Any())
            _contourLabelService.UpdateElevationLabel(attachedLabels, option, newGuid);

        // A new label is added at the picked point only in a plan view.
        if (setContourOptions.IsAddContourLabel && doc.ActiveView is ViewPlan)
        {
            ElementId textType = (doc.GetElement(setContourOptions.TextTypeUniqueId) as TextNoteType)?.Id;
            _ = _contourLabelService.CreateElevationLabel(
                option,
                modelCurve,
                pickedPoint,
                newGuid,
                textType
            );
        }

        // Finally, change elevation
        _contourService.ChangeModelCurveElevation(curves, option, newGuid);

        // The style changes only when requested and the id is non-empty; an id that does not
        // resolve to a GraphicsStyle is ignored.
        if (
            setContourOptions.IsChangeLineStyle
            && !string.IsNullOrEmpty(setContourOptions.LineStyleUniqueId)
        )
        {
            if (doc.GetElement(setContourOptions.LineStyleUniqueId) is GraphicsStyle gs)
            {
                ChangeModelCurvesGraphicsStyle(gs, curves);
            }
        }
    }

    public void SetMultiple(
        SetContourElevationOptions setContourOptions,
        List<XYZ> pickedPoints,
        Document doc
    )
    {
        if (setContourOptions is null)
            throw new ArgumentNullException(nameof(setContourOptions));

        // A null list or one with fewer than two points is rejected, since each segment needs two
        // points.
        if (!(pickedPoints?.Count >= 2))
            throw new ArgumentException("pickedPoints must contain at least two points");

        var curves =
            new List<(double FromStart, XYZ IntersectingPoint, ModelCurve ModelCurve)>();

        // Running length of earlier segments, so param measures distance along the whole polyline;
        // with segments of 10 and 5, a crossing at 0.4 of the second gives 10 + 5 × 0.4 = 12.
        double startLength = 0;
        for (int i = 0; i < pickedPoints.Count - 1; i++)
        {
            using var line = Line.CreateBound(pickedPoints[i], pickedPoints[i + 1]);
            using var filter = XYZExtensions.CreateOutline(
                pickedPoints[i].ChangeElevation(double.MinValue),
                pickedPoints[i + 1].ChangeElevation(double.MaxValue)
            );
            // No tolerance here, unlike the label service's 0.1.
            using var boxFilter = new BoundingBoxIntersectsFilter(filter);
            var result = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .OfClass(typeof(CurveElement))
                .WherePasses(boxFilter)
                .OfType<ModelCurve>()
                .Where(x => _contourService.IsModelCurvePlanar(x))
                .Select(mc =>
                {
                    // Only curves crossing this segment exactly once in plan are kept.
                    if (
                        line.IntersectOnPlan(
                            mc.GeometryCurve,
                            out IntersectionResultArray results
                        ) == SetComparisonResult.Overlap
                        && results.Size == 1
                    )
                    {
                        IntersectionResult result = results.get_Item(0);
                        // U is the raw parameter on the line; normalizing gives a 0 to 1 fraction
                        // of the segment.
                        double intersectOnLine = line.ComputeNormalizedParameter(result.UVPoint.U);
                        // the param of the intersecting point
                        double param = startLength + (line.Length * intersectOnLine);
                        return (param, result.XYZPoint, mc);
                    }
                    // The default tuple (0, null, null) is dropped by the following Where.
                    return default;
                })
                .Where(x => x.param != 0 || x.XYZPoint != null || x.mc != null)
                .OrderBy(x => x.param);

            // Each segment's crossings are sorted and appended in turn, so the list runs from the
            // first picked point to the last.
            curves.AddRange(result);

            startLength += line.Length;
        }

        GraphicsStyle lineStyle =
            setContourOptions.IsChangeLineStyle
            && !string.IsNullOrEmpty(setContourOptions.LineStyleUniqueId)
                ? doc.GetElement(setContourOptions.LineStyleUniqueId) as GraphicsStyle
                : null;

        ElementId textTypeId = (
            doc.GetElement(setContourOptions.TextTypeUniqueId) as TextNoteType
        )?.Id;

        // Element id values of curves already moved, so a chain crossed more than once is set only
        // at its first crossing.
        var processed = new HashSet<long>();
        // Counts chains, not crossings; for crossings A, B, A′ with A′ on A's chain, A's chain
        // gets option 0 and B's chain gets option 1.
        int index = 0;
        for (int i = 0; i < curves.Count; i++)
        {
            if (!processed.Contains(curves[i].ModelCurve.Id.GetValue()))
            {
                IEnumerable<ModelCurve> connectedModelCurves =
                    _contourService.GetConnectedModelCurveInView(curves[i].ModelCurve);

                foreach (ModelCurve c in connectedModelCurves)
                {
                    _ = processed.Add(c.Id.GetValue());
                }

                SingleContourElevationOption option =
                    setContourOptions.ContourElevationOption.GetSingleContourElevationOption(
                        index
                    );
                Guid newGuid = Guid.NewGuid();
                var attachedLabels =
                    _contourLabelService.GetActtachedLabels(connectedModelCurves);
                if (attachedLabels.Any())
                    _contourLabelService.UpdateElevationLabel(
                        attachedLabels,
                        option,
                        newGuid
                    );

                // The label goes at the chain's first crossing; outside a plan view the label
                // service returns null.
                if (setContourOptions.IsAddContourLabel)
                    _ = _contourLabelService.CreateElevationLabel(
                        option,
                        curves[i].ModelCurve,
                        curves[i].IntersectingPoint,
                        newGuid,
                        textTypeId
                    );

                // Curves move only after their labels have been found and rewritten.
                _contourService.ChangeModelCurveElevation(
                    connectedModelCurves,
                    option,
                    newGuid
                );

                if (lineStyle is not null)
                {
                    ChangeModelCurvesGraphicsStyle(lineStyle, connectedModelCurves);
                }

                index++;
            }
        }
    }

    private void ChangeModelCurvesGraphicsStyle(
        GraphicsStyle style,
        IEnumerable<ModelCurve> modelCurves
    )
    {
        // A null or empty sequence does nothing.
        if (modelCurves?.Any() is not true)
            return;

        View view = modelCurves.First().Document.ActiveView;
        // Empty settings clear each curve's overrides in the active view so the new line style
        // shows.
        var overrideSettings = new OverrideGraphicSettings();
        foreach (ModelCurve item in modelCurves)
        {
            view.SetElementOverrides(item.Id, overrideSettings);
            item.LineStyle = style;
        }
    }
}
