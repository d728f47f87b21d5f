/*
 * Runs the license manager and always reports success to Revit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Landscape.BQPM
{
    public partial class CMD_LicenseManager
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            BQPM.Instance.ManageLicense();
            return Result.Succeeded;
        }
    }
}
