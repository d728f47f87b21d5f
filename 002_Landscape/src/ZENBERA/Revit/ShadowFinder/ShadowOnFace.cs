/*
 * Pairs one triangle with the shadow loops lying on it and measures both. Areas come out two ways:
 * in the triangle's own plane, through a plane transform that is built on first use and cached,
 * and as a plain XY footprint that drops Z. GetAreaResult measures the whole triangle, then sums
 * the loop areas with the Clipper path helpers.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZENBERA.Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENBERA.Revit.ShadowFinder
{
    internal class ShadowOnFace
    {
        Transform _World2PlaneTransform = null;
        Transform _Plane2WorldTransform = null;

        public ShadowOnFace(DATriangle baseTriangle, List<List<XYZ>> loops)
        {
            BaseTriangle = baseTriangle;
            Loops = loops;
        }
        //----------------------------------------------
        public List<List<XYZ>> Loops { get; private set; }
        public XYZ Normal => BaseTriangle.Normal;
        public DATriangle BaseTriangle { get; private set; }
        //----------------------------------------------
        public Transform World2PlaneTransform => _World2PlaneTransform ?? (_World2PlaneTransform = Plane2WorldTransform.Inverse);
        public Transform Plane2WorldTransform => _Plane2WorldTransform ?? (_Plane2WorldTransform = GetPlane2WorldTransform());
        //----------------------------------------------
        Transform GetPlane2WorldTransform()
        {
          // Plane creation throws for a degenerate normal, and that is reported as an invalid
          // triangle plane.
          try
          {
            using (var plane = Plane.CreateByNormalAndOrigin(Normal, BaseTriangle.P0))
              return plane.GetTransform();
          }
          catch (Exception ex)
          {
            throw new InvalidOperationException("Cannot create a plane from the triangle normal.", ex);
          }
        }
        //----------------------------------------------
        public ShadowAreaResult GetAreaResult()
        {
          var res = new ShadowAreaResult();
          //total
          var actualTotalPath = GetActualPath(new[] { BaseTriangle.P0, BaseTriangle.P1, BaseTriangle.P2 });
          // The triangle's area is made positive, since its sign follows the vertex order.
          res.ActualTotalArea = Math.Abs(Helpers.GetArea(actualTotalPath));
          var flatTotalPath = GetFlatPath(new[] { BaseTriangle.P0, BaseTriangle.P1, BaseTriangle.P2 });
          res.FlatTotalArea = Math.Abs(Helpers.GetArea(flatTotalPath));

          res.ActualShadowArea = 0;
          res.FlatShadowArea = 0;
          // With no loops, both shadow areas stay zero.
          if (Loops != null && Loops.Count > 0)
          {
            //***********
            //shadow
            foreach (var loop in Loops)
            {
              var actualPath = GetActualPath(loop);
              // Loop areas are added as Helpers.GetArea returns them, and only the total is made
              // positive, so each loop's sign affects the sum.
              res.ActualShadowArea += Helpers.GetArea(actualPath);

              var flatPath = GetFlatPath(loop);
              res.FlatShadowArea += Helpers.GetArea(flatPath);
            }

            if (res.ActualShadowArea < 0 )
            { 
              res.ActualShadowArea = -res.ActualShadowArea;
            }
            if (res.FlatShadowArea < 0)
            {
              res.FlatShadowArea = -res.FlatShadowArea;
            }
          }
          return res;
        }
        /// <summary>
        /// Uses the triangle's plane coordinates, so the area measured is the true area on the
        /// sloped face.
        /// </summary>
        PathD GetActualPath(IEnumerable<XYZ> points) => new PathD(points.Select(x => World2PlaneTransform.OfPoint(x)).Select(p => new PointD(p.X, p.Y)));
        /// <summary>
        /// Drops Z from the world points, giving the area as projected onto the XY plane.
        /// </summary>
        PathD GetFlatPath(IEnumerable<XYZ> points) => new PathD(points.Select(p => new PointD(p.X, p.Y)));
    }
}
