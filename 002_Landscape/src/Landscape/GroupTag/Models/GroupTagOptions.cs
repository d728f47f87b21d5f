using Landscape.Common.Models;

namespace Landscape.GroupTag.Models;

/// <summary>
/// Options of a planting group tag, saved as the user's defaults and stored on each tag. Lengths
/// are in internal units (feet), the angle in degrees.
/// </summary>
internal class GroupTagOptions
{
    /// <summary>
    /// The tag type as "{FamilyName}-{Name}" and its UniqueId.
    /// </summary>
    public NameAndId<string> TagType;
    public NameAndId<long> Linestyle;
    public double DetectRange = 1;
    public double ElbowLength = 1;
    public bool IsStyleFixDistance = true;
    public double Distance = 1;
    public bool IsStyleFixAngle;
    public double Angle = 30;
    public ConnectSide ConnectSide;
    public ObjectFiltering ObjectFiltering;
}
