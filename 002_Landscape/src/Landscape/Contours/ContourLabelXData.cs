using ExtensibleStorageExtension.SimpleXData;

namespace Landscape.Contours;

/// <summary>
/// Kept on each contour label: its contour, the curve it sits on (with the normalized parameter
/// of its place) and the height it shows.
/// </summary>
[Schema("c427cb78-81c1-48aa-949b-13d0b653024e", "ContourLabelXData")]
public class ContourLabelXData : ISimpleXData
{
    public Guid ContourId { get; set; }

    public string AttachedCurveUniqueId { get; set; }

    public double AttachedCurveParam { get; set; }

    public double Elevation { get; set; }
}
