/*
 * Settings holder for modifying sub elements: an elevation value, absolute and relative flags, and
 * the base point type.
 */
using Landscape.Common;

namespace Landscape.SubElement.SubElementEditor
{
    public class ModifySubElementSettings
    {
        public double Elevation { get; set; }
        public bool IsAbsoluteElevation { get; set; }
        /// <summary>
        /// New instances start in relative mode; nothing here keeps the two flags exclusive.
        /// </summary>
        public bool IsRelativeElevation { get; set; } = true;

        public BasePointTypeEnum ElevationType { get; set; }
    }
}
