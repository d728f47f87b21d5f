/*
 * Finds, rewrites and creates elevation text notes tied to contour model curves in plan views,
 * keeping each note's ContourLabelXData in step with its text. A label is linked to a contour by
 * ContourId and to one curve by its UniqueId and a normalized parameter. That link is what lets
 * GetActtachedLabels find labels again and UpdateElevationLabel rewrite them when a contour's
 * elevation changes. Both writing methods call ReassignDocument on the unit converter before
 * GetElevationText converts and rounds the elevation for display.
 */
using ExtensibleStorageExtension.SimpleXData;

namespace Landscape.Contours.Services;

internal class ContourLabelService
{
    private readonly IUnitConverter _unitConverter;

    /// <summary>
    /// Built once from the ContourLabelXData type so the collector narrows to notes carrying that
    /// storage before any xdata is read.
    /// </summary>
    private readonly ExtensibleStorageFilter labelFilter =
        typeof(ContourLabelXData).GetExtensibleStorageFilter();

    public ContourLabelService(IUnitConverter unitConverter)
    {
        _unitConverter = unitConverter;
    }

    public IEnumerable<(TextNote TextNote, ContourLabelXData LabelData)> GetActtachedLabels(
        IEnumerable<ModelCurve> curves
    )
    {
        // First throws on an empty sequence, so callers must pass at least one curve; every curve
        // is taken to share this curve's document.
        Document doc = curves.First().Document;
        // Labels are only looked for in plan views; anywhere else the result is empty.
        if (doc.ActiveView is not ViewPlan)
            return Enumerable.Empty<(TextNote TextNote, ContourLabelXData LabelData)>();

        // Curves without ContourXData are skipped and repeated ids collapse; the query is
        // deferred, so Any and Contains below each enumerate it again.
        var contourIds = curves.Select(x => x.GetXData<ContourXData>())
            .Where(x => x != null)
            .Select(x => x.ContourId)
            .Distinct();
        // A note matches only when its label data names one of these contour ids and its attached
        // curve UniqueId belongs to one of the given curves, so labels on other curves of the same
        // contour are left out.
        if (!contourIds.Any())
            return Enumerable.Empty<(TextNote TextNote, ContourLabelXData LabelData)>();

        // filterd first, then convert to xdata for performance
        return new FilteredElementCollector(doc)
            .OfClass(typeof(TextNote))
            .WherePasses(labelFilter)
            .OfType<TextNote>()
            .Select(x => (x, x.GetXData<ContourLabelXData>()))
            .Where(
                x =>
                    x.Item2 != null
                    && contourIds.Contains(x.Item2.ContourId)
                    && curves.Any(curve => curve.UniqueId == x.Item2.AttachedCurveUniqueId)
            )
            .ToList();
    }

    public void UpdateElevationLabel(
        IEnumerable<(TextNote TextNote, ContourLabelXData LabelData)> text_xdatas,
        SingleContourElevationOption option,
        Guid groupGuid
    )
    {
        // it does not matter if the doc is changed externally
        _unitConverter.ReassignDocument();
        // Stored as given in the option, without conversion, so the label data holds the same
        // value as ContourXData.Elevation.
        double elevationInternal = option.Elevation;
        // Formatted once and shared by every label in the batch.
        string elevationText = GetElevationText(option);
        foreach (var (text, xdata) in text_xdatas)
        {
            text.Text = elevationText;

            // The labels follow the new id the caller gives the chain; the attached curve and its
            // parameter stay unchanged.
            xdata.ContourId = groupGuid;
            xdata.Elevation = elevationInternal;
            _ = text.SetXData(xdata);
        }
    }

    public TextNote CreateElevationLabel(
        SingleContourElevationOption option,
        ModelCurve modelCurve,
        XYZ pickedPoint,
        Guid contourId,
        ElementId textTypeId
    )
    {
        Document doc = modelCurve.Document;
        // Returns null outside a plan view, and callers discard the result.
        if (doc.ActiveView is not ViewPlan)
            return null;

        // it does not matter if the doc is changed externally
        _unitConverter.ReassignDocument();
        // The picked point is snapped to the nearest point on the curve, and its normalized
        // parameter (0 at the start, 1 at the end, 0.5 halfway) records where the label sits along
        // the curve.
        IntersectionResult projectedPoint = modelCurve.GeometryCurve.Project(pickedPoint);
        double param = modelCurve.GeometryCurve.ComputeNormalizedParameter(projectedPoint.Parameter);

        var xdata = new ContourLabelXData()
        {
            ContourId = contourId,
            AttachedCurveUniqueId = modelCurve.UniqueId,
            AttachedCurveParam = param,
            Elevation = option.Elevation,
        };

        string text = GetElevationText(option);
        // A null type id falls back to the document's default text note type.
        textTypeId ??= doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);

        XYZ viewUpDirection = doc.ActiveView.UpDirection;
        // start with the perpendicular of viewUpDirection
        XYZ textDir = viewUpDirection.CrossProduct(XYZ.BasisZ);

        // Normalized derivatives at the label's parameter; BasisX is the curve tangent there.
        XYZ curveTangent = modelCurve.GeometryCurve.ComputeDerivatives(param, true).BasisX;
        // Angle about Z from the view's right direction to the tangent, so the text runs along the
        // contour; a tangent along view up gives π/2, and KeepRotatedTextReadable stops the text
        // showing upside down.
        double rotation = textDir.AngleOnPlaneTo(curveTangent, XYZ.BasisZ);
        var options = new TextNoteOptions()
        {
            HorizontalAlignment = HorizontalTextAlignment.Center,
            VerticalAlignment = VerticalTextAlignment.Middle,
            KeepRotatedTextReadable = true,
            TypeId = textTypeId,
            Rotation = rotation,
        };
        // Centered both ways on the projected point so the text sits over the line.
        TextNote newTextNote = TextNote.Create(
            doc,
            doc.ActiveView.Id,
            projectedPoint.XYZPoint,
            text,
            options
        );
        _ = newTextNote.SetXData(xdata);
        return newTextNote;
    }

    private string GetElevationText(SingleContourElevationOption option)
    {
        // Internal elevation is converted to display length units, then rounded with RoundOff to
        // the converter's LengthAccuracy before becoming the label text.
        double rounded = _unitConverter
            .LengthFromInternal(option.Elevation)
            .RoundOff(_unitConverter.LengthAccuracy);
        return rounded.ToString();
    }
}
