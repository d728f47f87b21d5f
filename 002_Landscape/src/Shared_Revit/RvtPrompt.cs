using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Shared_Revit
{
    /// <summary>
    /// A small note that follows the cursor and tells what to pick while Revit waits for a pick.
    /// It never takes the focus, so the pick goes on in Revit. Dispose closes it.
    /// </summary>
    public class RvtPrompt : Window, IDisposable
    {
        private readonly TextBlock text = new TextBlock { Margin = new Thickness(6, 3, 6, 3) };
        private readonly DispatcherTimer follow = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };

        public RvtPrompt()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            Topmost = true;
            Background = SystemColors.InfoBrush;
            BorderBrush = Brushes.Gray;
            BorderThickness = new Thickness(1);
            Content = text;
            follow.Tick += (s, e) => FollowCursor();
            IsVisibleChanged += (s, e) => follow.IsEnabled = IsVisible;
        }

        /// <summary>
        /// Shown at once.
        /// </summary>
        public RvtPrompt(string message) : this(message, true) { }

        public RvtPrompt(string message, bool show) : this()
        {
            Message = message;
            if (show) Show(message);
        }

        public string Message
        {
            get => text.Text;
            set => text.Text = value;
        }

        public void Show(string message)
        {
            Message = message;
            FollowCursor();
            Show();
        }

        public void Dispose() => Close();

        // Just below and right of the cursor, so that it never lies under the click.
        private void FollowCursor()
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            var cursor = System.Windows.Forms.Control.MousePosition;
            Left = cursor.X / dpi.DpiScaleX + 16;
            Top = cursor.Y / dpi.DpiScaleY + 16;
        }
    }
}
