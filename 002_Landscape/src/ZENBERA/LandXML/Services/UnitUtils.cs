/*
 * Each function scales by its unit: metric lengths go to metres and are divided by 0.3048, e.g.
 * 1000 millimeters to about 3.28 feet, while imperial ones go straight to feet. An unlisted unit
 * falls to the default arm, read as metres or as feet.
 */
using ZENBERA.LandXML.Models;

namespace ZENBERA.LandXML.Services;

/// <summary>
/// Converts LandXML lengths to the host's internal unit, the foot.
/// </summary>
internal static class UnitUtils
{
    public static double LinearMetricToInternal(double value, metLinear unit) => unit switch
    {
        metLinear.millimeter => value / 304.8,
        metLinear.centimeter => value / 30.48,
        metLinear.kilometer => value * 1000 / 0.3048,
        _ => value / 0.3048,
    };

    public static double LinearImperialToInternal(double value, impLinear unit) => unit switch
    {
        impLinear.USSurveyFoot => value * 1200 / 3937 / 0.3048,
        impLinear.inch => value / 12,
        impLinear.mile => value * 5280,
        _ => value,
    };
}
