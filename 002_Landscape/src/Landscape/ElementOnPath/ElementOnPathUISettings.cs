/*
 * Settings kept between runs: the placement options plus the curve-joining flag.
 */
namespace Landscape.ElementOnPath
{
    public class ElementOnPathUISettings
    {
        public bool IsJoinCurves { get; set; } = true;
        public ElementOnPathOptions Options { get; set; } = new ElementOnPathOptions();
    }
}
