using ExtensibleStorageExtension.SimpleXData;
using Landscape.Plant.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Landscape.Plant.Settings
{
    /// <summary>
    /// The project's plant mixes, kept on the document: the mixes made by the user and one
    /// single-type mix per planting type (Guid = the type's UniqueId), with their spacings.
    /// </summary>
    [Schema("180D53FA-F66A-46B0-BA64-4CC213DA807F", "PlantInfoSettings")]
    public class PlantInfoSettings : ISimpleXData
    {
        public List<PlantMix> PlantMixes { get; set; } = new();
        public List<PlantFamilySymbol> PlantFamilySymbols { get; set; } = new();

        [JsonIgnore]
        public IEnumerable<MixableObject> AllMixes => PlantFamilySymbols.Cast<MixableObject>().Concat(PlantMixes);

        /// <summary>
        /// The stored settings with their types found in the document; every planting type of the
        /// project gets its single-type mix, and those of deleted types are dropped.
        /// </summary>
        public static PlantInfoSettings Read(Document doc, UnitConverter unitConverter)
        {
            var json = new JsonSerializerSettings { Converters = { new Creator<PlantMix>(() => new PlantMix(unitConverter)), new Creator<PlantFamilySymbol>(() => new PlantFamilySymbol(unitConverter)) } };
            var result = doc.GetXData<PlantInfoSettings>(json) ?? new PlantInfoSettings();
            foreach (var item in result.PlantMixes.SelectMany(x => x.PlantItems))
                item.FamilySymbol = doc.GetElement(item.FamilySymbolUniqueId) as FamilySymbol;
            result.PlantFamilySymbols = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Planting).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Select(s =>
                {
                    var mix = result.PlantFamilySymbols.FirstOrDefault(x => x.Guid == s.UniqueId) ?? new PlantFamilySymbol(unitConverter) { Guid = s.UniqueId };
                    mix.FamilySymbol = s;
                    mix.Name = $"{s.FamilyName}: {s.Name}";
                    return mix;
                }).ToList();
            return result;
        }

        private class Creator<T>(Func<T> create) : CustomCreationConverter<T>
        {
            public override T Create(Type objectType) => create();
        }
    }
}
