/*
 * Extensible-storage record, under a fixed schema GUID, holding one host unique id string.
 */
using ExtensibleStorageExtension.SimpleXData;

namespace Landscape.WallEditor.SlopeWall.Models
{
    [Schema("{69EEAB35-3F57-4FA0-A624-1E57FCE077BB}", "VoidFamilyXData")]
    internal class VoidFamilyXData : ISimpleXData
    {
        public string HostUniqueId { get; set; }
    }
}
