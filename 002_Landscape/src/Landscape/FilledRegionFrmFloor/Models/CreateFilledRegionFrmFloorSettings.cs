/*
 * Plain option bag for creating filled regions from floors: material mode is on by default, the
 * predefined and matching modes are off, and the selections are held as strings that start empty.
 */
namespace Landscape.FilledRegionFrmFloor.Models
{
    class CreateFilledRegionFrmFloorSettings
    {
        public bool IsFromMaterial { get; set; } = true;
        public bool IsPredefined = false;
        public bool IsMatching = false;

        public bool IsBackgroundTransparent { get; set; } = false;

        public string SelectedFRType = "";
        public string SelectedObjectParameter = "";
        public string SelectedFRParameter = "";
        public string SelectedFRType_NotMatch = "";
    }
}
