/*
 * Shared constants: a short-curve tolerance, its square, the application name and half of pi.
 */
namespace Landscape.Common;

internal struct Constants
{
    public const double ShortCurveTolerance = 0.0026;
    /// <summary>
    /// Equals 0.0026 squared (0.0026 × 0.0026 = 6.76e-06), so squared lengths can be compared
    /// against it without taking a square root.
    /// </summary>
    public const double ShortCurveToleranceSquared = 6.76e-06;

    public const string AppName = "Site Modeller Pro";

    public const double Half_PI = System.Math.PI * 0.5;
}
