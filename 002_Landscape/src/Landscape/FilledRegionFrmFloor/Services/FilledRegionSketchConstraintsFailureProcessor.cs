/*
 * Handles Revit failures raised while a transaction commits. When the variable-sketch failure is
 * present, it records each failing FilledRegion's boundary loops, type, owner view and
 * FilledRegionFrmFloorXD data, then deletes those regions so the commit can go on. Before a loop
 * is recorded, some of its curves are replaced with straight segments, and how many depends on the
 * public RetryCount field, which this class never changes. Recorded entries build up in
 * DataForFailedSketches across every call on the same instance.
 */
using Autodesk.Revit.DB;

using ExtensibleStorageExtension.SimpleXData;

using Landscape.FilledRegionFrmFloor.Models;

using Shared_Revit;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.FilledRegionFrmFloor.Services;

/// <summary>
/// Extract filled region sketches bad constaint failures from the other failures
/// </summary>
internal class FilledRegionSketchConstraintsFailureProcessor : IFailuresPreprocessor
{
    /// <summary>
    /// Arcs on the first pass whose Arc.Radius is at or below this value are broken into line
    /// segments.
    /// </summary>
    private const double MinimumArcRatio = 150;

    public int RetryCount = 0;

    public List<(List<CurveLoop> Loops, ElementId FilledRegionTypeId, ElementId OwnerViewId, FilledRegionFrmFloorXD XData)> DataForFailedSketches => _DataForFailedSketches;
    private List<(List<CurveLoop> Loops, ElementId FilledRegionTypeId, ElementId OwnerViewId, FilledRegionFrmFloorXD XData)> _DataForFailedSketches = [];



    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        var sketchFailures = failuresAccessor
            .GetFailureMessages()
            .Where(x => BuiltInFailures.SketchFailures.VarSketchInElementFailure == x.GetFailureDefinitionId())
            .ToArray();

        // With no matching failures, other failures are left to Revit's normal handling.
        if (sketchFailures.Length == 0)
            return FailureProcessingResult.Continue;
        foreach (var failure in sketchFailures)
        {
            Document doc = failuresAccessor.GetDocument();
            // Failing elements that are not FilledRegions are ignored, and their ids are not
            // passed to the deletion.
            var filledRegions = failure.GetFailingElementIds()
                .Select(doc.GetElement)
                .OfType<FilledRegion>()
                .ToList();
            foreach (FilledRegion filledRegion in filledRegions)
            {
                // Boundaries must be read here, before the regions are deleted below.
                ExtractFilledRegionData(filledRegion);
            }
            failure.SetCurrentResolutionType(FailureResolutionType.DeleteElements);
            failuresAccessor.DeleteElements([.. filledRegions.Select(x => x.Id)]);
        }
        // The transaction is committed without the deleted regions, so the good regions stay and
        // the saved outlines are the only trace of the failed ones.
        return FailureProcessingResult.ProceedWithCommit;
    }
    private void ExtractFilledRegionData(FilledRegion filledRegion)
    {
        // Flags neighbouring arcs whose radii differ by roughly a factor of two in either
        // direction. For example, 300 after 150 gives 2 and is flagged, while 100 after 300 gives
        // 0.333 and is kept.
        static bool IsErrorRatio(double ratio) => ratio > 1 ?
            ratio > 1.5 && ratio < 2.5 :
            ratio > 0.4 && ratio < 0.6667;
        var scetchCurveLoops = new List<CurveLoop>();
        var boundaries = filledRegion.GetBoundaries();
        if (RetryCount == 0)
        {
            foreach (CurveLoop curveLoop in boundaries)
            {
                var loop = new CurveLoop();
                // Seeding with the loop's last curve lets the first curve be compared with the
                // curve that closes the loop.
                Curve? lastCurve = curveLoop.Last();
                foreach (Curve curve in curveLoop)
                {
                    if (curve is Arc arc
                        && (arc.Radius <= MinimumArcRatio
                        || (lastCurve is Arc lastArc && IsErrorRatio(arc.Radius / lastArc.Radius))))
                    {
                        foreach (var tesCurve in TessellateCurve(arc))
                            loop.Append(tesCurve);
                        // The arc just replaced no longer exists as an arc, so the next arc is not
                        // compared with it.
                        lastCurve = null;
                        continue;
                    }
                    lastCurve = curve;
                    loop.Append(curve);
                }
                scetchCurveLoops.Add(loop);
            }
            _DataForFailedSketches.Add((scetchCurveLoops, filledRegion.GetTypeId(), filledRegion.OwnerViewId, filledRegion.GetXData<FilledRegionFrmFloorXD>()));
        }
        else if (RetryCount == 1)
        {
            foreach (CurveLoop curveLoop in boundaries)
            {
                var loop = new CurveLoop();
                curveLoop.Last();
                foreach (Curve curve in curveLoop)
                {
                    // The second pass keeps lines and arcs and breaks every other curve kind into
                    // line segments.
                    if (curve is not Line and not Arc)
                    {
                        foreach (var tesCurve in TessellateCurve(curve))
                            loop.Append(tesCurve);
                        continue;
                    }
                    loop.Append(curve);
                }
                scetchCurveLoops.Add(loop);
            }
            _DataForFailedSketches.Add((scetchCurveLoops, filledRegion.GetTypeId(), filledRegion.OwnerViewId, filledRegion.GetXData<FilledRegionFrmFloorXD>()));
        }
        else
        {
            //tesselate all
            foreach (CurveLoop curveLoop in boundaries)
            {
                var loop = new CurveLoop();
                curveLoop.Last();
                foreach (Curve curve in curveLoop)
                {
                    // From the third pass on, every curve that is not a Line is broken into line
                    // segments.
                    if (curve is not Line)
                    {
                        foreach (var tesCurve in TessellateCurve(curve))
                            loop.Append(tesCurve);
                        continue;
                    }
                    loop.Append(curve);
                }
                scetchCurveLoops.Add(loop);
            }
            _DataForFailedSketches.Add((scetchCurveLoops, filledRegion.GetTypeId(), filledRegion.OwnerViewId, filledRegion.GetXData<FilledRegionFrmFloorXD>()));
        }
    }

    /// <summary>
    /// Joins the curve's tessellation points with straight lines, stepping over skipPoints points
    /// each time, and the last line always ends at the final point. With 5 points and skipPoints 0,
    /// it gives 0-1, 1-2, 2-3 and 3-4. With skipPoints 1, it gives 0-2 and 2-4. A negative
    /// skipPoints counts as 0, and fewer than 2 points give no lines.
    /// </summary>
    private IEnumerable<Curve> TessellateCurve(Curve curve, int skipPoints = default)
    {
        var points = curve.Tessellate();

        int startPointIdx = default;
        skipPoints = Math.Max(0, skipPoints) + 1;


        int pointIdx = startPointIdx + skipPoints, lastIdx = points.Count - 1;
        while (pointIdx < lastIdx)
        {
            yield return Line.CreateBound(points[startPointIdx], points[pointIdx]);
            startPointIdx = pointIdx;
            pointIdx += skipPoints;
        }
        // Closes the gap to the curve's endpoint, so the segments start and end where the curve
        // did.
        if (startPointIdx < lastIdx)
            yield return Line.CreateBound(points[startPointIdx], points[lastIdx]);
    }
}
