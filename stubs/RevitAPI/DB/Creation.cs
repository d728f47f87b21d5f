// Stand-in for the host's API (Autodesk Revit 2025): the document's creation methods.
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public partial class ItemFactoryBase
    {
        internal ItemFactoryBase(DB.Document document) { Document = document; }

        internal DB.Document Document { get; }

        /// <summary>
        /// A model curve on the plane (Revit throws when the curve is off it). On the plane of a
        /// sketch being edited in a SketchEditScope, the curve joins that sketch's profile.
        /// </summary>
        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            Document.EnsureModifiable();
            var plane = sketchPlane.GetPlane();
            foreach (var point in new[] { geometryCurve.GetEndPoint(0), geometryCurve.GetEndPoint(1), geometryCurve.Evaluate(0.5, true) })
                if (System.Math.Abs((point - plane.Origin).DotProduct(plane.Normal)) > 1e-6)
                    throw new Exceptions.ArgumentException("The curve does not lie in the sketch plane.");
            var sketch = SketchEditScope.EditedSketch(Document);
            var curve = new ModelCurve(geometryCurve, sketchPlane.Id)
            {
                Category = Document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines),
                SketchId = sketch != null && sketch.SketchPlaneId == sketchPlane.Id ? sketch.Id : ElementId.InvalidElementId,
            };
            return Document.AddElement(curve);
        }

        public DetailCurve NewDetailCurve(DB.View view, Curve geometryCurve)
        {
            Document.EnsureModifiable();
            var curve = new DetailCurve(geometryCurve, view.SketchPlaneId)
            {
                OwnerViewId = view.Id,
                Category = Document.Settings.Categories.get_Item(BuiltInCategory.OST_Lines),
            };
            return Document.AddElement(curve);
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
            => FamilyInstance.Create(Document, location, symbol, null, null);

        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, DB.View specView)
            => FamilyInstance.Create(Document, origin, symbol, null, specView.Id);
    }

    public partial class Document : ItemFactoryBase
    {
        internal Document(DB.Document document) : base(document) { }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
            => FamilyInstance.Create(Document, location, symbol, level.Id, null);

        /// <summary>
        /// An opening cut through a floor, roof or ceiling by the profile.
        /// </summary>
        public Opening NewOpening(Element hostElement, CurveArray profile, bool bPerpendicularFace)
            => Opening.Create(Document, hostElement, profile.Cast<Curve>().ToList());
    }
}
