// Stand-in for the host's API (Autodesk Revit 2025): a document's categories and subcategories.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum GraphicsStyleType
    {
        Projection,
    }

    /// <summary>
    /// One Category object per document and category, made on first use.
    /// </summary>
    public partial class Categories : APIObject
    {
        // English name and parent id; subcategory parents outside BuiltInCategory (Doors, Windows) use Revit's numbers.
        private static readonly Dictionary<long, (string Name, long Parent)> BuiltIns = new Dictionary<long, (string, long)>
        {
            [(long)BuiltInCategory.OST_Ceilings] = ("Ceilings", 0),
            [(long)BuiltInCategory.OST_CurtainWallMullions] = ("Curtain Wall Mullions", 0),
            [(long)BuiltInCategory.OST_CurtainWallPanels] = ("Curtain Panels", 0),
            [(long)BuiltInCategory.OST_DetailComponents] = ("Detail Items", 0),
            [-2000023] = ("Doors", 0),
            [(long)BuiltInCategory.OST_DoorsGlassProjection] = ("Glass", -2000023),
            [(long)BuiltInCategory.OST_ElectricalEquipment] = ("Electrical Equipment", 0),
            [(long)BuiltInCategory.OST_ElectricalFixtures] = ("Electrical Fixtures", 0),
            [(long)BuiltInCategory.OST_Entourage] = ("Entourage", 0),
            [(long)BuiltInCategory.OST_Floors] = ("Floors", 0),
            [(long)BuiltInCategory.OST_Furniture] = ("Furniture", 0),
            [(long)BuiltInCategory.OST_GenericModel] = ("Generic Models", 0),
            [(long)BuiltInCategory.OST_LightingDevices] = ("Lighting Devices", 0),
            [(long)BuiltInCategory.OST_LightingFixtures] = ("Lighting Fixtures", 0),
            [(long)BuiltInCategory.OST_LightingFixtureSource] = ("Light Source", (long)BuiltInCategory.OST_LightingFixtures),
            [(long)BuiltInCategory.OST_Lines] = ("Lines", 0),
            [(long)BuiltInCategory.OST_Planting] = ("Planting", 0),
            [(long)BuiltInCategory.OST_PlantingTags] = ("Planting Tags", 0),
            [(long)BuiltInCategory.OST_ProjectBasePoint] = ("Project Base Point", 0),
            [(long)BuiltInCategory.OST_Ramps] = ("Ramps", 0),
            [(long)BuiltInCategory.OST_Roofs] = ("Roofs", 0),
            [(long)BuiltInCategory.OST_ShaftOpening] = ("Shaft Openings", 0),
            [(long)BuiltInCategory.OST_Site] = ("Site", 0),
            [(long)BuiltInCategory.OST_Stairs] = ("Stairs", 0),
            [(long)BuiltInCategory.OST_StairsRailing] = ("Railings", 0),
            [(long)BuiltInCategory.OST_Topography] = ("Topography", 0),
            [(long)BuiltInCategory.OST_Toposolid] = ("Toposolid", 0),
            [(long)BuiltInCategory.OST_Walls] = ("Walls", 0),
            [-2000014] = ("Windows", 0),
            [(long)BuiltInCategory.OST_WindowsGlassProjection] = ("Glass", -2000014),
        };

        private readonly Dictionary<long, Category> categories = new Dictionary<long, Category>();

        internal Categories(Document document) { Document = document; }

        internal Document Document { get; }

        /// <summary>
        /// The category, or null for INVALID.
        /// </summary>
        public Category get_Item(BuiltInCategory categoryId) => categoryId == BuiltInCategory.INVALID ? null : GetBuiltIn((long)categoryId);

        /// <summary>
        /// A category or subcategory of this document by id, or null.
        /// </summary>
        internal Category Find(ElementId id)
        {
            if (id == null) return null;
            if (categories.TryGetValue(id.Value, out var category)) return category;
            return id.Value < 0 && (BuiltIns.ContainsKey(id.Value) || System.Enum.IsDefined(typeof(BuiltInCategory), id.Value)) ? GetBuiltIn(id.Value) : null;
        }

        internal void Register(Category category) => categories[category.Id.Value] = category;

        private Category GetBuiltIn(long id)
        {
            if (categories.TryGetValue(id, out var category)) return category;
            var (name, parentId) = BuiltIns.TryGetValue(id, out var known) ? known : (((BuiltInCategory)id).ToString().Replace("OST_", ""), 0L);
            return new Category(this, new ElementId(id), name, parentId == 0 ? null : GetBuiltIn(parentId), id == (long)BuiltInCategory.OST_PlantingTags);
        }
    }

    /// <summary>
    /// Registers itself with its owner and its parent when made.
    /// </summary>
    public partial class Category : APIObject
    {
        internal Category(Categories owner, ElementId id, string name, Category parent, bool isTagCategory)
        {
            Owner = owner;
            Id = id;
            Name = name;
            Parent = parent;
            IsTagCategory = isTagCategory;
            owner.Register(this);
            parent?.SubCategories.Insert(this);
        }

        internal Categories Owner { get; }

        public ElementId Id { get; }

        public string Name { get; }

        public Category Parent { get; }

        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

        public bool IsTagCategory { get; }

        /// <summary>
        /// The document's GraphicsStyle element of this category, or null when none was added.
        /// </summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType)
            => Owner.Document.Elements.OfType<GraphicsStyle>().Where(g => g.GraphicsStyleCategory == this).OrderBy(g => g.Id.Value).FirstOrDefault();

        /// <summary>
        /// Adds a subcategory (a line style, an import layer) with the next element id of the document, or returns the one with that name.
        /// </summary>
        internal Category AddSubCategory(string name)
            => SubCategories.TryGet(name, out var existing) ? existing : new Category(Owner, Owner.Document.NewElementId(), name, this, false);
    }

    /// <summary>
    /// Subcategories by name; enumerates Category objects (as object) in name order.
    /// </summary>
    public partial class CategoryNameMap : APIObject, IEnumerable
    {
        private readonly SortedDictionary<string, Category> map = new SortedDictionary<string, Category>(System.StringComparer.Ordinal);

        internal CategoryNameMap() { }

        internal void Insert(Category category) => map[category.Name] = category;

        internal bool TryGet(string name, out Category category) => map.TryGetValue(name, out category);

        public IEnumerator GetEnumerator() => map.Values.GetEnumerator();
    }
}
