/*
 * Exports surface data to a LandXML XmlDocument for a named project, with a flag that chooses
 * meter units.
 */
namespace Landscape.Interoperability.LandXML.Services;

using Landscape.Interoperability.LandXML.Models;

using System.Collections.Generic;
using System.Xml;

internal interface ILandXMLSurfaceExporter
{
    XmlDocument Export(string projectName, bool isUnitMeter, IEnumerable<SurfaceData> surfacesData);
}
