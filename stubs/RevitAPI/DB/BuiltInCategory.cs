// Stand-in for the host's API (Autodesk Revit 2025): built-in categories, with Revit's numbers.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Holds only some of Revit's members; OST_Doors and OST_Windows, for instance, are missing
    /// here.
    /// </summary>
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Ceilings = -2000038,
        OST_CurtainWallMullions = -2000171,
        OST_CurtainWallPanels = -2000170,
        OST_DetailComponents = -2002000,
        OST_DoorsGlassProjection = -2000031,
        OST_ElectricalEquipment = -2001040,
        OST_ElectricalFixtures = -2001060,
        OST_Entourage = -2001370,
        OST_Floors = -2000032,
        OST_Furniture = -2000080,
        OST_GenericModel = -2000151,
        OST_LightingDevices = -2008087,
        OST_LightingFixtures = -2001120,
        OST_LightingFixtureSource = -2001121,
        OST_Lines = -2000051,
        OST_Planting = -2001360,
        OST_PlantingTags = -2005021,
        OST_ProjectBasePoint = -2001271,
        OST_Ramps = -2000180,
        OST_Roofs = -2000035,
        OST_ShaftOpening = -2000996,
        OST_Site = -2001260,
        OST_Stairs = -2000120,
        OST_StairsRailing = -2000126,
        OST_Topography = -2001340,
        OST_Toposolid = -2001079,
        OST_Walls = -2000011,
        OST_WindowsGlassProjection = -2000016,
    }
}
