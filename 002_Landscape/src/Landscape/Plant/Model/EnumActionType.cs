/*
 * Plant actions: selecting a family instance or host elements, or placing at a point, along a path
 * or over an area.
 */
namespace Landscape.Plant.Model;

public enum enumActionType
{
	None,
	SelectFamilyInstace,
	SelectHostElements,
	PlaceAtPoint,
	PlaceOnPath,
	PlaceOnArea,
	PlaceOnArea_Rotated
}
