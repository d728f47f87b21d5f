/*
 * Code-behind for the curb placement window: it disposes its data context on close, lets a
 * left-button press drag the window, and replays a prompt animation when the prompt text changes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Controls;

namespace Landscape.Curb.UI
{
    public partial class PlaceCurbView : DA_HC.Controls.Window
    {
        public PlaceCurbView()
        {
            InitializeComponent();
            // Disposes the data context only when it implements IDisposable.
            this.Closed += (o, e) => (((o as Window)?.DataContext) as IDisposable)?.Dispose();
            this.MouseDown += (o, e) =>
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    (o as Window)?.DragMove();
                }
            };
        }

        public void PromptTextChangedEvent(object sender, TextChangedEventArgs e)
        {
            // The storyboard must be defined in promptPanel's resources under this key.
            promptPanel.BeginStoryboard((Storyboard)promptPanel.Resources["TextChangedStoryboard"]);
        }
    }
}
