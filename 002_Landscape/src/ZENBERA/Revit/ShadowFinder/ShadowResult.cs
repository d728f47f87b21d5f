/*
 * Collects per-triangle shadow results and turns them into area totals, plan outlines and thin
 * solids. The area totals are computed on first access and cached, so Shadows entries added or
 * changed afterwards are not reflected. GetVerticalProjectionLoops merges every face's loops in
 * world XY and places them at one height. GetShadowSolids groups loops separately in each
 * triangle's plane and extrudes them along that triangle's normal. Both use PathsGroupingService
 * to split paths into an outer loop plus inner loops.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZENBERA.Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENBERA.Revit.ShadowFinder
{
    internal class ShadowResult
    {
        ShadowAreaResult _ShadowAreaResult = null;
        public ShadowAreaResult ShadowAreaResult => _ShadowAreaResult ?? (_ShadowAreaResult = GetShadowArea());
        ShadowAreaResult GetShadowArea()
        {
          var res = new ShadowAreaResult();
          foreach (var shadow in Shadows)
          {
            var tmpRes = shadow.GetAreaResult();
            res.ActualTotalArea += tmpRes.ActualTotalArea;
            res.ActualShadowArea += tmpRes.ActualShadowArea;
            res.FlatTotalArea += tmpRes.FlatTotalArea;
            res.FlatShadowArea += tmpRes.FlatShadowArea;
          }
          return res;
        }
        //----------------------------
        public List<List<List<XYZ>>> GetVerticalProjectionLoops(double z)
        {
          // Faces without loops are skipped. Loops from every face are grouped together, with
          // precision 3 instead of the default 6.
          var paths = Shadows.Where(x => x.Loops != null && x.Loops.Count > 0).SelectMany(x => x.Loops).Select(x => x.PointsTo2DPathD()).ToArray();
          var gorupedPaths = GroupPaths(paths, 3);

          var res = new List<List<List<XYZ>>>();
          foreach (var gorupedPath in gorupedPaths)
          {
            var loops = new List<List<XYZ>>();
            //----
            //outer loop
            var outerLoop = gorupedPath.OuterLoop.Select(point => new XYZ(point.x, point.y, z)).ToList();
            // Each ring is set to height z and passed through Helpers.TryJoinParallelSegments. The
            // outer loop is added first, so index 0 of each group is the outer boundary.
            var cliperedOuterLoop = Helpers.TryJoinParallelSegments(outerLoop);
            loops.Add(cliperedOuterLoop);
            //inner loops
            foreach (var innerLoop in gorupedPath.InnerLoops)
            {
              var inner = innerLoop.Select(point => new XYZ(point.x, point.y, z)).ToList();
              var cliperedInner = Helpers.TryJoinParallelSegments(inner);
              loops.Add(cliperedInner);
            }
            res.Add(loops);
          }
          return res;
        }
        List<(PathD OuterLoop, List<PathD> InnerLoops)> GroupPaths(PathD[] paths, int clipperPrecision = 6)
        {
          var pathGrouper = new PathsGroupingService(paths, clipperPrecision, 0.002560265);
          var goruped = pathGrouper.Execute();
          return goruped;
        }
        //-------------
        public List<GeometryObject> GetShadowSolids(double thickness = 0.003)
        {
          var res = new List<GeometryObject>();
          foreach (var shadow in Shadows.Where(x => x.Loops != null && x.Loops.Count > 0))
          {
            var transformationMatrix = shadow.Plane2WorldTransform;
            var inverseMatrix = shadow.World2PlaneTransform;
            // Moves the loops into the triangle's plane coordinates first, so grouping runs in 2D
            // there; the results are mapped back with plane Z set to 0.
            var paths = shadow.Loops.Select(x => x.Select(point => inverseMatrix.OfPoint(point))).Select(x => x.PointsTo2DPathD()).ToArray();
            var gorupedPaths = GroupPaths(paths);
            foreach (var gorupedPath in gorupedPaths)
            {
              //outer
              var outerRings = new List<List<XYZ>>();
              var outerLoop = gorupedPath.OuterLoop.Select(point => new XYZ(point.x, point.y, 0)).Select(x => transformationMatrix.OfPoint(x)).ToList();
              outerRings.Add(outerLoop);
              //inner loops
              foreach (var innerLoop in gorupedPath.InnerLoops)
              {
                var inner = innerLoop.Select(point => new XYZ(point.x, point.y, 0)).Select(x => transformationMatrix.OfPoint(x)).ToList();
                outerRings.Add(inner);
              }

              // Rings that PointsToCurveLoop returns as null are dropped, and a group with none
              // left yields no solid.
              var curveLoops = outerRings.Select(x => x.PointsToCurveLoop()).Where(x => x != null).ToList();
              if (curveLoops.Count > 0)
              {
                try
                {
                  // Extrudes by thickness along the face normal. A failed extrusion is skipped
                  // silently and the other groups carry on.
                  var solid = GeometryCreationUtilities.CreateExtrusionGeometry(curveLoops, shadow.Normal, thickness);
                  res.Add(solid);
                }
                catch (Exception)
                {
                }
              }
            }
          }
          return res;
        }
        public List<ShadowOnFace> Shadows { get; set; } = new List<ShadowOnFace>();
    }
}
