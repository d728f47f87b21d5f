// Stand-in for the host's API (Autodesk Revit 2025): element filters.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// PassesFilter is false for a null element.
    /// </summary>
    public abstract partial class ElementFilter : IDisposable
    {
        internal ElementFilter() { }

        public abstract bool PassesFilter(Element element);

        public void Dispose() { }
    }

    public partial class ElementClassFilter : ElementFilter
    {
        private readonly Type type;
        private readonly bool inverted;

        public ElementClassFilter(Type type) : this(type, false) { }

        /// <summary>
        /// Any type is accepted here. Revit throws an ArgumentException for a type that does not
        /// derive from Element or that this filter does not support.
        /// </summary>
        public ElementClassFilter(Type type, bool inverted)
        {
            this.type = type ?? throw new ArgumentNullException(nameof(type));
            this.inverted = inverted;
        }

        public override bool PassesFilter(Element element) => element != null && type.IsInstanceOfType(element) != inverted;
    }

    public partial class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId categoryId;

        public ElementCategoryFilter(BuiltInCategory category) { categoryId = new ElementId(category); }

        public override bool PassesFilter(Element element) => element?.Category != null && element.Category.Id == categoryId;
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<ElementId> categoryIds = new HashSet<ElementId>();

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories)
        {
            foreach (var category in categories) categoryIds.Add(new ElementId(category));
        }

        public override bool PassesFilter(Element element) => element?.Category != null && categoryIds.Contains(element.Category.Id);
    }

    public partial class ElementIdSetFilter : ElementFilter
    {
        private readonly HashSet<ElementId> ids;

        public ElementIdSetFilter(ICollection<ElementId> ids)
        {
            if (ids == null || ids.Count == 0) throw new Exceptions.ArgumentException("The input id set is empty.");
            this.ids = new HashSet<ElementId>(ids);
        }

        public override bool PassesFilter(Element element) => element != null && ids.Contains(element.Id);
    }

    public partial class LogicalAndFilter : ElementFilter
    {
        private readonly ElementFilter first, second;

        /// <summary>
        /// Null filters are stored without a check and only fail later, in PassesFilter, with a
        /// NullReferenceException. Revit rejects a null argument at construction with an
        /// ArgumentNullException.
        /// </summary>
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) { first = filter1; second = filter2; }

        public override bool PassesFilter(Element element) => first.PassesFilter(element) && second.PassesFilter(element);
    }

    public partial class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter first, second;

        /// <summary>
        /// As with LogicalAndFilter, a null filter is not checked here, whereas Revit throws an
        /// ArgumentNullException when the filter is built.
        /// </summary>
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { first = filter1; second = filter2; }

        public override bool PassesFilter(Element element) => first.PassesFilter(element) || second.PassesFilter(element);
    }

    /// <summary>
    /// Passes elements whose bounding box (get_BoundingBox(null)) meets the outline widened by the tolerance.
    /// </summary>
    public partial class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly XYZ min, max;

        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0) { }

        public BoundingBoxIntersectsFilter(Outline outline, double tolerance)
        {
            var widen = new XYZ(tolerance, tolerance, tolerance);
            min = outline.MinimumPoint - widen;
            max = outline.MaximumPoint + widen;
        }

        public override bool PassesFilter(Element element)
        {
            var box = element?.get_BoundingBox(null);
            return box != null
                && box.Min.X <= max.X && box.Max.X >= min.X
                && box.Min.Y <= max.Y && box.Max.Y >= min.Y
                && box.Min.Z <= max.Z && box.Max.Z >= min.Z;
        }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>
    /// Passes elements holding an entity of the schema.
    /// </summary>
    public partial class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid schemaGuid;

        public ExtensibleStorageFilter(Guid schemaGuid) { this.schemaGuid = schemaGuid; }

        public override bool PassesFilter(Element element) => element != null && element.EntityTable.ContainsKey(schemaGuid);
    }
}
