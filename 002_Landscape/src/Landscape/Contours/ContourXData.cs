using ExtensibleStorageExtension.SimpleXData;
using Landscape.Common;

namespace Landscape.Contours;

/// <summary>
/// Kept on each curve of a contour: which contour it belongs to and the contour's height.
/// </summary>
[Schema("4a924d3a-8c3a-4304-8aa5-af55aafd0a00", "ContourXData")]
public class ContourXData : ISimpleXData
{
    public Guid ContourId { get; set; }

    public double? Elevation { get; set; }

    public BasePointTypeEnum ElevationBase { get; set; }
}
