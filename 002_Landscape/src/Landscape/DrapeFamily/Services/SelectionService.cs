/*
 * Gathers the elements the drape commands work on: instances to drape, host elements to drape
 * onto, and instances that are already draped. The instance picker uses the current selection when
 * it contains valid instances, and prompts only when it does not. Host picking runs in a loop:
 * each pick adds or removes an element in a list and in a transient highlight, and the loop ends
 * when the user cancels. Draped instances are recognised by an extensible storage filter for the
 * DrapeFamilyXData schema, created on first use. A cancelled pick returns null from the instance
 * pickers but the list built so far from the host picker. Other exceptions are rethrown.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;
using ZENBERA.Revit;
using ZENBERA.Revit.TransientGraphics;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.DrapeFamily.Models;
using Shared_Revit;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.DrapeFamily.Services
{
    internal class SelectionService
    {
        private const string selectFamilyInstanceMessage = "Select family instances to drape";
        private const string selectHostElementsMessage = "Select host elements to drape onto (linked elements are supported) (ESC to finish)";

        private static ExtensibleStorageFilter _drapedInstanceFilter;
        /// <summary>
        /// Built on first access and cached in a static field, so every call in the process shares
        /// one filter.
        /// </summary>
        private static ExtensibleStorageFilter drapedInstanceFilter => 
            _drapedInstanceFilter ??= SimpleXDataExtension.GetExtensibleStorageFilter(typeof(DrapeFamilyXData));

        /// <summary>
        /// Select family instances from current selection or selection by user
        /// </summary>
        /// <param name="uidoc"></param>
        /// <returns></returns>
        public static IList<FamilyInstance> SelectFamilyInstances(UIDocument uidoc)
        {
            // Invalid preselected elements are dropped silently. If at least one valid instance
            // remains, no prompt is shown.
            var familyInstances = uidoc.Selection
                .GetElementIds()
                .Select(uidoc.Document.GetElement)
                .OfType<FamilyInstance>()
                .Where(IsValidFamilyInstance)
                .ToArray();

            if (familyInstances.Length > 0) 
            {
                return familyInstances;
            }

            using (new RvtPrompt(selectFamilyInstanceMessage, true))
            {
                try
                {
                    // The pick filter uses the same validity test, so only valid instances can be
                    // picked.
                    familyInstances = uidoc.Selection
                        .PickObjects(
                            ObjectType.Element,
                            new CustomSelectionFilter(
                                e => e is FamilyInstance fi && IsValidFamilyInstance(fi)),
                            selectFamilyInstanceMessage)
                        .Select(uidoc.Document.GetElement)
                        .OfType<FamilyInstance>()
                        .ToArray();

                    return familyInstances;
                }
                catch (OperationCanceledException)
                {
                    // Null tells the caller the user cancelled, which is different from an empty
                    // result.
                    return null;
                }
                catch
                {
                    throw;
                }
            }
        }

        private static bool IsValidFamilyInstance(FamilyInstance fi) 
        {
            // Pinned instances and instances not placed by a single point are rejected.
            if (fi.Pinned || fi.Location is not LocationPoint) // ここで表示するのは貼付方法は違うが、置換するとき再配置できませんので
            {
                return false;
            }

            if (!fi.Parameters.Cast<Parameter>().Any(x => x.Id.IsEquals((BuiltInParameter)(-1001364)))) // No Host
            {
                return false;
            }

            // Only level-based, level-based hosted, work-plane-based and curve-based families are
            // accepted.
            var placeMentType = (fi.Document.GetElement(fi.GetTypeId()) as FamilySymbol).Family.FamilyPlacementType;
            return placeMentType == FamilyPlacementType.OneLevelBasedHosted
                || placeMentType == FamilyPlacementType.OneLevelBased
                || placeMentType == FamilyPlacementType.WorkPlaneBased
                || placeMentType == FamilyPlacementType.CurveBased;
        }

        /// <summary>
        /// Select host elements by user
        /// </summary>
        /// <param name="uidoc"></param>
        /// <returns></returns>
        public static IList<(Element element, RevitLinkInstance revitLinkInstance)> SelectHostElements(UIDocument uidoc)
        {
            // Each entry pairs an element with its link instance. The link is null for elements in
            // the current document.
            var hostElements = new List<(Element element, RevitLinkInstance revitLinkInstance)>();
            using (var activeViewTracker = new ActiveUIViewTracker(uidoc.Application))
            using (var transientGraphicsManager = new TransientGraphicsManager(uidoc.Application, activeViewTracker))
            using (new RvtPrompt(selectHostElementsMessage, true))
            {
                // The loop ends only through an exception. Cancelling returns everything collected
                // so far, even an empty list.
                while (true)
                {
                    try
                    {
                        var hostElementReference = uidoc.Selection
                            .PickObject(
                                ObjectType.PointOnElement,
                                new CustomSelectionFilter(e => IsValidHost(e)),
                                selectHostElementsMessage);

                        var hostElement = uidoc.Document.GetElementAndLinkInstance(hostElementReference, out var hostRevitLinkInstance);
                        // Picking an element already in the list removes it, so picking the same
                        // floor twice leaves it unselected. A match needs equal element ids and
                        // the same link, or no link on both sides, because ids are not unique
                        // across linked documents.
                        var indexOfElementToRemove = hostElements.FindIndex(x => hostElement.Id.IsEquals(x.element.Id) && (hostRevitLinkInstance != null ? hostRevitLinkInstance.Id.IsEquals(x.revitLinkInstance?.Id) : x.revitLinkInstance == null)); // Remove 取消したい時に
                        // The key joins the link id and the element id, for example "678-12345",
                        // or "-12345" when there is no link. Adding and removing a highlight use
                        // the same key, so they pair up.
                        var elementId = $"{hostRevitLinkInstance?.Id}-{hostElement.Id}";

                        if (indexOfElementToRemove >= 0)
                        {
                            hostElements.RemoveAt(indexOfElementToRemove);
                            transientGraphicsManager.Remove(elementId);
                        }
                        else
                        {
                            hostElements.Add((hostElement, hostRevitLinkInstance));
                            // Passes the link's total transform with the element, or null for
                            // elements in the current document.
                            transientGraphicsManager.Add(hostElement, null, hostRevitLinkInstance?.GetTotalTransform(), elementId);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return hostElements;
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
        }

        private static bool IsValidHost(Element element)
        {
            // Tests the element's class, not its category, so the category list in Constants plays
            // no part in this check.
            return element is Wall
                || element is RoofBase
                || element is Autodesk.Revit.DB.Architecture.Stairs // ramp(Autodesk.Revit.DB.Architecture.Stairs.isinstance)は踏面なので、基本的にはないはず
                || element is CeilingAndFloor
                || element is Autodesk.Revit.DB.Architecture.TopographySurface
                || element is Toposolid;
        }

        /// <summary>
        /// Extract draped family instance from current selection
        /// </summary>
        /// <param name="uidoc"></param>
        /// <returns></returns>
        public static IList<FamilyInstance> GetPreselectedDrapedFamilyInstances(UIDocument uidoc)
        {
            // Unlike SelectFamilyInstances, this never prompts. It can return an empty array when
            // nothing preselected carries the schema.
            var familyInstances = uidoc.Selection
                .GetElementIds()
                .Select(uidoc.Document.GetElement)
                .Where(x => drapedInstanceFilter.PassesFilter(x))
                .OfType<FamilyInstance>()
                .ToArray();

            return familyInstances;
        }

        /// <summary>
        /// Select draped family intances by user
        /// </summary>
        /// <param name="uidoc"></param>
        /// <returns></returns>
        public static IList<FamilyInstance> GetDrapedFamilyInstances(UIDocument uidoc)
        {
            var selectDrapeFamilyPrompt = "Selecte draped family instances to update";
            using (new RvtPrompt(selectDrapeFamilyPrompt, true))
            {
                try
                {
                    var familyInstances = uidoc.Selection
                        .PickObjects(
                            ObjectType.Element,
                            new CustomSelectionFilter(
                                e => e is FamilyInstance && drapedInstanceFilter.PassesFilter(e)),
                            selectDrapeFamilyPrompt)
                        .Select(uidoc.Document.GetElement)
                        .OfType<FamilyInstance>()
                        .ToArray();
                    return familyInstances;
                }
                catch (OperationCanceledException)
                {
                    // Null signals a cancelled pick, just as in SelectFamilyInstances.
                    return null;
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Collect all draped family intances in project
        /// </summary>
        /// <param name="uidoc"></param>
        /// <returns></returns>
        public static IList<FamilyInstance> GetAllDrapedFamilyInstances(UIDocument uidoc)
        {
            try
            {
                // Searches the whole document, not just the active view. The schema filter runs
                // inside the collector, before the instances are typed.
                var familyInstances = new FilteredElementCollector(uidoc.Document)
                    .WhereElementIsNotElementType()
                    .OfClass(typeof(FamilyInstance))
                    .WherePasses(drapedInstanceFilter)
                    .OfType<FamilyInstance>()
                    .ToArray();
                return familyInstances;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch
            {
                throw;
            }
        }
    }
}
