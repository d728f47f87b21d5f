/*
 * Keeps topography surface points in step with element edges or curves recorded in
 * extensible-storage data on other elements. When Revit reports a change to an element carrying
 * that data, Execute reads the data and groups it by topography. For each surface,
 * CheckAndRemovePoints finds the points laid out from the stored curve, and AddPointsToTopo lays
 * them out again from the current one. Old and new points that match become moves, and the rest
 * are deleted or added inside a topography edit scope. The pruned data is then written back while
 * the updater is switched off.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using ExtensibleStorageExtension.SimpleXData;
using Newtonsoft.Json;
using Serilog;
using Autodesk.Revit.DB.Architecture;
using Landscape.Services.PointFromCurve;

namespace Landscape.TopoByEdge;
/// <summary>
/// Revit dynamic updater; a constructed instance registers itself and Dispose unregisters it, both
/// keyed by the fixed GUID combined with the add-in id.
/// </summary>
public class TopoByEdgeUpdater : IUpdater, IDisposable
{
    /// <summary>
    /// Fixed so that every instance built by either constructor gets the same UpdaterId, which
    /// Register checks to skip a second registration.
    /// </summary>
    private static readonly Guid guid = new Guid(@"{54BC8B82-6A92-4065-A937-AF764261912E}");

    public static TopoByEdgeUpdater Instance { get; set; }

    private readonly UpdaterId _UpdaterId;
    /// <summary>
    /// Matches elements carrying TopoByEdgeUpdaterXData; used as the registry trigger and again in
    /// Execute to drop modified elements that lack the data.
    /// </summary>
    private readonly Autodesk.Revit.DB.ExtensibleStorage.ExtensibleStorageFilter elementFilter;

    private XYZEqualOnPlan _XYZEqualOnPlan;
    /// <summary>
    /// Created on first use; the one comparer used to deduplicate, pair and search points in
    /// Execute and CheckAndRemovePoints.
    /// </summary>
    private XYZEqualOnPlan XYZEqualOnPlan
    {
        get
        {
            if (_XYZEqualOnPlan == null)
            {
                _XYZEqualOnPlan = new XYZEqualOnPlan();
            }
            return _XYZEqualOnPlan;
        }
        set => _XYZEqualOnPlan = value;
    }

    /// <summary>
    /// Builds the id and filter and registers immediately, so creating a second instance while the
    /// first is still registered adds no second registration or trigger.
    /// </summary>
    public TopoByEdgeUpdater(UIApplication uiapp)
    {
        _UpdaterId = new UpdaterId(uiapp.ActiveAddInId, guid);

        elementFilter = typeof(TopoByEdgeUpdaterXData).GetExtensibleStorageFilter();
        Register();
    }

    /// <summary>
    /// Same steps as the UIApplication constructor, taking the add-in id from the controlled
    /// application.
    /// </summary>
    public TopoByEdgeUpdater(UIControlledApplication uiControlledApp)
    {
        _UpdaterId = new UpdaterId(uiControlledApp.ActiveAddInId, guid);

        elementFilter = typeof(TopoByEdgeUpdaterXData).GetExtensibleStorageFilter();
        Register();
    }

    /// <summary>
    /// Registers once per UpdaterId; the trigger fires on any change to any element that passes the
    /// storage filter, in every document.
    /// </summary>
    internal void Register()
    {
        if (!UpdaterRegistry.IsUpdaterRegistered(_UpdaterId))
        {
            UpdaterRegistry.RegisterUpdater(this);
            UpdaterRegistry.AddTrigger(_UpdaterId, elementFilter, Element.GetChangeTypeAny());
        }
    }

    /// <summary>
    /// Adds a geometry-change trigger for specific elements in one document; an empty list returns
    /// before reaching the registry.
    /// </summary>
    internal void AddTriggerForUpdater(Document doc, List<ElementId> idsToWatch)
    {
        if (idsToWatch.Count == 0)
        {
            return;
        }
        UpdaterRegistry.AddTrigger(_UpdaterId, doc, idsToWatch, Element.GetChangeTypeGeometry());
    }

    /// <summary>
    /// Adds a geometry-change trigger in one document for the same storage filter used at
    /// registration.
    /// </summary>
    internal void AddTriggerForUpdater(Document doc)
    {
        UpdaterRegistry.AddTrigger(_UpdaterId, doc, elementFilter, Element.GetChangeTypeGeometry());
    }

    public void Execute(UpdaterData data)
    {
        var doc = data.GetDocument();
        // Only modified ids are read; an element is kept only if it passes the filter and its data
        // deserialises to a non-null model.
        var elem_datas = data.GetModifiedElementIds()
            .Select(id => doc.GetElement(id))
            .Where(e => (this.elementFilter.PassesFilter(e)))
            .Select(elem =>
            {
                var model = elem.GetXData<TopoByEdgeUpdaterXData>(TopoByEdgeUpdaterXData.GetJsonSetting());
                return (elem, model);
            })
            .Where(x => x.model != null)
            .ToList();

        if (elem_datas.Count == 0)
        {
            return;
        }
        // Topography unique ids referenced by any collected element, each handled once even when
        // several elements point at the same surface.
        var topoIds = elem_datas
            .SelectMany(x => x.model.Topo_Settings.Keys)
            .Distinct()
            .ToList();

        // The topography edits and the data write run inside the delegate handed to
        // ExternalEventUtility.Run, using the doc and elem_datas captured here.
        ExternalEventUtility.Run(() =>
        {
            foreach (var topoId in topoIds)
            {
                try
                {
                    var topo = doc.GetElement(topoId) as TopographySurface;
                    // A topography that no longer resolves has its key removed from every
                    // element's data, so UpdateXData writes the data without it.
                    if (topo == null)
                    {
                        foreach (var elem_data in elem_datas)
                        {
                            elem_data.model.Topo_Settings.Remove(topoId);
                        }
                    }

                    // Each element's inner map for this topography (stable reference to stored
                    // curve and items); elements without an entry contribute nothing.
                    var settings = elem_datas
                        .Select(x =>
                        {
                            if (!x.model.Topo_Settings.ContainsKey(topoId)) { return null; }
                            return x.model.Topo_Settings[topoId];
                        })
                        .Where(x => x != null)
                        .ToList();

                    List<XYZ> removePoints = new List<XYZ>();
                    // Removal must run before AddPointsToTopo: CheckAndRemovePoints locates points
                    // from the stored curve and then replaces it with the current edge, which
                    // AddPointsToTopo evaluates next.
                    foreach (var setting in settings)
                    {
                        var removepointsresult = CheckAndRemovePoints(topo, setting);
                        if (removepointsresult.Count > 0)
                        {
                            removePoints.AddRange(removepointsresult);
                        }
                    }
                    removePoints = removePoints.Distinct(this.XYZEqualOnPlan).ToList();

                    List<XYZ> newPoints = new List<XYZ>();
                    foreach (var setting in settings)
                    {
                        var newpoints = AddPointsToTopo(topo, setting);
                        if (newpoints.Count > 0)
                        {
                            newPoints.AddRange(newpoints);
                        }
                    }
                    newPoints = newPoints.Distinct(this.XYZEqualOnPlan).ToList();

                    List<(XYZ, XYZ)> moveList = new List<(XYZ, XYZ)>();
                    // Pairs each removed point with a new point equal under XYZEqualOnPlan; a pair
                    // not also almost equal in 3D becomes a move, an identical pair is dropped.
                    // For example removed (1,1,5) and new (1,1,7) become a move, while removed
                    // (2,2,0) and new (2,2,0) cause no edit. Both loops run backwards so RemoveAt
                    // leaves unvisited indices intact, and break stops one removed point from
                    // matching twice.
                    for (int k = removePoints.Count - 1; k >= 0; k--)
                    {
                        for (int i = newPoints.Count - 1; i >= 0; i--)
                        {
                            if (this.XYZEqualOnPlan.Equals(removePoints[k], newPoints[i]))
                            {
                                if (!removePoints[k].IsAlmostEqualTo(newPoints[i]))
                                {
                                    moveList.Add((removePoints[k], newPoints[i]));
                                }
                                removePoints.RemoveAt(k);
                                newPoints.RemoveAt(i);
                                break;
                            }
                        }
                    }

                    // Point edits on a topography surface are made inside a TopographyEditScope
                    // started on it; the changes go through an inner transaction, and the scope is
                    // committed with a FailurePreproccessor built from null.
                    using (TopographyEditScope editScope = new(doc, "Edit points"))
                    {
                        editScope.Start(topo.Id);
                        using (Transaction _ = new Transaction(doc, "doc"))
                        {
                            _.Start();
                            // Deletes run before moves and adds, so unmatched old points are gone
                            // before new ones are placed.
                            if (removePoints.Count > 0)
                            {
                                topo.DeletePoints(removePoints);
                            }
                            foreach (var (old, @new) in moveList)
                            {
                                topo.MovePoint(old, @new);
                            }
                            if (newPoints.Count > 0)
                            {
                                topo.AddPoints(newPoints);
                            }
                            _.Commit();
                        }

                        editScope.Commit(new FailurePreproccessor(null));
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one topography is logged at Debug level and the loop moves on
                    // to the next one.
                    Log.Logger.Debug(ex, ex.Message);
                }
            }

            // The XData write modifies elements that pass the trigger filter, so the updater is
            // disabled while it runs to keep it from triggering itself; finally re-enables it even
            // if the write throws.
            UpdaterRegistry.DisableUpdater(_UpdaterId);
            try
            {
                using (var _ = new Transaction(doc, "Update"))
                {
                    _.Start();

                    // Writes the data of every collected element, including references pruned by
                    // CheckAndRemovePoints and keys dropped for missing topographies.
                    UpdateXData(elem_datas);

                    _.Commit();
                }
            }
            finally
            {
                UpdaterRegistry.EnableUpdater(_UpdaterId);
            }
        });
    }

    /// <summary>
    /// Drops topography entries whose reference map has become empty, then deletes the element's
    /// XData if nothing remains or stores the pruned model otherwise.
    /// </summary>
    private void UpdateXData(List<(Element elem, TopoByEdgeUpdaterXData model)> elem_datas)
    {
        foreach (var elem_data in elem_datas)
        {
            // Keys are copied with ToList so entries can be removed while iterating.
            elem_data.model.Topo_Settings.Keys.ToList().ForEach((id) =>
            {
                if (elem_data.model.Topo_Settings[id].Count == 0) { elem_data.model.Topo_Settings.Remove(id); }
            });
            if (elem_data.model.Topo_Settings.Count == 0)
            {
                elem_data.elem.DeleteXData<TopoByEdgeUpdaterXData>();
            }
            else
            {
                elem_data.elem.SetXData(elem_data.model, TopoByEdgeUpdaterXData.GetJsonSetting());
            }
        }
    }

    /// <summary>
    /// Builds target points from the curve stored under each reference, which CheckAndRemovePoints
    /// has already replaced with the current edge. A point item evaluates the curve at its
    /// normalized parameter and raises Z by its offset, e.g. parameter 0.5 with offset 2 gives the
    /// midpoint lifted by 2; a curve item delegates to PointFromCurveService.
    /// </summary>
    private List<XYZ> AddPointsToTopo(
        TopographySurface topo,
        Dictionary<string, MyPair<Curve, List<TopoUpdaterSettingItem>>> settingsList)
    {
        List<XYZ> newPoints = new List<XYZ>();
        foreach (var setting in settingsList.Values)
        {
            foreach (var item in setting.Value)
            {
                if (item.PointSetting != null)
                {
                    var pointAdd = setting.Key.Evaluate(item.PointSetting.Parameter, true);
                    pointAdd = pointAdd.ChangeElevation(pointAdd.Z + item.PointSetting.Offset);
                    newPoints.Add(pointAdd);
                }
                else if (item.CurveSetting != null)
                {
                    var pointsFromCurve = PointFromCurveService.GetPoints(setting.Key, item.CurveSetting);
                    // A null result makes the lifted comparison false, so nothing is added; an
                    // empty list adds nothing either.
                    if (pointsFromCurve?.Count >= 0)
                    {
                        newPoints.AddRange(pointsFromCurve);
                    }
                }
            }
        }
        return newPoints;
    }

    /// <summary>
    /// For each stored reference, resolves the current geometry from its stable representation,
    /// collects topography points laid out from the previous curve, then stores the current curve
    /// in the pair. References that fail to parse, resolve to neither an Edge nor a Curve, or have
    /// no stored curve are removed from the map.
    /// </summary>
    private List<XYZ> CheckAndRemovePoints(
        TopographySurface topo,
        Dictionary<string, MyPair<Curve, List<TopoUpdaterSettingItem>>> settingsList)
    {
        List<XYZ> removedPoints = new List<XYZ>();
        var doc = topo.Document;
        // ToList copies the keys so entries can be removed inside the loop.
        foreach (var stableRef in settingsList.Keys.ToList())
        {
            Curve currentEdge = null;
            try
            {
                var geo = Reference.ParseFromStableRepresentation(doc, stableRef).GetGeometryObject(doc);

                if (geo is Edge edge)
                {
                    currentEdge = edge.AsCurve();
                }
                else if (geo is Curve c)
                {
                    currentEdge = c;
                }
            }
            catch (Exception)
            {
            }

            var settingInfo = settingsList[stableRef];
            var existingEdge = settingInfo.Key;

            if (currentEdge == null || existingEdge == null)
            {
                settingsList.Remove(stableRef);
                continue;
            }
            foreach (var setting in settingInfo.Value)
            {
                if (setting.PointSetting != null)
                {
                    // Searches a 0.06-wide square around the old point with the Z range opened to
                    // the full double range, so points at any elevation are found, then keeps
                    // those equal to it under XYZEqualOnPlan.
                    var existingPoint = existingEdge.Evaluate(setting.PointSetting.Parameter, true);
                    var pointoffset = new XYZ(0.03, 0.03, 0);
                    var outline = new Outline(existingPoint - pointoffset, existingPoint + pointoffset);

                    outline.MinimumPoint = outline.MinimumPoint.ChangeElevation(double.MinValue);
                    outline.MaximumPoint = outline.MaximumPoint.ChangeElevation(double.MaxValue);

                    var removepoints = topo.FindPoints(outline)
                                           .Where(x => this.XYZEqualOnPlan.Equals(x, existingPoint))
                                           .ToList();
                    if (removepoints.Count > 0)
                    {
                        removedPoints.AddRange(removepoints);
                    }
                }
                else if (setting.CurveSetting != null)
                {
                    // A point counts as laid out from the curve when, flattened to elevation 0, it
                    // lies within 0.01 of the nearest projected curve; the bounding box of the
                    // projection narrows the FindPoints search first.
                    var exisitingCurves = CurveProjection.ProjectToPlan(existingEdge, 0, 0.04, false);
                    var outline = GeometryUtil.GetBoundingBox(exisitingCurves).ToOutline(1);
                    outline.MinimumPoint = outline.MinimumPoint.ChangeElevation(double.MinValue);
                    outline.MaximumPoint = outline.MaximumPoint.ChangeElevation(double.MaxValue);
                    var removepoints = topo.FindPoints(outline)
                                           .Where(x =>
                                           {
                                               var flatPoint = x.ChangeElevation(0);
                                               return exisitingCurves.Min(crv => crv.Distance(flatPoint)) < 0.01;
                                           })
                                           .ToList();
                    if (removepoints.Count > 0)
                    {
                        removedPoints.AddRange(removepoints);
                    }
                }
            }
            // Stored only after the old curve has been used above, so AddPointsToTopo and the
            // written data see the current geometry.
            settingInfo.Key = currentEdge;
        }
        return removedPoints;
    }

    public ChangePriority GetChangePriority()
    {
        // Places this updater in Revit's floors, roofs and structural walls execution group.
        return ChangePriority.FloorsRoofsStructuralWalls;
    }

    public UpdaterId GetUpdaterId()
    {
        return _UpdaterId;
    }

    public string GetUpdaterName()
    {
        return nameof(TopoByEdgeUpdater);
    }

    public string GetAdditionalInformation()
    {
        return "Update the topo linked to the element";
    }

    public void Dispose()
    {
        // Unregisters by id, after which a new instance's Register can register again.
        UpdaterRegistry.UnregisterUpdater(_UpdaterId);
    }
}
