/*
 * Creates Revit floors from closed poly curves grouped by CAD layer, using rules that pair a layer
 * wildcard pattern with a floor type name. Execute walks the rules in order inside one transaction
 * group, with one transaction per rule. Each rule resolves its floor type through the name cache,
 * picks every remaining layer whose whole name matches the pattern, turns that layer's curves into
 * closed loops, builds floors, then sets their level and offset. A layer is used up by the first
 * rule that matches it, so rule order decides which type wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using DA.Common.Services;
using ZENBERA.Revit;
using DA.WPF;
using Landscape.CAD.FloorFrmCAD.Models;

namespace Landscape.CAD.FloorFrmCAD.Services
{
    internal class FloorFrmCADSolverByClosedPolyCurve
    {
        /// <summary>
        /// Built with FindFloorTypeByName as its loader, so every name lookup is resolved through
        /// that method.
        /// </summary>
        private readonly MemoryCache<string, FloorType> floorTypeCache;
        private Document doc;
        private readonly FloorFrmCADSettings _settings;
        /// <summary>
        /// Keyed by layer name. Execute removes each handled layer from this same dictionary
        /// object, so the caller's dictionary shrinks too.
        /// </summary>
        private readonly Dictionary<string, List<PolyCurve>> _curveGroups;
        private readonly ProgressInformation progress;

        public FloorFrmCADSolverByClosedPolyCurve(Document document, FloorFrmCADSettings settings, Dictionary<string, List<PolyCurve>> curveGroups, ProgressInformation progress)
        {
            doc = document;
            _settings = settings;
            _curveGroups = curveGroups;
            this.progress = progress;

            floorTypeCache = new MemoryCache<string, FloorType>(FindFloorTypeByName);
        }

        public void Execute()
        {
            const double tolerance = 3 * 1e-3;

            // With a single slab type there is one rule, '*', which becomes '.*' and matches every
            // layer. Otherwise the layer/type pairs are applied in list order.
            var def_FloorType_List = _settings.IsSingleSlabType
                ? new() { new MyPairWPF<string, string>("*", _settings.SelectedSlabType) }
                : _settings.Layer_SlabTypes;

            // These overlap and inaccurate-sketch-line failures are registered with
            // FailurePreproccessor for every per-rule transaction.
            var failureDefinitionIds = new FailureDefinitionId[]
            {
                BuiltInFailures.OverlapFailures.FloorsOverlap,
                BuiltInFailures.InaccurateFailures.InaccurateSketchLine,
            };

            // Assimilate at the end merges all per-rule transactions into one undo step.
            using (TransactionGroup tg = new TransactionGroup(doc, "Create Floors"))
            {
                tg.Start();

                foreach (MyPairWPF<string, string> def_FloorType in def_FloorType_List)
                {
                    using Transaction t = new Transaction(doc, "Create Floors");

                    FailurePreproccessor.Implement(t, failureDefinitionIds);

                    t.Start();

                    // A rule with a blank pattern or type name is skipped before anything is
                    // committed. Disposing its started transaction at the end of the iteration
                    // rolls it back.
                    if (string.IsNullOrWhiteSpace(def_FloorType.Key)
                        || string.IsNullOrWhiteSpace(def_FloorType.Value))
                        continue;

                    //h get floor type
                    FloorType floorType = null;
                    try
                    {
                        // Throws when no valid non-foundation floor type has exactly this name.
                        // The rule is then skipped with a message, and its layers stay available
                        // to later rules.
                        floorType = GetFloorType(def_FloorType.Value);
                    }
                    catch (Exception)
                    {
                        progress?.UpdateProgress($"\t>> Can not find floor type '{def_FloorType.Value}'. Loops on layer '{def_FloorType.Key}' will be skipped");
                        continue;
                    }

                    // Layer wildcards become regex: "?" is any one character and "*" any run.
                    // Other regex characters in the pattern are not escaped and keep their regex
                    // meaning, unless the pattern is not valid regex; then they are matched literally.
                    Regex regex;
                    try
                    {
                        regex = new Regex(
                            def_FloorType.Key
                                .Replace("?", ".{1}")
                                .Replace("*", ".*"),
                            RegexOptions.IgnoreCase);
                    }
                    catch (ArgumentException)
                    {
                        // Escape turns '?' and '*' into '\?' and '\*', and these replacements turn
                        // those two back into wildcards while every other character stays literal.
                        regex = new Regex(
                            Regex.Escape(def_FloorType.Key)
                                .Replace(@"\?", ".{1}")
                                .Replace(@"\*", ".*"),
                            RegexOptions.IgnoreCase);
                    }

                    var handledLayers = new List<string>();

                    foreach (KeyValuePair<string, List<PolyCurve>> item in _curveGroups)
                    {
                        // Match returns the first match anywhere in the key, so the layer is
                        // accepted only if that match covers the whole name. For example, the
                        // pattern 'A*' on 'BA-1' matches 'A-1', and since 3 is not equal to 4 the
                        // layer is skipped.
                        var matchValue = regex.Match(item.Key).Value;
                        if (matchValue?.Length != item.Key.Length)
                            continue;

                        progress?.UpdateProgress($"Processing loops on layer '{item.Key}'...");
                        // Handled layers are removed only after this loop, because removing them
                        // from the dictionary while enumerating it would throw.
                        handledLayers.Add(item.Key);

                        List<Floor> floors = null;
                        int failedLoopsCount = 0;
                        // Conversions that throw are counted and dropped, and open loops are
                        // filtered out. failedLoopsCount is final only after ToList has run the
                        // deferred query.
                        var temp_curveLoops = item.Value
                            ?.Select(pc =>
                            {
                                try
                                {
                                    return pc.ToCurveLoop(tolerance);
                                }
                                catch (Exception)
                                {
                                    failedLoopsCount++;
                                    return null;
                                }
                            })
                            ?.Where(cl => cl is not null && !cl.IsOpen())
                            ?.ToList();

                        if (failedLoopsCount > 0)
                            progress?.UpdateProgress($"\t>> Can not process {failedLoopsCount} loop(s)");

                        if (temp_curveLoops?.Count > 0)
                        {
                            progress?.UpdateProgress($"\t>> Creating floors...");

                            // The two inner-loop settings decide whether inner loops cut openings,
                            // become their own floors, or both.
                            floors = temp_curveLoops.FloorsFromCurveLoops(
                                doc: doc,
                                isCreateOpeningForInnerLoops: _settings.IsCreateOpenningForInnerLoop,
                                isCreateFloorForInnerLoops: _settings.IsCreateSlabForInnerLoop,
                                floorTypeId: floorType.Id,
                                progress: progress);

                            if (floors?.Count > 0)
                            {
                                UpdateLevels(floors);
                                progress?.UpdateProgress($"\t>> {floors?.Count} floors on layer '{item.Key}' created");
                            }
                        }
                    }

                    foreach (string key in handledLayers)
                        _curveGroups.Remove(key);

                    // When no layers are left, later rules have nothing to match, so the loop
                    // stops after committing this rule's work.
                    if (_curveGroups.Count == 0)
                    {
                        t.Commit();
                        break;
                    }

                    t.Commit();
                }

                tg.Assimilate();
            }
        }

        /// <summary>
        /// Blank names fail at once. Cache errors are rethrown with the type name added, and
        /// Execute turns them into a skip message.
        /// </summary>
        private FloorType GetFloorType(string floorTypeName)
        {
            if (string.IsNullOrWhiteSpace(floorTypeName))
                throw new Exception("Floor type name can not be empty");

            try
            {
                var floorType = floorTypeCache.Get(floorTypeName);
                return floorType;
            }
            catch (Exception ex)
            {
                throw new Exception($"Can not get floor type '{floorTypeName}': \n{ex.Message}");
            }
        }

        /// <summary>
        /// Finds the level by exact, case-sensitive name once per batch, and returns without
        /// changes if there is none. Each floor's level and height offset are set separately, and
        /// an exception on one floor is swallowed so the remaining floors still update.
        /// </summary>
        private void UpdateLevels(IEnumerable<Floor> floors)
        {
            //h Get level
            var selectedLevel = new FilteredElementCollector(doc)
                ?.OfClass(typeof(Level))
                ?.Cast<Level>()
                ?.FirstOrDefault(x => x?.IsValidObject == true
                    && x.Name.Equals(_settings.SelectedLevel));
            //h Done get level

            if (selectedLevel == null)
                return;

            var levelParam = BuiltInParameter.LEVEL_PARAM;
            foreach (Floor floor in floors)
            {
                try
                {
                    var offsetValue = _settings.Offset;
                    floor.get_Parameter(levelParam)?.Set(selectedLevel.Id);
                    floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(offsetValue);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns the first valid, non-foundation floor type whose name matches by ordinal,
        /// case-sensitive comparison. First throws when nothing matches, and GetFloorType wraps
        /// that exception.
        /// </summary>
        private FloorType FindFloorTypeByName(string floorTypeName)
        {
            return new FilteredElementCollector(doc)
                ?.OfClass(typeof(FloorType))
                ?.Cast<FloorType>()
                ?.First(x => x.IsValidObject
                    && !x.IsFoundationSlab
                    && x.Name.Equals(floorTypeName, System.StringComparison.Ordinal));
        }
    }
}
