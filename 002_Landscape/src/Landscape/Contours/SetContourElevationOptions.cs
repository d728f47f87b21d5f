using Landscape.Common;

namespace Landscape.Contours;

/// <summary>
/// The saved choices of setting contour elevations: one picked contour, or many stepping by an interval.
/// </summary>
public class SetContourElevationOptions
{
    public ContourElevationOption ContourElevationOption { get; set; } = new ContourElevationOption();

    public bool IsChangeLineStyle { get; set; }

    public string LineStyleUniqueId { get; set; }

    public string TextTypeUniqueId { get; set; }

    public bool IsAddContourLabel { get; set; }

    public bool IsSingle { get; set; } = true;

    public bool IsMultiple { get; set; }
}

/// <summary>
/// The first contour's elevation (internal length, measured from ElevationBase) and the step to the next.
/// </summary>
public class ContourElevationOption
{
    public double Elevation { get; set; }

    public double ElevationInterval { get; set; }

    public BasePointTypeEnum ElevationBase { get; set; }

    public SingleContourElevationOption GetSingleContourElevationOption(int index)
        => new SingleContourElevationOption { Elevation = Elevation + index * ElevationInterval, ElevationBase = ElevationBase };
}
