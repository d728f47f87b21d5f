using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace Landscape.SubElement.EditEdgeSlope
{
    internal class PointSnappingService
    {
        /// <summary>
        /// Snap the picked point to the nearest end point of the curve if the distance is small enough
        /// </summary>
        /// <param name="snapThreshold">The percentage of the diagonal length of the screen</param>
        public static XYZ TrySnapToCurveEndPoint(XYZ pickedPoint, Curve curve, Transform world2ViewTransform, double viewDiagonalLength, double snapThreshold = 0.7)
        {
            var pickedPointOnView = world2ViewTransform.OfPoint(pickedPoint);
            var snappingLengthSquared = Math.Pow(snapThreshold * viewDiagonalLength / 100, 2);
            var result = (new[]
            {
            curve.GetEndPoint(0),
            curve.GetEndPoint(1)
            }).Select(p => (p, world2ViewTransform.OfPoint(p).Distance2dToSquared(pickedPointOnView)))
            .Where(x => x.Item2 < snappingLengthSquared)
            .OrderBy(x => x.Item2)
            .Select(x => x.p)
            .FirstOrDefault();
            return result ?? pickedPoint;
        }
    }
}
