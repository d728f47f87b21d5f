/*
 * Enums for how slabs drape onto elements, for length units and for base points. Two of them carry
 * Description attributes that EnumDescriptionTypeConverter uses to show readable text.
 */
namespace Landscape.Common;

using System.ComponentModel;

/// <summary>
/// Each value pairs a slab face, top or bottom, with the element face it is linked to.
/// </summary>
[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum SlabDrapeMethodEnum
{
    [Description("TOP of slab link to TOP of element")]
    TopToTop,

    [Description("BOTTOM of slab link to TOP of element")]
    BottomToTop,

    [Description("TOP of slab link to BOTTOM of element")]
    TopToBottom,

    [Description("BOTTOM of slab link to BOTTOM of element")]
    BottomToBottom,
}

public enum LengthUnitEnum { Centimeters, Feet, Inches, Meters, Milimeters }

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum BasePointTypeEnum
{
    [Description("Survey Point (Shared Coordinate)")]
    Shared,

    [Description("Project Base Point")]
    Project,

    [Description("Internal Origin")]
    Internal,
}
