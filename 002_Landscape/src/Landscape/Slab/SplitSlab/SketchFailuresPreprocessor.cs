/*
 * Failure preprocessor for split transactions. Each failure message whose definition is in the
 * list is deleted as a warning. These cover slab vertex deletion and too-thin shapes, floor and
 * toposolid overlaps, slope thresholds, and one definition given by GUID. Commit proceeds when
 * anything was deleted; otherwise Revit continues with its usual handling.
 */
using Autodesk.Revit.DB.Structure;

namespace Landscape.Slab.SplitSlab;

internal class SketchFailuresPreprocessor : IFailuresPreprocessor
{
    private List<FailureDefinitionId> supressedFailureIds =
    [
        BuiltInFailures.SlabShapeFailures.SlabShapeWarnVerticesDeleted,
        BuiltInFailures.OverlapFailures.FloorsOverlap,
        BuiltInFailures.FloorFailures.FloorSlopeExceedsThreshold,
        BuiltInFailures.RoofFailures.RoofSlopeExceedsThreshold,
        BuiltInFailures.OverlapFailures.ToposolidFloorOverlap,
        BuiltInFailures.OverlapFailures.ToposolidOverlap,
        BuiltInFailures.SlabShapeFailures.SlabShapeFailedTooThin,
        new FailureDefinitionId(new Guid("{c714b8fc-6fc9-4712-9344-d89cc08b57b1}"))
    ];

    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        var failures = failuresAccessor.GetFailureMessages();
        if (failures.Count == 0) return FailureProcessingResult.Continue;
        var result = false;
        foreach (var failure in failures)
        {
            var failureId = failure.GetFailureDefinitionId();
            if (supressedFailureIds.Contains(failureId))
            {
                failuresAccessor.DeleteWarning(failure);
                result = true;
            }
        }

        // Continue is returned when none of the messages were in the list.
        if (!result) return FailureProcessingResult.Continue;

        return FailureProcessingResult.ProceedWithCommit;
    }
}
