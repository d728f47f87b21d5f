/*
 * Holds display settings for transient graphics: a point size and a line thickness, each taken
 * from relative or absolute defaults unless given, plus point, curve and element colors created on
 * first read.
 */
using Autodesk.Revit.DB;

namespace ZENBERA.Revit.TransientGraphics;

public class TransientGraphicsDisplayOptions
{
    /// <summary>
    /// Shared transparency value for the point and curve colors; the element color uses its own
    /// value.
    /// </summary>
    private static readonly byte alpha = 90;
    const double defaultPointSizeAbsolute = 0.08;
    const double defaultPointSizeRelative = 0.002;


    const double defaultLineThicknessAbsolute = 0.02;
    const double defaultLineThicknessRelative = 0.0005;

    ColorWithTransparency _PointColorWithTransparency;
    ColorWithTransparency _CurveColorWithTransparency;
    ColorWithTransparency _ElementColorWithTransparency;
    public double PointSize { get; private set; }
    public double LineThickness { get; private set; }
    public bool IsRelativeToView { get; }
    public ColorWithTransparency PointColorWithTransparency
    {
        // Created on first read and reused afterwards.
        get => _PointColorWithTransparency ??= new(255, 22, 5, alpha);
        private set => _PointColorWithTransparency = value;
    }
    public ColorWithTransparency CurveColorWithTransparency
    {
        get => _CurveColorWithTransparency ??= new(255, 80, 5, alpha);
        private set => _CurveColorWithTransparency = value;
    }
    public ColorWithTransparency ElementColorWithTransparency
    {
        get => _ElementColorWithTransparency ??= new(255, 103, 0, 25);
        private set => _ElementColorWithTransparency = value;
    }
    public TransientGraphicsDisplayOptions(bool isRelativeToView = true)
    {
        IsRelativeToView = isRelativeToView;
        if (IsRelativeToView)
        {
            PointSize = defaultPointSizeRelative;
            LineThickness = defaultLineThicknessRelative;
        }
        else
        {
            PointSize = defaultPointSizeAbsolute;
            LineThickness = defaultLineThicknessAbsolute;
        }
    }
    public TransientGraphicsDisplayOptions(bool isRelativeToView, double? markerSize = null, double? lineThickness = null)
    {
        IsRelativeToView = isRelativeToView;
        // An explicit value overrides the default; for example, new(false, lineThickness: 0.05)
        // gives PointSize 0.08 and LineThickness 0.05.
        PointSize = markerSize.HasValue ? markerSize.Value :
            IsRelativeToView ? defaultPointSizeRelative : defaultPointSizeAbsolute;
        LineThickness = lineThickness.HasValue ? lineThickness.Value :
            IsRelativeToView ? defaultLineThicknessRelative : defaultLineThicknessAbsolute;
    }
}
