namespace ZENBERA.LandXML.Models;

/// <summary>
/// The part of a LandXML file the import reads: units, CgPoints and TIN surfaces. Points hold
/// X = easting, Y = northing, Z = elevation, in the file's units.
/// </summary>
internal class Document
{
    public Units Units { get; set; } = new Units();

    /// <summary>Null when the file has no CgPoints.</summary>
    public PointsData PointsData { get; set; }

    public List<Surface> Surfaces { get; set; } = new List<Surface>();
}

/// <summary>Each is null when absent or its linear unit is unknown.</summary>
internal class Units
{
    public Metric Metric { get; set; }

    public Imperial Imperial { get; set; }
}

internal class Metric
{
    public metLinear linearUnit { get; set; }
}

internal class Imperial
{
    public impLinear linearUnit { get; set; }
}

internal class PointsData
{
    /// <summary>Every CgPoint with coordinates, by name.</summary>
    public IDictionary<string, CgPoint> AllPoints { get; set; } = new Dictionary<string, CgPoint>();

    /// <summary>The named CgPoints, their references resolved.</summary>
    public List<CgPoints> PointGroups { get; set; } = new List<CgPoints>();
}

internal class CgPoints
{
    public string Name { get; set; }

    public List<CgPoint> Points { get; set; } = new List<CgPoint>();
}

/// <summary>One point of any point list; Z is 0 in 2D lists.</summary>
internal class CgPoint
{
    public double X { get; set; }

    public double Y { get; set; }

    public double Z { get; set; }
}

internal class PntList
{
    public List<CgPoint> Points { get; set; } = new List<CgPoint>();
}

internal class Surface
{
    public string name { get; set; }

    public Definition Definition { get; set; } = new Definition();

    public SourceData SourceData { get; set; }
}

internal class Definition
{
    /// <summary>Null when the definition has no Pnts.</summary>
    public List<CgPoint> Pnts { get; set; }
}

internal class SourceData
{
    public List<Breakline> Breaklines { get; set; } = new List<Breakline>();

    public List<Boundary> Boundaries { get; set; } = new List<Boundary>();
}

internal class Breakline
{
    /// <summary>Null when the element has no PntList3D.</summary>
    public PntList PntList3D { get; set; }
}

internal class Boundary : Breakline
{
    public surfBndType bndType { get; set; }

    public PntList PntList2D { get; set; }
}
