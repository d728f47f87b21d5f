/*
 * Holds total and shadowed areas measured two ways, actual and flat, and gives each shadow share
 * as a fraction.
 */
namespace ZENBERA.Revit.ShadowFinder
{
    internal class ShadowAreaResult
    {
        public double ActualTotalArea { get; set; }
        public double ActualShadowArea { get; set; }
        /// <summary>
        /// A ratio, not a percent: 25 of 100 gives 0.25, and an almost-zero total gives 0.
        /// </summary>
        public double ActualShadowPercent => ActualTotalArea.IsAlmostEqual(0) ? 0 : ActualShadowArea / ActualTotalArea;

        public double FlatTotalArea { get; set; }
        public double FlatShadowArea { get; set; }
        public double FlatShadowPercent => FlatTotalArea.IsAlmostEqual(0) ? 0 : FlatShadowArea / FlatTotalArea;


    }
}
