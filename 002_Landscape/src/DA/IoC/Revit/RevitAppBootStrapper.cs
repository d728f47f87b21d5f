using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;

namespace DA.IoC.Revit;

/// <summary>
/// Holds the one app of the session: the first TryInit, through either overload, builds it; later calls return it.
/// </summary>
public static class RevitAppBootStrapper<TApp> where TApp : RevitAppBase, new()
{
    private static readonly object gate = new object();
    private static TApp app;

    /// <summary>
    /// At start-up. The public API gives no UIApplication here, so it is read from the instance's non-public field.
    /// </summary>
    public static TApp TryInit(UIControlledApplication application) => TryInit(() => (UIApplication)typeof(UIControlledApplication)
        .GetFields(BindingFlags.Instance | BindingFlags.NonPublic).First(f => f.FieldType == typeof(UIApplication)).GetValue(application));

    public static TApp TryInit(UIApplication uiApplication) => TryInit(() => uiApplication);

    private static TApp TryInit(Func<UIApplication> getUIApplication)
    {
        lock (gate)
        {
            if (app == null)
            {
                var newApp = new TApp();
                newApp.Init(getUIApplication());
                app = newApp;
            }
            return app;
        }
    }
}
