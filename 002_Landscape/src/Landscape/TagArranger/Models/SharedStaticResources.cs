/*
 * Holds one static flag, IsRunning, which starts false and is shared by every user of the class.
 */
using Autodesk.Revit.UI;

namespace Landscape.TagArranger.Models
{
    internal class SharedStaticResources
    {
        public static bool IsRunning = false;
    }
}
