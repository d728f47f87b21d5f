using System.Collections.ObjectModel;

namespace Landscape.Plant.Model
{
    /// <summary>
    /// A mix of planting types, each placed by its share.
    /// </summary>
    public class PlantMix : MixableObject
    {
        public PlantMix(UnitConverter unitConverter) : base(unitConverter) { }

        public ObservableCollection<PlantItem> PlantItems { get; set; } = new();

        public override IEnumerable<PlantItem> GetPlantItems() => PlantItems;
    }

    /// <summary>
    /// A single planting type used as a mix; its Guid is the type's UniqueId.
    /// </summary>
    public class PlantFamilySymbol : MixableObject
    {
        public PlantFamilySymbol(UnitConverter unitConverter) : base(unitConverter) { }

        [Newtonsoft.Json.JsonIgnore]
        public FamilySymbol FamilySymbol { get; set; }

        public override IEnumerable<PlantItem> GetPlantItems() => new[] { new PlantItem { FamilySymbol = FamilySymbol, Percentage = 100 } };
    }
}
