/*
 * Computes the plan outline of a base element with its openings cut away, and draws it as a filled
 * region in a view. The constructor gathers the openings and adds a top-level toposolid's
 * sub-divisions to them. CreateHatch then asks a clipper-based shadow finder for the area the base
 * covers and the openings do not. It converts the resulting point loops into Revit curve loops and
 * creates the region, with view graphic overrides applied when given.
 */
using Autodesk.Revit.DB;
using DA.Common;
using ZENBERA.Revit;
using ZENBERA.Revit.ShadowFinder;
using DA.WPF;
using System;
using System.Collections.Generic;
using System.Linq;
using static Autodesk.Revit.DB.ElementId;

namespace Landscape.FilledRegionFrmFloor.Services
{
    /// <summary>
    /// Create boundary from base element and opening elements
    /// </summary>
    class SolverByClipper
    {
        readonly Element baseElement;
        readonly List<Element> openingElements;
        readonly View workingView;
        public SolverByClipper(Element baseElement, List<Element> openingElements, View workingView)
        {
            this.baseElement = baseElement;
            this.workingView = workingView;
            // The list is copied so that sub-divisions added below do not change the caller's
            // list; a null list becomes empty.
            this.openingElements = openingElements?.ToList() ?? [];
            // Sub-divisions of a top-level toposolid become openings, so the parent's hatch leaves
            // their areas empty; any already passed as openings are not added twice.
            if (baseElement is Toposolid toposolid && InvalidElementId.Equals(toposolid.HostTopoId))
            {
                List<Toposolid> subToposolids = toposolid.GetSubDivisionIds()
                                                         .Select(baseElement.Document.GetElement)
                                                         .Where(x => x != null && !this.openingElements.Any(o => o.Id.IsEquals(x.Id)))
                                                         .OfType<Toposolid>()
                                                         .ToList();
                if (subToposolids.Count > 0)
                {
                    this.openingElements.AddRange(subToposolids);
                }
            }
        }

        public FilledRegion CreateHatch(Document doc, FilledRegionType filledRegionType, OverrideGraphicSettings graphicSettings = null)
        {
            List<List<CurveLoop>> curveLoops;
            try
            {
                // The projection direction points straight down, so the result is the element's
                // footprint as seen in plan.
                ShadowFinderUsingClipper finder = new(-XYZ.BasisZ);
                ShadowResult result = finder.FindNonShadow([
                    (baseElement, null),
                ],
                openingElements.Select(x => (x, (Transform)null)).ToArray(),
                false);
                if (result == null)
                {
                    throw new Exception("No boundary found");
                }
                curveLoops = GetCurveLoops(result);
                // A null or empty loop list is treated the same as no result.
                if (!(curveLoops?.Count > 0))
                {
                    throw new Exception("No boundary found, the openings may be larger base element");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Can not compute filled region boundary: " + ex.Message, ex);
            }
            try
            {
                // Loops from all groups go into one array, so outer boundaries and their holes
                // form a single filled region. Creating it modifies the document and needs an open
                // transaction.
                FilledRegion region = FilledRegion.Create(doc, filledRegionType.Id, this.workingView.Id,
                    curveLoops.SelectMany(x => x).ToArray());
                if (graphicSettings != null)
                {
                    // The overrides apply to this region in the working view only.
                    this.workingView.SetElementOverrides(region.Id, graphicSettings);
                }
                return region;
            }
            catch (Exception ex)
            {
                throw new Exception("Can not create Filled region.\n" + ex.Message);
            }

            
        }

        List<List<CurveLoop>> GetCurveLoops(ShadowResult shadowResult)
        {
            List<List<CurveLoop>> resultLoops = [];
            // Each outer entry is one group of point loops, and each group becomes one list of
            // curve loops.
            List<List<List<XYZ>>> flattenLoops = shadowResult.GetVerticalProjectionLoops(0);

            foreach (var pts in flattenLoops)
            {
                List<CurveLoop> loops = [];
                // If any loop in a group fails, the whole group is dropped, including loops
                // already built, while the other groups are still returned.
                try
                {
                    foreach (var item in pts)
                    {
                        CurveLoop loop = item.PointsToCurveLoop();
                        // Point lists that cannot form a loop return null and are skipped.
                        if (loop != null)
                        {
                            loops.Add(loop);
                        }
                    }
                    resultLoops.Add(loops);
                }
                catch (Exception)
                {
                }
            }
            return resultLoops;
        }
    }
}
