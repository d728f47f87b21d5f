using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExtensibleStorageExtension.SimpleXData;

/// <summary>
/// Writes a point as [X,Y,Z].
/// </summary>
public class XYZ_JsonConverter : JsonConverter<XYZ>
{
    public override void WriteJson(JsonWriter writer, XYZ value, JsonSerializer serializer) => ToJson(value).WriteTo(writer);

    public override XYZ ReadJson(JsonReader reader, Type objectType, XYZ existingValue, bool hasExistingValue, JsonSerializer serializer)
        => reader.TokenType == JsonToken.Null ? null : FromJson(JToken.Load(reader));

    internal static JArray ToJson(XYZ p) => new JArray(p.X, p.Y, p.Z);

    internal static XYZ FromJson(JToken t) => new XYZ((double)t[0], (double)t[1], (double)t[2]);
}

/// <summary>
/// Writes a bound curve as {"Type":..., "Points":[...]}: a line by its ends, an arc by its ends and
/// mid point, any other curve as a Hermite spline through its tessellation (read back as that spline).
/// </summary>
public class Curve_JsonConverter : JsonConverter<Curve>
{
    public static Curve_JsonConverter Instance { get; } = new Curve_JsonConverter();

    public override void WriteJson(JsonWriter writer, Curve value, JsonSerializer serializer)
    {
        var points = value switch
        {
            Line => new[] { value.GetEndPoint(0), value.GetEndPoint(1) },
            Arc => new[] { value.GetEndPoint(0), value.GetEndPoint(1), value.Evaluate(0.5, true) },
            _ => value.Tessellate(),
        };
        var type = value is Line ? "Line" : value is Arc ? "Arc" : "Spline";
        new JObject { ["Type"] = type, ["Points"] = new JArray(points.Select(XYZ_JsonConverter.ToJson)) }.WriteTo(writer);
    }

    public override Curve ReadJson(JsonReader reader, Type objectType, Curve existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null) return null;
        var json = JObject.Load(reader);
        var p = json["Points"].Select(XYZ_JsonConverter.FromJson).ToList();
        return (string)json["Type"] switch
        {
            "Line" => Line.CreateBound(p[0], p[1]),
            "Arc" => Arc.Create(p[0], p[1], p[2]),
            _ => HermiteSpline.Create(p, false),
        };
    }
}
