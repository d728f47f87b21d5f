/*
 * Holds one constant, MinSpacing, equal to 150e-3, that is 0.15.
 */
namespace Landscape.MoundByPath.Constants;

public struct AllConstants
{
    public const double MinSpacing = 150e-3;
}
