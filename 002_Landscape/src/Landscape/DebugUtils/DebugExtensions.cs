/*
 * Creates Revit model curves from curves so geometry can be seen in the model, and can give a
 * batch one shared projection line colour in the active view. The collection overload maps each
 * curve through the single-curve overload. The single-curve overload builds a sketch plane that
 * contains the curve's start-to-end chord and places the model curve on it. Creating sketch planes
 * and model curves needs an open transaction on the document.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.DebugUtils
{
    internal static class DebugExtensions
    {
        /// <summary>
        /// Draw curves as ModelLine
        /// </summary>
        /// <param name="curves"></param>
        /// <param name="doc"></param>
        public static IEnumerable<ModelCurve> Draw(this IEnumerable<Curve> curves, Document doc, bool isColoring = false)
        {
            // Select is lazy, so nothing is drawn until the result is enumerated, and each new
            // enumeration draws the curves again.
            if (isColoring) 
            {
                var _rnd = new Random();

                var go = new OverrideGraphicSettings();
                // One random colour per call, shared by every curve in this batch; each channel is
                // drawn from 0 to 224.
                go.SetProjectionLineColor(new Autodesk.Revit.DB.Color((byte)_rnd.Next(225), (byte)_rnd.Next(225), (byte)_rnd.Next(225)));

                return curves.Select(x => 
                {
                    var mc = x.Draw(doc);
                    // The override applies only to the view that is active when the sequence is
                    // enumerated.
                    doc.ActiveView.SetElementOverrides(mc.Id, go);
                    return mc;
                });
            }
            return curves.Select(x => x.Draw(doc));            
        }

        /// <summary>
        /// Draw as ModelLine on a plane through the curve
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="doc"></param>
        public static ModelCurve Draw(this Curve curve, Document doc)
        {
            // Returns null instead of throwing for a null curve or for a curve whose end points
            // coincide.
            if (curve == null) return null;

            var curveStartPoint = curve.GetEndPoint(0);
            var direction = curve.GetEndPoint(1) - curveStartPoint;
            if (direction.IsZeroLength()) return null;
            // The plane normal must be perpendicular to the chord so that the chord lies in the
            // plane. For a chord (5,0,0), X×d is zero, so the code falls back to Y×d = (0,0,-5),
            // which gives a horizontal plane through the start point.
            var crossDirection = XYZ.BasisX.CrossProduct(direction);
            if (crossDirection.IsZeroLength()) 
            {
                crossDirection = XYZ.BasisY.CrossProduct(direction);
                if (crossDirection.IsZeroLength()) 
                {
                    crossDirection = XYZ.BasisZ.CrossProduct(direction);
                }
            }

            var sketchPlane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(crossDirection, curveStartPoint));            
            var modelCurve = doc.Create.NewModelCurve(curve, sketchPlane);
            return modelCurve;
        }
    }
}
