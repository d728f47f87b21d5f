/*
 * Slope display formats shown through their Description text: percentage, per mille, 1 : X, X : 1,
 * or degrees.
 */
namespace Landscape.SubElement.SlopeDisplay;

using DA.WPF;

using System.ComponentModel;

[TypeConverter(typeof(EnumDescriptionTypeConverter))]
public enum SlopeStyleEnum
{
    [Description("Percentage (X %)")]
    Percentage,

    [Description("Per mille (X ‰)")]
    Permille,

    [Description("1 : X")]
    _1_Over_X,

    [Description("X : 1")]
    X_Over_1,

    [Description("Degrees")]
    Degrees
}
