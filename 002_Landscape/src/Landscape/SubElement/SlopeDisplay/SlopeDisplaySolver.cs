namespace Landscape.SubElement.SlopeDisplay;

using ExtensibleStorageExtension.SimpleXData;

/// <summary>
/// Writes the slope labels of a floor or footprint roof into the view: one per planar top face
/// (its steepest slope, at its centre) and/or one per top edge (rise over plan run, at its
/// middle), then records them on the host so the next run and Clean find them.
/// </summary>
internal class SlopeDisplaySolver
{
    private readonly SlopeDisplaySettings settings;
    private readonly View view;

    public SlopeDisplaySolver(SlopeDisplaySettings settings, View view)
    {
        this.settings = settings;
        this.view = view;
    }

    /// <summary>
    /// Needs the caller's open transaction.
    /// </summary>
    public void Execute(Element host)
    {
        var doc = host.Document;
        var typeId = settings.TextStyle?.Id ?? doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
        var topFaces = host.GetTopFaces().OfType<PlanarFace>().ToList();
        var labels = new List<(double slope, XYZ at)>();
        if (settings.IsSlopeOnFace)
            foreach (var face in topFaces)
            {
                var n = face.FaceNormal;
                var corners = face.GetEdgesAsCurveLoops()[0].Select(c => c.GetEndPoint(0)).ToList();
                labels.Add((Math.Sqrt(n.X * n.X + n.Y * n.Y) / n.Z, corners.Aggregate(XYZ.Zero, (s, p) => s + p) / corners.Count));
            }
        if (settings.IsSlopeOnEdge)
            foreach (var curve in topFaces.SelectMany(f => f.EdgeLoops.Cast<EdgeArray>().SelectMany(l => l.Cast<Edge>())).Distinct().Select(e => e.AsCurve()))
            {
                XYZ a = curve.GetEndPoint(0), b = curve.GetEndPoint(1);
                var run = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (run > 1e-9) labels.Add((Math.Abs(b.Z - a.Z) / run, curve.Evaluate(0.5, true)));
            }

        var ids = new List<string>();
        foreach (var (slope, at) in labels)
        {
            // Limits are compared as percentages, since 1 : X runs the other way.
            var percent = slope * 100;
            if (settings.IsHideNoSlope && percent < 1e-6 ||
                settings.IsMinSlope && percent < settings.PercentageFromValue(settings.MinSlope, settings.SlopeStyle) ||
                settings.IsMaxSlope && percent > settings.PercentageFromValue(settings.MaxSlope, settings.SlopeStyle))
                continue;
            var value = settings.PercentageToValue(percent, settings.SlopeStyle);
            var shown = (Math.Round(value / settings.RoundingIncrement, MidpointRounding.AwayFromZero) * settings.RoundingIncrement).ToString("0.##########");
            var text = settings.SlopeStyle switch
            {
                SlopeStyleEnum.Permille => $"{shown} ‰",
                SlopeStyleEnum._1_Over_X => $"1 : {shown}",
                SlopeStyleEnum.X_Over_1 => $"{shown} : 1",
                SlopeStyleEnum.Degrees => $"{shown}°",
                _ => $"{shown} %",
            };
            ids.Add(TextNote.Create(doc, view.Id, at, text, typeId).UniqueId);
        }
        host.SetXData(new SlopeDisplayXData { TextNoteUniqueIds = ids, DisplaySettings = settings });
    }
}
