namespace Landscape.SubElement.SlopeDisplay;

using Newtonsoft.Json;

/// <summary>
/// Saved choices of the slope label dialog; a copy is stored with each labelled host.
/// MinSlope and MaxSlope are in the units of SlopeStyle.
/// </summary>
public class SlopeDisplaySettings
{
    public bool IsSlopeOnEdge { get; set; }
    public bool IsSlopeOnFace { get; set; } = true;
    public bool IsMinSlope { get; set; }
    public double MinSlope { get; set; } = 1;
    public bool IsMaxSlope { get; set; }
    public double MaxSlope { get; set; } = 100;
    public SlopeStyleEnum SlopeStyle { get; set; }
    public double RoundingIncrement { get; set; } = 0.1;
    public bool IsHideNoSlope { get; set; }
    public string TextStyleName { get; set; }

    /// <summary>
    /// The text type itself is not saved; the dialog finds it again by TextStyleName.
    /// </summary>
    [JsonIgnore]
    public TextNoteType TextStyle { get; set; }

    /// <summary>
    /// The slope in percent of a value given in style: 5 % = 50 ‰ = 1 : 20 = 0.05 : 1 = 2.862°.
    /// </summary>
    public double PercentageFromValue(double value, SlopeStyleEnum style) => style switch
    {
        SlopeStyleEnum.Permille => value / 10,
        SlopeStyleEnum._1_Over_X => 100 / value,
        SlopeStyleEnum.X_Over_1 => 100 * value,
        SlopeStyleEnum.Degrees => 100 * Math.Tan(value * Math.PI / 180),
        _ => value,
    };

    public double PercentageToValue(double percent, SlopeStyleEnum style) => style switch
    {
        SlopeStyleEnum.Permille => percent * 10,
        SlopeStyleEnum._1_Over_X => 100 / percent,
        SlopeStyleEnum.X_Over_1 => percent / 100,
        SlopeStyleEnum.Degrees => Math.Atan(percent / 100) * 180 / Math.PI,
        _ => percent,
    };
}
