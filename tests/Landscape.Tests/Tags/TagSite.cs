using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace Landscape.Tests.Tags
{
    /// <summary>
    /// A document with an active plan view (scale 100, so a tag's box is 2 × 1), a Generic Model
    /// planting type, two planting tag types and the line style "Thin", opened in a UI application.
    /// A transaction stays open for the test.
    /// </summary>
    internal class TagSite
    {
        public readonly Document Doc = new Application().NewDocument();
        public readonly UIApplication UIApp;
        public readonly ViewPlan View;
        public readonly FamilySymbol TagType, OtherTagType;
        public readonly Category Thin;
        private readonly FamilySymbol plant;

        public TagSite()
        {
            new Transaction(Doc, "t").Start();
            View = Doc.AddElement(new ViewPlan());
            Doc.ActiveView = View;
            plant = Symbol("Tree", BuiltInCategory.OST_GenericModel);
            plant.Activate();
            TagType = Symbol("Tag", BuiltInCategory.OST_PlantingTags);
            OtherTagType = Symbol("Tag2", BuiltInCategory.OST_PlantingTags);
            Thin = Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).AddSubCategory("Thin");
            Doc.AddElement(new GraphicsStyle(Thin));
            UIApp = new UIApplication(Doc.Application) { ActiveUIDocument = new UIDocument(Doc) };
        }

        private FamilySymbol Symbol(string name, BuiltInCategory category)
        {
            var family = Doc.AddElement(new Family(name, Doc.Settings.Categories.get_Item(category), FamilyPlacementType.OneLevelBased));
            return Doc.AddElement(new FamilySymbol(family, name));
        }

        public FamilyInstance Plant(double x, double y) => Doc.Create.NewFamilyInstance(new XYZ(x, y, 0), plant, StructuralType.NonStructural);

        /// <summary>
        /// A tag with its head at (x, y) and a free leader to a planting at each end.
        /// </summary>
        public IndependentTag Tag(double x, double y, params XYZ[] ends)
        {
            var references = ends.Select(e => new Reference(Plant(e.X, e.Y))).ToList();
            var tag = IndependentTag.Create(Doc, TagType.Id, View.Id, references[0], true, TagOrientation.AnyModelDirection, new XYZ(x, y, 0));
            tag.AddReferences(references.Skip(1).ToList());
            tag.LeaderEndCondition = LeaderEndCondition.Free;
            for (var i = 0; i < ends.Length; i++) tag.SetLeaderEnd(references[i], ends[i]);
            return tag;
        }
    }
}
