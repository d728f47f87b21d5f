// Replacement for the MouseKeyHook package (Gma.System.MouseKeyHook), which is not served here:
// the application-level mouse events the add-in subscribes to, and nothing else.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook
{
    /// <summary>
    /// The package's keyboard events and its MouseDown, MouseClick and MouseDoubleClick events,
    /// with their Ext variants, are absent, so handlers for them cannot be attached here.
    /// </summary>
    public interface IKeyboardMouseEvents : IDisposable
    {
        event MouseEventHandler MouseMove;
        event MouseEventHandler MouseUp;
        event MouseEventHandler MouseWheel;
        event MouseEventHandler MouseDragStarted;
        event MouseEventHandler MouseDragFinished;
    }

    public static class Hook
    {
        /// <summary>
        /// Mouse events of this application's thread. Where no Windows hook can be installed (not on
        /// Windows), the events never fire.
        /// </summary>
        public static IKeyboardMouseEvents AppEvents() => new AppMouseEvents();
    }

    internal sealed class AppMouseEvents : IKeyboardMouseEvents
    {
        private const int WH_MOUSE = 7;
        private const int WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_RBUTTONDOWN = 0x204,
            WM_RBUTTONUP = 0x205, WM_MBUTTONDOWN = 0x207, WM_MBUTTONUP = 0x208, WM_MOUSEWHEEL = 0x20A;

        private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct MouseHookStructEx
        {
            public int X, Y;
            public IntPtr Hwnd;
            public uint HitTestCode;
            public IntPtr ExtraInfo;
            public int MouseData;
        }

        [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int hookId, HookProc proc, IntPtr module, uint threadId);
        [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

        private readonly HookProc proc;
        private IntPtr hook;
        private MouseButtons pressed = MouseButtons.None;
        private int downX, downY;
        private bool dragging;

        public event MouseEventHandler MouseMove;
        public event MouseEventHandler MouseUp;
        public event MouseEventHandler MouseWheel;
        public event MouseEventHandler MouseDragStarted;
        public event MouseEventHandler MouseDragFinished;

        public AppMouseEvents()
        {
            proc = OnMouse;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            // A failed hook leaves hook zero and the events silent, with no error raised; the
            // MouseKeyHook package throws when it cannot install its hook.
            try { hook = SetWindowsHookEx(WH_MOUSE, proc, IntPtr.Zero, GetCurrentThreadId()); }
            catch (Exception) { hook = IntPtr.Zero; }
        }

        private IntPtr OnMouse(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0)
            {
                var data = Marshal.PtrToStructure<MouseHookStructEx>(lParam);
                Handle((int)wParam, data.X, data.Y, data.MouseData >> 16);
            }
            return CallNextHookEx(hook, code, wParam, lParam);
        }

        /// <summary>
        /// Turns one mouse message into the events: a drag starts once a held button moves past the
        /// system drag size, and finishes when it is released.
        /// </summary>
        private void Handle(int message, int x, int y, int wheelDelta)
        {
            switch (message)
            {
                case WM_MOUSEMOVE:
                    MouseMove?.Invoke(this, new MouseEventArgs(pressed, 0, x, y, 0));
                    var size = SystemInformation.DragSize;
                    if (pressed != MouseButtons.None && !dragging && (Math.Abs(x - downX) > size.Width / 2 || Math.Abs(y - downY) > size.Height / 2))
                    {
                        dragging = true;
                        MouseDragStarted?.Invoke(this, new MouseEventArgs(pressed, 1, x, y, 0));
                    }
                    break;
                case WM_LBUTTONDOWN: Press(MouseButtons.Left, x, y); break;
                case WM_RBUTTONDOWN: Press(MouseButtons.Right, x, y); break;
                case WM_MBUTTONDOWN: Press(MouseButtons.Middle, x, y); break;
                case WM_LBUTTONUP: Release(MouseButtons.Left, x, y); break;
                case WM_RBUTTONUP: Release(MouseButtons.Right, x, y); break;
                case WM_MBUTTONUP: Release(MouseButtons.Middle, x, y); break;
                case WM_MOUSEWHEEL: MouseWheel?.Invoke(this, new MouseEventArgs(MouseButtons.None, 0, x, y, wheelDelta)); break;
            }
        }

        private void Press(MouseButtons button, int x, int y)
        {
            pressed = button;
            downX = x;
            downY = y;
        }

        private void Release(MouseButtons button, int x, int y)
        {
            var args = new MouseEventArgs(button, 1, x, y, 0);
            MouseUp?.Invoke(this, args);
            if (dragging) MouseDragFinished?.Invoke(this, args);
            dragging = false;
            pressed = MouseButtons.None;
        }

        public void Dispose()
        {
            if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }
    }
}
