/*
 * Defines a unit converter tied to a Revit Document. Angle, length, area and distance each get a
 * display unit string, an accuracy and a pair of methods that convert values to and from Revit
 * internal units. Separate properties give the area, distance, length and angle unit symbols.
 */
using Autodesk.Revit.DB;

public interface IUnitConverter
{
    Document Document { get; set; }

    void ReassignDocument();

    #region ANGLE

    string AngleDisplayUnitString { get; }

    double AngleAccuracy { get; }

    double AngleFromInternal(double value);

    double AngleToInternal(double value);

    #endregion ANGLE

    #region LENGTH

    string LengthDisplayUnitString { get; }

    double LengthAccuracy { get; }

    double LengthFromInternal(double value);

    double LengthToInternal(double value);

    #endregion LENGTH

    #region AREA

    string AreaDisplayUnitString { get; }

    double AreaAccuracy { get; }

    string AreaUnitSymbol { get; }

    double AreaFromInternal(double value);

    double AreaToInternal(double value);

    #endregion AREA

    #region DISTANCE

    string DistanceDisplayUnitString { get; }
    double DistanceAccuracy { get; }
    string DistanceUnitSymbol { get; }
    string LengthUnitSymbol { get; }
    string AngleUnitSymbol { get; }

    double DistanceToInternal(double value);

    double DistanceFromInternal(double value);

    #endregion DISTANCE
}
