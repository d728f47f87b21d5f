/*
 * Defines the record kept in extensible storage on a draped instance under the schema in the
 * attribute. SelectionService builds its draped-instance filter from this type.
 */
using ExtensibleStorageExtension.SimpleXData;

namespace Landscape.DrapeFamily.Models
{
    [Schema("{2C195CBB-113E-4231-A231-603A95F5B7D6}", "DrapeFamilyXData")]
    internal class DrapeFamilyXData: ISimpleXData
    {
        /// <summary>
        /// Element ids are stored as strings.
        /// </summary>
        public string RevitLinkInstanceId { get; set; }
        public string HostId { get; set; }
        public double Offset { get; set; }
        public string OffsetParameterName { get; set; }
        public double Tolerance { get; set; }
    }
}
