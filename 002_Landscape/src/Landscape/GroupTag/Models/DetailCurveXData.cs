using ExtensibleStorageExtension.SimpleXData;

namespace Landscape.GroupTag.Models;

/// <summary>
/// Stored on each connecting arc: the UniqueId of the group tag it belongs to.
/// </summary>
[Schema("{B4E81F17-B300-42AF-B080-423AA04854CC}", "DetailCurveXData")]
internal class DetailCurveXData : ISimpleXData
{
    public string Id { get; set; }
}
