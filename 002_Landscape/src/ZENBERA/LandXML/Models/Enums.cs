/*
 * LandXML model enums: surface type, surface boundary type, imperial and metric linear units, and
 * the choice between metric and imperial.
 */
namespace ZENBERA.LandXML.Models;

using System.Xml.Serialization;

internal enum surfType
{
	TIN,

	grid,
}

internal enum surfBndType
{
	Outer,

	Void,

	Island,
}

internal enum impLinear
{
    foot,

	USSurveyFoot,

	inch,

	mile,
}

internal enum metLinear
{
	millimeter,

	centimeter,

	meter,

	kilometer,
}

internal enum UnitsType
{
	Metric,

	Imperial,
}
