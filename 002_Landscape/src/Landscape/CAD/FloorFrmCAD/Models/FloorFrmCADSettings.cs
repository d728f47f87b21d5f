/*
 * Stores the user's choices for creating floors from CAD curves. JsonIgnore keeps the three All*
 * lists, which hold available layer, slab type and level names, out of Newtonsoft.Json output.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace Landscape.CAD.FloorFrmCAD.Models
{
    public class FloorFrmCADSettings
    {
        public bool IsCreateToposolid { get; set; }
        public bool IsJoinUnconnectedCurves { get; set; }
        public bool IsCreateOpenningForInnerLoop { get; set; } = true;
        public bool IsCreateSlabForInnerLoop { get; set; }
        public string SelectedSlabType { get; set; }
        public string SelectedLevel { get; set; }
        public double Offset { get; set; }
        public SlabCreationBehaviourEnum SlabCreationBehaviour { get; set; }
        /// <summary>
        /// The default is 50 mm expressed in feet (304.8 mm per foot), which is about 0.164 ft.
        /// </summary>
        public double Tolerance { get; set; } = 50 / 304.8;
        public bool IsSlabTypeByLayer { get; set; }
        /// <summary>
        /// Each pair maps a layer pattern (Key) to a slab type name (Value). The solver uses these
        /// pairs only when IsSingleSlabType is false.
        /// </summary>
        public ObservableCollection<MyPairWPF<string, string>> Layer_SlabTypes
        {
            get => _Layer_FloorTypes;
            set => _Layer_FloorTypes = value;
        }
        ObservableCollection<MyPairWPF<string, string>> _Layer_FloorTypes
            = new ObservableCollection<MyPairWPF<string, string>>();
        public bool IsSingleSlabType { get; set; } = true;

        [JsonIgnore]
        public List<string> AllLayers { get; set; }
        [JsonIgnore]
        public List<string> AllSlabTypes { get; set; }
        [JsonIgnore]
        public List<string> AllLevels { get; set; }
    }
}
