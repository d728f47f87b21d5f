/*
 * Two Revit external commands reshape slab-like elements (toposolids, floors and footprint roofs)
 * so they follow the surface of a base element. The create command takes the base from the current
 * selection or an interactive pick, which may be in a linked model. It then shows a settings
 * dialog, lets the user pick slabs, and hands everything to DrapeSlabService inside one
 * transaction group. The update command reads the data stored on each chosen slab to find its base
 * element and saved settings, groups slabs by base, and re-runs the same service slab by slab.
 * Both limit the base mesh to the slabs' bounding boxes before draping and report through a
 * progress window.
 */
using Landscape.BQPM;
using Landscape.Common;
using Landscape.Common.Services;
using Landscape.Common.Triangulation;
using Landscape.Common.Views;
using Landscape.FloorByTopo.Services;
using Landscape.FloorByTopo.UI;
using DA.Common.SavedSettings;
using DA.WPF;
using ExtensibleStorageExtension.SimpleXData;
using Shared_Revit;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
namespace Landscape.FloorByTopo
{
    /// <summary>
    /// Manual transaction mode lets the command open its own TransactionGroup, so all draping edits
    /// land as one undo step.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdDrapeFloorCreate : IExternalCommand
    {


        /// <summary>
        /// Resolves the base element first, then the dialog, then the slab pick, then the draping.
        /// Cancelling at any stage returns Cancelled before the transaction group starts, so
        /// nothing is modified.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AppInfo.CheckVersion(commandData.Application))
            {
                return Result.Cancelled;
            }
            var uiDoc = commandData.Application.ActiveUIDocument;
            var uiApp = commandData.Application;
            var app = uiApp.Application;
            var doc = uiDoc.Document;

            using (new DLLLocator())
            {
                var guidid = Support.GenerateRandomString(8);

                if ((Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(guidid)).IndexOf(guidid) != 1))
                {
                }

                try
                {
                    // Limits the interactive base pick to element kinds that carry a triangulated
                    // surface.
                    Predicate<Element> triangulatedElemFilter = (Element e) => e is Toposolid || e is TopographySurface || e is Floor || e is FootPrintRoof;

                    IBaseElement? baseElement = null;
                    List<ISlabShapeElement>? slabElements = null;
                    try
                    {
                        var selectedElements = uiDoc.Selection.GetElementIds().Select(doc.GetElement).ToArray();
                        Element? baseElem = null;
                        RevitLinkInstance? baseElemLinkInstance = null;
                        // Pre-selected elements are tried in priority order: a toposolid wins over
                        // a toposurface, which wins over a floor or roof. For example, a selection
                        // holding a floor and a toposolid uses the toposolid. Elements found this
                        // way come from the host document, so the link instance stays null.
                        var elem = selectedElements.FirstOrDefault(x => x is Toposolid) ??
                                   selectedElements.FirstOrDefault(x => x is TopographySurface) ??
                                   selectedElements.FirstOrDefault(x => x is Floor || x is FootPrintRoof);
                        baseElem = elem;

                        if (baseElem == null)
                        {
                            using var rvtPrompt = new RvtPrompt();

                            var selectPrompt = "Select a base element (Toposolid/Toposurface/Floor/Roof) to reference elevation (linked element is supported)";
                            rvtPrompt.Show(selectPrompt);
                            var selection = new ExtendedSelection(uiDoc);
                            // The pick can land on an element inside a linked model. In that case
                            // GetElementAndLinkInstance also returns the RevitLinkInstance, which
                            // the factory needs to place the linked geometry.
                            var pickedRef = selection.PickObject(selectPrompt, e => triangulatedElemFilter(e), doc);
                            baseElem = doc.GetElementAndLinkInstance(pickedRef, out baseElemLinkInstance);
                        }

                        baseElement = BaseElementFactory.Create(baseElem, baseElemLinkInstance);
                    }
                    catch
                    {
                        throw;
                    }



                    DrapeSlabToElementWindow drapeSlabWindow = new DrapeSlabToElementWindow();
                    var drapeSlabWindowViewModel = new DrapeSlabToElementWindowVM(commandData);
                    drapeSlabWindow.DataContext = drapeSlabWindowViewModel;
                    drapeSlabWindow.AssignCurrentProcessAsOwner();
                    // The view model receives the base element before the dialog opens, so its
                    // draping options can depend on the base type.
                    drapeSlabWindowViewModel.SetDrapingMethod(baseElement.BaseElement);

                    // ShowDialog returns a nullable bool, so both false and null (window closed)
                    // cancel the command.
                    if (drapeSlabWindow.ShowDialog() != true)
                    {
                        return Result.Cancelled;
                    }

                    // A slab candidate must expose a slab shape editor. It is also rejected when
                    // it is the base element itself, but that check is skipped when the base lives
                    // in a linked document, because the base id then belongs to another document.
                    Predicate<Element> slabElemFilter = (Element e) =>
                    {
                        return (e is Toposolid topo && topo.GetSlabShapeEditor() != null ||
                                     e is Floor floor && floor.GetSlabShapeEditor() != null ||
                                     e is FootPrintRoof roof && roof.GetSlabShapeEditor() != null) && (baseElement?.BaseElement == null || baseElement.BaseElement.Document.IsLinked
                                     || !e.Id.IsEquals(baseElement.BaseElement.Id));
                    };


                    using (var rvtPrompt = new RvtPrompt())
                    {
                        try
                        {
                            var slabRefPrompt = "Select Toposolids/Floors/Roofs to drape to base element";
                            rvtPrompt.Show(slabRefPrompt);
                            // Pressing Escape makes PickObjects throw. The empty catch absorbs it,
                            // leaving slabElements null so the check below returns Cancelled.
                            var rfs = uiDoc.Selection.PickObjects(ObjectType.Element, new CustomSelectionFilter(e => slabElemFilter(e)), slabRefPrompt);
                            slabElements = rfs.Select(doc.GetElement).Select(x => SlabShapeElementFactory.Create(x)).ToList();
                        }
                        catch
                        {
                        }
                    }

                    if (slabElements == null || !slabElements.Any())
                    {
                        //no slab is selected
                        return Result.Cancelled;
                    }

                    // Draping settings are loaded from the saved settings store under this key
                    // rather than passed from the dialog's view model.
                    var settings = new SavedSettingsFile<DrapeSlabToElementSettings>("Site Modeller Pro").Instance;
                    var drapeSlabService = new DrapeSlabService();

                    // Progress budget is 10 for base preparation plus 70 per slab; three slabs
                    // give 10 + 3 × 70 = 220.
                    var maxValue = 10 + slabElements.Count * 70;

                    using var progress = new ProgressInformation(() => new ProgressWindow(), "Drape Slab to Element", maxValue);
                    // Leaving this using block without Assimilate disposes a started group and
                    // rolls back its transactions, so the early Cancelled return below discards
                    // all edits.
                    using var tg = new TransactionGroup(doc, "Drape Slab to Element");
                    tg.Start();

                    try
                    {
                        //pre-calculate elements limit mesh edge
                        baseElement.MeshInfo.LimitMeshEdges(slabElements.Select(s => s.BaseElement.get_BoundingBox(null)).ToArray());

                        drapeSlabService.Execute(slabElements, baseElement, settings, progress);

                    }
                    catch (Exception e)
                    {
                        // A cancel from the progress window ends the command and rolls back. Any
                        // other error is written to the window and fills the bar to maxValue, and
                        // the group is still assimilated so completed changes are kept.
                        if (progress?.IsCancelled == true)
                        {
                            return Result.Cancelled;
                        }
                        progress?.UpdateProgress("\t>> Error: " + e.Message, maxValue);
                    }

                    tg.Assimilate();

                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Raised when the user presses Escape during the base element pick.
                    return Result.Cancelled;
                }
                catch (Exception e)
                {
                    // Unexpected errors are shown with their stack trace and the command reports
                    // Cancelled.
                    MessageBox.Show($"Error: {e.Message}\n{e.StackTrace}", "Drape slab to element", MessageBoxButton.OK, MessageBoxImage.Error);
                    return Result.Cancelled;
                }
                return Result.Succeeded;
            }




        }


    }


    /// <summary>
    /// Re-drapes slabs that were draped earlier, using the base element and settings stored on each
    /// slab.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdDrapeFloorUpdate : IExternalCommand
    {



        /// <summary>
        /// Nothing is modified until the dialog is confirmed and at least one slab is chosen.
        /// Errors on individual slabs are logged to the progress window, and processing moves on.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!AppInfo.CheckVersion(commandData.Application))
            {
                return Result.Cancelled;
            }

            var doc = commandData.Application.ActiveUIDocument.Document;


            using (new DLLLocator())
            {
                var guidid = Support.GenerateRandomString(8);

                if ((Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(guidid)).IndexOf(guidid) != 1))
                {
                }

                var window = new Landscape.FloorByTopo.UI.DrapeSlabToElementUpdateWindow();
                var vm = new Landscape.FloorByTopo.UI.DrapeSlabToElementUpdateWindowVM(commandData);
                window.DataContext = vm;
                window.AssignCurrentProcessAsOwner();
                try
                {
                    if (window.ShowDialog() != true)
                    {
                        return Result.Cancelled;
                    }

                    var selectedSlabs = vm.Slabs;
                    if (selectedSlabs == null || !selectedSlabs.Any())
                    {
                        MessageBox.Show("No slabs selected.", "Update Draped Slab", MessageBoxButton.OK, MessageBoxImage.Information);
                        return Result.Cancelled;
                    }

                    var settings = new SavedSettingsFile<DrapeSlabToElementUpdateSettings>("Site Modeller Pro").Instance;


                    // A temporary maximum of 100 covers the grouping step, because the slab and
                    // base counts are only known once grouping finishes.
                    double maxValue = 100;

                    using var progress = new ProgressInformation(() => new ProgressWindow(), "Update slabs", maxValue, reportProgress: true, cancellable: true);

                    progress?.UpdateProgress("Extract base elements information");
                    // Slabs whose stored data can't be read are dropped here, so the groups may
                    // contain fewer slabs than were selected.
                    var hostElementResult = GroupSlabsByBaseElement(selectedSlabs, progress);

                    // Budget is 10 per base element plus 70 per slab. For example, two bases
                    // holding 3 and 1 slabs give 2 × 10 + 4 × 70 = 300.
                    maxValue = hostElementResult.Count * 10 + hostElementResult.Sum(x => x.Item2.Count) * 70;

                    progress.Maximum = maxValue;
                    using var tg = new TransactionGroup(doc, "Drape Slab to Element");
                    tg.Start();

                    var drapeSlabService = new DrapeSlabService();

                    // Running target for the bar. It starts at whatever progress the grouping step
                    // already reported.
                    var currentProgValue = progress?.CurrentValue ?? 0;


                    foreach (var (baseElement, slabElements) in hostElementResult)
                    {

                        // The group's full share is added up front, so the bar can be set to the
                        // group's end after its slabs finish, even if some of them failed.
                        currentProgValue += 10 + slabElements.Count * 70;
                        try
                        {

                            // Item2 of each pair is the slab Element. The base mesh is limited
                            // once per group, covering all of its slabs.
                            baseElement.MeshInfo.LimitMeshEdges(slabElements.Select(x => x.Item2.get_BoundingBox(null)).ToArray());

                            foreach (var (setting, slab) in slabElements)
                            {
                                try
                                {
                                    progress?.UpdateProgress($"Update elevation for slab [{slab.Id}]");
                                    // Each slab's stored settings are passed through the current
                                    // update settings to get the settings used for this run.
                                    var newSetting = settings.UpdateSettings(setting);
                                    // Each slab goes to the service on its own, so an exception on
                                    // one slab is caught below and the rest of the group still
                                    // runs.
                                    drapeSlabService.Execute(new[] { SlabShapeElementFactory.Create(slab) }, baseElement, newSetting, progress);

                                    progress?.UpdateProgress( $"\tFinish updating elevation for slab [{slab.Id}]");

                                }
                                catch (Exception e)
                                {
                                    // Returning here leaves the transaction group unassimilated,
                                    // so the whole update is rolled back.
                                    if (progress?.IsCancelled == true)
                                    {
                                        return Result.Cancelled;
                                    }
                                    progress?.UpdateProgress("\t>> Error: " + e.Message);
                                }
                            }

                            progress?.SetCurrentProgressValue(currentProgValue);
                        }
                        catch (Exception e)
                        {
                            if (progress?.IsCancelled == true)
                            {
                                return Result.Cancelled;
                            }
                            // Group-level failures, such as limiting the mesh edges, skip the
                            // whole group and advance the bar by its slab count.
                            progress?.UpdateProgress("\t>> Error: " + e.Message, slabElements.Count);
                        }
                    }

                    // Combines every per-slab transaction into a single undo entry.
                    tg.Assimilate();

                    progress?.UpdateProgress("Done");

                    progress?.Finish(true);

                }
                catch (Exception e)
                {
                    MessageBox.Show("Error: " + e.Message, "Update draped slab", MessageBoxButton.OK, MessageBoxImage.Error);
                    return Result.Cancelled;
                }
            }



            return Result.Succeeded;
        }

        /// <summary>
        /// Builds one base element per distinct host/link pair and lists the slabs that share it
        /// with their stored settings. Each base is created only once even when many slabs refer to
        /// it. The list must be non-empty because the first slab's document is used for every
        /// lookup.
        /// </summary>
        private List<(IBaseElement, List<(DrapeSlabToElementSettings, Element)>)> GroupSlabsByBaseElement(List<Element> slabs, ProgressInformation progress)
        {
            var doc = slabs[0].Document;

            var dic = new Dictionary<string, (IBaseElement, List<(DrapeSlabToElementSettings, Element)>)>();

            slabs.ForEach(slab =>
            {
                try
                {
                    var drapeSlabSettings = slab.GetXData<DrapeSlabToElementXData>();
                    if (drapeSlabSettings == null)
                    {
                        throw new Exception($"No data for [{slab.Id}]");
                    }

                    // The key joins the host and link unique ids. A host-document base has an
                    // empty link part, so a base in a link and one in the host never share a key.
                    var xDataKey = drapeSlabSettings.HostUniqueId + "||" + drapeSlabSettings.LinkInsUniqueId;

                    if (dic.Count == 0 || !dic.ContainsKey(xDataKey))
                    {
                        var linkInstance = !string.IsNullOrWhiteSpace(drapeSlabSettings.LinkInsUniqueId) ?
                            doc.GetElement(drapeSlabSettings.LinkInsUniqueId) as RevitLinkInstance :
                            null;
                        if (string.IsNullOrWhiteSpace(drapeSlabSettings.HostUniqueId))
                        {
                            throw new Exception("Unique Id of base element is empty");
                        }
                        // With a link instance, the host unique id is looked up in the linked
                        // document. Without one, it is looked up in the slab's own document.
                        var hostElement = linkInstance == null ? doc.GetElement(drapeSlabSettings.HostUniqueId) : linkInstance.GetLinkDocument().GetElement(drapeSlabSettings.HostUniqueId);
                        if (hostElement == null)
                        {
                            throw new Exception("Can not get base element");
                        }
                        var baseElement = BaseElementFactory.Create(hostElement, linkInstance);
                        // The first slab seen for a key creates the base element. Later slabs with
                        // the same key are appended in the else branch.
                        dic.Add(xDataKey, (baseElement, new List<(DrapeSlabToElementSettings, Element)>() { (drapeSlabSettings.DrapeSettings, slab) }));
                    }
                    else
                    {
                        dic[xDataKey].Item2.Add((drapeSlabSettings.DrapeSettings, slab));
                    }
                }
                catch (Exception ex)
                {
                    // A slab whose data is missing or whose base can't be resolved is logged and
                    // skipped, advancing the progress by 1.
                    Serilog.Log.Logger.Error(ex, $"Fail when reading saved data of drapped element");
                    progress?.UpdateProgress("Fail when reading saved data of drapped element: " + ex.Message, 1);
                }
            });

            return dic.Values.ToList();
        }


    }



}
