// Stand-in for the host's API (Autodesk Revit 2025): a wall's box solid, family documents with void extrusions, loading them, and void cuts.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string FamilyTemplatePath { get; internal set; } = "";

        /// <summary>
        /// An empty family document; the template file is not read.
        /// </summary>
        public Document NewFamilyDocument(string templateFileName)
        {
            var document = new Document(this) { Title = System.IO.Path.GetFileNameWithoutExtension(templateFileName) };
            document.FamilyCreate = new Creation.FamilyItemFactory(document);
            return document;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class FamilyItemFactory : ItemFactoryBase
    {
        internal FamilyItemFactory(DB.Document document) : base(document) { }

        public Extrusion NewExtrusion(bool isSolid, CurveArrArray profile, SketchPlane sketchPlane, double end)
            => Document.AddElement(new Extrusion { IsSolid = isSolid, Profile = profile, End = end });
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The profile extruded from its sketch plane along the plane's normal by End, kept as given (the plane is not kept).
    /// </summary>
    public partial class Extrusion : Element
    {
        internal bool IsSolid;
        internal CurveArrArray Profile;
        internal double End;
    }

    public partial class Document
    {
        internal string Title = "";

        public Creation.FamilyItemFactory FamilyCreate { get; internal set; }

        /// <summary>
        /// Adds a generic model family of one type, named after this document, whose content is this document.
        /// </summary>
        public Family LoadFamily(Document targetDocument)
        {
            using var transaction = new Transaction(targetDocument, "Load family");
            transaction.Start();
            var family = targetDocument.AddElement(new Family(Title, targetDocument.Settings.Categories.get_Item(BuiltInCategory.OST_GenericModel), FamilyPlacementType.OneLevelBased) { Source = this });
            targetDocument.AddElement(new FamilySymbol(family, Title));
            transaction.Commit();
            return family;
        }

        public bool Close(bool saveModified)
        {
            Application.CloseDocument(this);
            return true;
        }
    }

    public partial class Family
    {
        /// <summary>
        /// The family document the family was loaded from.
        /// </summary>
        internal Document Source;
    }

    public partial class Element
    {
        /// <summary>
        /// The instances whose voids cut this element.
        /// </summary>
        internal List<ElementId> CuttingVoids = new List<ElementId>();
    }

    public static partial class InstanceVoidCutUtils
    {
        public static void AddInstanceVoidCut(Document document, Element element, Element cuttingInstance)
        {
            document.EnsureModifiable();
            element.CuttingVoids = element.CuttingVoids.Append(cuttingInstance.Id).ToList();
        }
    }

    public partial class Wall
    {
        /// <summary>
        /// A box over the straight location line, Width wide, from the base (base level plus base
        /// offset) to the top (base plus unconnected height, or top level plus top offset).
        /// </summary>
        public override GeometryElement get_Geometry(Options options)
        {
            double LevelElevation(BuiltInParameter parameter) => (Document.GetElement(get_Parameter(parameter).AsElementId()) as Level)?.ProjectElevation ?? 0;
            var bottom = LevelElevation(BuiltInParameter.WALL_BASE_CONSTRAINT) + get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble();
            var top = get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId() == ElementId.InvalidElementId
                ? bottom + get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble()
                : LevelElevation(BuiltInParameter.WALL_HEIGHT_TYPE) + get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).AsDouble();
            var curve = ((LocationCurve)Location).Curve;
            XYZ start = curve.GetEndPoint(0), end = curve.GetEndPoint(1), side = (end - start).CrossProduct(XYZ.BasisZ).Normalize() * (Width / 2);
            var corners = new[] { start - side, end - side, end + side, start + side }.Select(p => new XYZ(p.X, p.Y, bottom)).ToList();
            var loop = new CurveLoop(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % 4])));
            return new GeometryElement(new GeometryObject[] { GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, top - bottom) });
        }
    }
}
