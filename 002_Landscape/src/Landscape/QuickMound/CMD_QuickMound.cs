/*
 * Revit command that checks the Revit version, calls BQPM.BQPM.Instance.CheckLicense_V3,
 * bootstraps SMPApp and then starts QuickSurfaceEditingService from a new DI scope.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DA.IoC.Revit;
using Landscape.BQPM;
using Landscape.QuickMound.Services;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Landscape.QuickMound;

[Transaction(TransactionMode.Manual)]
public class CMD_QuickMound : IExternalCommand
{
	public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
	{
		try
		{
			using (new DLLLocator())
			{
				// A failed version check returns Cancelled before the licence call or any service
				// setup runs.
				if (!AppInfo.CheckVersion(commandData.Application, true))
				{
					return Result.Cancelled;
				}
				string text = Support.GenerateRandomString(8);
				Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(text));
				SMPApp app = RevitAppBootStrapper<SMPApp>.TryInit(commandData.Application);
				// The service is resolved and started inside this scope, so its scoped
				// dependencies end when Start returns.
				using (app.NewScope())
				{
					app.ActiveServiceProvider.GetRequiredService<QuickSurfaceEditingService>().Start();
				}
			}
		}
		catch (Exception ex)
		{
			// Any exception is logged and shown with its stack trace, and Execute still returns
			// Succeeded.
			Log.Logger.Error(ex, "Error while editing surface");
			System.Windows.MessageBox.Show("Error while editing surface.\n" + ex.Message + "\n" + ex.StackTrace, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
		}
		return Result.Succeeded;
	}
}
