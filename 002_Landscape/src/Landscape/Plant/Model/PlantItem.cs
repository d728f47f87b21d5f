using Newtonsoft.Json;

namespace Landscape.Plant.Model
{
    /// <summary>
    /// One planting type of a mix and its share in percent; the type is stored by its UniqueId.
    /// </summary>
    public class PlantItem : BaseViewModel
    {
        private FamilySymbol _FamilySymbol;
        [JsonIgnore]
        public FamilySymbol FamilySymbol
        {
            get => _FamilySymbol;
            set { _FamilySymbol = value; FamilySymbolUniqueId = value?.UniqueId; OnPropertyChanged(); }
        }
        public string FamilySymbolUniqueId { get; set; }
        public double Percentage { get; set; }
    }
}
