// Stand-in for the host's API (Autodesk Revit 2025): the bounding box of tags (planting group tags, the tag arranger).
namespace Autodesk.Revit.DB
{
    public partial class IndependentTag
    {
        /// <summary>
        /// Every tag's size on paper (ft); in the model it grows with the view's scale.
        /// </summary>
        internal const double PaperWidth = 0.02, PaperHeight = 0.01;

        /// <summary>
        /// A box of the paper size centred on the head, leaders left out.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var half = new XYZ(PaperWidth, PaperHeight, 0) * ((view ?? Document.GetElement(OwnerViewId) as View)?.Scale ?? 1) / 2;
            return new BoundingBoxXYZ { Min = TagHeadPosition - half, Max = TagHeadPosition + half };
        }
    }
}
