/*
 * Converts lengths, distances, angles and areas between Revit internal units and the display units
 * set in a document. It also exposes each unit's label, accuracy and short symbol. Assigning
 * Document, from the constructor, ReassignDocument or directly, reloads all four unit types
 * through SetNewDoc. The conversion methods then use those cached unit ids. Each conversion throws
 * when no document is set; all but LengthFromInternal and DistanceFromInternal also throw when the
 * document is no longer valid.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Landscape;

public class UnitConverter : IUnitConverter
{
    private ForgeTypeId lengthForgeTypeId;
    private ForgeTypeId distanceForgeTypeId;
    private ForgeTypeId angleForgeTypeId;
    private ForgeTypeId areaForgeTypeId;
    private Document _Document;
    private readonly UIApplication _uiapp;

    /// <summary>
    /// Units reload only when a different document is assigned; assigning the same one keeps the
    /// cached values.
    /// </summary>
    public Document Document
    {
        get => _Document;
        set
        {
            if (_Document != value)
            {
                // The field is stored before loading, so if SetNewDoc throws, Document already
                // refers to the new document while the remaining unit fields keep their earlier
                // values.
                _Document = value;
                SetNewDoc(value);
            }
        }
    }

    /// <summary>
    /// Units load only if there is a valid active document; otherwise Document stays null and
    /// conversions throw until a document is assigned.
    /// </summary>
    public UnitConverter(UIApplication uiapp)
    {
        if (uiapp == null) throw new ArgumentNullException(nameof(uiapp));
        _uiapp = uiapp;
        if (uiapp.ActiveUIDocument?.Document?.IsValidObject ?? false) Document = uiapp.ActiveUIDocument.Document;
    }

    /// <summary>
    /// Reads each spec's display unit, label, accuracy and symbol in the order length, distance,
    /// angle, area. Any unit missing from the symbol mapping makes GetSymbol throw partway through.
    /// Calling this directly does not change Document.
    /// </summary>
    public void SetNewDoc(Document doc)
    {
        var lengthFormat = doc.GetUnits().GetFormatOptions(SpecTypeId.Length);
        lengthForgeTypeId = lengthFormat.GetUnitTypeId();
        LengthDisplayUnitString = LabelUtils.GetLabelForUnit(lengthForgeTypeId);
        LengthAccuracy = lengthFormat.Accuracy;
        LengthUnitSymbol = GetSymbol(lengthForgeTypeId);

        var distanceFormat = doc.GetUnits().GetFormatOptions(SpecTypeId.Distance);
        distanceForgeTypeId = distanceFormat.GetUnitTypeId();
        DistanceDisplayUnitString = LabelUtils.GetLabelForUnit(distanceForgeTypeId);
        DistanceAccuracy = distanceFormat.Accuracy;
        DistanceUnitSymbol = GetSymbol(distanceForgeTypeId);

        var angleFormat = doc.GetUnits().GetFormatOptions(SpecTypeId.Angle);
        angleForgeTypeId = angleFormat.GetUnitTypeId();
        AngleDisplayUnitString = LabelUtils.GetLabelForUnit(angleForgeTypeId);
        AngleAccuracy = angleFormat.Accuracy;
        AngleUnitSymbol = GetSymbol(angleForgeTypeId);

        var areaFormat = doc.GetUnits().GetFormatOptions(SpecTypeId.Area);
        areaForgeTypeId = areaFormat.GetUnitTypeId();
        AreaDisplayUnitString = LabelUtils.GetLabelForUnit(areaForgeTypeId);
        AreaAccuracy = areaFormat.Accuracy;
        AreaUnitSymbol = GetSymbol(areaForgeTypeId);
    }

    public string LengthDisplayUnitString { get; private set; }
    public double LengthAccuracy { get; private set; }
    public string LengthUnitSymbol { get; private set; }
    public string DistanceDisplayUnitString { get; private set; }
    public double DistanceAccuracy { get; private set; }
    public string DistanceUnitSymbol { get; private set; }
    public string AngleDisplayUnitString { get; private set; }
    public double AngleAccuracy { get; private set; }
    public string AngleUnitSymbol { get; private set; }
    public string AreaDisplayUnitString { get; private set; }
    public double AreaAccuracy { get; private set; }
    public string AreaUnitSymbol { get; private set; }


    #region unit conversion methods

    /// <summary>
    /// Internal area is square feet. Example: with square meters displayed, 10.7639 becomes about
    /// 1.
    /// </summary>
    public double AreaFromInternal(double value)
    {
        if (Document?.IsValidObject != true) throw new ArgumentNullException(nameof(Document));
        return UnitUtils.ConvertFromInternalUnits(value, areaForgeTypeId);
    }

    public double AreaToInternal(double value)
    {
        if (Document?.IsValidObject != true) throw new ArgumentNullException(nameof(Document));
        return UnitUtils.ConvertToInternalUnits(value, areaForgeTypeId);
    }

    /// <summary>
    /// Checks only for null, not for a valid document. Example: with meters displayed, 1 internal
    /// foot becomes 0.3048.
    /// </summary>
    public double LengthFromInternal(double value)
    {
        if (Document == null) throw new ArgumentNullException(nameof(Document));
        return UnitUtils.ConvertFromInternalUnits(value, lengthForgeTypeId);
    }

    public double LengthToInternal(double value)
    {
        if (Document?.IsValidObject != true) throw new ArgumentNullException(nameof(Document));
        return UnitUtils.ConvertToInternalUnits(value, lengthForgeTypeId);
    }

    public double AngleFromInternal(double value)
    {
        if (Document?.IsValidObject != true) throw new ArgumentNullException(nameof(Document));
        return UnitUtils.ConvertFromInternalUnits(value, angleForgeTypeId);
    }

    public double AngleToInternal(double value)
    {
        if (Document?.IsValidObject != true) throw new ArgumentNullException(nameof(Document));
        return UnitUtils.ConvertToInternalUnits(value, angleForgeTypeId);
    }

    #endregion

    /// <summary>
    /// Throws when no document is active in the UI; otherwise it takes the active document,
    /// reloading units only if it differs.
    /// </summary>
    public void ReassignDocument()
    {
        if (_uiapp.ActiveUIDocument == null) throw new ArgumentNullException(nameof(_uiapp));
        Document = _uiapp.ActiveUIDocument?.Document;
    }

    /// <summary>
    /// Several unit types share a symbol, such as feet, feet-fractional-inches and US survey feet
    /// all giving "ft", so a symbol alone does not identify the unit.
    /// </summary>
    private static readonly Dictionary<ForgeTypeId, string> unitSymbolMapping =
        new()
        {
            { UnitTypeId.Millimeters, "mm" },
            { UnitTypeId.Centimeters, "cm" },
            { UnitTypeId.Decimeters, "dm" },
            { UnitTypeId.Meters, "m" },
            { UnitTypeId.Feet, "ft" },
            { UnitTypeId.FeetFractionalInches, "ft" },
            { UnitTypeId.Inches, "in" },
            { UnitTypeId.FractionalInches, "in" },
            { UnitTypeId.MetersCentimeters, "m" },
            { UnitTypeId.UsSurveyFeet, "ft" },
            { UnitTypeId.Degrees, "°" },
            { UnitTypeId.Radians, "rad" },
            { UnitTypeId.SquareFeet, "ft²" },
            { UnitTypeId.SquareMeters, "m²" },
            { UnitTypeId.SquareMillimeters, "mm²" },
            { UnitTypeId.SquareCentimeters, "cm²" },
            { UnitTypeId.SquareInches, "in²" },
            { UnitTypeId.Acres, "ac" },
            { UnitTypeId.Hectares, "ha" }
        };

    /// <summary>
    /// Unmapped units raise a general Exception naming the unit's TypeId.
    /// </summary>
    private string GetSymbol(ForgeTypeId unitFormat)
    {
        if (unitSymbolMapping.ContainsKey(unitFormat))
            return unitSymbolMapping[unitFormat];
        throw new Exception($"{unitFormat?.TypeId} is not supported");
    }

    /// <summary>
    /// Distance conversions use the Distance spec's unit, which the document can set apart from
    /// Length.
    /// </summary>
    public double DistanceToInternal(double value)
    {
        if (Document?.IsValidObject != true) throw new ArgumentNullException(nameof(Document));
        return UnitUtils.ConvertToInternalUnits(value, distanceForgeTypeId);
    }

    /// <summary>
    /// Like LengthFromInternal, this checks only for null and not for document validity.
    /// </summary>
    public double DistanceFromInternal(double value)
    {
        if (Document == null) throw new ArgumentNullException(nameof(Document));
        return UnitUtils.ConvertFromInternalUnits(value, distanceForgeTypeId);
    }
}
