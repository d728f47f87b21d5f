/*
 * Holds the point-sampling options, serialized to JSON under short keys. Lengths are in feet, and
 * the defaults are written as millimetres divided by 304.8.
 */
using Newtonsoft.Json;

namespace Landscape.Services.PointFromCurve;

internal class PointFromCurveSettings
{
    [JsonProperty("P1")] public bool IsAddPointOnLine { get; set; }

    [JsonProperty("P2")] public double LineSpacing { get; set; } = 200 / 304.8;

    [JsonProperty("P3")] public bool IsAddPointOnCurve { get; set; }

    [JsonProperty("P4")] public bool IsCurveSpacing { get; set; }

    [JsonProperty("P5")] public double CurveSpacing { get; set; } = 200 / 304.8;

    /// <summary>
    /// Midordinate mode is on by default but applies only while IsCurveSpacing is false.
    /// </summary>
    [JsonProperty("P6")] public bool IsCurveMidordinate { get; set; } = true;

    [JsonProperty("P7")] public double CurveMidordinate { get; set; } = 50 / 304.8;

    [JsonProperty("P8")] public double VerticalOffset { get; set; }
}
