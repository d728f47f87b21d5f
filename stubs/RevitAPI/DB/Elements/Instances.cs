// Stand-in for the host's API (Autodesk Revit 2025): instances (family instances, imports, links) and direct shapes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Instance : Element
    {
        internal Instance() { }

        /// <summary>
        /// The placement of instances that have no point location (imports, links).
        /// </summary>
        internal Transform InstanceTransform = Transform.Identity;

        internal virtual Transform CurrentTransform() => InstanceTransform;

        public Transform GetTransform() => new Transform(CurrentTransform());

        public Transform GetTotalTransform() => GetTransform();

        internal override void MoveBy(XYZ translation)
        {
            if (Location != null)
            {
                base.MoveBy(translation);
                return;
            }
            Document.EnsureModifiable();
            InstanceTransform = Transform.CreateTranslation(translation).Multiply(InstanceTransform);
        }
    }

    /// <summary>
    /// Placed at a LocationPoint; its transform is the point's rotation about Z, mirrored when
    /// Mirrored is set, moved to the point.
    /// </summary>
    public partial class FamilyInstance : Instance
    {
        internal FamilyInstance(FamilySymbol symbol, XYZ point)
        {
            TypeId = symbol.Id;
            Category = symbol.Category;
            Location = new LocationPoint(point) { Element = this };
            SetParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "");
        }

        internal bool Mirrored;

        public FamilySymbol Symbol
        {
            get => Document?.GetElement(TypeId) as FamilySymbol;
            set
            {
                Document?.EnsureModifiable();
                TypeId = value.Id;
            }
        }

        /// <summary>
        /// About a vertical axis only: the point turns about it and the rotation grows.
        /// </summary>
        internal override void RotateBy(Line axis, double angle)
        {
            Document.EnsureModifiable();
            if (!axis.Direction.CrossProduct(XYZ.BasisZ).IsZeroLength())
                throw new NotImplementedException("Rotating a family instance about an axis that is not vertical.");
            Location.TransformBy(Location.RotationAbout(axis, angle));
        }

        /// <summary>
        /// In a vertical plane only: the point is reflected, Mirrored flips and the rotation becomes 2a - r
        /// (a: the angle of the plane's normal).
        /// </summary>
        internal override void MirrorBy(Plane plane)
        {
            Document.EnsureModifiable();
            var n = plane.Normal;
            if (Math.Abs(n.Z) > 1e-9) throw new NotImplementedException("Mirroring a family instance in a plane that is not vertical.");
            var location = (LocationPoint)Location;
            location.Point = Location.ReflectionIn(plane).OfPoint(location.Point);
            location.Rotation = 2 * Math.Atan2(n.Y, n.X) - location.Rotation;
            Mirrored = !Mirrored;
        }

        internal override Transform CurrentTransform()
        {
            var location = (LocationPoint)Location;
            var transform = Transform.CreateRotation(XYZ.BasisZ, location.Rotation);
            if (Mirrored) transform.BasisX = transform.BasisX.Negate();
            transform.Origin = location.Point;
            return transform;
        }

        /// <summary>
        /// Places an instance of an active symbol (Revit throws for an inactive one).
        /// </summary>
        internal static FamilyInstance Create(Document document, XYZ location, FamilySymbol symbol, ElementId levelId, ElementId ownerViewId)
        {
            if (symbol == null || !symbol.IsActive)
                throw new Exceptions.ArgumentException("The symbol is not active.");
            var instance = new FamilyInstance(symbol, location) { LevelId = levelId ?? ElementId.InvalidElementId, OwnerViewId = ownerViewId ?? ElementId.InvalidElementId };
            return document.AddElement(instance);
        }
    }

    public partial class ImportInstance : Instance
    {
        internal ImportInstance() { }

        /// <summary>
        /// One instance of the imported file's content (CADImports.cs), placed by the import's transform.
        /// </summary>
        public override GeometryElement get_Geometry(Options options) => new GeometryElement(new[] { new GeometryInstance(InstanceTransform, new GeometryElement(Content), TypeId, Document) });
    }

    public partial class RevitLinkInstance : Instance
    {
        internal RevitLinkInstance(Document linkDocument) { LinkDocument = linkDocument; linkDocument.IsLinked = true; }

        internal Document LinkDocument;

        public Document GetLinkDocument() => LinkDocument;
    }

    public partial class DirectShape : Element
    {
        internal DirectShape() { }

        internal List<GeometryObject> Shape = new List<GeometryObject>();

        public string ApplicationId { get; set; } = "";

        public string ApplicationDataId { get; set; } = "";

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            var category = document.Settings.Categories.Find(categoryId)
                ?? throw new Exceptions.ArgumentException("categoryId is not a category.");
            var shape = new DirectShape { Category = category };
            shape.SetParameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "");
            return document.AddElement(shape);
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            Document?.EnsureModifiable();
            Shape = shape.ToList();
        }

        public override GeometryElement get_Geometry(Options options) => new GeometryElement(Shape);
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        NonStructural = 0,
    }
}
