// Stand-in for the host's API (Autodesk Revit 2025): imported CAD files (layers, curves, polylines and nested blocks).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An imported file: its category is named after the file and has one subcategory (with its graphics style) per layer;
    /// its content is the file's geometry, blocks being nested instances whose symbol element is named "file.block".
    /// </summary>
    public partial class ImportInstance
    {
        internal readonly List<GeometryObject> Content = new List<GeometryObject>();

        internal static ImportInstance Create(Document document, string fileName, Transform placement = null)
        {
            var category = new Category(document.Settings.Categories, document.NewElementId(), fileName, null, false);
            return document.AddElement(new ImportInstance { Name = fileName, Category = category, InstanceTransform = placement ?? Transform.Identity });
        }

        /// <summary>
        /// Puts the geometry on the layer (made on first use).
        /// </summary>
        internal T OnLayer<T>(T geometry, string layer) where T : GeometryObject
        {
            var category = Category.AddSubCategory(layer);
            geometry.GraphicsStyleId = (category.GetGraphicsStyle(GraphicsStyleType.Projection) ?? Document.AddElement(new GraphicsStyle(category))).Id;
            return geometry;
        }

        /// <summary>
        /// A block of this file holding content (in the block's coordinates), inserted by transform.
        /// </summary>
        internal GeometryInstance Block(string name, Transform transform, params GeometryObject[] content)
        {
            var symbol = Document.AddElement(new Element { Name = Name + "." + name });
            return new GeometryInstance(transform, new GeometryElement(content), symbol.Id, Document);
        }
    }
}
