/*
 * Wraps a toposolid, floor or footprint roof, possibly from a linked model, together with its type
 * thickness and a MeshInfo built from its top faces. When a link instance is given, its transform
 * is stored and passed to MeshInfo so that vertex locations are in host coordinates. Without a
 * link instance the transform is null and locations stay as they are. MeshInfo reads no geometry
 * until its Vertices or Edges are first used.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

using ZENBERA.Revit.Extensions;

namespace Landscape.Common.Triangulation
{
    internal class SlabBase : IBaseElement
    {
        public double Thickness { get; }
        public MeshInfo MeshInfo { get; }
        public Element BaseElement { get; }
        public Transform Transform { get; }
        public RevitLinkInstance LinkInstance { get; }

        public SlabBase(Toposolid toposolid, RevitLinkInstance linkInstance = null)
        {
            BaseElement = toposolid;
            LinkInstance = linkInstance;
            Transform = linkInstance?.GetTransform();

            Thickness = toposolid.GetToposolidType().GetThickness();
            MeshInfo = new MeshInfo(toposolid, Transform);
        }

        public SlabBase(Floor floor, RevitLinkInstance linkInstance = null)
        {
            BaseElement = floor;
            LinkInstance = linkInstance;
            Transform = linkInstance?.GetTransform();

            Thickness = floor.FloorType.GetThickness();
            MeshInfo = new MeshInfo(floor, Transform);
        }

        public SlabBase(FootPrintRoof roof, RevitLinkInstance linkInstance = null)
        {
            BaseElement = roof;
            LinkInstance = linkInstance;
            Transform = linkInstance?.GetTransform();

            Thickness = roof.RoofType.GetThickness();
            MeshInfo = new MeshInfo(roof, Transform);
        }

        /// <summary>
        /// Delegates to the element extension, targeting faces and passing the seed points, the
        /// optional tolerances and LinkInstance.
        /// </summary>
        public XYZ[] GetVerticalProjectionToElement(System.Collections.Generic.IList<XYZ> seedPoints, System.Collections.Generic.IEnumerable<double> tolerances = null)
        {
            return BaseElement.GetVerticalProjectionToElement(seedPoints, FindReferenceTarget.Face, true, tolerances, LinkInstance);
        }
    }
}
