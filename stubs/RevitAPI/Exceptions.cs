// Stand-in for the host's API (Autodesk Revit 2025): the exceptions the add-in catches.
namespace Autodesk.Revit.Exceptions
{
    public partial class ApplicationException : System.Exception
    {
        public ApplicationException(string message) : base(message) { }
    }

    public partial class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown when the user cancels a pick (Esc).
    /// </summary>
    public partial class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message = "The user aborted the pick operation.") : base(message) { }
    }
}
