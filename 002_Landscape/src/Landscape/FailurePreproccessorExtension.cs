/*
 * Hides a fixed set of overlap, slope and thin-slab failures, one failure given by GUID, and any
 * ids the caller adds, while a transaction runs. SetDefaultFailuresPreprocessor and Implement both
 * put a new FailurePreproccessor on the transaction's failure handling options, and the extension
 * also returns the transaction for chaining. When failures are raised, PreprocessFailures deletes
 * the matching messages as warnings.
 */
using System;
using System.Linq;
using System.Collections;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using Autodesk.Revit.UI;
namespace Landscape;
public static class FailurePreproccessorExtension
{
    public static Transaction SetDefaultFailuresPreprocessor(this Transaction transaction, IEnumerable<FailureDefinitionId> supressedFailureIds = null)
    {
        FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
        failureHandlingOptions.SetFailuresPreprocessor(new FailurePreproccessor(supressedFailureIds));
        // The changed options must be set back on the transaction for the preprocessor to be used.
        transaction.SetFailureHandlingOptions(failureHandlingOptions);
        return transaction;
    }
}
public class FailurePreproccessor : IFailuresPreprocessor
{
    /// <summary>
    /// Each instance starts from this default list and adds the constructor's ids to it, so
    /// duplicates can occur; Contains works the same either way.
    /// </summary>
    private List<FailureDefinitionId> supressedFailureIds = new List<FailureDefinitionId>
    {
        BuiltInFailures.OverlapFailures.ToposolidFloorOverlap,
        BuiltInFailures.OverlapFailures.ToposolidOverlap,
        BuiltInFailures.SlabShapeFailures.SlabShapeFailedTooThin,
        new FailureDefinitionId(new Guid("{c714b8fc-6fc9-4712-9344-d89cc08b57b1}")),
        BuiltInFailures.OverlapFailures.FloorsOverlap,
        BuiltInFailures.FloorFailures.FloorSlopeExceedsThreshold,
        BuiltInFailures.RoofFailures.RoofSlopeExceedsThreshold
    };

    public FailurePreproccessor(IEnumerable<FailureDefinitionId> failureIds = null)
    {
        if (failureIds != null && failureIds.Count() > 0)
        {
            supressedFailureIds.AddRange(failureIds);
        }
    }

    public static void Implement(Transaction transaction, IEnumerable<FailureDefinitionId> supressedFailureIds = null)
    {
        FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
        failureHandlingOptions.SetFailuresPreprocessor(new FailurePreproccessor(supressedFailureIds));
        transaction.SetFailureHandlingOptions(failureHandlingOptions);
    }


    /// <summary>
    /// Example: with one ToposolidOverlap message and one unlisted message, the first is deleted
    /// and the result is ProceedWithCommit. If nothing matches, the result is Continue and the
    /// messages go through Revit's normal handling.
    /// </summary>
    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        IList<FailureMessageAccessor> failureMessageAccessors = failuresAccessor.GetFailureMessages();
        if (failureMessageAccessors.Count == 0)
        {
            return FailureProcessingResult.Continue;
        }
        bool isDeleteWarning = false;
        foreach (FailureMessageAccessor failureMessageAccessor in failureMessageAccessors)
        {
            FailureDefinitionId failureId = failureMessageAccessor.GetFailureDefinitionId();
            if (supressedFailureIds.Contains(failureId))
            {
                failuresAccessor.DeleteWarning(failureMessageAccessor);
                isDeleteWarning = true;
            }
        }
        if (!isDeleteWarning)
        {
            return FailureProcessingResult.Continue;
        }
        return FailureProcessingResult.ProceedWithCommit;
    }
}
