/*
 * Builds Revit filled regions that trace host elements such as floors, with chosen cutout elements
 * clipped out, and later copies or rebuilds them. Each region this code creates is given a
 * FilledRegionFrmFloorXD record naming its host, cutouts and view, plus a GroupId shared by the
 * regions made for one host in one run. Copying, deleting and updating all find their targets by
 * reading that record back. Creation runs in one transaction with a sketch failure preprocessor,
 * then replays failed sketches in follow-up transactions inside the same transaction group. Copy
 * and update first gather regions into nested dictionaries keyed by view, host and GroupId, then
 * create new regions and delete the ones they replace.
 */
using Autodesk.Revit.DB;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.FilledRegionFrmFloor.Models;
using Landscape.FilledRegionFrmFloor.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Landscape.FilledRegionFrmFloor.Services
{
    internal class FilledRegionFromFloorService
    {
        /// <summary>
        /// Document that every collector, transaction and element lookup in this class works on.
        /// </summary>
        private readonly Document doc;
        /// <summary>
        /// Receives log lines and step increments; UpdateFilledRegions and UpdateCutouts also set
        /// its Maximum so that the per-group increments add up to it.
        /// </summary>
        private readonly DA.WPF.ProgressInformation progressDia;
        /// <summary>
        /// Passed to OfClass in every collector here, so only FilledRegion elements reach the extra
        /// SelectionService.FilledRegionFilter.
        /// </summary>
        private Type typeOfFR = typeof(FilledRegion);
        public FilledRegionFromFloorService(Document m_doc, DA.WPF.ProgressInformation progressDia)
        {
            this.doc = m_doc;
            this.progressDia = progressDia;
        }
        /// <summary>
        /// Creates, for each host, one filled region in the active view per curve loop group that
        /// the clipper solver returns for that host. The whole run sits in a transaction group: the
        /// main transaction has the failure preprocessor attached, RedoIfAnyError replays what the
        /// processor holds after commit, and Assimilate merges everything into one undo step. A
        /// host whose type cannot be resolved, or that yields no loop groups, is skipped without
        /// stopping the others.
        /// </summary>
        public void CreateNewFilledRegionForFloors(CreateFilledRegionModel viewModel)
        {
            var (slabs, cutoutElements, filledRegionXData) = GetDataFromViewModel(viewModel);

            // Nothing to create; returning here also avoids opening an empty transaction group.
            if (slabs == null || !slabs.Any()) return;
            // Surface transparency 100 is applied later, and only to regions whose xdata asks for
            // a transparent background.
            OverrideGraphicSettings graphicSettings = new OverrideGraphicSettings();
            graphicSettings.SetSurfaceTransparency(100);
            int created = 0;
            // One processor instance serves the main transaction and the replays, so whatever it
            // holds in DataForFailedSketches after the main commit is still there when
            // RedoIfAnyError reads it.
            FilledRegionSketchConstraintsFailureProcessor failureProcessor = new FilledRegionSketchConstraintsFailureProcessor();
            using (TransactionGroup tg = new TransactionGroup(doc, "Create Filled Regions"))
            {
                tg.Start();
                using (Transaction transaction = new Transaction(doc, "Create Filled Regions"))
                {
                    transaction.Start();
                  
                    // Options must be read, changed and set back; the attached preprocessor then
                    // sees the failures Revit posts while this transaction commits.
                    var failureOptions = transaction.GetFailureHandlingOptions();
                    failureOptions.SetFailuresPreprocessor(failureProcessor);
                    transaction.SetFailureHandlingOptions(failureOptions);

                    // Built once with the filtered cutout list and reused for every host.
                    var solverWithOpeningByClipper = new SolverWithOpeningByClipper(cutoutElements, progressDia);
                    var typeSolver = new FilledRegionTypeSolver(doc); // use to resolve filled region type

                    foreach (var slab in slabs)
                    {
                        // A failure for one host is logged and the loop moves on, so regions
                        // already created for other hosts stay in the transaction.
                        try
                        {
                            progressDia.UpdateProgress($"Creating filled region for {slab.Name} [{slab.Id.GetValue()}]\n");

                            // The same xdata object is reused for every host; only the host id and
                            // a fresh GroupId change here, so regions from one host share a
                            // GroupId while regions from different hosts get different ones.
                            filledRegionXData.HostElementUniqueId = slab.UniqueId;
                            filledRegionXData.GroupId = Guid.NewGuid().ToString(); // new group  id will be assigned for the new created filled regions for a same host element
                            
                            progressDia.UpdateProgress($"  Finding valid boundaries for filled regions");
                            // Resolved before the boundaries are computed, so a host with no
                            // usable type costs no clipping work.
                            var filledRegionType = typeSolver.GetFilledRegionType(filledRegionXData);
                            if (filledRegionType == null)
                            {
                                progressDia.UpdateProgress($"    >> Can not get Filled region type");
                                continue;
                            }
                            // Each group is the curve loop list for one region; the
                            // null-conditional check treats a null result like an empty one, and
                            // the host then gets no region.
                            var curveLoopGroups = solverWithOpeningByClipper.FindCurveLoopGroups(slab);
                            if (curveLoopGroups?.Count > 0)
                            {
                                progressDia.UpdateProgress($"  {curveLoopGroups.Count} boundaries found. Start to create filled regions...");
                                foreach (var curveLoopGroup in curveLoopGroups)
                                {
                                    // Per-region try: a rejected loop group is logged and the
                                    // remaining groups of the same host are still attempted.
                                    try
                                    {
                                        // Exceptions thrown by Create itself land in the catch
                                        // below; failures Revit posts when the transaction commits
                                        // go to the preprocessor instead.
                                        var filledRegion = FilledRegion.Create(doc, filledRegionType.Id, doc.ActiveView.Id, curveLoopGroup);
                                        // store information in ExtensibleStorage so that region can be manipulated later
                                        filledRegion.SetXData(filledRegionXData);
                                        // set transparency
                                        if (filledRegionXData.IsBackgroundTransparent)
                                        {
                                            doc.ActiveView.SetElementOverrides(filledRegion.Id, graphicSettings);
                                        }
                                        // Counts only Create calls made in this loop, so regions
                                        // added later by RedoIfAnyError are not in the total
                                        // printed below.
                                        created++;
                                        progressDia.UpdateProgress($"  >> Filled region [{filledRegion.Id}] created successfully.");
                                    }
                                    catch (Exception exCreate)
                                    {
                                        progressDia.UpdateProgress("  >> Failed to create one filled region: " + exCreate.Message + "\n" + exCreate.StackTrace);
                                    }
                                }
                            }
                        }
                        catch (Exception exSlab)
                        {
                            progressDia.UpdateProgress($"  >> ERROR can not create filled region for {slab.Name} [{slab.Id.GetValue()}] : {exSlab.Message}: {exSlab.StackTrace}");
                        }
                        // Reached after a host is processed or its exception is logged; the
                        // continue taken when no type resolves jumps past this step.
                        progressDia.UpdateProgress(1); // update progress 
                    }                 
                    // Committing is when Revit runs failure processing through the attached
                    // preprocessor; the total is reported before any replay runs.
                    transaction.Commit();

                    progressDia.UpdateProgress($"Total {created} filled regions have been created.");
                }

                // Three replay passes, each doing nothing once DataForFailedSketches is empty.
                // With RetryCount starting from 0, the first two passes reattach the preprocessor
                // (0 to 1, then 1 to 2) so a sketch that fails again can be queued once more, and
                // the third pass runs without it.
                RedoIfAnyError(failureProcessor);
                RedoIfAnyError(failureProcessor);
                RedoIfAnyError(failureProcessor);

                // Merges the main transaction and all replay transactions into one undo entry; it
                // sits inside the using block, so it runs before the group is disposed.
                tg.Assimilate();

            }

        }
        /// <summary>
        /// Replays every queued entry (curve loops, type id, view id, xdata) in a new transaction
        /// and empties the queue. While RetryCount is at most 1 it increments the count and
        /// attaches the preprocessor again, so failures during this commit can be handled by it for
        /// the next call; after that, the replay runs with Revit's own failure handling. Any
        /// exception is logged, not thrown, so the caller's later calls and Assimilate still run.
        /// </summary>
        private void RedoIfAnyError(FilledRegionSketchConstraintsFailureProcessor failureProcessor)
        {
            if (failureProcessor.DataForFailedSketches.Count > 0)
            {
                try
                {
                    // Transparency is applied through the view stored in each entry, not the
                    // active view.
                    OverrideGraphicSettings graphicSettings = new OverrideGraphicSettings();
                    graphicSettings.SetSurfaceTransparency(100);
                    if (failureProcessor.RetryCount <= 1)
                    {
                        failureProcessor.RetryCount++;
                        using (Transaction tx = new Transaction(doc, "Create Filled Region"))
                        {
                            tx.Start();
                            var failureOptions = tx.GetFailureHandlingOptions();
                            failureOptions.SetFailuresPreprocessor(failureProcessor);
                            tx.SetFailureHandlingOptions(failureOptions);
                            try
                            {
                                // The queued view id both hosts the new region and is looked up
                                // again for the transparency override.
                                foreach (var (curveLoops, FRTypeId, viewId, xdata) in failureProcessor.DataForFailedSketches)
                                {
                                    var fr = FilledRegion.Create(doc, FRTypeId, viewId, curveLoops);
                                    fr.SetXData(xdata);
                                    if (xdata.IsBackgroundTransparent)
                                    {
                                        (doc.GetElement(viewId) as View).SetElementOverrides(fr.Id, graphicSettings);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The exception reaches the outer catch, which logs it; Commit
                                // below is skipped, so regions created in this pass before the
                                // failure are not committed.
                                throw;
                            }
                            finally
                            {
                                // Runs even when a replay throws, and before Commit, so entries
                                // added to the list while this transaction commits remain for the
                                // next call while the replayed ones are not replayed again.
                                failureProcessor.DataForFailedSketches.Clear();
                            }
                            tx.Commit();
                        }
                    }
                    else
                    {
                        // No preprocessor is attached in this branch, so failures during this
                        // commit go through Revit's default handling.
                        using (Transaction tx = new Transaction(doc, "Create Filled Region"))
                        {
                            tx.Start();
                            try
                            {
                                foreach (var (curveLoops, FRTypeId, viewId, xdata) in failureProcessor.DataForFailedSketches)
                                {
                                    var fr = FilledRegion.Create(doc, FRTypeId, viewId, curveLoops);
                                    fr.SetXData(xdata);
                                    if (xdata.IsBackgroundTransparent)
                                    {
                                        (doc.GetElement(viewId) as View).SetElementOverrides(fr.Id, graphicSettings);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                throw;
                            }
                            finally
                            {
                                // Emptied before Commit, as in the branch above.
                                failureProcessor.DataForFailedSketches.Clear();
                            }
                            tx.Commit();
                        }
                    }
                }
                catch (Exception exDetails)
                {
                    progressDia.UpdateProgress("  >> Error while re-try to create filled regions: " + exDetails.Message + " : " + exDetails.StackTrace);
                }
            }
        }

        /// <summary>
        /// Turns the dialog model into the host list, the cutout list and the xdata template shared
        /// by every region created in this run. Null lists become empty; cutouts drop nulls,
        /// invalid elements and any element whose Id is also a host's, so no host clips itself.
        /// </summary>
        private (List<Element> slabs, List<Element> cutoutElements, FilledRegionFrmFloorXD filledRegionXData) GetDataFromViewModel(CreateFilledRegionModel viewModel)
        {
            List<Element> slabs = viewModel.HostElements ?? new List<Element>();
            List<Element> cutoutElements;
            if (viewModel.CutoutElements?.Count > 0)
            {
                cutoutElements = viewModel.CutoutElements.Where(x => x != null && x.IsValidObject)
                    .Where(x => !slabs.Any(slab => slab.Id.IsEquals(x.Id))).ToList();
            }
            else
            {
                cutoutElements = new List<Element>();
            }

            // In predefined mode only FilledRegionTypeUniqueId is set and both parameter names
            // become empty strings; otherwise the two parameter names and
            // NotMatch_FilledRegionTypeUniqueId are set and FilledRegionTypeUniqueId stays null. A
            // chosen type that is null or no longer valid is stored as null.
            var filledRegionXData = new FilledRegionFrmFloorXD
            {
                OpeningElementUniqueIds = cutoutElements?.Select(x => x.UniqueId)?.ToList(),
                FilledRegionTypeUniqueId = (viewModel.IsPredefined && viewModel.SelectedFRType is not null && viewModel.SelectedFRType.IsValidObject) ? viewModel.SelectedFRType.UniqueId : null,
                FilledRegionParameter = viewModel.IsPredefined ? "" : viewModel.SelectedFRParameter,
                HostElementParameter = viewModel.IsPredefined ? "" : viewModel.SelectedObjectParameter,
                NotMatch_FilledRegionTypeUniqueId = (!viewModel.IsPredefined && viewModel.SelectedFRType_NotMatch is not null && viewModel.SelectedFRType_NotMatch.IsValidObject) ? viewModel.SelectedFRType_NotMatch.UniqueId : null,
                ViewUniqueId = viewModel.ActivetView.UniqueId,
                IsBackgroundTransparent = viewModel.IsBackgroundTransparent,
                IsFromMaterial=viewModel.IsFromMaterial
            };

            return (slabs, cutoutElements, filledRegionXData);
        }
        /// <summary>
        /// Copies the selected regions, widened to their whole groups on their own views, into each
        /// target view, skipping the view they already sit in. With IsReplaceExistingFilledRegions
        /// set, regions on the target view carrying the same GroupIds are deleted first, so
        /// repeating a copy replaces instead of stacking duplicates. Copies keep type, boundaries
        /// and GroupId, and get the target view in their xdata.
        /// </summary>
        public void CopyFilledRegions(IList<FilledRegion> selectedFilledRegions, IEnumerable<View> views, CloneFilledRegionSettings cloneSettings)
        {
          
            var graphicSettings = new OverrideGraphicSettings();
            graphicSettings.SetSurfaceTransparency(100);
            // grouped by view -> grouped by group id -> (filledRegion, xdata)[]
            var selected_dic = ExtendSelectionAndGroupForCopying(selectedFilledRegions).ToArray();
            using (var tx = new Transaction(doc, "Copy Filled Regions"))
            {
                tx.Start();
                foreach (var view in views)
                {
                    progressDia.UpdateProgress($"Copying filled regions to {view.Name} [{view.Id.GetValue()}]", 0);
                    // Each entry is one source view with its regions grouped by GroupId.
                    foreach (var (viewId, stringToTuplesDic) in selected_dic)
                    {
                        // A source view equal to the target is skipped, so regions are not
                        // duplicated onto their own view.
                        if (!viewId.IsEquals(view.Id))
                        {
                            if (cloneSettings.IsReplaceExistingFilledRegions)
                            {
                                try
                                {
                                    // Deletes only regions on the target view whose GroupId is
                                    // among this source view's groups; a failure is logged and
                                    // copying still goes ahead.
                                    DeleteExistingFilledRegionsOnView(view.Id, stringToTuplesDic.Select(x => x.Item1).ToHashSet());
                                }
                                catch (Exception ex)
                                {
                                    progressDia.UpdateProgress($"  Can not delete existing: {ex.Message}", 0);
                                }
                            }
                            // Flattens every group of this source view into (region, xdata) pairs;
                            // each pair is copied on its own and failures are logged per region.
                            foreach (var (filledRegion, xdata) in stringToTuplesDic.SelectMany(x => x.Item2))

                            {
                                try
                                {
                                    var newFilledRegion = CopyFilledRegionToView(filledRegion, xdata, view);
                                    if (xdata.IsBackgroundTransparent)
                                    {
                                        view.SetElementOverrides(newFilledRegion.Id, graphicSettings);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    progressDia.UpdateProgress($"  Error when copying filled region {filledRegion.Name} [{filledRegion.Id.GetValue()}] : {ex.Message}", 0);
                                }

                            }
                        }
                    }

                    // One progress step per target view.
                    progressDia.UpdateProgress(1);
                }

                tx.Commit();
                progressDia.UpdateProgress($"Finished copying filled regions");
            }

        }
        /// <summary>
        /// Creates a region with the source's type and boundaries in the target view. The xdata
        /// object passed in gets its ViewUniqueId overwritten with the target view before it is
        /// stored, so when one source goes to several views that object ends up holding the last
        /// target.
        /// </summary>
        private FilledRegion CopyFilledRegionToView(FilledRegion filledRegion, FilledRegionFrmFloorXD xdata, View view)
        {
            var newFilledRegion = FilledRegion.Create(doc, filledRegion.GetTypeId(), view.Id, filledRegion.GetBoundaries());
            xdata.ViewUniqueId = view.UniqueId;
            newFilledRegion.SetXData(xdata);
            return newFilledRegion;
        }
        /// <summary>
        /// Deletes filled regions owned by the given view whose stored GroupId is in groupIds;
        /// regions without xdata are left alone, and Delete is called only when something matched.
        /// </summary>
        private void DeleteExistingFilledRegionsOnView(ElementId viewId, HashSet<string> groupIds)
        {
            var deletedIds = from x in new FilteredElementCollector(doc, viewId).WhereElementIsNotElementType().OfClass(typeOfFR).WherePasses(SelectionService.FilledRegionFilter).OfType<FilledRegion>()
                             let xData = x.GetXData<FilledRegionFrmFloorXD>()
                             where xData != null && groupIds.Contains(xData.GroupId)
                             select x.Id;
            var deletedIdsArr = deletedIds.ToArray();
            if (deletedIdsArr.Length > 0)
            {
                doc.Delete(deletedIdsArr);
            }
        }        
        /// <summary>
        /// Lazily yields, per view of the selection, every filled region on that view that belongs
        /// to a selected host and group pair, grouped by GroupId. Selecting one region therefore
        /// brings in the rest of its group on the same view, but not the group's regions on other
        /// views. Selected regions without xdata are ignored.
        /// </summary>
        private IEnumerable<(ElementId, (string, (FilledRegion, FilledRegionFrmFloorXD)[])[])> ExtendSelectionAndGroupForCopying(IList<FilledRegion> filledRegions)
        {
            // grouped by view -> host unique id -> group ids of the selected filled regions
            var selected_dic = from x in (from x in filledRegions select (Fr: x, xdata: x.GetXData<FilledRegionFrmFloorXD>()))
                               where x.xdata != null
                               select (viewId: x.Fr.OwnerViewId, hostUniqueId: x.xdata.HostElementUniqueId, groupId: x.xdata.GroupId) into x
                               group x by (x.viewId, x.hostUniqueId) into x
                               group x by x.Key.viewId into x
                               select (viewId: x.Key, dic: x.ToDictionary(x => x.Key.hostUniqueId, x => x.Select(g => g.groupId).Distinct().ToHashSet()));
            foreach (var item in selected_dic)
            {
                var viewId = item.viewId;
                var viewGroupDic = item.dic;
                // collect all filled regions of the selected groups on the view, grouped by group id
                var groupedByHost_view_itemDic = from x in (from o in new FilteredElementCollector(doc, viewId).WhereElementIsNotElementType().OfClass(typeOfFR).WherePasses(SelectionService.FilledRegionFilter).OfType<FilledRegion>()
                                                            let xdata = o.GetXData<FilledRegionFrmFloorXD>()
                                                            where xdata != null && viewGroupDic.TryGetValue(xdata.HostElementUniqueId, out var items) && items.Contains(xdata.GroupId)
                                                            select (Fr: o, xdata: xdata)) group x by x.xdata.GroupId into x select (Key: x.Key, Item: x.ToArray());
                
                // ToArray runs the collector query for this view when the item is produced, not
                // when the caller later reads it.
                yield return (viewId, groupedByHost_view_itemDic.ToArray());
            }
        }
       
        /// <summary>
        /// Regenerates filled regions from their hosts' current geometry. Regions are picked two
        /// ways: every region of any host in hosts, on all views, and, for selected regions whose
        /// host is not in hosts, every region sharing that GroupId on the same view. Work then runs
        /// host by host in one transaction; a host that no longer resolves leaves its regions
        /// untouched.
        /// </summary>
        public void UpdateFilledRegions(IList<FilledRegion> selectedFilledRegions, IList<Element> hosts)
        {
            if (selectedFilledRegions == null) selectedFilledRegions = Array.Empty<FilledRegion>();
            if (hosts == null) hosts = Array.Empty<Element>();
            var updatingGroups = ExtendSelectionAndGroupForUpdating(selectedFilledRegions, hosts);
            if (updatingGroups == null || updatingGroups.Count() == 0)
            {
                progressDia.UpdateProgress("Can not find any valid filled region to update");
                return;
            }
            var graphicSettings = new OverrideGraphicSettings();
            graphicSettings.SetSurfaceTransparency(100);
            using (var tx = new Transaction(doc, "Update filled regions"))
            {
                tx.Start();
                // Maximum is the number of groups across all hosts, matching one UpdateProgress(1)
                // per group in UpdateFilledRegionForOneHostGroup and the group count passed for a
                // missing host. Example: host A with 2 groups and host B with 3 gives 5.
                progressDia.Maximum = updatingGroups.Sum(x => x.Value.Count);
                var typeSolver = new FilledRegionTypeSolver(doc); // use to resolve filled region type
                foreach (var sameHost_dic in updatingGroups)
                {
                    // Keys are host UniqueIds; GetElement with a UniqueId string returns null when
                    // the host is gone.
                    var hostElement = doc.GetElement(sameHost_dic.Key);
                    if (hostElement == null || !hostElement.IsValidObject)
                    {
                        // Lists every region id of this host across all groups and views for the
                        // log.
                        var idStrs = sameHost_dic.Value.SelectMany(x => x.Value).SelectMany(x => x.Value).Select(x => x.Item1.Id.ToString());
                        progressDia.UpdateProgress($"Can not update filled regions because the host slab {sameHost_dic.Key} may have been deleted.\nRelated filled regions remain unchanged: {string.Join(",", idStrs)}\n", sameHost_dic.Value.Count);
                        continue; // move next sameHost_dic
                    }
                    // The type solver and override settings are shared by all hosts of this run.
                    UpdateFilledRegionForOneHostGroup(hostElement, sameHost_dic.Value, typeSolver, graphicSettings);
                }
                tx.Commit();
            }
        }       


        /// <summary>
        /// Rebuilds the regions of one host, one GroupId at a time. Per group, cutouts and type
        /// come from the first region's xdata and the boundaries are computed once from the host;
        /// then, for each view holding that group, a region is created per boundary in that view
        /// and the group's old regions on that view are deleted. When the solver returns no
        /// boundaries the old regions stay. Errors are logged per group, and a per-view count of
        /// rebuilt groups is logged at the end.
        /// </summary>
        private void UpdateFilledRegionForOneHostGroup(Element hostElement, Dictionary<string, Dictionary<string, List<(FilledRegion, FilledRegionFrmFloorXD)>>> sameElementDic,
            FilledRegionTypeSolver filledRegionTypeSolver, OverrideGraphicSettings graphicSettings)
        {
            progressDia.UpdateProgress($"Updating filled regions related to {hostElement.Name} [{hostElement.Id}]...\n");
            Dictionary<string, string> viewId_NameMapping = new Dictionary<string, string>();
            Dictionary<string, int> viewId_SolvedGroupIdCountMapping = new();

            foreach (var viewId_dic in sameElementDic)
            {

                try
                {
                    // One region's xdata stands for the whole group. FirstOrDefault on an empty
                    // sequence gives a default tuple whose Item2 is null, which the check below
                    // turns into a skip; continue still runs the finally, so progress still
                    // advances.
                    var someFilledRegion = viewId_dic.Value.SelectMany(x => x.Value).FirstOrDefault().Item2;
                    if (someFilledRegion is null) continue;

                    // Cutouts that were deleted or are no longer valid drop out, and the next
                    // lines write the surviving ids back so the new regions no longer record them.
                    List<Element> cutouts = someFilledRegion.OpeningElementUniqueIds?.Select<string, Element>(doc.GetElement)?.Where(x => x != null && x.IsValidObject).ToList();
                    if (cutouts == null) cutouts = new List<Element>();
                    someFilledRegion.OpeningElementUniqueIds = cutouts.Select(x => x.UniqueId).ToList();
                    // A null type is tolerated: each view then reuses the type of its old region.
                    var type = filledRegionTypeSolver.GetFilledRegionType(someFilledRegion);
                    if (type == null)
                    {
                        progressDia.UpdateProgress("    Warning: Filled region type not be resolved, existing filled region type will be used.");
                    }
                    var solver = new SolverWithOpeningByClipper(cutouts, progressDia);
                    // Boundaries depend only on host and cutouts, so they are computed once and
                    // reused for every view of the group.
                    var boundaries_arr = solver.FindCurveLoopGroups(hostElement);
                    if (boundaries_arr?.Count > 0)
                    {
                        foreach (var oldFrs in viewId_dic.Value)
                        {
                            // The first region of the list gives the target view; every region in
                            // the list shares that owner view because regions were bucketed by it.
                            var oldFr = oldFrs.Value.FirstOrDefault().Item1;
                            if (oldFr is null)
                            {
                                continue;
                            }
                            var originalView = doc.GetElement(oldFr.OwnerViewId) as View;
                            if (!viewId_NameMapping.ContainsKey(originalView.UniqueId))
                            {
                                viewId_NameMapping[originalView.UniqueId] = $"{originalView.ViewType}-{originalView.Name}";
                            }

                            // Example: if the type solver returned null, a group whose old region
                            // on view V used type T gets new regions of type T on V.
                            ElementId typeId = type?.Id ?? oldFr.GetTypeId();
                            // Counts rebuilt groups per view for the summary; a view is counted
                            // once per group that reaches it, before and regardless of how the
                            // creates below turn out.
                            if (viewId_SolvedGroupIdCountMapping.ContainsKey(originalView.UniqueId))
                            {
                                viewId_SolvedGroupIdCountMapping[originalView.UniqueId]++;
                            }
                            else
                            {
                                viewId_SolvedGroupIdCountMapping[originalView.UniqueId] = 1;
                            }
                            foreach (var boundaries in boundaries_arr)
                            {
                                try
                                {
                                    var newFilledRegion = FilledRegion.Create(doc, typeId, originalView.Id, boundaries);
                                    // The shared xdata object is repointed at this view before it
                                    // is stored on the new region.
                                    someFilledRegion.ViewUniqueId = originalView.UniqueId;
                                    newFilledRegion.SetXData(someFilledRegion);
                                    if (someFilledRegion.IsBackgroundTransparent)
                                    {
                                        originalView.SetElementOverrides(newFilledRegion.Id, graphicSettings);
                                    }
                                }
                                catch (Exception exCreate)
                                {
                                    progressDia.UpdateProgress("  >> Failed to create one filled region: " + exCreate.Message + "\n" + exCreate.StackTrace);
                                }
                            }
                            // delete original filled regions
                            try
                            {
                                // Old regions on this view are deleted after the new ones were
                                // attempted, whatever those creates returned; if Delete throws,
                                // both sets remain and a warning is logged.
                                doc.Delete(oldFrs.Value.Select(x => x.Item1.Id).ToArray());
                            }
                            catch (Exception exDelete)
                            {
                                progressDia.UpdateProgress("    Warning: can not delete existing filled regions: " + exDelete.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    var idStrs = viewId_dic.Value.SelectMany(x => x.Value).Select(x => x.Item1.Id.ToString());
                    progressDia.UpdateProgress($"      Can not update the following filled regions: {string.Join(",", idStrs)} \n{ex.Message}");
                }
                finally
                {
                    // Runs for every group, including those skipped by continue or stopped by an
                    // exception.
                    progressDia.UpdateProgress(1);
                }
            }
            // Both maps are filled together for each view, so every key here has an entry in
            // viewId_NameMapping.
            if (viewId_SolvedGroupIdCountMapping.Count > 0)
            {
                var result = viewId_SolvedGroupIdCountMapping.Select(viewId_Count => $"      {viewId_Count.Value} filled region groups have been updated on '{viewId_NameMapping[viewId_Count.Key]}'");
                progressDia.UpdateProgress(string.Join(Environment.NewLine, result));
            }
        }
        /// <summary>
        /// Builds host UniqueId, then GroupId, then view UniqueId, to a list of (region, xdata) for
        /// the regions UpdateFilledRegions must rebuild. Scans every filled region in the document
        /// and keeps it when its host is in hosts, or when a selected region with an unselected
        /// host has the same GroupId and the same owner view. Example: selecting one region of
        /// group G on view V adds all G regions on V but none on other views.
        /// </summary>
        private Dictionary<string, Dictionary<string, Dictionary<string, List<(FilledRegion, FilledRegionFrmFloorXD)>>>> ExtendSelectionAndGroupForUpdating(IList<FilledRegion> selectedFilledRegions, IList<Element> hosts)
        {
            // dictionary for identifing which filled regions are needed to update: group id -> view ids of selected filled regions whose host is not selected
            var viewSelectedGroupIdInfo_dic = (from x in (from x in selectedFilledRegions let xdata = x.GetXData<FilledRegionFrmFloorXD>() where xdata != null && !hosts.Any(host => host.UniqueId == xdata.HostElementUniqueId) 
                                               select (groupId: xdata.GroupId, viewId: x.OwnerViewId.GetValue()))
                              group x by x.groupId into gr select (groupId: gr.Key, ids: gr.Select(x=>x.viewId).ToHashSet())).ToDictionary(gr => gr.groupId, gr => gr.ids);

            // Collects across the whole document, not one view, since a selected host's regions
            // can sit on any view.
            var allFilledRegions = new FilteredElementCollector(doc).WhereElementIsNotElementType().OfClass(typeOfFR).WherePasses(SelectionService.FilledRegionFilter).Where(x => x.IsValidObject).OfType<FilledRegion>();
            Dictionary<string, Dictionary<string, Dictionary<string, List<(FilledRegion Fr, FilledRegionFrmFloorXD xdata)>>>> hostUniqueId_dic = new();
            foreach (var filledRegion in allFilledRegions)
            {
                var xdata = filledRegion.GetXData<FilledRegionFrmFloorXD>();
                if (hosts.Any(x => x.UniqueId == xdata.HostElementUniqueId) || 
                    (viewSelectedGroupIdInfo_dic.TryGetValue(xdata.GroupId,out var groupIdIds) && groupIdIds.Contains(filledRegion.OwnerViewId.GetValue()))
                    
                    )
                {
                    // Inserts into the nested dictionary, creating missing levels on the way.
                    AddItemToUpdatingGroups(ref hostUniqueId_dic, filledRegion, xdata); 
                }
            }

            return hostUniqueId_dic;
        }
        /// <summary>
        /// Adds one region to the three-level dictionary, creating missing levels as needed; the
        /// innermost key is the owner view's UniqueId, resolved from OwnerViewId.
        /// </summary>
        private void AddItemToUpdatingGroups(ref Dictionary<string, Dictionary<string, Dictionary<string, List<(FilledRegion, FilledRegionFrmFloorXD)>>>> groups, FilledRegion filledRegion, FilledRegionFrmFloorXD xdata)
        {
            if (!groups.TryGetValue(xdata.HostElementUniqueId, out var dic))
            {
                dic = new Dictionary<string, Dictionary<string, List<(FilledRegion, FilledRegionFrmFloorXD)>>>();
                groups.Add(xdata.HostElementUniqueId, dic);
            }
            if (!dic.TryGetValue(xdata.GroupId, out var dic2))
            {
                dic2 = new Dictionary<string, List<(FilledRegion, FilledRegionFrmFloorXD)>>();
                dic.Add(xdata.GroupId, dic2);
            }
            var view = doc.GetElement(filledRegion.OwnerViewId);
            if (!dic2.TryGetValue(view.UniqueId, out var itemList))
            {
                itemList = new();
                dic2.Add(view.UniqueId, itemList);
            }
            itemList.Add((filledRegion, xdata));
        }
        /// <summary>
        /// Replaces the cutout list of one group and rebuilds that group. The new UniqueIds are
        /// written to the passed xdata and to the xdata of each region read from the document; only
        /// regions whose GroupId equals filledRegionXData.GroupId are kept, bucketed by owner view
        /// UniqueId, and handed to UpdateFilledRegionForOneHostGroup as a single group. A null
        /// cutout list clears all cutouts.
        /// </summary>
        public void UpdateCutouts(IList<Element> cutouts, FilledRegionFrmFloorXD filledRegionXData)
        {
            List<string> cutoutsUIds = cutouts?.Select(x => x.UniqueId).ToList();
            if (cutoutsUIds == null) cutoutsUIds = new List<string>();
            filledRegionXData.OpeningElementUniqueIds = cutoutsUIds;
            var viewed_dic = (from x in new FilteredElementCollector(doc).WhereElementIsNotElementType().OfClass(typeOfFR).WherePasses(SelectionService.FilledRegionFilter).OfType<FilledRegion>().Select(x =>
                              {
                                  var xdata = x.GetXData<FilledRegionFrmFloorXD>();
                                  // Assigned before the GroupId filter, so xdata objects of other
                                  // groups are changed too, but the filter drops them and they are
                                  // not written back here.
                                  if (xdata != null) xdata.OpeningElementUniqueIds = cutoutsUIds;
                                  return (fr: x, xdata: xdata);
                              }).Where(x => x.xdata != null && filledRegionXData.GroupId == x.xdata.GroupId)
                              group x by doc.GetElement(x.fr.OwnerViewId).UniqueId into x
                              select (viewId: x.Key, frs: x.ToList())).ToDictionary(x => x.viewId, x => x.frs);
            // Wraps the view buckets as one GroupId entry, the shape
            // UpdateFilledRegionForOneHostGroup expects; it reads cutout ids from the first
            // region's xdata, which now carries the new list.
            var sameElementDic = new Dictionary<string, Dictionary<string, List<(FilledRegion, FilledRegionFrmFloorXD)>>>() { { filledRegionXData.GroupId, viewed_dic } };
            var graphicSettings = new OverrideGraphicSettings();
            graphicSettings.SetSurfaceTransparency(100);
            using (var tx = new Transaction(doc, "Update filled regions"))
            {
                tx.Start();
                // A single group means a single progress step.
                progressDia.Maximum = 1;
                var typeSolver = new FilledRegionTypeSolver(doc); // use to resolve filled region type
                // Looked up by the stored host UniqueId; if the host is gone, the regions are
                // listed in the log and left unchanged, and the transaction still commits with no
                // changes.
                var hostElement = doc.GetElement(filledRegionXData.HostElementUniqueId);
                if (hostElement == null || !hostElement.IsValidObject)
                {
                    var idStrs = sameElementDic.SelectMany(x => x.Value).SelectMany(x => x.Value).Select(x => x.Item1.Id.ToString());
                    progressDia.UpdateProgress($"Can not update filled regions because the host slab {filledRegionXData.HostElementUniqueId} may have been deleted.\nRelated filled regions remain unchanged: {string.Join(",", idStrs)}\n", 1);
                }
                else
                {
                    UpdateFilledRegionForOneHostGroup(hostElement, sameElementDic, typeSolver, graphicSettings);
                }
                tx.Commit();
            }
        }

    }
}
