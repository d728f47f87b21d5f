/*
 * Resolves which filled region type a host element's hatch should use, drawing on one of three
 * sources chosen by the stored data: the pattern-bearing material of the host's layers, an
 * explicit type UniqueId, or a parameter value matched between the host and the filled region
 * types. The explicit and fallback lookups share a one-entry cache, so repeated requests for the
 * same UniqueId skip the document query. The material path may duplicate a type and always
 * rewrites its pattern ids and colours, so it modifies the document and must run inside an open
 * Revit transaction. Failures surface as exceptions with readable messages.
 */
using Autodesk.Revit.DB;
using DA.Common;
using DA.WPF;
using Landscape.FilledRegionFrmFloor.Models;
using System;
using System.Linq;
using static Autodesk.Revit.DB.ElementId;

namespace Landscape.FilledRegionFrmFloor.Services
{
    class FilledRegionTypeSolver
    {
        readonly Document doc;
        /// <summary>
        /// Last type returned by the UniqueId lookup; it is reused only while the requested
        /// UniqueId equals its UniqueId.
        /// </summary>
        FilledRegionType _frt;
        public FilledRegionTypeSolver(Document doc)
        {
            this.doc = doc;
        }

        /// <summary>
        /// Material mode wins over everything else, and a non-empty type UniqueId comes next; only
        /// when both are absent is the parameter match tried, which has its own fallback to the
        /// no-match type.
        /// </summary>
        public FilledRegionType GetFilledRegionType(FilledRegionFrmFloorXD data)
        {
            if(data.IsFromMaterial)
            {
                return GetFilledRegionTypeFromMaterial(data);
            }
            else if (!string.IsNullOrEmpty(data.FilledRegionTypeUniqueId))
            {
                return this.FilledRegionType(data.FilledRegionTypeUniqueId);
            }
            else
            {
                return GetFilledRegionTypeByMatchingParameter(data);
            }
        }

        FilledRegionType FilledRegionType(string uid)
        {
            // A cache hit avoids another document lookup, for example when many hosts share one
            // explicit type.
            if (_frt?.UniqueId == uid) return _frt;
            // The cache is overwritten even when the lookup fails, so a bad UniqueId leaves it
            // null and the next call queries the document again.
            _frt = doc.GetElement(uid) as FilledRegionType;
            return _frt ?? throw new Exception("Can not get filled region type [" + uid + "]");
        }

        /// <summary>
        /// Picks the first filled region type whose chosen parameter equals the host's chosen
        /// parameter value, ignoring case. A blank setting, a blank host value or no match all lead
        /// to the no-match type.
        /// </summary>
        FilledRegionType GetFilledRegionTypeByMatchingParameter(FilledRegionFrmFloorXD data)
        {
            //Get parameter value from host element
            if (string.IsNullOrEmpty(data.HostElementParameter) || string.IsNullOrEmpty(data.FilledRegionParameter))
            {
                return FilledRegionType(data.NotMatch_FilledRegionTypeUniqueId);
            }
            const string typeToken = "[Type]";

            string objectParamVal = "";
            Element obj = doc.GetElement(data.HostElementUniqueId);

            // A setting that starts with the token reads the host's type parameter instead of its
            // instance parameter, e.g. "[Type]Mark" reads the type parameter "Mark".
            if (data.HostElementParameter.IndexOf(typeToken) == 0)
            {
                string paramName = data.HostElementParameter.Replace(typeToken, "");
                objectParamVal = (string)obj.GetTypeParameterValue(paramName, StorageType.String);
            }
            else
            {
                objectParamVal = (string)obj.GetParameterValue(data.HostElementParameter, StorageType.String);
            }
            // Types with empty values are skipped below, so an empty host value could never match;
            // fall back straight away.
            if (string.IsNullOrEmpty(objectParamVal))
            {
                return FilledRegionType(data.NotMatch_FilledRegionTypeUniqueId);
            }



            var types = new FilteredElementCollector(this.doc)
                                        .OfClass(typeof(FilledRegionType))
                                        .Cast<FilledRegionType>();

            // When several types share the value, collector order decides which one is used. Null
            // or invalid entries and types without the value are skipped.
            FilledRegionType frType = types.FirstOrDefault(frType =>
            {
                if (frType == null || !frType.IsValidObject) return false;
                //Get parameter value from filled region type
                string val = (string)frType.GetParameterValue(data.FilledRegionParameter, StorageType.String);
                if (string.IsNullOrEmpty(val)) return false;

                return val.Equals(objectParamVal, StringComparison.OrdinalIgnoreCase);
            });

            return frType ?? FilledRegionType(data.NotMatch_FilledRegionTypeUniqueId);
        }

