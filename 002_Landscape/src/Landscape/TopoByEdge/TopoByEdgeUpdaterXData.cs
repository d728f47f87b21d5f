/*
 * Defines the extensible-storage payload that the topography updater reads and writes. For each
 * topography unique id, it holds a map from an edge's stable reference to the stored curve and the
 * point or curve items laid out from it. Add records a new item, creating the nested maps as
 * needed and replacing a matching item instead of duplicating it. Curves pass through
 * Curve_JsonConverter in the shared serializer settings.
 */
using Autodesk.Revit.DB;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Services.PointFromCurve;
using Newtonsoft.Json;

namespace Landscape.TopoByEdge;

[Schema("{EF9EA83D-FA74-46F3-8D6A-6BABA041E7D2}", "TopoByEdgeUpdaterXData")]
class TopoByEdgeUpdaterXData : ISimpleXData
{
    /// <summary>
    /// Created once and shared; the updater passes these same settings to both GetXData and
    /// SetXData so curves go through the same converter both ways.
    /// </summary>
    private static Lazy<JsonSerializerSettings> _JsonSettings = new Lazy<JsonSerializerSettings>(() => new JsonSerializerSettings()
    {
        Converters = [Curve_JsonConverter.Instance],
    });

    public static JsonSerializerSettings GetJsonSetting()
    {
        return _JsonSettings.Value;
    }

    /// <summary>
    /// Keyed by topography unique id, then by stable reference; each pair holds the curve as last
    /// stored and its items. Null until the first Add unless deserialised.
    /// </summary>
    public Dictionary<string, Dictionary<string, MyPair<Curve, List<TopoUpdaterSettingItem>>>> Topo_Settings { get; set; }

    public void Add(string topoUniqueId,
                    Curve curve,
                    string stableRepresentation,
                    XYZ point,
                    PointFromCurveSettings Settings)
    {
        if (Topo_Settings == null)
        {
            Topo_Settings = new Dictionary<string, Dictionary<string, MyPair<Curve, List<TopoUpdaterSettingItem>>>>();
        }

        TopoUpdaterSettingItem newSetting;

        {
            // A point is projected onto the curve and kept as a normalized parameter, so
            // AddPointsToTopo places it at the same fraction along the current curve; with no
            // point the whole PointFromCurveSettings is kept as a curve item.
            double? pointParam = point == null ? null : curve.ComputeNormalizedParameter(curve.Project(point).Parameter);
            newSetting = new TopoUpdaterSettingItem()
            {
                PointSetting = pointParam == null ? null : new PointUpdateSetting(pointParam.Value, Settings.VerticalOffset),
                CurveSetting = pointParam == null ? Settings : null,
            };
        }


        if (Topo_Settings.Count == 0 || !Topo_Settings.ContainsKey(topoUniqueId))
        {
            var temp = new Dictionary<string, MyPair<Curve, List<TopoUpdaterSettingItem>>>();
            temp.Add(stableRepresentation, new(curve, new List<TopoUpdaterSettingItem>() { newSetting }));
            Topo_Settings.Add(topoUniqueId, temp);
        }
        else
        {
            var temp = Topo_Settings[topoUniqueId];
            if (temp.Count == 0 || !temp.ContainsKey(stableRepresentation))
            {

                temp.Add(stableRepresentation, new(curve, new List<TopoUpdaterSettingItem>() { newSetting }));
            }
            else
            {
                // For an existing reference the curve is refreshed; a point item then replaces one
                // at an almost-equal parameter and a curve item replaces the first curve item, so
                // lists built only through Add hold at most one curve item.
                temp[stableRepresentation].Key = curve;

                var existingList = temp[stableRepresentation].Value;

                var pointParam = newSetting.PointSetting?.Parameter;

                if (pointParam != null)
                {
                    var sameParamIndex = existingList.FindIndex(x => x.PointSetting != null && GeometryUtil.IsAlmostEqual(x.PointSetting.Parameter, pointParam.Value));

                    if (sameParamIndex >= 0)
                    {
                        existingList[sameParamIndex] = newSetting;
                    }
                    else
                    {
                        existingList.Add(newSetting);
                    }
                }
                else
                {
                    var sameParamIndex = existingList.FindIndex(x => x.CurveSetting != null);

                    if (sameParamIndex >= 0)
                    {
                        existingList[sameParamIndex] = newSetting;
                    }
                    else
                    {
                        existingList.Add(newSetting);
                    }
                }
            }
        }
    }
}

/// <summary>
/// Add sets exactly one of the two properties; they are stored under the JSON names PS and LS.
/// </summary>
internal class TopoUpdaterSettingItem
{
    [JsonProperty("PS")]
    public PointUpdateSetting PointSetting { get; set; }

    [JsonProperty("LS")]
    public PointFromCurveSettings CurveSetting { get; set; }
}

/// <summary>
/// Parameter is the normalized curve parameter computed in Add; Offset is added to the Z of the
/// point evaluated there.
/// </summary>
internal class PointUpdateSetting
{
    /// <summary>
    /// Lets Newtonsoft.Json create the object and fill its properties on deserialisation.
    /// </summary>
    public PointUpdateSetting()
    {
    }

    public PointUpdateSetting(double Parameter, double Offset)
    {
        this.Parameter = Parameter;
        this.Offset = Offset;
    }

    public double Parameter { get; set; }
    public double Offset { get; set; }
}
