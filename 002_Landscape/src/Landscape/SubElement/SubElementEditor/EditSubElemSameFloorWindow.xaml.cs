/*
 * WPF window code-behind that disposes its DataContext on close when it is IDisposable, lets the
 * user drag the window with the left mouse button, and replays a storyboard whenever the prompt
 * text changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Landscape.SubElement.SubElementEditor
{
    /// <summary>
    /// Interaction logic for EditSubElemSameFloorWindow.xaml
    /// </summary>
    public partial class EditSubElemSameFloorWindow : DA_HC.Controls.Window
    {
        public EditSubElemSameFloorWindow()
        {
            InitializeComponent();
            // Disposing on Closed ties the view model's lifetime to the window, so closing the
            // window releases it.
            this.Closed += (o, e) => { (((Window)o)?.DataContext as IDisposable)?.Dispose(); };
            this.MouseDown += (o, e) => { if (e.ChangedButton == MouseButton.Left) ((Window)o).DragMove(); };

        }
        public void PromptTextChangedEvent(object sender, TextChangedEventArgs e)
        {
            // FindResource throws if TextChangedStoryboard cannot be found from promptPanel.
            promptPanel.BeginStoryboard((System.Windows.Media.Animation.Storyboard)promptPanel.FindResource("TextChangedStoryboard"));

        }

    }
}
