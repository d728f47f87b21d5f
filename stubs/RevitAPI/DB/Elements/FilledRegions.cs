// Stand-in for the host's API (Autodesk Revit 2025): shaft openings (unhosted, in OST_ShaftOpening) and an opening's box.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Opening
    {
        internal double Height;

        /// <summary>
        /// A shaft: no host, its profile sketched at bottom, reaching height up.
        /// </summary>
        internal static Opening CreateShaft(Document document, IList<Curve> profile, double bottom, double height)
        {
            var shaft = document.AddElement(new Opening { Height = height, Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_ShaftOpening) });
            shaft.SketchId = Sketch.Create(document, shaft, new[] { profile }, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, bottom))).Id;
            return shaft;
        }

        /// <summary>
        /// The sketch's extent, Height up from its lowest point.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var points = BoundaryCurves.Cast<Curve>().SelectMany(c => c.Tessellate()).ToList();
            if (points.Count == 0) return null;
            var box = BoundingBoxXYZ.Of(points);
            box.Max = new XYZ(box.Max.X, box.Max.Y, System.Math.Max(box.Min.Z + Height, box.Max.Z));
            return box;
        }
    }
}
