/*
 * ReadLandXML loads the whole file and fills a Document in three passes: the first Units element's
 * linear units, the CgPoint and CgPoints elements, and each Surface with its Definition points and
 * SourceData lines. Kids gives an empty sequence for a null parent, so a missing element along a
 * chain yields null or an empty list instead of throwing. All coordinate text goes through Points,
 * where a token that isn't a number throws FormatException and ends the read.
 */
using System.Globalization;
using System.Xml.Linq;
using ZENBERA.LandXML.Models;

namespace ZENBERA.LandXML.Services;

/// <summary>
/// Reads units, CgPoints and surfaces from a LandXML file. Elements are matched by local name, so
/// any namespace reads. Coordinates are written "N E Z": X is the 2nd value, Y the 1st.
/// </summary>
internal class LandXMLReaderService
{
    public Models.Document ReadLandXML(string filePath)
    {
        XElement root = XDocument.Load(filePath).Root;
        var document = new Models.Document();
        XElement units = Kids(root, "Units").FirstOrDefault();
        // A missing Units, Metric or linearUnit, or an unknown unit name, leaves that side null; a
        // file may set both.
        metLinear? metric = Parse<metLinear>(Kids(units, "Metric").FirstOrDefault()?.Attribute("linearUnit")?.Value);
        impLinear? imperial = Parse<impLinear>(Kids(units, "Imperial").FirstOrDefault()?.Attribute("linearUnit")?.Value);
        document.Units.Metric = metric == null ? null : new Metric { linearUnit = metric.Value };
        document.Units.Imperial = imperial == null ? null : new Imperial { linearUnit = imperial.Value };

        var pointGroups = root.Descendants().Where(x => x.Name.LocalName == "CgPoints").ToList();
        // PointsData stays null unless some CgPoints element exists; groups and points are
        // searched at any depth.
        if (pointGroups.Count > 0)
        {
            var pointsData = new PointsData();
            foreach (XElement cgPoint in root.Descendants().Where(x => x.Name.LocalName == "CgPoint"))
            {
                // A CgPoint with no coordinate text gives no point and is not stored, e.g. one
                // that only holds a pntRef.
                CgPoint point = Points(cgPoint.Value, 3).FirstOrDefault();
                if (point != null)
                {
                    // An unnamed point is keyed by the count so far, e.g. "#2" when two points are
                    // already stored; a repeated name overwrites the earlier point.
                    pointsData.AllPoints[cgPoint.Attribute("name")?.Value ?? "#" + pointsData.AllPoints.Count] = point;
                }
            }

            foreach (XElement group in pointGroups.Where(x => x.Attribute("name") != null))
            {
                // A point's own coordinates win; otherwise its pntRef is looked up, and a missing
                // or unknown reference gives null, dropped below, so the kept points stay in group
                // order.
                var points = Kids(group, "CgPoint").Select(x => Points(x.Value, 3).FirstOrDefault()
                    ?? (pointsData.AllPoints.TryGetValue(x.Attribute("pntRef")?.Value ?? "", out CgPoint p) ? p : null));
                pointsData.PointGroups.Add(new CgPoints { Name = group.Attribute("name").Value, Points = points.Where(x => x != null).ToList() });
            }

            document.PointsData = pointsData;
        }

        foreach (XElement surface in root.Descendants().Where(x => x.Name.LocalName == "Surface"))
        {
            // Definition.Pnts is null without a Pnts element and empty when Pnts holds no P;
            // SourceData is null when absent, with empty line lists when its Breaklines or
            // Boundaries element is missing.
            XElement pnts = Kids(Kids(surface, "Definition").FirstOrDefault(), "Pnts").FirstOrDefault();
            XElement sourceData = Kids(surface, "SourceData").FirstOrDefault();
            // A boundary's missing or unknown bndType becomes Outer.
            document.Surfaces.Add(new Models.Surface
            {
                name = surface.Attribute("name")?.Value,
                Definition = new Models.Definition { Pnts = pnts == null ? null : Kids(pnts, "P").SelectMany(x => Points(x.Value, 3)).ToList() },
                SourceData = sourceData == null ? null : new SourceData
                {
                    Breaklines = Kids(Kids(sourceData, "Breaklines").FirstOrDefault(), "Breakline")
                        .Select(x => new Breakline { PntList3D = PntList(x, "PntList3D", 3) }).ToList(),
                    Boundaries = Kids(Kids(sourceData, "Boundaries").FirstOrDefault(), "Boundary")
                        .Select(x => new Boundary
                        {
                            bndType = Parse<surfBndType>(x.Attribute("bndType")?.Value) ?? surfBndType.Outer,
                            PntList3D = PntList(x, "PntList3D", 3),
                            PntList2D = PntList(x, "PntList2D", 2),
                        }).ToList(),
                },
            });
        }

        return document;
    }

    private static IEnumerable<XElement> Kids(XElement element, string localName)
        => element?.Elements().Where(x => x.Name.LocalName == localName) ?? Enumerable.Empty<XElement>();

    /// <summary>Case-insensitive; null for a missing or unknown name.</summary>
    private static T? Parse<T>(string value) where T : struct
        => Enum.TryParse(value, true, out T result) && Enum.IsDefined(typeof(T), result) ? result : null;

    private static PntList PntList(XElement element, string localName, int dimension)
    {
        XElement list = Kids(element, localName).FirstOrDefault();
        return list == null ? null : new PntList { Points = Points(list.Value, dimension).ToList() };
    }

    /// <summary>
    /// "N E Z N E Z …" (or "N E …" for 2D) as points. A single point may leave out Z.
    /// </summary>
    private static IEnumerable<CgPoint> Points(string text, int dimension)
    {
        // A null separator splits on any whitespace, so line breaks and repeated spaces between
        // values are fine.
        double[] values = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        // Each step needs at least N and E; with dimension 3, "10 20 30 40 50" gives (X 20, Y 10,
        // Z 30) then (X 50, Y 40, Z 0), and a lone trailing value is skipped.
        for (int i = 0; i + 1 < values.Length; i += dimension)
        {
            yield return new CgPoint { X = values[i + 1], Y = values[i], Z = dimension == 3 && i + 2 < values.Length ? values[i + 2] : 0 };
        }
    }
}
