/*
 * Carries out the planting window's actions against the active document. Each DO_ method reads the
 * mix, settings and host references from CreatePlantViewModel, asks the user to pick, and calls
 * CreatePlantingServices. Picks are not wrapped in a try, so a cancelled pick leaves the method
 * with Revit's cancel exception for the caller to handle. The prompt passed in is shown around the
 * planting pick in DO_UpdatePlanting and hidden again by Dispose.
 */
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI.Selection;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Plant.Model;
using Landscape.Plant.Settings;
using Landscape.Plant.UI;

namespace Landscape.Plant.Service
{
    /// <summary>
    /// The picks of the planting window's actions; each change runs in its own transaction.
    /// </summary>
    internal class CreatePlantingUIServices : IDisposable
    {
        private readonly UIDocument uidoc;
        private readonly RvtPrompt prompt;
        /// <summary>
        /// A single CreatePlantingServices instance serves every action of this object.
        /// </summary>
        private readonly CreatePlantingServices service = new();
        /// <summary>
        /// Read through uidoc on each use, so it always matches the UI document given to the
        /// constructor.
        /// </summary>
        private Document doc => uidoc.Document;

        public CreatePlantingUIServices(UIDocument uidoc, RvtPrompt prompt)
        {
            this.uidoc = uidoc;
            this.prompt = prompt;
        }

        /// <summary>
        /// The picked planting's type goes to the active item of the mix.
        /// </summary>
        public void DO_SelectPlantInstance(CreatePlantViewModel vm)
        {
            // The filter admits only planting family instances, which the cast after it relies on.
            // The view model enables this action only while an item is active, so ActivePlantItem
            // is expected to be set.
            var reference = uidoc.Selection.PickObject(ObjectType.Element, new CustomSelectionFilter(IsPlanting), vm.GetPrompt());
            vm.ActivePlantItem.FamilySymbol = (doc.GetElement(reference) as FamilyInstance).Symbol;
        }

        public void DO_SelectHostElements(CreatePlantViewModel vm)
        {
            // Topography surfaces, floors, roofs, ceilings, stairs and toposolids qualify as
            // hosts.
            var references = new ExtendedSelection(uidoc).PickObjects(vm.GetPrompt(),
                e => e is TopographySurface || e is Floor || e is RoofBase || e is Ceiling || e is Stairs || (e.Category != null && e.Category.Id.IsEquals(BuiltInCategory.OST_Toposolid)), doc, true);
            // Each host is stored as UniqueIds, plus the link instance's UniqueId when it sits in
            // a link. GetProjectedPoints uses these to resolve the host again later.
            vm.HostReferences = references.Select(r => new SimpleReference
            {
                ElementUniqueId = doc.GetElementAndLinkInstance(r, out var link).UniqueId,
                LinkInstanceUniqueId = link?.UniqueId,
            }).ToList();
        }

        /// <summary>
        /// One plant per picked point, its type drawn by the shares of the mix, until the pick is
        /// cancelled.
        /// </summary>
        public void DO_PlacePlantByPoint(CreatePlantViewModel vm)
        {
            // Only items whose type still exists count; GetMix has already checked that at least
            // one does.
            var items = GetMix(vm).GetPlantItems().Where(x => x.FamilySymbol?.IsValidObject == true).ToList();
            var random = new Random();
            // The loop has no exit of its own: it ends when PickPoint throws on ESC, for example
            // when the window sends ESC.
            while (true)
            {
                var point = uidoc.Selection.PickPoint(vm.GetPrompt());
                // Weighted draw: with shares 60 and 40 and NextDouble 0.7, share is 70; 70-60=10
                // is not below zero, 10-40=-30 is, so the second type is placed.
                var share = random.NextDouble() * items.Sum(x => x.Percentage);
                var symbol = (items.FirstOrDefault(x => (share -= x.Percentage) < 0) ?? items.Last()).FamilySymbol;
                // Each plant gets its own transaction, so plants placed before the pick is
                // cancelled are kept.
                doc.RunInTransaction("Place plant", () => service.CreatePlantingByPoint(symbol, point, vm.HostReferences, null, null));
            }
        }

        public void DO_PlacePlantByPath(CreatePlantViewModel vm)
        {
            var mix = GetMix(vm);
            // The mix is checked before the pick, so an unusable mix fails before the user has to
            // click anything.
            var outline = PickOutline(vm);
            doc.RunInTransaction("Place plants on path", () => service.CreatePlantingByPath(mix, outline, vm.LinearSettings, vm.HostReferences, null, null, null));
        }

