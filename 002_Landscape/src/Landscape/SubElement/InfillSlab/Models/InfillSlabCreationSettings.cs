/*
 * Plain data holders: options for creating or updating infill slabs, and the record kept in
 * extensible storage on each infill slab. That record links the slab to a host slab, a link
 * instance, an offset and the stable strings of its source edges.
 */
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Common.Models;
using System.Collections.Generic;

namespace Landscape.SubElement.InfillSlab.Models;

public class InfillSlabUpdateSettings
{
    public bool IsUpdateOffset { get; set; }
    public double Offset { get; set; }
    public bool IsUpdateAll { get; set; }
}

public class InfillSlabCreationSettings
{
    public NameAndId<string> SlabType { get; set; }
    public double Offset { get; set; }
    public bool IsUpdateAll { get; set; }
    public bool IsUpdateOffset { get; set; }
    public bool IsCreateToposolid { get; set; }
}

/// <summary>
/// SelectionService finds infill slabs by this schema's GUID, so elements saved under another GUID
/// would not be found.
/// </summary>
[Schema("AF4C130F-2BB8-45A6-82E9-FD9F489F65E9", "InfillSlabXData")]
public class InfillSlabXData : ISimpleXData
{
    public string LinkInsGuid { get; set; }
    public string HostSlabGuid { get; set; }
    public double Offset { get; set; }
    public List<string> EdgeStableRepresentations { get; set; }
}
