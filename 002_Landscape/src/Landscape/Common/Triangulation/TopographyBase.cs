/*
 * Adapts a topography surface, optionally from a linked model, to the base-element interface. It
 * builds mesh data from the surface's first topo mesh and forwards vertical point projection to
 * the surface.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using ZENBERA.Revit.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.Common.Triangulation
{
    internal class TopographyBase : IBaseElement
    {
        public double Thickness => 0;
        public MeshInfo MeshInfo { get; }
        private TopographySurface TopographySurface { get; }
        public Element BaseElement => TopographySurface;
        public Transform Transform { get; }
        public RevitLinkInstance LinkInstance { get; }
        public TopographyBase(TopographySurface topographySurface, RevitLinkInstance linkInstance)
        {
            TopographySurface = topographySurface;
            LinkInstance = linkInstance;
            // Null when no link instance is given, so MeshInfo then receives a null transform.
            Transform = linkInstance?.GetTransform();
            MeshInfo = new MeshInfo(GeometryUtil.GetTopoMesh(topographySurface).First(), Transform);
        }

        /// <summary>
        /// Projects onto all reference targets, passing the caller's tolerances and the link
        /// instance through unchanged.
        /// </summary>
        public XYZ[] GetVerticalProjectionToElement(IList<XYZ> seedPoints, IEnumerable<double> tolerances = null)
        {
            return TopographySurface.GetVerticalProjectionToElement(seedPoints, FindReferenceTarget.All, true, tolerances, LinkInstance);
        }
    }
}
