/*
 * Code-behind for the modeless edge slope window: it disposes its view model when the window
 * closes, can be dragged with the left mouse button, and replays an animation whenever the prompt
 * text changes.
 */
using DA_HC.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Landscape.SubElement.EditEdgeSlope.UI
{
    /// <summary>
    /// Interaction logic for EditEdgeSlopeView.xaml
    /// </summary>
    public partial class EditEdgeSlopeView : DA_HC.Controls.Window
    {
        public EditEdgeSlopeView()
        {
            InitializeComponent();

            // The view model's lifetime ends with the window, whichever way it closes.
            this.Closed += (o, e) =>
            {
                ((o as System.Windows.Window)?.DataContext as IDisposable)?.Dispose();
            };
            this.MouseDown += (o, e) =>
            {
                if (e.ChangedButton == MouseButton.Left)
                    (o as System.Windows.Window)?.DragMove();
            };
        }

        public void PromptTextChangedEvent(object sender, TextChangedEventArgs e)
        {
            promptPanel.BeginStoryboard((System.Windows.Media.Animation.Storyboard)promptPanel.FindResource("TextChangedStoryboard"));
        }
    }
}
