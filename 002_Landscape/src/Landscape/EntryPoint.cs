/*
 * Starts and stops the Revit add-in. On startup it boots the application's service container
 * inside a DLLLocator scope and resolves the contour label updater from it, which makes the
 * container build that service. It then starts auto-update. Any startup failure is shown in a
 * message box. On shutdown it disposes the BQPM singleton if one exists and ignores any error.
 */
using System;
using Autodesk.Revit.UI;
using DA.IoC.Revit;
using Microsoft.Extensions.DependencyInjection;

namespace Landscape;

/// <summary>
/// Entry point for Revit plugins (IExternalApplication).
/// </summary>
public class EntryPoint : IExternalApplication
{
    /// <summary>
    /// Called when Revit starts up.
    /// </summary>
    public Autodesk.Revit.UI.Result OnStartup(UIControlledApplication application)
    {
        try
        {
            using (new DLLLocator(null))
            {
                var sp = RevitAppBootStrapper<SMPApp>.TryInit(application);
                // The resolved instance is discarded; the call is made only so the container
                // constructs the updater.
                sp.ActiveServiceProvider.GetRequiredService<Landscape.Contours.IUpdaters.ContourLabelUpdater
                >();
                ZENBERA.AutoUpdate.Revit.AutoUpdateLoader.Instance.TryInitAutoUpdate(() => application);
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"Error loading the application:\n{ex.Message}\n{ex.StackTrace}",
                "Site Modeller Pro",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }

        // Succeeded is returned even after a caught error, so a startup failure is reported only
        // through the message box above.
        return Autodesk.Revit.UI.Result.Succeeded;
    }

    /// <summary>
    /// Called when Revit shuts down.
    /// </summary>
    public Autodesk.Revit.UI.Result OnShutdown(UIControlledApplication application)
    {
        try
        {
            // Dispose BQPM singleton
            if (Landscape.BQPM.BQPM.Instance != null)
            {
                Landscape.BQPM.BQPM.Instance.Dispose();
            }
        }
        catch (Exception)
        {
            // Ignore shutdown errors
        }

        return Autodesk.Revit.UI.Result.Succeeded;
    }
}
