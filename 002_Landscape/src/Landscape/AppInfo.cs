/*
 * Checks that the running Revit version falls within the supported range and keeps the application
 * handle for later use. CheckVersion stores the first UIApplication it gets, then GetVersion
 * parses that application's version number string. An unreadable or missing version counts as
 * supported. A version outside the range can optionally show a warning box.
 */
using System.Windows;

using Autodesk.Revit.UI;

namespace Landscape;
internal class AppInfo
{
    public const int MaxVersion = 2025;
    public const int MinVersion = 2021;

    private static UIApplication _UIApp;
    public static UIApplication UIApp
    {
        get => _UIApp;
        set => _UIApp = value;
    }

    public static bool CheckVersion(UIApplication uiapp, bool isShowWarning = false)
    {
        void ShowMessage()
        {
            if (isShowWarning)
            {
                MessageBox.Show($"The tool does not support this version of Revit.\nSupported version: {MinVersion} - {MaxVersion}", "", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Only the first handle is kept, so later calls that pass a different UIApplication still
        // check the stored one.
        if (_UIApp == null)
        {
            _UIApp = uiapp;
        }
        int version = GetVersion();
        if (version < 0)
        {
            return true;
        }
        // Example: a version string "2026" parses to 2026 > 2025, so this returns false; "2021"
        // passes both bounds and returns true.
        if (version > MaxVersion)
        {
            ShowMessage();
            return false;
        }
        if (version < MinVersion)
        {
            ShowMessage();
            return false;
        }
        return true;
    }

    public static int GetVersion()
    {
        if (UIApp == null || UIApp.Application == null || string.IsNullOrEmpty(UIApp.Application.VersionNumber))
        {
            return -1;
        }
        if (int.TryParse(UIApp.Application.VersionNumber, out int version))
        {
            return version;
        }
        return -1;
    }
}
