/*
 * Turns prepared surface data into an in-memory LandXML 1.2 document; saving is left to the
 * caller. Export writes the header, units, project and application elements, then adds one Surface
 * per entry that has at least one usable point. In each surface, a SourceData section with
 * boundary and breaklines is written before a TIN Definition, and the Definition contains only
 * numbered points. All coordinate text is culture-invariant.
 */
using Landscape.Interoperability.LandXML.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Landscape.Interoperability.LandXML.Services
{
    internal class LandXMLSurfaceExporter_V1_2 : ILandXMLSurfaceExporter
    {
        public LandXMLSurfaceExporter_V1_2()
        {
        }

        /// <summary>
        /// Entries whose points are null, or have no point with three or more values, are skipped
        /// entirely, so they produce no Surface element.
        /// </summary>
        public XmlDocument Export(string projectName, bool isUnitMeter, IEnumerable<SurfaceData> surfacesData)
        {
            XmlDocument xmlDocument = new XmlDocument();
            XmlDeclaration xmlDeclaration = xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);

            XmlElement root = xmlDocument.CreateElement("LandXML");
            root.SetAttribute("xmlns", "http://www.landxml.org/schema/LandXML-1.2");
            root.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
            root.SetAttribute("xsi:schemaLocation", "http://www.landxml.org/schema/LandXML-1.2 http://www.landxml.org/schema/LandXML-1.2/LandXML-1.2.xsd");
            root.SetAttribute("date", DateTime.Now.ToString("yyyy-MM-dd"));
            root.SetAttribute("time", DateTime.Now.ToString("HH:mm:ss"));
            root.SetAttribute("version", "1.2");
            root.SetAttribute("language", "English");
            root.SetAttribute("readOnly", "false");

            // The declaration is appended before the root, so it appears first in the output.
            xmlDocument.AppendChild(xmlDeclaration);
            xmlDocument.AppendChild(root);

            XmlElement units = xmlDocument.CreateElement("Units");
            root.AppendChild(units);

            // The unit element only labels the values; no scaling happens here. The caller must
            // already have converted the coordinates to match this flag.
            XmlElement metric = xmlDocument.CreateElement(isUnitMeter ? "Metric" : "Imperial");
            metric.SetAttribute("linearUnit", isUnitMeter ? "meter" : "foot");
            units.AppendChild(metric);

            XmlElement project = xmlDocument.CreateElement("Project");
            project.SetAttribute("name", projectName);
            root.AppendChild(project);

            XmlElement application = xmlDocument.CreateElement("Application");
            application.SetAttribute("name", "Site Modeller Pro");
            application.SetAttribute("desc", "Civil 3D");
            application.SetAttribute("manufacturer", "Example Software");
            application.SetAttribute("version", "2023");
            application.SetAttribute("manufacturerURL", "www.examplesoftware.example");
            // Unlike the date and time attributes above, this timestamp uses the current culture's
            // default format.
            application.SetAttribute("timeStamp", DateTime.Now.ToString());
            root.AppendChild(application);

            XmlElement surfaces = xmlDocument.CreateElement("Surfaces");
            root.AppendChild(surfaces);
            foreach (var item in surfacesData)
            {
                if(item.Points == null)
                {
                    continue;
                }
                if (item.Points.Any(x=>x!= null && x.Length >= 3))
                {
                    AddSurface(xmlDocument, surfaces, item);
                }
            }
            return xmlDocument;
        }


        void AddPointsToSurface(XmlDocument xmlDoc, XmlElement surfaceElement, IEnumerable<double[]> points)
        {
            XmlElement definition = xmlDoc.CreateElement("Definition");
            definition.SetAttribute("surfType", "TIN");
            surfaceElement.AppendChild(definition);
            XmlElement pnts = xmlDoc.CreateElement("Pnts");
            definition.AppendChild(pnts);
            // Ids count only the points that are written. For example, input [a, null, b] gives
            // ids 1 and 2, so an id matches the input position only when no point is skipped.
            int index = 0;
            foreach (var p in points)
            {
                if (p == null || p.Length < 3)
                {
                    continue;
                }
                index++;
                // Values are formatted invariantly, so a culture that uses a decimal comma does not
                // change the text written here.
                AddPElement(xmlDoc, pnts, index.ToString(), FormattableString.Invariant($"{p[0]} {p[1]} {p[2]}"));
            }
        }

        void AddSurface(XmlDocument xmlDoc, XmlElement surfacesElement, SurfaceData surfaceData)
        {
            XmlElement surfaceElement = xmlDoc.CreateElement("Surface");
            surfaceElement.SetAttribute("name", surfaceData.SurfaceName);
            surfacesElement.AppendChild(surfaceElement);

            // SourceData is added before Definition, which fixes their order inside each Surface.
            AddBoundaryAndBreakLinesIfValid(xmlDoc, surfaceElement, surfaceData.BreakLines, surfaceData.SurfaceBoundary);
            AddPointsToSurface(xmlDoc, surfaceElement, surfaceData.Points);
        }

        void AddBoundaryAndBreakLinesIfValid(XmlDocument xmlDoc, XmlElement surfaceElement, IEnumerable<List<double[]>>? breaklines, SurfaceBoundary? surfaceBoundary)
        {
            // Breaklines count as present if any list has two or more points. Shorter lists are
            // dropped one by one in AddBreaklineElement.
            bool isValidBreakLines = breaklines != null && breaklines.Any(x => x?.Count >= 2);
            // A boundary needs at least three points, and every point must have exactly two values
            // in 2D mode or exactly three in 3D mode. A closed square from the service, with five
            // triples, passes this check.
            bool isValidBoundary = surfaceBoundary?.BoundaryPoints?.Count() >= 3 && ((surfaceBoundary.IsPoint2D && surfaceBoundary.BoundaryPoints.All(x => x != null && x.Length == 2)) || (!surfaceBoundary.IsPoint2D && surfaceBoundary.BoundaryPoints.All(x => x != null && x.Length == 3)));
            // If there are neither breaklines nor a boundary, no empty SourceData element is
            // written.
            if (!isValidBreakLines && !isValidBoundary)
            {
                return;
            }
            XmlElement sourceDataElement = xmlDoc.CreateElement("SourceData");
            surfaceElement.AppendChild(sourceDataElement);
            if (isValidBoundary)
            {
                XmlElement boundariesElement = xmlDoc.CreateElement("Boundaries");
                sourceDataElement.AppendChild(boundariesElement);
                AddBoundaryElement(xmlDoc, boundariesElement, surfaceBoundary!);
            }
            if (isValidBreakLines)
            {
                XmlElement breaklinesElement = xmlDoc.CreateElement("Breaklines");
                sourceDataElement.AppendChild(breaklinesElement);
                foreach (var breakLine in breaklines!)
                {
                    AddBreaklineElement(xmlDoc, breaklinesElement, breakLine);
                }
            }
        }

        void AddPElement(XmlDocument xmlDoc, XmlElement parentElement, string id, string value)
        {
            XmlElement pElement = xmlDoc.CreateElement("P");
            pElement.SetAttribute("id", id);
            pElement.InnerText = value;
            parentElement.AppendChild(pElement);
        }

        void AddBreaklineElement(XmlDocument xmlDoc, XmlElement breaklinesElement, List<double[]> breaklineData)
        {
            if (breaklineData == null || breaklineData.Count < 2)
            {
                return;
            }
            XmlElement breaklineElement = xmlDoc.CreateElement("Breakline");
            breaklineElement.SetAttribute("brkType", "standard");
            breaklinesElement.AppendChild(breaklineElement);

            XmlElement pntList3DElement = xmlDoc.CreateElement("PntList3D");
            // Flattens the points into one space-separated list. For example, [[1,2,3],[4,5,6]]
            // becomes "1 2 3 4 5 6".
            pntList3DElement.InnerText = string.Join(" ", breaklineData.SelectMany(x => x).Select(x => x.ToString(CultureInfo.InvariantCulture)));
            breaklineElement.AppendChild(pntList3DElement);
        }

        void AddBoundaryElement(XmlDocument xmlDoc, XmlElement boundariesElement, SurfaceBoundary surfaceBoundary)
        {
            XmlElement boundaryElement = xmlDoc.CreateElement("Boundary");
            // The enum name is lowercased, so Outer is written as "outer".
            boundaryElement.SetAttribute("bndType", surfaceBoundary.BoundaryType.ToString().ToLower());
            // Boolean ToString gives capitalized text, "True" or "False".
            boundaryElement.SetAttribute("edgeTrim", surfaceBoundary.EdgeTrim.ToString());
            boundariesElement.AppendChild(boundaryElement);

            // The element name follows the point dimension, and the same check at validation
            // guaranteed that every point has the matching number of values.
            XmlElement pntList = xmlDoc.CreateElement(surfaceBoundary.IsPoint2D ? "PntList2D" : "PntList3D");
            pntList.InnerText = string.Join(" ", surfaceBoundary.BoundaryPoints.SelectMany(x => x).Select(x => x.ToString(CultureInfo.InvariantCulture)));
            boundaryElement.AppendChild(pntList);
        }

    }
}
