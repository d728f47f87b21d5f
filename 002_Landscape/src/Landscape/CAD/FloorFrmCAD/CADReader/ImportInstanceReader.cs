/*
 * Reads curves and their layer names directly from the geometry of CAD import instances, with no
 * user interface involved. Each instance's geometry is flattened through nested blocks. Each
 * object's graphics style category name serves as its layer; objects without a name are dropped.
 * Polylines become chains of line segments, other curves are kept as they are, and everything else
 * is ignored.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.CAD.FloorFrmCAD.CADReader
{
    public class ImportInstanceReader
    {
        private readonly IEnumerable<ImportInstance> importInstances;
        private readonly Document doc;

        public ImportInstanceReader(IEnumerable<ImportInstance> importInstances)
        {
            this.importInstances = importInstances;
            // Graphics styles for every instance are resolved in this one document, taken from the
            // first instance.
            doc = importInstances?.First()?.Document;
        }

        public List<Tuple<Curve, string>> GetAllCurves()
        {
            var res = new List<Tuple<Curve, string>>();
            foreach (ImportInstance importInstance in importInstances)
            {
                res.AddRange(GetAllCurves(importInstance));
            }

            return res;
        }

        private List<Tuple<Curve, string>> GetAllCurves(ImportInstance importInstance)
        {
            var res = new List<Tuple<Curve, string>>();
            // Uses default geometry options.
            var geometry = importInstance?.get_Geometry(new Options());

            if (geometry == null)
            {
                return res;
            }

            foreach (var obj in geometry)
            {
                var instance = obj as GeometryInstance;
                foreach (var geo in Flatten(instance.GetInstanceGeometry()))
                {
                    // The layer name comes from the category of the object's graphics style.
                    var style = doc.GetElement(geo.GraphicsStyleId) as GraphicsStyle;
                    var layer = style?.GraphicsStyleCategory?.Name;
                    if (!string.IsNullOrWhiteSpace(layer))
                    {
                        if (geo is PolyLine polyline)
                        {
                            var curves = PolylineToLines(polyline);
                            res.AddRange(curves?.Select(x => new Tuple<Curve, string>(x, layer)));
                        }
                        else if (geo is Curve curve)
                        {
                            res.Add(new Tuple<Curve, string>(curve, layer));
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// The geometry with the content of nested blocks in its place, as CADImportInstanceService2 reads it.
        /// </summary>
        private static IEnumerable<GeometryObject> Flatten(IEnumerable<GeometryObject> geometry)
            => geometry.SelectMany(x => x is GeometryInstance block ? Flatten(block.GetInstanceGeometry()) : new[] { x });

        /// <summary>
        /// Joins consecutive vertices into lines. A vertex within 0.003 of the current start is
        /// skipped and the segment continues from that start, so every line is longer than 0.003.
        /// For example, points (0,0), (0.001,0) and (1,0) give a single line from (0,0) to (1,0).
        /// </summary>
        private List<Curve> PolylineToLines(PolyLine pl)
        {
            var res = new List<Curve>();
            var cnt = pl?.NumberOfCoordinates;

            if(cnt > 1)
            {
                var startPoint = pl.GetCoordinate(0);
                for (var i = 1; i < cnt; i++)
                {
                    var endPoint = pl.GetCoordinate(i);

                    if ((endPoint - startPoint).GetLength() > 0.003)
                    {
                        res.Add(Line.CreateBound(startPoint, endPoint));
                        startPoint = endPoint;
                    }
                }

                return res;
            }

            // A null polyline or one with fewer than two coordinates yields null rather than an
            // empty list.
            return null;
        }

    }
}
