using System.Linq;
using Autodesk.Revit.DB;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Plant.Model;
using Landscape.Plant.Service;
using Landscape.Plant.Settings;
using Xunit;

namespace Landscape.Tests.CurbPathPlant
{
    public class PlantingTests
    {
        private static SimpleReference[] Hosts(Site site) => [new SimpleReference { ElementUniqueId = site.Floor.UniqueId }];

        private static FamilyInstance ByPoint(Site site, XYZ point, SimpleReference[] hosts, FamilyInstance existing = null)
        {
            using var t = new Transaction(site.Doc, "t");
            t.Start();
            var plant = new CreatePlantingServices().CreatePlantingByPoint(site.Oak, point, hosts, null, existing);
            t.Commit();
            return plant;
        }

        /// <summary>
        /// A plant picked over the host floor (top at 2) stands on it and records its type and host; one
        /// picked beside the floor stays at the picked point.
        /// </summary>
        [Fact]
        public void A_plant_placed_by_point_stands_on_its_host()
        {
            var site = new Site(2);

            var plant = ByPoint(site, new XYZ(3, 4, 0), Hosts(site));
            Assert.True(plant.GetTotalTransform().Origin.IsAlmostEqualTo(new XYZ(3, 4, 2), 1e-9));
            var data = plant.GetXData<CreatePlantingXData>();
            Assert.Equal("Oak", data.Name);
            Assert.Equal(site.Floor.UniqueId, data.HostReferences.Single().ElementUniqueId);
            Assert.True(ByPoint(site, new XYZ(20, 20, 0), Hosts(site)).GetTotalTransform().Origin.IsAlmostEqualTo(new XYZ(20, 20, 0), 1e-9));
        }

        /// <summary>
        /// Updating a point planting moves the same instance onto its host and rewrites its data.
        /// </summary>
        [Fact]
        public void Updating_a_point_planting_moves_the_same_instance_onto_the_host()
        {
            var site = new Site(2);
            var plant = ByPoint(site, new XYZ(5, 5, 0), []);

            var updated = ByPoint(site, plant.GetTotalTransform().Origin, Hosts(site), plant);
            Assert.Equal(plant.Id, updated.Id);
            Assert.True(updated.GetTotalTransform().Origin.IsAlmostEqualTo(new XYZ(5, 5, 2), 1e-9));
            Assert.Single(updated.GetXData<CreatePlantingXData>().HostReferences);
        }

        /// <summary>
        /// The mixes kept on the document (as the create command saves them) read back with their types,
        /// shares and spacing, beside one single-type mix at 100 % per planting type.
        /// </summary>
        [Fact]
        public void Saved_mixes_read_back_with_their_types_and_shares()
        {
            var site = new Site();
            var units = new UnitConverter(site.CommandData.Application);
            FamilySymbol pine;
            using (var t = new Transaction(site.Doc, "t")) { t.Start(); pine = site.AddSymbol("Pine"); t.Commit(); }
            var settings = PlantInfoSettings.Read(site.Doc, units);
            var mix = new PlantMix(units) { Guid = "m1", Name = "Hedge", Spacing = 2 };
            mix.PlantItems.Add(new PlantItem { FamilySymbol = site.Oak, Percentage = 60 });
            mix.PlantItems.Add(new PlantItem { FamilySymbol = pine, Percentage = 40 });
            settings.PlantMixes.Add(mix);
            settings.PlantFamilySymbols[1].Spacing = 5;
            using (var t = new Transaction(site.Doc, "t")) { t.Start(); site.Doc.SetXData(settings); t.Commit(); }

            var read = PlantInfoSettings.Read(site.Doc, units);
            var readMix = Assert.Single(read.PlantMixes);
            Assert.Equal(("m1", "Hedge", mix.InternalSpacing), (readMix.Guid, readMix.Name, readMix.InternalSpacing));
            Assert.Equal(new[] { (site.Oak.Id, 60.0), (pine.Id, 40.0) }, readMix.GetPlantItems().Select(x => (x.FamilySymbol.Id, x.Percentage)));
            Assert.Equal(new[] { (site.Oak.Id, 100.0), (pine.Id, 100.0) }, read.PlantFamilySymbols.Select(x => x.GetPlantItems().Single()).Select(x => (x.FamilySymbol.Id, x.Percentage)));
            Assert.Equal(settings.PlantFamilySymbols[1].InternalSpacing, read.AllMixes.Single(x => x.Guid == pine.UniqueId).InternalSpacing);
        }
    }
}
