using System.Collections.Generic;
using ExtensibleStorageExtension.SimpleXData;

namespace Landscape.GroupTag.Models;

/// <summary>
/// Stored on a group tag: its options and its guiding path as XY pairs, for later updates.
/// </summary>
[Schema("{5885805C-A8B7-441C-8DB8-B8796855EA6C}", "TagXData")]
internal class TagXData : ISimpleXData
{
    public GroupTagOptions Options { get; set; }
    public List<double[]> Path { get; set; }
}
