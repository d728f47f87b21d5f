/*
 * Collects the elements a slab split works on. SelectSlabs returns floors or toposolids from the
 * current selection, or prompts for them when none are preselected. SelectASlab picks a single
 * one. SelectConnectedCurves picks one model or detail curve lying on a horizontal sketch plane.
 * It then grows that curve into the chain of same-kind curves in the active view that join it end
 * to end.
 */
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;

namespace Landscape.Slab.SplitSlab.Services;

internal class SelectionService(UIDocument uidoc)
{
    public IList<CeilingAndFloor> SelectSlabs()
    {
        var doc = uidoc.Document;
        // select before
        var result = uidoc.Selection.GetElementIds().Select(doc.GetElement).Where(IsValidElement)
            .Select(x => x as CeilingAndFloor).Where(x => x != null).ToArray();
        // A preselection containing any floor or toposolid wins, and the prompt is skipped.
        if (result.Length != 0)
            return result;

        var prompt = "Select Toposolids/Floors";
        using (var _ = new RvtPrompt(prompt))
        {
            // ReSharper disable once MissingLinebreak
            return uidoc.Selection.PickObjects(ObjectType.Element,
                    new CustomSelectionFilter(IsValidElement), prompt)
                .Select(uidoc.Document.GetElement).Select(x => x as CeilingAndFloor).Where(x => x != null).ToArray();
        }
    }

    private bool IsValidElement(Element element)
    {
        return element is Floor or Toposolid;
    }

    public CeilingAndFloor SelectASlab()
    {
        using var _ = new RvtPrompt("", false);
        var prompt = "Select a floor/toposolid to split";
        _.Show(prompt);
        var reference = uidoc.Selection.PickObject(ObjectType.Element,
            new CustomSelectionFilter(e => e is Floor or Toposolid), prompt);
        return uidoc.Document.GetElement(reference) as CeilingAndFloor;
    }

    public IEnumerable<CurveElement> SelectConnectedCurves()
    {
        var prompt = "Select a curve as splitting edge (all joined curves will be auto-selected)";
        using var _ = new RvtPrompt(prompt);
        var reference = uidoc.Selection.PickObject(ObjectType.Element,
            new CustomSelectionFilter(e => e is ModelCurve mc && IsModelCurvePlanar(mc) ||
                                           e is DetailCurve dc && IsModelCurvePlanar(dc)),
            prompt);
        return GetConnectedCurveElementsInView(uidoc.Document.GetElement(reference) as CurveElement);
    }

    /// <summary>
    /// Keeps the chain's two open ends in start and end. Each pass scans the remaining candidates.
    /// A candidate touching either open end in plan is added, and its far end becomes the new open
    /// end. For example, seed (0,0)-(1,0) plus (1,0)-(1,1) moves end to (1,1). Passes repeat until
    /// one adds nothing.
    /// </summary>
    internal IList<CurveElement> GetConnectedCurveElementsInView(CurveElement curveElement)
    {
        // Model curves chain only with model curves, and detail curves only with detail curves.
        var isSameCurveType = curveElement is ModelCurve
            ? c => c is ModelCurve
            : (Func<CurveElement, bool>)(c => c is DetailCurve);
        var result = new List<CurveElement> { curveElement };
        var doc = curveElement.Document;
        // Candidates are line-category curves owned or visible in the active view, excluding the
        // seed.
        var curves = new FilteredElementCollector(doc, doc.ActiveView.Id).OfCategory(BuiltInCategory.OST_Lines)
            .OfType<CurveElement>()
            .Where(x => isSameCurveType(x) && IsModelCurvePlanar(x) && !x.Id.IsEquals(curveElement.Id)).ToList();
        var start = curveElement.GeometryCurve.GetEndPoint(0);
        var end = curveElement.GeometryCurve.GetEndPoint(1);
        while (true)
        {
            // Box spanning the two open ends over the full height range, so only plan position
            // matters.
            using var outline = start.ChangeElevation(double.MinValue).CreateOutline(end.ChangeElevation(double.MaxValue));
            using var filter = new BoundingBoxIntersectsFilter(outline, 0.1);
            var isAdded = false;
            // Iterates backwards so RemoveAt does not skip the next candidate. Removal means no
            // curve is taken twice.
            for (var i = curves.Count - 1; i >= 0; i--)
                if (filter.PassesFilter(curves[i]))
                {
                    var pnt1 = curves[i].GeometryCurve.GetEndPoint(0);
                    var pnt2 = curves[i].GeometryCurve.GetEndPoint(1);
                    if (XYZEqualOnPlan.Instance.Equals(start, pnt1))
                    {
                        start = pnt2;
                        isAdded = true;
                    }
                    else if (XYZEqualOnPlan.Instance.Equals(start, pnt2))
                    {
                        start = pnt1;
                        isAdded = true;
                    }
                    else if (XYZEqualOnPlan.Instance.Equals(end, pnt1))
                    {
                        end = pnt2;
                        isAdded = true;
                    }
                    else if (XYZEqualOnPlan.Instance.Equals(end, pnt2))
                    {
                        end = pnt1;
                        isAdded = true;
                    }
                    else
                    {
                        continue;
                    }

                    result.Add(curves[i]);
                    curves.RemoveAt(i);
                }

            if (!isAdded)
                break;
        }

        return result;
    }

    /// <summary>
    /// Planar here means the sketch plane's normal is vertical, so the curve lies in a horizontal
    /// plane.
    /// </summary>
    public bool IsModelCurvePlanar(CurveElement mc)
    {
        var plane = mc.SketchPlane.GetPlane();
        return plane != null && GeometryUtil.IsAlmostEqual(plane.Normal.X, 0) &&
               GeometryUtil.IsAlmostEqual(plane.Normal.Y, 0);
    }
}
