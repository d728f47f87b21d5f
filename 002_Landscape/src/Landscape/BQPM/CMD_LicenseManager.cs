using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace Landscape.BQPM
{
    [Transaction(TransactionMode.Manual)]
    public partial class CMD_LicenseManager : IExternalCommand
    {
    }
}
