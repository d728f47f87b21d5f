/*
 * Finds the parameter names that a group of family instances share and that could hold an offset,
 * then maps a chosen name back to a parameter and a length. The list method intersects
 * instance-parameter names and type-parameter names separately, and marks the type names with
 * typeParamPrefix. GetOffsetParameter uses that prefix to decide whether to search the instance or
 * its type. GetOffsetValue turns the parameter it finds into an internal length. The listing and
 * the lookup both filter through IsValidParameter, so the two stay consistent.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.DrapeFamily.Services
{
    internal class ParameterService
    {
        /// <summary>
        /// Set of built-in parameters that should be ignored
        /// </summary>
        private static readonly HashSet<BuiltInParameter> IgnoredParameters = new HashSet<BuiltInParameter>()
        {
            (BuiltInParameter)(-1019014),
            (BuiltInParameter)(-1019016),
            (BuiltInParameter)(-1019013),
            (BuiltInParameter)(-1019015),
            (BuiltInParameter)(-1019017),
            (BuiltInParameter)(-1002002),
            (BuiltInParameter)(-1001363),
            (BuiltInParameter)(-1019000),
            (BuiltInParameter)(-1001203),
            (BuiltInParameter)(-1002001),
            (BuiltInParameter)(-1002500),
            (BuiltInParameter)(-1002501),
            (BuiltInParameter)(-1005556),
            (BuiltInParameter)(-1010108),
            (BuiltInParameter)(-1010109),
            (BuiltInParameter)(-1002502),
            (BuiltInParameter)(-1002503),
            (BuiltInParameter)(-1005195),
            (BuiltInParameter)(-1005198),
            (BuiltInParameter)(-1019001),
            (BuiltInParameter)(-1140422),
            (BuiltInParameter)(-1001405),
            (BuiltInParameter)(-1010104)
        };

        /// <summary>
        /// GetOffsetParameter tells the two kinds of parameter apart by this prefix and nothing
        /// else.
        /// </summary>
        private const string typeParamPrefix = "[Type] "; // 貼付(ckick)した時に名前を強制的に変更しており、Typeのパラメータだと確認できるようにする。

        /// <summary>
        /// Get a list of valid parameters from a list of Family Instances
        /// </summary>
        /// <param name="familyInstances"></param>
        /// <returns></returns>
        public static List<string> GetValidParameters(IEnumerable<FamilyInstance> familyInstances)
        {
            string[] intersectInstanceParams = null;
            string[] intersectTypeParams = null;

            // Grouping by type UniqueId keeps only the first instance of each type. For example,
            // three instances spread over two types means only two instances are examined. Empty
            // input skips both loops and returns an empty list.
            var familyInstancesArray = familyInstances
                .GroupBy(x => x.Symbol.UniqueId)
                .Select(x => x.FirstOrDefault())
                .Where(x => x != null)
                .ToArray();

            foreach (var fi in familyInstancesArray)
            {
                var instanceParams = GetValidParameters(fi);
                // If any examined element has no qualifying parameter, that whole kind becomes
                // null and the loop stops, so no names of that kind are listed.
                if (instanceParams == null || !instanceParams.Any())
                {
                    intersectInstanceParams = null;
                    break;
                }

                // The first element seeds the set, and each later one narrows it. For example, {A,
                // B, Offset} ∩ {B, Offset} gives {B, Offset}. Intersect also removes duplicate
                // names.
                if (intersectInstanceParams == null)
                {
                    intersectInstanceParams = instanceParams.ToArray();
                }
                else
                {
                    intersectInstanceParams = intersectInstanceParams
                        .Intersect(instanceParams)
                        .ToArray();
                }
            }

            foreach (var fi in familyInstancesArray)
            {
                // Same intersection as above, applied to the type (symbol) parameters of one
                // instance per type.
                var typeParams = GetValidParameters(fi.Symbol);
                if (typeParams == null || !typeParams.Any())
                {
                    intersectTypeParams = null;
                    break;
                }

                if (intersectTypeParams == null)
                {
                    intersectTypeParams = typeParams.ToArray();
                }
                else
                {
                    intersectTypeParams = intersectTypeParams
                        .Intersect(typeParams)
                        .ToArray();
                }
            }

            // Instance names come first, sorted. Type names follow, sorted and prefixed. A typical
            // result is "Offset", "[Type] Height".
            List<string> list = new List<string>();
            if (intersectInstanceParams != null)
            {
                list.AddRange(intersectInstanceParams.OrderBy(x => x));
            }
            if (intersectTypeParams != null)
            {
                list.AddRange(intersectTypeParams.OrderBy(x => x).Select(x => typeParamPrefix + x));
            }

            return list;
        }

        /// <summary>
        /// Get a list of valid parameters
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        private static string[] GetValidParameters(Element element)
        {
            // Collects the names of this element's own parameters that pass IsValidParameter. The
            // type's parameters are only included when the type itself is passed in.
            return element.Parameters
                .Cast<Parameter>()
                .Where(IsValidParameter)
                .Select(x => x.Definition.Name)
                .ToArray();
        }

        /// <summary>
        /// Check if a parameter is valid
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        private static bool IsValidParameter(Parameter parameter)
        {
            // The ignore list is checked first, so a listed parameter is rejected even if it
            // stores a string.
            if (parameter.Definition is InternalDefinition internalDefinition 
                && IgnoredParameters.Contains(internalDefinition.BuiltInParameter))
            {
                return false;
            }

            // Every string parameter qualifies whatever its content. GetOffsetValue decides later
            // whether the text parses as a number.
            if (parameter.StorageType == StorageType.String) 
            {
                return true;
            }

            // Parameters that do not store text qualify only when their spec is Number, Length or
            // Distance.
            var dataType = parameter.Definition.GetDataType();
            return dataType == SpecTypeId.Number
                || dataType == SpecTypeId.Length
                || dataType == SpecTypeId.Distance;
        }

        /// <summary>
        /// Extract a double value from a number or length or distance parameter
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="unitConverter"></param>
        /// <returns></returns>
        public static double? GetOffsetValue(Parameter parameter, IUnitConverter unitConverter)
        {
            // The text is parsed with double.TryParse under the current culture. Text that does
            // not parse returns null. Text that parses is passed through
            // unitConverter.LengthToInternal.
            if (parameter.StorageType == StorageType.String) 
            {
                if (!double.TryParse(parameter.AsString(), out double value))
                {
                    return null;
                }
                return unitConverter.LengthToInternal(value);
            }

            var dataType = parameter.Definition.GetDataType();
            // A plain number has no unit of its own, so it goes through the same conversion as
            // parsed text.
            if (dataType == SpecTypeId.Number) 
            {
                var value = parameter.AsDouble();
                return unitConverter.LengthToInternal(value);
            }
            else if (dataType == SpecTypeId.Length || dataType == SpecTypeId.Distance) 
            {
                return parameter.AsDouble();
            }

            // Any other spec returns null. Callers must handle the case where no offset is found.
            return null;
        }

        /// <summary>
        /// Extract a parameter from a given double value parameter name
        /// </summary>
        /// <param name="familyInstance"></param>
        /// <param name="parameterName"></param>
        /// <returns></returns>
        public static Parameter GetOffsetParameter(FamilyInstance familyInstance, string parameterName)
        {
            Parameter parameter = null;
            // A prefixed name is looked up among the type's parameters, and any other name among
            // the instance's parameters. Names match case-insensitively, the parameter must still
            // pass IsValidParameter, the first match wins, and null is returned when nothing
            // matches.
            if (parameterName.StartsWith(typeParamPrefix))
            {
                parameterName = parameterName.Substring(typeParamPrefix.Length).Trim(); // 強制変更した時に、最初と最後のスペースを（貼付の時と）取る
                parameter = familyInstance.Symbol.Parameters
                    .Cast<Parameter>()
                    .Where(x => string.Equals(x.Definition.Name, parameterName, System.StringComparison.OrdinalIgnoreCase))
                    .Where(IsValidParameter)
                    .FirstOrDefault();
            }
            else
            {
                parameter = familyInstance.Parameters
                    .Cast<Parameter>()
                    .Where(x => string.Equals(x.Definition.Name, parameterName, System.StringComparison.OrdinalIgnoreCase))
                    .Where(IsValidParameter)
                    .FirstOrDefault();
            }
            return parameter;
        }
    }
}