        /// <summary>
        /// With pRotation, two more points give the direction of the rows.
        /// </summary>
        public void DO_PlacePlantByArea(CreatePlantViewModel vm, bool pRotation = false)
        {
            var mix = GetMix(vm);
            var outline = PickOutline(vm);
            // Without rotation both points are set to null, so directions from an earlier rotated
            // placement do not carry over.
            vm.AreaSettings.DirectionStart = pRotation ? uidoc.Selection.PickPoint("Pick the start of the row direction") : null;
            vm.AreaSettings.DirectionEnd = pRotation ? uidoc.Selection.PickPoint("Pick the end of the row direction") : null;
            doc.RunInTransaction("Place plants on area", () => service.CreatePlantingByArea(mix, outline, vm.AreaSettings, vm.HostReferences, null, null, null));
        }

        /// <summary>
        /// Regenerates the plantings of the sessions of the selected (or picked) plantings from their
        /// stored data: path and area plantings from their outline and mix, point plantings in place.
        /// </summary>
        public void DO_UpdatePlanting()
        {
            // Every family instance with planting data is collected; the whole list is needed to
            // find all members of a session.
            var plantings = doc.OfType<FamilyInstance>().Select(x => (instance: x, data: x.GetXData<CreatePlantingXData>())).Where(x => x.data != null).ToList();
            if (plantings.Count == 0)
                throw new Exception("There is no planting created by the Create Plantings command.");
            // Selected elements that are not such plantings are ignored.
            var selected = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).Where(e => plantings.Any(x => x.instance.Id == e.Id)).ToList();
            if (selected.Count == 0)
            {
                prompt.Show("Select plantings to update");
                selected = uidoc.Selection.PickObjects(ObjectType.Element, new CustomSelectionFilter(e => plantings.Any(x => x.instance.Id == e.Id)), "Select plantings to update").Select(r => doc.GetElement(r)).ToList();
                prompt.Hide();
            }
            // Selecting one planting updates its whole session, since every instance sharing the
            // SessionGuid is regenerated.
            var sessions = plantings.Where(x => selected.Any(e => e.Id == x.instance.Id)).Select(x => x.data.SessionGuid).ToList();
            var settings = PlantInfoSettings.Read(doc, new UnitConverter(uidoc.Application));

            // All chosen sessions are regenerated inside one transaction.
            doc.RunInTransaction("Update plantings", () =>
            {
                foreach (var group in plantings.Where(x => sessions.Contains(x.data.SessionGuid)).GroupBy(x => x.data.SessionGuid))
                {
                    var data = group.First().data;
                    var existing = group.Select(x => x.instance).ToList();
                    // A session whose outline was not stored, or can no longer be found, is
                    // treated as point plantings.
                    var outline = data.OutlineElementUniqueId == null ? null : doc.GetElement(data.OutlineElementUniqueId);
                    if (outline == null)
                    {
                        existing.ForEach(x => service.CreatePlantingByPoint(x.Symbol, x.GetTotalTransform().Origin, data.HostReferences, null, x));
                        continue;
                    }
                    // The mix is looked up by its stored Guid in the current settings, so edits to
                    // the mix show in the update. A deleted mix raises an exception naming the
                    // session.
                    var mix = settings.AllMixes.FirstOrDefault(x => x.Guid == data.MixGuid) ?? throw new Exception($"Can not find the plant mix '{data.Name}'.");
                    // Stored LinearSettings mark a path session; otherwise the session is treated
                    // as an area planting.
                    if (data.LinearSettings != null)
                        service.CreatePlantingByPath(mix, outline, data.LinearSettings, data.HostReferences, null, existing, group.Key);
                    else
                        service.CreatePlantingByArea(mix, outline, data.AreaSettings, data.HostReferences, null, existing, group.Key);
                }
            });
        }

        private static bool IsPlanting(Element e) => e is FamilyInstance && e.Category != null && e.Category.Id.IsEquals(BuiltInCategory.OST_Planting);

        private static MixableObject GetMix(CreatePlantViewModel vm)
        {
            // Each placement action goes through this check, so none starts without at least one
            // usable planting type.
            if (vm.SelectedMix?.GetPlantItems()?.Any(x => x.FamilySymbol?.IsValidObject == true) != true)
                throw new Exception("Choose a plant mix with at least one planting type.");
            if (!vm.SelectedMix.ValidatePlant())
                throw new Exception("Check the spacing of the plant mix.");
            return vm.SelectedMix;
        }

        /// <summary>
        /// Curves, floors, filled regions, rooms, topography surfaces and toposolids are accepted
        /// as path or area outlines.
        /// </summary>
        private Element PickOutline(CreatePlantViewModel vm)
            => doc.GetElement(uidoc.Selection.PickObject(ObjectType.Element, new CustomSelectionFilter(e =>
                e is CurveElement || e is Floor || e is FilledRegion || e is Room || e is TopographySurface || e is Toposolid), vm.GetPrompt()));

        /// <summary>
        /// Hides the prompt in case an action ended with an exception while it was shown.
        /// </summary>
        public void Dispose() => prompt?.Hide();
    }
}
