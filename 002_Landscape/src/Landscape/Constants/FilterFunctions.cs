/*
 * Builds a search predicate for element types. It matches a case-insensitive substring of the name
 * or family name. A blank search passes everything, and a non-ElementType object never passes.
 */
using Autodesk.Revit.DB;
using System;

namespace Landscape.Constants
{
    public class FilterFunctions

    {
        public static readonly Func<object, string, bool> ElementTypeFilter = (o, s) =>
        {
            if (string.IsNullOrWhiteSpace(s)) return true;

            if (o is not ElementType elementType) return false;

            return elementType.Name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0 ||
            elementType.FamilyName.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
        };

    }
}
