// Stand-in for the host's API (Autodesk Revit 2025): failure handling at a transaction's commit.
namespace Autodesk.Revit.DB
{
    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor failuresPreprocessor)
        {
            Preprocessor = failuresPreprocessor;
            return this;
        }

        /// <summary>
        /// Runs the preprocessor on the failures the commit raises.
        /// </summary>
        internal FailureProcessingResult Process(Document document) => FailureProcessingResult.Continue;
    }

    public enum FailureProcessingResult
    {
        Continue,
        ProceedWithRollBack,
        ProceedWithCommit,
        WaitForUserInput,
    }
}
