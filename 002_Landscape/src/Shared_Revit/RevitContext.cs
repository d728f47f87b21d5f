namespace Shared_Revit
{
    /// <summary>
    /// The Revit application of a command, for the view models and services it starts. Read live,
    /// so a modeless window follows the active document.
    /// </summary>
    public class RevitContext
    {
        private readonly ExternalCommandData commandData;

        public RevitContext(ExternalCommandData commandData) { this.commandData = commandData; }

        public UIApplication UIApplication => commandData.Application;

        public UIDocument UIDocument => UIApplication.ActiveUIDocument;

        public Document Document => UIDocument?.Document;
    }
}
