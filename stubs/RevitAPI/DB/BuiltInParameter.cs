// Stand-in for the host's API (Autodesk Revit 2025): the built-in parameters the add-in reads.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Holds only the parameters the add-in reads; Revit's enum has many more members.
    /// </summary>
    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        BASEPOINT_ANGLETON_PARAM = -1002485,
        FLOOR_ATTR_THICKNESS_PARAM = -1001329,
        FLOOR_HEIGHTABOVELEVEL_PARAM = -1001529,
        LEVEL_PARAM = -1001204,
        STAIRS_RAILING_HEIGHT_OFFSET = -1152301,
        STAIRS_RAILING_PLACEMENT_OFFSET = -1152300,
        TOPOSOLID_HEIGHTABOVELEVEL_PARAM = -1001530,
        WALL_BASE_CONSTRAINT = -1001107,
        WALL_BASE_OFFSET = -1001108,
        WALL_BOTTOM_IS_ATTACHED = -1001109,
        WALL_HEIGHT_TYPE = -1001103,
        WALL_TOP_IS_ATTACHED = -1001110,
        WALL_TOP_OFFSET = -1001105,
        WALL_USER_HEIGHT_PARAM = -1001101,
    }

    /// <summary>
    /// Revit's English parameter names.
    /// </summary>
    internal static partial class BuiltInParameterNames
    {
        private static readonly Dictionary<BuiltInParameter, string> Names = new Dictionary<BuiltInParameter, string>
        {
            [BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS] = "Comments",
            [BuiltInParameter.BASEPOINT_ANGLETON_PARAM] = "Angle to True North",
            [BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM] = "Thickness",
            [BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM] = "Height Offset From Level",
            [BuiltInParameter.LEVEL_PARAM] = "Level",
            [BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET] = "Base Offset",
            [BuiltInParameter.STAIRS_RAILING_PLACEMENT_OFFSET] = "Offset from Path",
            [BuiltInParameter.TOPOSOLID_HEIGHTABOVELEVEL_PARAM] = "Height Offset From Level",
            [BuiltInParameter.WALL_BASE_CONSTRAINT] = "Base Constraint",
            [BuiltInParameter.WALL_BASE_OFFSET] = "Base Offset",
            [BuiltInParameter.WALL_BOTTOM_IS_ATTACHED] = "Base is Attached",
            [BuiltInParameter.WALL_HEIGHT_TYPE] = "Top Constraint",
            [BuiltInParameter.WALL_TOP_IS_ATTACHED] = "Top is Attached",
            [BuiltInParameter.WALL_TOP_OFFSET] = "Top Offset",
            [BuiltInParameter.WALL_USER_HEIGHT_PARAM] = "Unconnected Height",
        };

        /// <summary>
        /// A parameter missing from the table gives its enum member name (INVALID gives "INVALID"),
        /// and names stay English whatever language Revit runs in.
        /// </summary>
        internal static string Get(BuiltInParameter parameter) => Names.TryGetValue(parameter, out var name) ? name : parameter.ToString();
    }
}
