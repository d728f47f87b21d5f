/*
 * Plain settings record: elevation base type, vertical offset and profile edit mode.
 */
using Landscape.Common;

namespace Landscape.WallEditor.SlopeWall.Models
{
    internal class SlopeWallSettings
    {
        public BasePointTypeEnum ElevationBase;
        public double VerticalOffset;
        public ProfileEditModeEnum ProfileEditMode;
    }
}
