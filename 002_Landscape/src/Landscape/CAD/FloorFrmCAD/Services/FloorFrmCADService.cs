using Autodesk.Revit.DB;
using DA.Common.Extensions;
using Landscape.CAD.FloorFrmCAD.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Landscape.CAD.FloorFrmCAD.Services
{
    /// <summary>
    /// Provides services for creating and managing floors from CAD imports in Revit.
    /// </summary>
    internal class FloorFrmCADService
    {
        /// <summary>
        /// Service for accessing CAD import instances.
        /// </summary>
        private readonly ICADImportInstanceService importInstanceService;

        /// <summary>
        /// Service for converting closed loops to floors.
        /// </summary>
        private readonly IClosedLoopsToSlabsService closedLoopsToFloorsService;

        /// <summary>
        /// Dialog for displaying progress information.
        /// </summary>
        private readonly DA.WPF.ProgressInformation progressDialog;

        /// <summary>
        /// Initializes a new instance of the <see cref="FloorFrmCADService"/> class.
        /// </summary>
        /// <param name="importInstanceService">Service for accessing CAD import instances.</param>
        /// <param name="closedLoopsToFloorsService">Service for converting closed loops to floors.</param>
        /// <param name="progressDialog">Dialog for displaying progress information.</param>
        public FloorFrmCADService(
            ICADImportInstanceService importInstanceService,
            IClosedLoopsToSlabsService closedLoopsToFloorsService,
            DA.WPF.ProgressInformation progressDialog)
        {
            this.importInstanceService = importInstanceService;
            this.closedLoopsToFloorsService = closedLoopsToFloorsService;
            this.progressDialog = progressDialog;
        }

        /// <summary>
        /// Creates floors from a CAD import instance using the specified settings.
        /// </summary>
        /// <param name="importInstance">The CAD import instance containing the closed loops.</param>
        /// <param name="settings">Settings for floor creation including level, slab type, and layer filters.</param>
        /// <returns>A list of created Floor elements.</returns>
        public List<Floor> CreateFloors(ImportInstance importInstance, FloorFrmCADSettings settings)
        {
            Document doc = importInstance.Document;

            var layerFilter = GetLayerFilter(settings);

            var import_layer_loop = this.importInstanceService.GetClosedLoopsWithLayer(
                importInstance, layerFilter);

            // This returns null, not an empty list, when the import gives no loops. Callers must
            // tell that case apart from "nothing created".
            if (import_layer_loop == null || import_layer_loop.Count == 0)
            {
                this.progressDialog?.UpdateProgress("No loop data in import CAD '" +
                    doc.GetElement(importInstance.GetTypeId())?.Name + "'");
                return null;
            }

            // The types are resolved before the level is looked up. Missing-type messages
            // therefore appear even if the run then stops because the level is missing.
            var regex_floorType_pair = Get_RegEx_FloorType(doc, settings);

            // The level name compares without regard to case. A missing level throws and ends the
            // whole run before any layer is processed, unlike the per-layer errors below, which
            // are only reported.
            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level))
                .OfType<Level>()
                .Where(x => x != null && x.IsValidObject)
                .FirstOrDefault(x => x.Name.Equals(settings.SelectedLevel, StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception("No Level '" + settings.SelectedLevel + "' in this project");

            List<Floor> result = new List<Floor>();

            foreach (string layerName in import_layer_loop.Keys)
            {
                var curveLoops = import_layer_loop[layerName];

                // Layers with a null or empty loop list are skipped without a message.
                if (!(curveLoops?.Count > 0))
                {
                    continue;
                }

                ElementType type = this.GetSlabType(layerName, regex_floorType_pair);

                // A layer that matches no mapping is skipped without a message. Only layers that
                // get a type show up in the progress log.
                if (type == null)
                {
                    continue;
                }

                this.progressDialog?.UpdateProgress("Creating floors for layer '" + layerName + "'");

                // Each layer is wrapped on its own, so one failing layer does not stop the others.
                // Elements already added from earlier layers stay in the result.
                try
                {
                    var option = new ClosedLoopsToFloorsOption()
                    {
                        SlabType = type,
                        CreationBehaviour = settings.SlabCreationBehaviour,
                        Level = level,
                        LevelOffset = settings.Offset
                    };

                    var floors = this.closedLoopsToFloorsService.CreateFloors(doc, curveLoops, option);

                    if (floors?.Count > 0)
                    {
                        // Every returned element is added, even ones that are no longer valid. The
                        // count below only includes valid elements.
                        result.AddRange(floors);
                    }

                    // Only non-null, valid floors count toward the reported number. This number
                    // can be lower than what was added to the result.
                    var flc = floors.Count(x => x != null && x.IsValidObject);

                    if (flc == 0)
                    {
                        this.progressDialog?.UpdateProgress("\t>> Could not create any floor");
                    }
                    else
                    {
                        this.progressDialog?.UpdateProgress($"\t>> {flc} floor(s) created");
                    }

                }
                catch (Exception ex)
                {
                    // The stack trace is written into the progress log so failures can be traced
                    // from the dialog.
                    this.progressDialog?.UpdateProgress("\t>> Error while creating floor: " + ex.Message +
                        " \n\t>> " + ex.StackTrace);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a predicate filter for layer names based on the settings.
        /// </summary>
        /// <param name="settings">The floor creation settings containing layer-to-slab-type mappings.</param>
        /// <returns>A predicate that returns true for layers that should be processed.</returns>
        private static Predicate<string> GetLayerFilter(FloorFrmCADSettings settings)
        {
            if (!settings.IsSlabTypeByLayer)
            {
                // With no per-layer mapping, every layer is read. Which type each layer gets is
                // decided later, through the single "*" mapping.
                return (s) => true;
            }

            var layerNames = new HashSet<string>();
            var regexes = settings.Layer_SlabTypes
                .Select(x => x.Key)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.GetWildcardRegex())
                .ToList();

            // The closure remembers each layer name that has matched a pattern, so a repeated name
            // skips the regex scan. The cache belongs to this one returned predicate and only ever
            // grows.
            return s =>
            {
                // Return immediately if value is exist
                if (layerNames.Contains(s)) { return true; }

                // Check if this key is matched with any of the layer name
                if (regexes.Any(regex => regex.IsMatch(s)))
                {
                    // If so, pass this value
                    layerNames.Add(s);
                    return true;
                }

                return false;
            };
        }

        /// <summary>
        /// Gets the appropriate slab type for a layer name based on regex patterns.
        /// </summary>
        /// <param name="layerName">The name of the CAD layer.</param>
        /// <param name="regex_floorType_pair">List of regex patterns and their corresponding slab types.</param>
        /// <returns>The matching slab type or null if no match is found.</returns>
        private ElementType GetSlabType(string layerName, List<(System.Text.RegularExpressions.Regex, ElementType)> regex_floorType_pair)
        {
            // The first pattern that matches decides the type. When several layer keys overlap,
            // their order in the mapping list sets which one wins.
            return regex_floorType_pair.Where(x => x.Item1.IsMatch(layerName)).Select(x => x.Item2).FirstOrDefault();
        }

        /// <summary>
        /// Converts layer-to-slab-type mappings into regex patterns for efficient matching.
        /// Also validates that the specified slab types exist in the document.
        /// </summary>
        /// <param name="doc">The document to search for floor types.</param>
        /// <param name="settings">The floor creation settings containing layer-to-slab-type mappings.</param>
        /// <returns>A list of regex patterns paired with their corresponding floor types.</returns>
        private List<(System.Text.RegularExpressions.Regex, ElementType)> Get_RegEx_FloorType(Document doc, FloorFrmCADSettings settings)
        {
            // In single-type mode, one "*" mapping to the selected type is made up. Every layer
            // then resolves to that type through the same path the per-layer mappings use.
            var mappingDatas = settings.IsSingleSlabType ?
                new System.Collections.ObjectModel.ObservableCollection<MyPairWPF<string, string>>() { new MyPairWPF<string, string>("*", settings.SelectedSlabType) } :
                settings.Layer_SlabTypes;

            var floorTypeNames = mappingDatas
                .Select(x => x.Value)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            // Foundation slab types are left out. Type names compare by ordinal, so they are
            // case-sensitive: "Generic 150mm" will not match "generic 150mm".
            var floorTypes = doc?.ToFilteredElementCollector(typeof(FloorType))?
                .Cast<FloorType>()?
                .Where(x => x.IsValidObject && !x.IsFoundationSlab &&
                floorTypeNames.Any(typeName => typeName.Equals(x.Name, StringComparison.Ordinal)))
                .ToList();

            var result = mappingDatas
                .Select(pair =>
                {
                    if (string.IsNullOrWhiteSpace(pair.Key))
                    {
                        // A blank layer key gives no pattern, so its mapping is ignored.
                        return default;
                    }

                    var type = floorTypes
                    .FirstOrDefault(ft => ft.Name.Equals(pair.Value, StringComparison.Ordinal));

                    if (type == null)
                    {
                        // A missing type is reported once per mapping, here, and not once per
                        // layer. Layers that would have used it are skipped quietly later.
                        this.progressDialog?.UpdateProgress($"Can not get floor type '{pair.Value}'");

                        return default;
                    }

                    // The key is a wildcard pattern ("?" one character, "*" any run) matched
                    // against the whole layer name, as the layer filter does. Matching
                    // ignores case, but the type name lookup above does not.
                    return (pair.Key.GetWildcardRegex(), (ElementType)type);
                })
                .Where(x => x.Item1 != null || x.Item2 != null)
                .ToList();


            return result;
        }

        /// <summary>
        /// Creates toposolids from a CAD import instance using the specified settings.
        /// </summary>
        /// <param name="importInstance">The CAD import instance containing the closed loops.</param>
        /// <param name="settings">Settings for toposolid creation including level, slab type, and layer filters.</param>
        /// <returns>A list of created Toposolid elements.</returns>
        public List<Toposolid> CreateToposolids(ImportInstance importInstance, FloorFrmCADSettings settings)
        {
            Document doc = importInstance.Document;
            var layerFilter = GetLayerFilter(settings);
            var import_layer_loop = this.importInstanceService.GetClosedLoopsWithLayer(
                importInstance, layerFilter);

            // Same as for floors: returns null when the import has no loop data.
            if (import_layer_loop == null || import_layer_loop.Count == 0)
            {
                this.progressDialog?.UpdateProgress("No loop data in import CAD '" +
                    doc.GetElement(importInstance.GetTypeId())?.Name + "'");
                return null;
            }

            // Toposolid types are resolved by the same wildcard rules as floor types.
            var regex_floorType_pair = Get_RegEx_ToposolidType(doc, settings);
            // The level name compares without regard to case. A missing level throws and stops the
            // whole toposolid run.
            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level))
                .OfType<Level>()
                .Where(x => x != null && x.IsValidObject)
                .FirstOrDefault(x => x.Name.Equals(settings.SelectedLevel, StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception("No Level '" + settings.SelectedLevel + "' in this project");

            var result = new List<Toposolid>();
            foreach (string layerName in import_layer_loop.Keys)
            {
                var curveLoops = import_layer_loop[layerName];
                if (!(curveLoops?.Count > 0))
                {
                    continue;
                }

                var type = this.GetSlabType(layerName, regex_floorType_pair);

                if (type == null)
                {
                    continue;
                }

                this.progressDialog?.UpdateProgress("Creating toposolids for layer '" + layerName + "'");
                try
                {
                    // The same option type as for floors is used. The toposolid call on the
                    // service decides how the slab type is read.
                    var option = new ClosedLoopsToFloorsOption()
                    {
                        SlabType = type,
                        CreationBehaviour = settings.SlabCreationBehaviour,
                        Level = level,
                        LevelOffset = settings.Offset
                    };
                    var toposolids = this.closedLoopsToFloorsService.CreateToposolids(doc, curveLoops, option);
                    if (toposolids?.Count > 0)
                    {
                        result.AddRange(toposolids);
                    }

                    // Only non-null, valid toposolids count toward the reported number.
                    var flc = toposolids.Count(x => x != null && x.IsValidObject);
                    if (flc == 0)
                    {
                        this.progressDialog?.UpdateProgress("\t>> Could not create any toposolid");
                    }
                    else
                    {
                        this.progressDialog?.UpdateProgress($"\t>> {flc} toposolid(s) created");
                    }
                }
                catch (Exception ex)
                {
                    this.progressDialog?.UpdateProgress("\t>> Error while creating toposolid: " + ex.Message + " \n\t>> " + ex.StackTrace);
                }
            }
            return result;
        }

        /// <summary>
        /// Converts layer-to-slab-type mappings into regex patterns for efficient matching.
        /// Also validates that the specified toposolid types exist in the document.
        /// </summary>
        /// <param name="doc">The document to search for toposolid types.</param>
        /// <param name="settings">The creation settings containing layer-to-slab-type mappings.</param>
        /// <returns>A list of regex patterns paired with their corresponding toposolid types.</returns>
        private List<(System.Text.RegularExpressions.Regex, ElementType)> Get_RegEx_ToposolidType(Document doc, FloorFrmCADSettings settings)
        {
            var mappingDatas = settings.IsSingleSlabType ?
                new System.Collections.ObjectModel.ObservableCollection<MyPairWPF<string, string>>() { new MyPairWPF<string, string>("*", settings.SelectedSlabType) } :
                settings.Layer_SlabTypes;

            var toposolidTypeNames = mappingDatas
                .Select(x => x.Value)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            // Unlike floor types, there is no foundation filter here. Any valid toposolid type
            // whose name matches exactly is a candidate.
            var toposolidTypes = doc?.ToFilteredElementCollector(typeof(ToposolidType))?
                .Cast<ToposolidType>()?
                .Where(x => x.IsValidObject &&
                toposolidTypeNames.Any(typeName => typeName.Equals(x.Name, StringComparison.Ordinal)))
                .ToList();

            var result = mappingDatas
                .Select(pair =>
                {
                    if (string.IsNullOrWhiteSpace(pair.Key))
                    {
                        return default;
                    }

                    var type = toposolidTypes
                    .FirstOrDefault(ft => ft.Name.Equals(pair.Value, StringComparison.Ordinal));

                    if (type == null)
                    {
                        this.progressDialog?.UpdateProgress($"Can not get toposolid type '{pair.Value}'");

                        return default;
                    }

                    return (pair.Key.GetWildcardRegex(), (ElementType)type);
                })
                .Where(x => x.Item1 != null || x.Item2 != null)
                .ToList();


            return result;
        }
    }
}
