/*
 * Picks elements for the filled-region-from-floor commands: FilledRegions that carry
 * FilledRegionFrmFloorXD extensible-storage data, and Floors or Toposolids. Every FilledRegion
 * check goes through one storage filter, built on first use and shared by all instances.
 * SelectFilledRegions uses the current selection when it already holds matching regions and
 * prompts only when it does not. Exceptions thrown while picking, such as a cancelled pick, reach
 * the caller.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ExtensibleStorageExtension.SimpleXData;

using Landscape.FilledRegionFrmFloor.Models;

using Shared_Revit;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.FilledRegionFrmFloor.Services;
internal class SelectionService
{
    public static readonly Type TypeOfFilledRegion = typeof(FilledRegion);
    /// <summary>
    /// Static cache filled lazily by FilledRegionFilter, so the filter is built once per process.
    /// </summary>
    private static ExtensibleStorageFilter? _FilledRegionFilter;
    private readonly UIDocument uidoc;

    /// <summary>
    /// Looks up the schema registered for FilledRegionFrmFloorXD, which may be null.
    /// </summary>
    public static Schema? GetXDataSchema()
    {
        return SimpleXDataExtension.LookupSchema(typeof(FilledRegionFrmFloorXD));
    }
    public static ExtensibleStorageFilter FilledRegionFilter =>
    _FilledRegionFilter ??= SimpleXDataExtension.GetExtensibleStorageFilter(typeof(FilledRegionFrmFloorXD));
    public SelectionService(UIDocument uidoc)
    {
        this.uidoc = uidoc;
    }

    public IList<FilledRegion> SelectFilledRegions()
    {
        Document doc = uidoc.Document;

        // Preselected elements that fail the filter are silently dropped, not reported.
        FilledRegion[] result1 = [.. uidoc
            .Selection
            .GetElementIds()
            .Select(doc.GetElement)
            .Where(el => FilledRegionFilter.PassesFilter(el) && el is FilledRegion)
            .OfType<FilledRegion>()];
        // Even one matching preselected region skips the interactive pick.
        if (result1.Length > 0)
        {
            return result1;
        }

        using RvtPrompt rvtPrompt = new("", false);
        try
        {
            Selection sel = uidoc.Selection;
            const string prMessage = "Select Filled Regions to copy";
            rvtPrompt.Show(prMessage);
            // The selection filter stops the user from picking anything except tagged
            // FilledRegions.
            return [.. sel.PickObjects(ObjectType.Element, new CustomSelectionFilter(el =>
                FilledRegionFilter.PassesFilter(el) && el is FilledRegion), prMessage)
                    .Select(x => doc.GetElement(x))
                    .OfType<FilledRegion>()];
        }
        catch (Exception)
        {
            throw;
        }
    }

    public (IList<FilledRegion>, IList<Element>) SelectFilledRegionsOrSlabs()
    {
        var doc = uidoc.Document;
        const string prMessage = "Select Filled regions or hosted Toposolids/Floors to update";
        using RvtPrompt rvtPrompt = new(prMessage);
        
        // One pick may mix regions and slabs, and they are split by type below.
        IList<Reference> refElems = uidoc.Selection.PickObjects(ObjectType.Element, new CustomSelectionFilter(elem =>
            (FilledRegionFilter.PassesFilter(elem) && elem is FilledRegion)
             || elem is Toposolid
             || elem is Floor),
            prMessage);
        var filledRegions = new List<FilledRegion>();
        var parents = new List<Element>();
        foreach (var refer in refElems)
        {
            var el = doc.GetElement(refer);
            // The pick filter only lets through tagged regions, Floors and Toposolids, so every
            // non-region element here is a Floor or a Toposolid.
            if (el is FilledRegion region) filledRegions.Add(region);
            else parents.Add(el);
        }

        return (filledRegions, parents);

    }
    public IList<Element> SelectSlabs()
    {
        const string prMessage = "Select Toposolids/Floors";
        using RvtPrompt rvtPrompt = new(prMessage);
        // Floors and Toposolids are accepted without any extensible-storage check.
        return [.. uidoc.Selection.PickObjects(ObjectType.Element, new CustomSelectionFilter(elem =>
           elem is Floor || elem is Toposolid),
            prMessage)
            .Select(uidoc.Document.GetElement)];
    }


    /// <summary>
    /// Collects every tagged FilledRegion instance in the document, whatever the view, and skips
    /// objects that are no longer valid.
    /// </summary>
    public IList<FilledRegion> GetAllValidFilledRegions() => [.. new FilteredElementCollector(uidoc.Document)
        .WhereElementIsNotElementType()
        .OfClass(TypeOfFilledRegion)
        .WherePasses(FilledRegionFilter)
        .Where(x => x.IsValidObject)
        .OfType<FilledRegion>()];


}
