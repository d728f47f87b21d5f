/*
 * Starts the slope wall editor. After the version check, the user picks connected walls, and a
 * null selection cancels the command. The app is then bootstrapped, the editor window is shown
 * modeless, and the edit service is started with the walls. Execute returns Succeeded while the
 * window stays open.
 */
using System.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Windows;
using DA.IoC.Revit;
using Landscape.WallEditor.SlopeWall.Services;
using Landscape.WallEditor.SlopeWall.Views;

namespace Landscape.WallEditor.SlopeWall;

[Transaction(TransactionMode.Manual)]
public class CMD_SlopeWall : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiapp = commandData.Application;
        if (!AppInfo.CheckVersion(uiapp, true))
        {
            return Result.Cancelled;
        }
        string text = Support.GenerateRandomString(8);
        Encryption_V3.Decrypt(BQPM.BQPM.Instance.CheckLicense_V3(text));
        using (new DLLLocator())
        {
            var walls = new SelectionService(uiapp).SelectConnectedWalls();
            if (walls == null)
            {
                return Result.Cancelled;
            }
            SMPApp app = RevitAppBootStrapper<SMPApp>.TryInit(uiapp);
            var win = new SlopeWallEditorView();
            win.AssignCurrentProcessAsOwner();
            // Closing the window ends the pick loop and the external event.
            win.Closed += (o, e) =>
            {
                SendKey.Send(ComponentManager.ApplicationWindow, 27);
                ExternalEventUtility.Terminate();
            };
            win.Show();
            // This runs in the command's API context, after Show, so later Run calls from the
            // window can raise the event.
            ExternalEventUtility.Initialize(uiapp, SynchronizationContext.Current);
            new EditWallService().Start(app, win, walls);
        }
        return Result.Succeeded;
    }
}
