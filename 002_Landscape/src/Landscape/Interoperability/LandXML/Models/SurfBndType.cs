/*
 * LandXML surface boundary kinds: outer, void or island.
 */
namespace Landscape.Interoperability.LandXML.Models;


using System.Xml.Serialization;

internal enum SurfBndType
{
    Outer,

    Void,

    Island,
}
