/*
 * Options for building a toposolid from LandXML: the source path, chosen items, point spacing,
 * base point type, breakline point flag and toposolid type name.
 */
using Landscape.Common;

namespace Landscape.Interoperability.LandXML.Models
{
    internal class SurfaceFromLandXMLSettings
    {
        public string FilePath;
        public SurfaceDataSourceItem[] SelectedItems;
        public double PointSpacing = 3.2808398950131235;
        public BasePointTypeEnum BasePointType;
        public bool IsAddPointsAlongBreakline;
        public string ToposolidType;
    }
}
