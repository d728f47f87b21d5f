/*
 * InitWindow builds a WPF window on its own STA background thread, which runs its own dispatcher
 * loop. It measures Revit's main window bounds, adjusted for DPI, on the calling thread before
 * starting that thread. The new thread creates the window through the factory, shows it owned by
 * the process, centres it on those bounds and then sets a flag. The caller polls the flag every
 * 100 ms and then returns the window. Because the window belongs to the other thread, callers must
 * reach it through its Dispatcher.
 */
using DA.Common;
using DA.WPF;
using DA.WPF.Extensions;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Landscape.Testing.WindowOnOtherThread
{
    internal class WindowInitializer
    {

        /// <summary>
        /// Create a window that behaves like modeless with the host app
        /// </summary>
        public  static T InitWindow<T>(Func<T> windowCreator) where T : Window
        {
            T progressWindow;
            progressWindow = null;

            var wrapper = new Shared_WindowAutomation.WindowAutomationWrapper(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);

            var mainWindowRectangle = wrapper.GetBoundingRectangleDPIAware(out double dpiScaling);

            bool isInitialized = false;

            var thread = new Thread(() =>
            {
                // A dispatcher-based synchronization context lets code on this thread post back to
                // the window's own dispatcher.
                SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));

                progressWindow = windowCreator();
                PrepareWindow(progressWindow, mainWindowRectangle);
                isInitialized = true;

                // Run the Dispatcher loop
                Dispatcher.Run();
            });
            // WPF windows require an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive once the main threads exit.
            thread.IsBackground = true;
            thread.Start();

            //Wait for window to be initialize first
            while (!isInitialized || progressWindow == null)
            {
                Thread.Sleep(100);
            }


            return progressWindow;
        }

        /// <summary>
        /// Runs on the window's thread, so it can set properties and show the window directly.
        /// </summary>
        private static void PrepareWindow(Window window, System.Windows.Rect mainWindowRectangle)
        {
            window.ShowInTaskbar = false;
            window.Topmost = false;

            WPFUtils.AssignCurrentProcessAsOwner(window);
            window.Show();
            window.SetPositionByOwnerBoundingRectangle(mainWindowRectangle, HorizontalAlignment.Center, VerticalAlignment.Center, 0, 0);

            // Setting Topmost to true and then false raises the window once without keeping it
            // above other windows.
            window.Topmost = true;
            window.Topmost = false;

        }
    }
}
