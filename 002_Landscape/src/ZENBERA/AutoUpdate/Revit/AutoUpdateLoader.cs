using System;
using Autodesk.Revit.UI;

namespace ZENBERA.AutoUpdate.Revit
{
    /// <summary>
    /// The add-in's update check at start-up. No update source is configured, so it contacts
    /// nothing; it never throws, so the start goes on whatever happens here.
    /// </summary>
    public class AutoUpdateLoader
    {
        public static AutoUpdateLoader Instance { get; } = new AutoUpdateLoader();

        private AutoUpdateLoader() { }

        public void TryInitAutoUpdate(Func<UIControlledApplication> getApplication)
        {
        }
    }
}