        /// <summary>
        /// Reuses or builds a type named after the host's type, or for a sub-division toposolid
        /// after the toposolid and its material. It then copies surface patterns and colours from
        /// the first material that has a foreground or background surface pattern.
        /// </summary>
        FilledRegionType GetFilledRegionTypeFromMaterial(FilledRegionFrmFloorXD data)
        {
            Element elem = doc.GetElement(data.HostElementUniqueId);

            Material m = null;
            string name = "";
            // For floors, roofs and top-level toposolids the material comes from the type's
            // compound-structure layers, taken in layer order.
            if (elem is Floor floor)
            {
                m = floor.FloorType?.GetCompoundStructure()?.GetLayers()?.Select(x => doc.GetElement(x.MaterialId) as Material)?.FirstOrDefault(x => x != null
                                    && (x.SurfaceForegroundPatternId != InvalidElementId || x.SurfaceBackgroundPatternId != InvalidElementId));

                if (m == null)
                {
                    throw new Exception($"Can not create filled region type because materials in floor {floor.Name} [{floor.Id}] do not contain pattern information");
                }
                name = "FRT-" + floor.FloorType.Name;
            }
            else if (elem is RoofBase &&  elem is FootPrintRoof footPrintRoof)
            {
                m = footPrintRoof.RoofType?.GetCompoundStructure()?.GetLayers()?.Select(x => doc.GetElement(x.MaterialId) as Material)?.FirstOrDefault(x => x != null
                                    && (x.SurfaceForegroundPatternId != InvalidElementId || x.SurfaceBackgroundPatternId != InvalidElementId));

                if (m == null)
                {
                    throw new Exception($"Can not create filled region type because materials in roof {footPrintRoof.Name} [{footPrintRoof.Id}] do not contain pattern information");
                }


                name = "FRT-" + footPrintRoof.RoofType.Name;
            }
            else if (elem is Toposolid topoSolid)
            {
                // An invalid host topo id marks a top-level toposolid; a valid one marks a
                // sub-division, whose material is read from the element itself.
                if (InvalidElementId.IsEquals(topoSolid.HostTopoId))
                {
                    //Top node
                    ToposolidType toposolidType = doc.GetElement(topoSolid.GetTypeId()) as ToposolidType;

                    m = toposolidType?.GetCompoundStructure()?.GetLayers()?.Select(x => doc.GetElement(x.MaterialId) as Material)?.FirstOrDefault(x => x != null
                                    && (x.SurfaceForegroundPatternId != InvalidElementId || x.SurfaceBackgroundPatternId != InvalidElementId));

                    if (m == null)
                    {
                        throw new Exception($"Can not create filled region type because materials in toposolid {topoSolid.Name} [{topoSolid.Id}] do not contain pattern information");
                    }
                    name = "FRT-" + toposolidType.Name;
                }
                else
                {
                    // Paint materials are tried first, so a painted sub-division takes its hatch
                    // from the paint; otherwise the element's own materials are used.
                    m = elem.GetMaterialIds(true)?.Select(x => doc.GetElement(x) as Material)?.FirstOrDefault(x => x != null
                                    && (x.SurfaceForegroundPatternId != InvalidElementId || x.SurfaceBackgroundPatternId != InvalidElementId));
                    if (m == null)
                    {
                        m = elem.GetMaterialIds(false)?.Select(x => doc.GetElement(x) as Material)?.FirstOrDefault(x => x != null
                                        && (x.SurfaceForegroundPatternId != InvalidElementId || x.SurfaceBackgroundPatternId != InvalidElementId));
                    }
                    
                    if (m == null)
                    {
                        throw new Exception($"Can not create filled region type because materials in toposolid {topoSolid.Name} [{topoSolid.Id}] do not contain pattern information");
                    }
                    // Including the material name, as in "FRT-Zone A Gravel", gives sub-divisions
                    // with different materials separate types.
                    name = "FRT-" + topoSolid.Name + " " + m.Name;
                }
            }
            else
            {
                throw new Exception($"Host element [{data.HostElementUniqueId}] is not valid. Element must be floor, toposolid or roof by footprint.");
            }
            
            var types = new FilteredElementCollector(this.doc)
                                        .OfClass(typeof(FilledRegionType))
                                        .Cast<FilledRegionType>();

            // Existing types are found by name ignoring case, so a rerun reuses "FRT-Paving"
            // rather than creating another.
            FilledRegionType frType = types.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            if (frType == null)
            {
                // When no type has that name, the first filled region type in the document is
                // duplicated under it; if the document has none, frType stays null and the next
                // check throws.
                frType = new FilteredElementCollector(this.doc)
                                        .OfClass(typeof(FilledRegionType))
                                        .Cast<FilledRegionType>().FirstOrDefault()?.Duplicate(name) as FilledRegionType;
            }

            if (frType == null)
            {
                throw new Exception("Can not create new Filled region type");
            }

            // Patterns and colours are written on every call, so a reused type is brought back in
            // line with the material's current surface patterns.
            frType.BackgroundPatternId = m.SurfaceBackgroundPatternId;
            frType.BackgroundPatternColor = m.SurfaceBackgroundPatternColor;
            frType.ForegroundPatternId = m.SurfaceForegroundPatternId;
            frType.ForegroundPatternColor = m.SurfaceForegroundPatternColor;

            return frType;
        }
    }
}
