/*
 * Holds the data stored for one planting: the mix, outline element, name, a session id, host
 * references and linear and area settings. Each property's backing field is marked for storage
 * under the schema id declared on the class.
 */
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Plant.Settings;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Landscape.Plant.Model
{
    [Schema("65467D88-5B20-4A35-A49C-6205C5803066", "CreatePlantingXData")]
    internal class CreatePlantingXData : ISimpleXData
    {
        /// <summary>
        /// The field: target puts the attribute on each auto-property's backing field rather than
        /// on the property itself.
        /// </summary>
        [field: SimpleField]
        public string MixGuid { get; set; }
        [field: SimpleField]
        public string OutlineElementUniqueId { get; set; }
        [field: SimpleField]
        public string Name { get; set; }
        [field: SimpleField]
        public string SessionGuid { get; set; } = System.Guid.NewGuid().ToString();
        [field: SimpleField]
        public List<SimpleReference> HostReferences { get; set; }
        [field: SimpleField]
        public LinearSettings LinearSettings { get; set; }
        [field: SimpleField]
        public AreaSettings AreaSettings { get; set; }
    }
}
