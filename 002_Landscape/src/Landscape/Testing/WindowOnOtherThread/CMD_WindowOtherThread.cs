/*
 * A test command shows a modeless WPF window owned by Revit. Through ExternalEventUtility.Run it
 * then repeats element picks whose element predicate returns false. Each
 * OperationCanceledException increments the view model's Counting, and once Counting passes 10 the
 * window is closed on its own dispatcher and the loop ends. Closing the window by any route sets
 * Counting to 1000, sends key code 27 twice to Revit's main window and terminates the utility. The
 * counter is the state shared between the pick loop and the close handler.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DA.Common;
using DA.WPF;
using DA.WPF.Extensions;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Landscape.Testing.WindowOnOtherThread
{
    [Transaction(TransactionMode.Manual)]
    internal class CMD_WindowOtherThread : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {

            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // The utility is initialized on each run, with the command thread's synchronization
            // context.
            ExternalEventUtility.Initialize(commandData.Application, SynchronizationContext.Current);

            try
            {
                var vm = new WindowViewModel();

                var window = new OtherThreadWindow()
                {
                    DataContext = vm
                };

                // The handler is attached before Show, so a close by the user is also handled.
                window.Closed += Window_Closed;

                window.ShowInTaskbar = false;
                WPFUtils.AssignCurrentProcessAsOwner(window);
                window.Show();
                // The window is placed horizontally centred, at the top, 30 units below the top
                // edge of Revit's main window.
                window.SetPositionByOwner(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle, HorizontalAlignment.Center, VerticalAlignment.Top, 0, 30);

                ExternalEventUtility.Run(() =>
                {
                    while (true)
                    {
                        try
                        {
                            var reference = uidoc.Selection.PickObject(ObjectType.Element, new CustomSelectionFilter
                                        (
                                            e => false, null, null, false
                                        ));
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            // A new view model starts at 0, so the eleventh cancel makes it 11 and
                            // closes the window. After a close by the user sets it to 1000, the
                            // next cancel gives 1001, which also exits the loop.
                            vm.Counting++;
                            if (vm.Counting > 10)
                            {
                                // Close must run on the window's dispatcher thread. Wrapping the
                                // synchronous Invoke in Task.Run keeps the pick loop from waiting
                                // on it before the break.
                                Task.Run(() =>
                                {
                                    window.Dispatcher.Invoke(() =>
                                    {
                                        window.Close();
                                    }, System.Windows.Threading.DispatcherPriority.Send);

                                });
                                break;
                            }
                        }
                        catch(Exception ex)
                        {
                            // Exceptions other than cancellation end the loop and leave the
                            // delegate.
                            throw;
                        }
                    }

                });


            }
            catch (Exception ex)
            {
                // This catch covers failures while creating and showing the window.
                MessageBox.Show(ex.StackTrace);
            }



            return Result.Succeeded;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (sender is not Window w) return;
            // The handler is detached first, so a window is processed only once.
            w.Closed -= Window_Closed;
            if (w.DataContext is WindowViewModel vm)
            {
                // 1000 is above the limit of 10, so the pick loop ends at its next cancellation.
                vm.Counting = 1000;
            }
            SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, 27);
            SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, 27);
            // The utility is terminated after the keys are sent.
            ExternalEventUtility.Terminate();
        }
    }
}
