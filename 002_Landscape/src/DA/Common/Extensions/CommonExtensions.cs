using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace DA.Common.Extensions;

public static class CommonExtensions
{
    /// <summary>
    /// A copy made by a JSON round trip, so [JsonIgnore] members are left at their defaults.
    /// </summary>
    public static T DeepCloneObject<T>(this T obj) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));

    /// <summary>
    /// Rounds to the nearest multiple of accuracy (halves away from zero). Decimal arithmetic
    /// keeps the result free of binary noise, so 12.3456 at 0.01 prints as 12.35.
    /// </summary>
    public static double RoundOff(this double value, double accuracy)
    {
        if (!(accuracy > 0)) return value;
        return (double)((decimal)Math.Round(value / accuracy, MidpointRounding.AwayFromZero) * (decimal)accuracy);
    }

    /// <summary>
    /// A pattern where "*" matches any run and "?" one character, matched against the whole
    /// name, ignoring case (as the layer and block matching elsewhere does).
    /// </summary>
    public static Regex GetWildcardRegex(this string pattern)
        => new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);

    public static FilteredElementCollector ToFilteredElementCollector(this Document document, Type type)
        => new FilteredElementCollector(document).OfClass(type);
}
