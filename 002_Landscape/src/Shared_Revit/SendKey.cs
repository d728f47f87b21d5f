using System.Runtime.InteropServices;

namespace Shared_Revit
{
    /// <summary>
    /// Sends a key to a window, e.g. Esc to Revit's main window to end a running pick.
    /// </summary>
    public static class SendKey
    {
        private const uint WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101;

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        // Posted, not sent: the caller does not wait for the window to handle the key.
        public static void Send(IntPtr hwnd, int virtualKey)
        {
            // lParam: repeat count 1; the key-up also sets the previous-state and transition bits.
            PostMessage(hwnd, WM_KEYDOWN, (IntPtr)virtualKey, (IntPtr)1);
            PostMessage(hwnd, WM_KEYUP, (IntPtr)virtualKey, (IntPtr)unchecked((int)0xC0000001));
        }
    }
}
