/*
 * Slope wall editing actions, from adding top or bottom points through to OK and Cancel.
 */
namespace Landscape.WallEditor.SlopeWall.Models;

internal enum ActionTypeEnum
{
    None,
    AddTopPoint,
    AddBottomPoint,
    Delete,
    RefElevation,
    RefLocation,
    Move,
    OK,
    Cancel
}
