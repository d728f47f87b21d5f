/*
 * Plain field container for quick-mound defaults: grid spacing, radius, height, top and base
 * curvature, and an ElevationBase choice, with no logic of its own.
 */
using ExtensibleStorageExtension.SimpleXData;

namespace Landscape.QuickMound.Models
{
    internal class QuickMoundSettings
    {
        public Common.BasePointTypeEnum ElevationBase;
        public double GridSpacing = 1.6404199475065616765;
        public double Radius = 6.561679790026246707;
        public double Height = 3.2808398950131233595;
        public double TopCurvature = 35;
        public double BaseCurvature = 55;
    }
}
