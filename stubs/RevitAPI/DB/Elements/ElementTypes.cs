// Stand-in for the host's API (Autodesk Revit 2025): element types, families, materials and graphics styles.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementType : Element
    {
        internal ElementType(string name) { Name = name; }

        internal string TypeFamilyName = "";

        public string FamilyName => GetFamilyName();

        internal virtual string GetFamilyName() => TypeFamilyName;

        /// <summary>
        /// A new type of the same class holding a copy of this one's values under a new name.
        /// </summary>
        public ElementType Duplicate(string name)
        {
            Document.EnsureModifiable();
            if (string.IsNullOrEmpty(name) || Document.Elements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
                throw new Exceptions.ArgumentException("The name is empty or already in use by another type.");
            var copy = (ElementType)Snapshot();
            copy.Name = name;
            copy.IsValidObject = true;
            return Document.AddElement(copy);
        }
    }

    public partial class HostObjAttributes : ElementType
    {
        /// <summary>
        /// The type's layers: one layer of the given thickness and material.
        /// </summary>
        internal HostObjAttributes(string name, double thickness, ElementId materialId = null) : base(name)
        {
            Structure = new CompoundStructure(new[] { new CompoundStructureLayer(thickness, materialId ?? ElementId.InvalidElementId) });
        }

        internal CompoundStructure Structure;

        public CompoundStructure GetCompoundStructure() => Structure.Copy();
    }

    public partial class FloorType : HostObjAttributes
    {
        internal FloorType(string name, double thickness, ElementId materialId = null) : base(name, thickness, materialId)
        {
            TypeFamilyName = "Floor";
            SetParameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, thickness, dataType: SpecTypeId.Length);
        }

        public bool IsFoundationSlab { get; internal set; }
    }

    public partial class RoofType : HostObjAttributes
    {
        internal RoofType(string name, double thickness, ElementId materialId = null) : base(name, thickness, materialId) { TypeFamilyName = "Basic Roof"; }
    }

    public partial class ToposolidType : HostObjAttributes
    {
        internal ToposolidType(string name, double thickness, ElementId materialId = null) : base(name, thickness, materialId) { TypeFamilyName = "Toposolid"; }
    }

    public partial class CompoundStructure : APIObject
    {
        private readonly List<CompoundStructureLayer> layers;

        internal CompoundStructure(IEnumerable<CompoundStructureLayer> layers) { this.layers = layers.ToList(); }

        public int VariableLayerIndex { get; internal set; } = -1;

        public IList<CompoundStructureLayer> GetLayers() => layers.Select(l => l.Copy()).ToList();

        public double GetWidth() => layers.Sum(l => l.Width);

        internal CompoundStructure Copy() => new CompoundStructure(GetLayers()) { VariableLayerIndex = VariableLayerIndex };
    }

    public partial class CompoundStructureLayer : APIObject
    {
        internal CompoundStructureLayer(double width, ElementId materialId)
        {
            Width = width;
            MaterialId = materialId;
        }

        public ElementId MaterialId { get; set; }

        /// <summary>
        /// This field is internal, so other assemblies cannot reach it, whereas Revit's
        /// CompoundStructureLayer exposes Width as a public property.
        /// </summary>
        internal double Width;

        internal CompoundStructureLayer Copy() => new CompoundStructureLayer(Width, MaterialId);
    }

    /// <summary>
    /// This enum has fewer members than Revit's FamilyPlacementType, which also has TwoLevelsBased,
    /// CurveBasedDetail and Adaptive, among others.
    /// </summary>
    public enum FamilyPlacementType
    {
        OneLevelBased = 0,
        OneLevelBasedHosted = 1,
        ViewBased = 3,
        WorkPlaneBased = 4,
        CurveBased = 5,
    }

    public partial class Family : Element
    {
        internal Family(string name, Category category, FamilyPlacementType placementType)
        {
            Name = name;
            FamilyCategory = category;
            FamilyPlacementType = placementType;
        }

        public Category FamilyCategory { get; internal set; }

        public FamilyPlacementType FamilyPlacementType { get; internal set; }

        public ISet<ElementId> GetFamilySymbolIds()
            => new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public partial class FamilySymbol : ElementType
    {
        /// <summary>
        /// A type of the family (add the family to the document first); inactive until Activate.
        /// </summary>
        internal FamilySymbol(Family family, string name) : base(name)
        {
            Family = family;
            Category = family.FamilyCategory;
        }

        public Family Family { get; internal set; }

        public bool IsActive { get; internal set; }

        public void Activate()
        {
            Document?.EnsureModifiable();
            IsActive = true;
        }

        internal override string GetFamilyName() => Family?.Name ?? TypeFamilyName;
    }

    public partial class FilledRegionType : ElementType
    {
        internal FilledRegionType(string name) : base(name) { TypeFamilyName = "Filled region"; }

        /// <summary>
        /// In this stub, setting these properties needs no open transaction, whereas Revit throws
        /// when an element is changed outside one.
        /// </summary>
        public Color BackgroundPatternColor { get; set; }

        public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;

        public Color ForegroundPatternColor { get; set; }

        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class TextNoteType : ElementType
    {
        internal TextNoteType(string name) : base(name) { TypeFamilyName = "Text"; }
    }

    /// <summary>
    /// Only ThreeDimensional is declared here, while Revit's ViewFamily also has plans, sections,
    /// elevations, schedules and more.
    /// </summary>
    public enum ViewFamily
    {
        ThreeDimensional = 102,
    }

    public partial class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(string name, ViewFamily viewFamily) : base(name) { ViewFamily = viewFamily; }

        public ViewFamily ViewFamily { get; internal set; }
    }

    public partial class Material : Element
    {
        internal Material(string name) { Name = name; }

        /// <summary>
        /// As in FilledRegionType, these setters skip the transaction check that Revit makes when
        /// an element is modified.
        /// </summary>
        public Color SurfaceBackgroundPatternColor { get; set; }

        public ElementId SurfaceBackgroundPatternId { get; set; } = ElementId.InvalidElementId;

        public Color SurfaceForegroundPatternColor { get; set; }

        public ElementId SurfaceForegroundPatternId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class GraphicsStyle : Element
    {
        internal GraphicsStyle(Category category)
        {
            GraphicsStyleCategory = category;
            Name = category?.Name ?? "";
        }

        public Category GraphicsStyleCategory { get; internal set; }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class RailingType : ElementType
    {
        internal RailingType(string name) : base(name) { TypeFamilyName = "Railing"; }
    }
}
