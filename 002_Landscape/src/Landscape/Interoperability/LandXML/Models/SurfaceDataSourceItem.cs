/*
 * One selectable source in a LandXML file, either a surface or a point group, with
 * change-notifying properties generated from the private fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace Landscape.Interoperability.LandXML.Models
{
    internal partial class SurfaceDataSourceItem : ObservableObject
    {
        /// <summary>
        /// The generated IsSelected property carries JsonIgnore, so selection state is left out of
        /// serialized settings while Name and IsSurfaceData are kept.
        /// </summary>
        [ObservableProperty]
        [property: JsonIgnore]
        private bool _IsSelected;
        [ObservableProperty]
        private string _Name;
        [ObservableProperty]
        private bool _IsSurfaceData;
        /// <summary>
        /// Groups items in lists: "Surfaces" when IsSurfaceData is true, otherwise "Point Groups".
        /// It is not serialized.
        /// </summary>
        [JsonIgnore]
        public string GroupingName
        {
            get
            {
                if(IsSurfaceData)
                    return "Surfaces";
                else return "Point Groups";
            }
        }
    }
}
