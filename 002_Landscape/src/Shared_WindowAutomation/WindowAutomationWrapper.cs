using System;
using System.Windows.Automation;

namespace Shared_WindowAutomation
{
    /// <summary>
    /// Drives a top-level window (found by its handle) through UI Automation: finds and presses its controls and reads
    /// its bounds.
    /// </summary>
    public class WindowAutomationWrapper
    {
        private readonly IntPtr handle;

        public WindowAutomationWrapper(IntPtr windowHandle)
        {
            handle = windowHandle;
        }

        private AutomationElement Window => AutomationElement.FromHandle(handle);

        /// <summary>First descendant with this name and control type that also meets the extra condition, or null.</summary>
        public AutomationElement FindControlByName(string name, ControlType controlType, Condition condition = null)
        {
            return Window.FindFirst(TreeScope.Descendants, new AndCondition(
                new PropertyCondition(AutomationElement.NameProperty, name),
                new PropertyCondition(AutomationElement.ControlTypeProperty, controlType),
                condition ?? Condition.TrueCondition));
        }

        public void InvokeElement(AutomationElement element)
        {
            ((InvokePattern)element.GetCurrentPattern(InvokePattern.Pattern)).Invoke();
        }

        public void PressAButton(string name)
        {
            InvokeElement(FindControlByName(name, ControlType.Button));
        }

        /// <summary>The window's bounds in device-independent units; dpiScaling = screen pixels per unit.</summary>
        public System.Windows.Rect GetBoundingRectangleDPIAware(out double dpiScaling)
        {
            using (var graphics = System.Drawing.Graphics.FromHwnd(handle))
            {
                dpiScaling = graphics.DpiX / 96.0;
            }
            System.Windows.Rect r = Window.Current.BoundingRectangle;
            return new System.Windows.Rect(r.X / dpiScaling, r.Y / dpiScaling, r.Width / dpiScaling, r.Height / dpiScaling);
        }
    }
}
