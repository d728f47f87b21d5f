/*
 * Holds the fixed list of categories offered as possible drape hosts, each with its display name.
 */
using Autodesk.Revit.DB;

namespace Landscape.DrapeFamily.Models
{
    internal class Constants
    {
        /// <summary>
        /// This is one shared static array of mutable wrappers, so toggling IsSelected on an entry
        /// changes it for every reader in the process. Two entries are made by casting raw numbers
        /// to BuiltInCategory rather than by naming an enum member.
        /// </summary>
        public static readonly BuiltInCategoryWrapper[] ValidHostCategories = new BuiltInCategoryWrapper[]
        {
            new BuiltInCategoryWrapper(BuiltInCategory.OST_Ceilings, "Ceilings"),
            new BuiltInCategoryWrapper(BuiltInCategory.OST_Floors, "Floors"),
            new BuiltInCategoryWrapper(BuiltInCategory.OST_Ramps, "Ramps"),
            new BuiltInCategoryWrapper(BuiltInCategory.OST_Roofs, "Roofs"),
            new BuiltInCategoryWrapper(BuiltInCategory.OST_Stairs, "Stairs"),
            new BuiltInCategoryWrapper(BuiltInCategory.OST_Topography, "Topography"),
            new BuiltInCategoryWrapper((BuiltInCategory)(-2001341), "TopographySurface"),
            new BuiltInCategoryWrapper((BuiltInCategory)(-2001079), "Toposolid"),
            new BuiltInCategoryWrapper(BuiltInCategory.OST_Walls, "Walls"),
        };
    }
}
