/*
 * Two delegate types with the same signature, each receiving the affected WallProfilePoint.
 */
namespace Landscape.WallEditor.SlopeWall.Models;

internal delegate void WallProfilePointChangedEventHandler(WallProfilePoint point);

internal delegate void WallProfilePointEventHandler(WallProfilePoint point);
