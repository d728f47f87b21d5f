/*
 * Deletes contour label text notes, recognised by their ContourLabelXData extensible storage, from
 * a Revit document. One overload filters a given set of text notes. The other starts from contour
 * model curves and deletes every label whose ContourId matches one of those curves. Both take the
 * document from the first element and return at once on null or empty input.
 */
using Autodesk.Revit.DB;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Common;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.Contours.Services;

internal class ClearContourLabelService
{
    /// <summary>
    /// Passes only elements that carry the ContourLabelXData schema, so plain text notes are never
    /// deleted.
    /// </summary>
    private readonly ElementFilter _labelFilter = typeof(ContourLabelXData).GetExtensibleStorageFilter();

    public void ClearContourLabel(IEnumerable<TextNote> texts)
    {
        if (texts == null || !texts.Any())
        {
            return;
        }

        var doc = texts.First().Document;

        var allEleIds = texts.Where(x => _labelFilter.PassesFilter(x)).
            Select(x => x.Id).ToList();

        if (allEleIds.Count > 0)
        {
            doc.Delete(allEleIds);
        }
    }

    public void ClearContourLabel(IEnumerable<ModelCurve> curves)
    {
        if (curves == null || !curves.Any())
        {
            return;
        }

        var doc = curves.First().Document;

        // Collects every labelled text note in the document once, paired with its label data;
        // pairs whose data is null are dropped, so the match below can read Item2 freely.
        var allLabels = new FilteredElementCollector(doc)
                                    .WhereElementIsNotElementType()
                                    .OfClass(typeof(TextNote))
                                    .WherePasses(_labelFilter)
                                    .OfType<TextNote>()
                                    .Select(x => (x, x.GetXData<ContourLabelXData>()))
                                    .Where(x => x.Item2 != null)
                                    .ToList();

        // Curves without ContourXData are skipped and duplicate ids are collapsed; e.g. curves
        // with ids 5, 5 and 7 delete the labels of 5 and 7 once each.
        var allEleIds = curves.Select(x => x.GetXData<ContourXData>()).Where(x => x != null).Select(x => x.ContourId)
            .Distinct().Select(id => allLabels.Where(label => label.Item2.ContourId == id))
            .Where(x => x.Any()).SelectMany(x => x).Select(x => x.Item1.Id).ToList();

        // Skips the call when nothing matched.
        if (allEleIds.Count > 0)
        {
            doc.Delete(allEleIds);
        }
    }
}
