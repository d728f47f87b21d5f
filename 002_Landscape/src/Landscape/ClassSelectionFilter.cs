/*
 * A selection filter that accepts elements whose runtime type exactly equals a given class,
 * optionally narrowed by an extra ElementFilter. When a host document is supplied, references are
 * resolved through the RevitLinkInstance they hit, so elements inside linked models can be picked.
 */
using System;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Architecture;

namespace Landscape;

public class ClassSelectionFilter : ISelectionFilter
{
    private Document _doc;
    private ElementFilter _elementFilter;
    private Type _type;

    #region Methods

    public bool AllowElement(Element elem)
    {
        return _doc != null || elem.IsValidObject && elem.GetType() == _type &&
        (_elementFilter == null || _elementFilter.PassesFilter(elem));
    }

    public bool AllowReference(Reference reference, XYZ position)
    {
        if (_doc == null)
        {
            return false;
        }
        // Only references that land on a link instance pass; the linked element found by
        // LinkedElementId then gets the same type and filter test.
        if (_doc.GetElement(reference) is not RevitLinkInstance link)
        {
            return false;
        }

        var element = link.GetLinkDocument().GetElement(reference.LinkedElementId);
        return element.IsValidObject && element.GetType() == _type && (_elementFilter == null || _elementFilter.PassesFilter(element));
    }

    public ClassSelectionFilter(Type classType, ElementFilter elementFilter = null, Document documentForSelectFromLink = null)
    {
        _type = classType;
        _elementFilter = elementFilter;
        _doc = documentForSelectFromLink;
    }

    #endregion
}
