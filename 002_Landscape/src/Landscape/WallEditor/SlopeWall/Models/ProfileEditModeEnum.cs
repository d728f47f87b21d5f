/*
 * Chooses the wall profile to edit: top, bottom, or both.
 */
namespace Landscape.WallEditor.SlopeWall.Models;

internal enum ProfileEditModeEnum { TopProfile, BottomProfile, Both }
