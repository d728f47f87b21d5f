/*
 * Acts as a Revit failures preprocessor that deletes every floors-overlap warning and then
 * proceeds with the commit. When there are no failure messages at all, it simply continues.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Timers;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Revit.SDK.Samples.ErrorHandling.CS;

public class FailurePreproccessor : IFailuresPreprocessor
{
	public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
	{
		IList<FailureMessageAccessor> failureMessages = failuresAccessor.GetFailureMessages();
		if (failureMessages.Count == 0)
		{
			return FailureProcessingResult.Continue;
		}
		foreach (FailureMessageAccessor item in failureMessages)
		{
			if (item.GetFailureDefinitionId() == BuiltInFailures.OverlapFailures.FloorsOverlap)
			{
				failuresAccessor.DeleteWarning(item);
			}
		}
		// This is returned even when other warnings remain undeleted.
		return FailureProcessingResult.ProceedWithCommit;
	}
}
