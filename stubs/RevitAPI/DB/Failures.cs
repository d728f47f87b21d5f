// Stand-in for the host's API (Autodesk Revit 2025): failure handling at a transaction's commit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }

        internal Guid Guid { get; }

        public override bool Equals(object obj) => obj is FailureDefinitionId other && other.Guid == Guid;

        public override int GetHashCode() => Guid.GetHashCode();

        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    }

    /// <summary>
    /// The Guids are the stand-in's own (fixed, so equal across runs), not Revit's.
    /// </summary>
    public static partial class BuiltInFailures
    {
        private static FailureDefinitionId Id(int n) => new FailureDefinitionId(new Guid($"5ca1ab1e-0000-4000-8000-{n:d12}"));

        public static partial class FloorFailures
        {
            public static readonly FailureDefinitionId FloorSlopeExceedsThreshold = Id(1);
        }

        public static partial class InaccurateFailures
        {
            public static readonly FailureDefinitionId InaccurateLine = Id(11);
            public static readonly FailureDefinitionId InaccurateRefPlane = Id(12);
            public static readonly FailureDefinitionId InaccurateSketchLine = Id(13);
        }

        public static partial class OverlapFailures
        {
            public static readonly FailureDefinitionId FloorsOverlap = Id(21);
            public static readonly FailureDefinitionId ToposolidFloorOverlap = Id(22);
            public static readonly FailureDefinitionId ToposolidOverlap = Id(23);
        }

        public static partial class RoofFailures
        {
            public static readonly FailureDefinitionId RoofSlopeExceedsThreshold = Id(31);
        }

        public static partial class SketchFailures
        {
            public static readonly FailureDefinitionId VarSketchInElementFailure = Id(41);
        }

        public static partial class SlabShapeFailures
        {
            public static readonly FailureDefinitionId SlabShapeFailedTooThin = Id(51);
            public static readonly FailureDefinitionId SlabShapeWarnVerticesDeleted = Id(52);
        }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public enum FailureProcessingResult
    {
        Continue,
        ProceedWithRollBack,
        ProceedWithCommit,
    }

    public enum FailureResolutionType
    {
        /// <summary>
        /// FailureResolutionType has only DeleteElements in this stub, while Revit's enumeration
        /// defines many more resolution types.
        /// </summary>
        DeleteElements,
    }

    /// <summary>
    /// One failure (a warning, or an error when IsError) raised at a commit.
    /// </summary>
    public partial class FailureMessageAccessor
    {
        private readonly FailureDefinitionId failureId;
        private readonly List<ElementId> failingElementIds;

        internal FailureMessageAccessor(FailureDefinitionId failureId, IEnumerable<ElementId> failingElementIds, bool isError)
        {
            this.failureId = failureId;
            this.failingElementIds = failingElementIds?.ToList() ?? new List<ElementId>();
            IsError = isError;
        }

        internal bool IsError { get; }

        internal FailureResolutionType? CurrentResolutionType { get; private set; }

        public FailureDefinitionId GetFailureDefinitionId() => failureId;

        public ICollection<ElementId> GetFailingElementIds() => failingElementIds.ToList();

        /// <summary>
        /// This stub accepts any resolution type for any failure. Revit throws an ArgumentException
        /// when the failure has no resolution of the given type. Here, every error is later
        /// resolved by deleting its failing elements whatever type was set.
        /// </summary>
        public void SetCurrentResolutionType(FailureResolutionType resolutionType) { CurrentResolutionType = resolutionType; }
    }

    public partial class FailuresAccessor
    {
        private readonly Document document;

        internal FailuresAccessor(Document document, IEnumerable<FailureMessageAccessor> messages)
        {
            this.document = document;
            Messages = messages.ToList();
        }

        /// <summary>
        /// The failures not yet deleted or resolved.
        /// </summary>
        internal List<FailureMessageAccessor> Messages { get; }

        public IList<FailureMessageAccessor> GetFailureMessages() => Messages.ToList();

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.IsError) throw new Exceptions.ArgumentException("The failure is not a warning.");
            Messages.Remove(failure);
        }

        /// <summary>
        /// Deletes the elements; failures all of whose failing elements are gone are resolved with them.
        /// </summary>
        public void DeleteElements(IList<ElementId> idsToDelete)
        {
            document.Delete(idsToDelete.ToList());
            Messages.RemoveAll(m => m.GetFailingElementIds().Count > 0 && m.GetFailingElementIds().All(id => document.GetElement(id) == null));
        }

        public Document GetDocument() => document;
    }

    public partial class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor failuresPreprocessor)
        {
            Preprocessor = failuresPreprocessor;
            return this;
        }

        /// <summary>
        /// Runs the preprocessor on the failures queued on the document (while the change is still open).
        /// Of what is left afterwards, warnings are dismissed as the user would; an error with no
        /// resolution type rolls back, one resolved by DeleteElements deletes its failing elements.
        /// </summary>
        internal FailureProcessingResult Process(Document document)
        {
            if (document.QueuedFailures.Count == 0) return FailureProcessingResult.Continue;
            var accessor = new FailuresAccessor(document, document.QueuedFailures);
            document.QueuedFailures.Clear();
            var result = Preprocessor?.PreprocessFailures(accessor) ?? FailureProcessingResult.Continue;
            if (result == FailureProcessingResult.ProceedWithRollBack) return result;
            var errors = accessor.Messages.Where(m => m.IsError).ToList();
            if (errors.Any(m => m.CurrentResolutionType == null)) return FailureProcessingResult.ProceedWithRollBack;
            foreach (var error in errors)
                document.Delete(error.GetFailingElementIds().ToList());
            return result;
        }
    }
}
