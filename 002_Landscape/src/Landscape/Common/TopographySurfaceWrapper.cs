/*
 * Wraps a topography surface, optionally seen through a link instance, so it can be handled
 * through ITriangulatedElementWrapper alongside floors. The constructor captures the link
 * transform once. Edges and BoundaryCurves are computed from that transform on first read and then
 * cached. Projection and point-adding calls pass straight to extension methods on the surface.
 * With no link instance the transform is null and coordinates stay in the surface's own document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.Common
{
    public class TopographySurfaceWrapper : ITriangulatedElementWrapper
    {
        public Element BaseElement => TopographySurface;

        public TopographySurface TopographySurface { get; private set; }
        public RevitLinkInstance LinkInstance { get; private set; }
        /// <summary>
        /// Null when no link instance was given; both lazy properties then skip the coordinate
        /// mapping.
        /// </summary>
        public Transform Transform { get; private set; }


        private List<Tuple<XYZ, XYZ>> _Edges;

        public List<Tuple<XYZ, XYZ>> Edges
        {
            get
            {
                if (_Edges == null)
                {
                    // A null result leaves the field null, so the query is repeated on the next
                    // read.
                    _Edges = TopographySurface?.GetTopoEdges(Transform);
                }
                return _Edges;
            }
            private set { _Edges = value; }
        }

        private List<CurveArray> _BoundaryCurves;

        public List<CurveArray> BoundaryCurves
        {
            get
            {
                if (_BoundaryCurves == null)
                {
                    // Each boundary loop of points is moved into link coordinates when there is a
                    // transform and flattened to Z = 0. It is then turned into a CurveArray using
                    // the application's short curve tolerance. The loops are sorted by ascending
                    // area, so the smallest loop comes first.
                    _BoundaryCurves = Transform == null
                        ? this.TopographySurface?.GetTopographySurfaceBoundariesPoints()
                        ?.Select(x => x.Select(pt => new XYZ(pt.X, pt.Y, 0)).ToList())
                            ?.Select(x => x.CreateFloorBoundariesFromPoints(TopographySurface.Document.Application.ShortCurveTolerance))
                            ?.OrderBy(TopographyUtil.ComputeArea) ?.ToList()
                        : this.TopographySurface?.GetTopographySurfaceBoundariesPoints()
                            ?.Select(x => x.Select(pt => { var tpt = this.Transform.OfPoint(pt); return new XYZ(tpt.X, tpt.Y, 0); }).ToList())
                            ?.Select(x => x.CreateFloorBoundariesFromPoints(TopographySurface.Document.Application.ShortCurveTolerance))
                            ?.OrderBy(TopographyUtil.ComputeArea) ?.ToList();
                }
                return _BoundaryCurves;
            }
            private set { _BoundaryCurves = value; }
        }

        /// <summary>
        /// A topography surface has no slab body, so zero is reported.
        /// </summary>
        public double Thickness => 0;

        public TopographySurfaceWrapper(TopographySurface topographySurface, RevitLinkInstance linkInstance)
        {
            TopographySurface = topographySurface;
            LinkInstance = linkInstance;
            Transform = this.LinkInstance?.GetTransform();
        }

        public XYZ[] GetVerticalProjectionToElement(IList<XYZ> seedPoints, IEnumerable<double> tolerances = null)
        {
            // Projection targets the surface mesh and passes the link instance and tolerances
            // through.
            return this.TopographySurface.GetVerticalProjectionToElement(seedPoints, targetType: FindReferenceTarget.Mesh, tolerances: tolerances, linkInstance: LinkInstance);
        }

        public void AddPoints(IList<XYZ> points)
        {
            this.TopographySurface.AddPoints(points);
        }
    }
}
