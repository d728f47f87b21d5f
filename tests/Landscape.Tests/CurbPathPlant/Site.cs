/*
 * Builds the fixture that the curb, path and planting tests share. One committed transaction
 * creates the site, and command data is then made on the same document. AddSymbol and AddLine
 * start no transaction of their own, so callers open one first, as the constructor and the tests
 * do.
 */
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Landscape.Tests.SharedCode;

namespace Landscape.Tests.CurbPathPlant
{
    /// <summary>
    /// A document with a level at elevation z, a 10×10 floor on it (top at z), a 3D view type and a
    /// planting type "Oak", opened in a UI application.
    /// </summary>
    internal class Site
    {
        public readonly Document Doc = new Application().NewDocument();
        public readonly Level Level;
        public readonly Floor Floor;
        public readonly FamilySymbol Oak;
        public readonly ExternalCommandData CommandData;

        public Site(double z = 0)
        {
            using var t = new Transaction(Doc, "site");
            t.Start();
            Level = Level.Create(Doc, z);
            var type = Doc.AddElement(new FloorType("F", 1));
            Floor = Floor.Create(Doc, new List<CurveLoop> { CurveLoop.Create(Shapes.Rectangle(0, 0, 10, 10)) }, type.Id, Level.Id);
            Doc.AddElement(new ViewFamilyType("3D", ViewFamily.ThreeDimensional));
            Oak = AddSymbol("Oak");
            t.Commit();
            var uiapp = new UIApplication(Doc.Application) { ActiveUIDocument = new UIDocument(Doc) };
            CommandData = new ExternalCommandData(uiapp);
        }

        public FamilySymbol AddSymbol(string name)
        {
            // Each call adds a planting family and a symbol that share the given name, so
            // AddSymbol("Pine") yields a second planting type beside Oak.
            var family = Doc.AddElement(new Family(name, Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Planting), FamilyPlacementType.OneLevelBased));
            return Doc.AddElement(new FamilySymbol(family, name));
        }

        /// <summary>
        /// The line is drawn at z 0 on a horizontal sketch plane through the origin, whatever the
        /// level's elevation; AddLine(0, 0, 10, 0) gives a 10 ft line along X.
        /// </summary>
        public ModelCurve AddLine(double x0, double y0, double x1, double y1)
            => Doc.Create.NewModelCurve(Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)), SketchPlane.Create(Doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero)));
    }
}
