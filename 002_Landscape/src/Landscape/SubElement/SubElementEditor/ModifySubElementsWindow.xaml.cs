/*
 * Code-behind for the modify-sub-elements window. It lets the user drag the window with the left
 * mouse button, replays an animation on the prompt panel whenever the prompt text changes, and
 * disposes the bound view model when the window closes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using DA.Common.SavedSettings;
using Newtonsoft.Json;

namespace Landscape.SubElement.SubElementEditor
{
    /// <summary>
    /// Interaction logic for ModifySubElementsWindow.xaml
    /// </summary>
    public partial class ModifySubElementsWindow : DA_HC.Controls.Window
    {
        public ModifySubElementsWindow()
        {
            this.InitializeComponent();
            // For the view models in this namespace, disposing saves their settings and posts
            // Escape to Revit.
            this.Closed += (o, e) => ((o as Window)?.DataContext as IDisposable)?.Dispose();
            this.MouseDown += (o, e) => { if (e.ChangedButton == MouseButton.Left) (o as Window)?.DragMove(); };
        }
        public void PromptTextChangedEvent(object sender, TextChangedEventArgs e)
        {
            this.promptPanel.BeginStoryboard((Storyboard)this.promptPanel.FindResource("TextChangedStoryboard"));
        }
    }
}
