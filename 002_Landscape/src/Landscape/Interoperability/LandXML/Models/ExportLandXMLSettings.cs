/*
 * Holds LandXML export options: the target path, a metre-units flag and a shared-coordinates flag.
 */
namespace Landscape.Interoperability.LandXML.Models
{
    internal class ExportLandXMLSettings
    {
        public string FilePath;
        public bool IsMeter;
        public bool IsSharedCoordinate;
    }
}
