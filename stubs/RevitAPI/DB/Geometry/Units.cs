// Stand-in for the host's API (Autodesk Revit 2025): colours, unit and spec identifiers, unit conversion and format options.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Color : APIObject
    {
        /// <summary>
        /// The colour values are dropped in this stub, unlike Revit, whose Color keeps them as its
        /// Red, Green and Blue.
        /// </summary>
        public Color(byte red, byte green, byte blue) { }
    }

    public partial class ColorWithTransparency : APIObject
    {
        /// <summary>
        /// All four values are dropped here, unlike Revit, whose ColorWithTransparency keeps the
        /// colour and transparency it is given.
        /// </summary>
        public ColorWithTransparency(uint red, uint green, uint blue, uint transparency) { }
    }

    // An identifier compared by its TypeId string.
    public partial class ForgeTypeId : APIObject
    {
        internal ForgeTypeId(string typeId) { TypeId = typeId; }

        public string TypeId { get; }

        public override bool Equals(object obj) => obj is ForgeTypeId other && other.TypeId == TypeId;

        public override int GetHashCode() => TypeId?.GetHashCode() ?? 0;

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);

        public override string ToString() => TypeId;
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Distance { get; } = new ForgeTypeId("autodesk.spec.aec:distance-2.0.0");
        public static ForgeTypeId Area { get; } = new ForgeTypeId("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec:spec.double-2.0.0");
    }

    public static partial class UnitTypeId
    {
        private static ForgeTypeId U(string name) => new ForgeTypeId("autodesk.unit.unit:" + name + "-1.0.1");

        public static ForgeTypeId Feet { get; } = U("feet");
        public static ForgeTypeId FeetFractionalInches { get; } = U("feetFractionalInches");
        public static ForgeTypeId Inches { get; } = U("inches");
        public static ForgeTypeId FractionalInches { get; } = U("fractionalInches");
        public static ForgeTypeId Meters { get; } = U("meters");
        public static ForgeTypeId MetersCentimeters { get; } = U("metersCentimeters");
        public static ForgeTypeId Decimeters { get; } = U("decimeters");
        public static ForgeTypeId Centimeters { get; } = U("centimeters");
        public static ForgeTypeId Millimeters { get; } = U("millimeters");
        public static ForgeTypeId UsSurveyFeet { get; } = U("usSurveyFeet");
        public static ForgeTypeId Radians { get; } = U("radians");
        public static ForgeTypeId Degrees { get; } = U("degrees");
        public static ForgeTypeId SquareFeet { get; } = U("squareFeet");
        public static ForgeTypeId SquareInches { get; } = U("squareInches");
        public static ForgeTypeId SquareMeters { get; } = U("squareMeters");
        public static ForgeTypeId SquareCentimeters { get; } = U("squareCentimeters");
        public static ForgeTypeId SquareMillimeters { get; } = U("squareMillimeters");
        public static ForgeTypeId Acres { get; } = U("acres");
        public static ForgeTypeId Hectares { get; } = U("hectares");
        internal static ForgeTypeId General { get; } = U("general");

        // Per unit: the factor from internal units (feet, radians, square feet) and the English label.
        private static readonly Dictionary<ForgeTypeId, (double Factor, string Label)> Table = new Dictionary<ForgeTypeId, (double, string)>
        {
            { Feet, (1, "Feet") },
            { FeetFractionalInches, (1, "Feet and fractional inches") },
            { Inches, (12, "Inches") },
            { FractionalInches, (12, "Fractional inches") },
            { Meters, (0.3048, "Meters") },
            { MetersCentimeters, (0.3048, "Meters and centimeters") },
            { Decimeters, (3.048, "Decimeters") },
            { Centimeters, (30.48, "Centimeters") },
            { Millimeters, (304.8, "Millimeters") },
            { UsSurveyFeet, (0.999998, "US survey feet") },
            { Radians, (1, "Radians") },
            { Degrees, (180 / Math.PI, "Degrees") },
            { SquareFeet, (1, "Square feet") },
            { SquareInches, (144, "Square inches") },
            { SquareMeters, (0.09290304, "Square meters") },
            { SquareCentimeters, (929.0304, "Square centimeters") },
            { SquareMillimeters, (92903.04, "Square millimeters") },
            { Acres, (1 / 43560.0, "Acres") },
            { Hectares, (9.290304e-6, "Hectares") },
            { General, (1, "General") },
        };

        internal static (double Factor, string Label) Entry(ForgeTypeId unit) =>
            unit != null && Table.TryGetValue(unit, out var e) ? e : throw new Exceptions.ArgumentException("The unit is not a measurable unit.");
    }

    public static partial class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * UnitTypeId.Entry(unitTypeId).Factor;

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / UnitTypeId.Entry(unitTypeId).Factor;

        public static double Convert(double value, ForgeTypeId currentUnitTypeId, ForgeTypeId desiredUnitTypeId) =>
            ConvertFromInternalUnits(ConvertToInternalUnits(value, currentUnitTypeId), desiredUnitTypeId);
    }

    public static partial class LabelUtils
    {
        public static string GetLabelForUnit(ForgeTypeId unitTypeId) => UnitTypeId.Entry(unitTypeId).Label;
    }

    public partial class FormatOptions : APIObject
    {
        private readonly ForgeTypeId unit;

        internal FormatOptions(ForgeTypeId unitTypeId, double accuracy) { unit = unitTypeId; Accuracy = accuracy; }

        public double Accuracy { get; set; }

        public ForgeTypeId GetUnitTypeId() => unit;
    }

    // A document's display units: per spec, a FormatOptions object (the stored one, so tests can change it).
    public partial class Units : APIObject
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> options = new Dictionary<ForgeTypeId, FormatOptions>();

        internal Units()
        {
            SetFormatOptions(SpecTypeId.Length, new FormatOptions(UnitTypeId.Feet, 0.01));
            SetFormatOptions(SpecTypeId.Distance, new FormatOptions(UnitTypeId.Feet, 0.01));
            SetFormatOptions(SpecTypeId.Area, new FormatOptions(UnitTypeId.SquareFeet, 0.01));
            SetFormatOptions(SpecTypeId.Angle, new FormatOptions(UnitTypeId.Degrees, 0.01));
            SetFormatOptions(SpecTypeId.Number, new FormatOptions(UnitTypeId.General, 0.01));
        }

        /// <summary>
        /// Only the five specs set in the constructor have format options here, and any other spec
        /// throws, whereas Revit's Units hold format options for every measurable spec.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            options.TryGetValue(specTypeId, out FormatOptions fo) ? fo : throw new Exceptions.ArgumentException("The spec has no format options.");

        internal void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions formatOptions) => options[specTypeId] = formatOptions;
    }
}
