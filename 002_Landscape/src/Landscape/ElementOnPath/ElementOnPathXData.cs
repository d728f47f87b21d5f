/*
 * Data stored on placed family instances under the fixed schema id; a GUID, the source curve ids
 * and the options used.
 */
using System.Collections.Generic;
using ExtensibleStorageExtension.SimpleXData;

namespace Landscape.ElementOnPath
{
    [Schema("60C2963B-CEF0-4F99-88FD-463F0DC2663A", "ElementOnPathXData")]
    public class ElementOnPathXData : ISimpleXData
    {
        public string GUID { get; set; }
        public List<long> CurveElementIds { get; set; }
        public ElementOnPathOptions Options { get; set; }
    }
}
