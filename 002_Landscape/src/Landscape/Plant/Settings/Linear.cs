/*
 * Holds two bindable settings objects for plant placement: one for area placement and one for
 * linear placement. Setters that raise OnPropertyChanged keep bound UI in step, and Json.NET
 * attributes shape how the objects are serialized.
 */
using Autodesk.Revit.DB;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Plant.Model;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;

namespace Landscape.Plant.Settings
{
    public class AreaSettings : BaseViewModel
    {
        private bool _IsTrianglePattern = false;
        public bool IsTrianglePattern
        {
            get => _IsTrianglePattern;
            set
            {
                _IsTrianglePattern = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// The two pattern flags are independent, and nothing here keeps exactly one of them true.
        /// Rectangle starts true and triangle starts false.
        /// </summary>
        private bool _IsRectanglePattern = true;
        public bool IsRectanglePattern
        {
            get => _IsRectanglePattern;
            set
            { _IsRectanglePattern = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// The direction points go through XYZ_JsonConverter and use auto-properties, so changing
        /// them raises no property-change notification.
        /// </summary>
        [JsonConverter(typeof(XYZ_JsonConverter))]
        public XYZ DirectionStart { get; set; }
        [JsonConverter(typeof(XYZ_JsonConverter))]
        public XYZ DirectionEnd { get; set; }
    }
    public class LinearSettings : BaseViewModel
    {
        private bool _PlaceAtBothEnds;
        /// <summary>
        /// Serialized under the short key "P1" rather than the property name. Stored data survives
        /// a property rename but not a change of this key.
        /// </summary>
        [JsonProperty("P1")]
        public bool PlaceAtBothEnds
        {
            get => _PlaceAtBothEnds;
            set
            {
                _PlaceAtBothEnds = value;
                OnPropertyChanged();
            }
        }
    }
}
