using Landscape.Common;

namespace Landscape.Contours;

/// <summary>
/// One contour's height, measured from a base point.
/// </summary>
public class SingleContourElevationOption
{
    public double Elevation { get; set; }

    public BasePointTypeEnum ElevationBase { get; set; }

    public double GetInternalElevation(Document doc)
        => ElevationBase == BasePointTypeEnum.Internal ? Elevation : doc.GetInternalElevation(Elevation, ElevationBase == BasePointTypeEnum.Shared);
}
