/*
 * Code-behind for a window that can be dragged by its body and that disposes its view model when
 * it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using DA.WPF;
using DA_HC.Controls;

namespace Landscape.QuickMound.Views;

public partial class QuickMoundView : DA_HC.Controls.Window
{
	public QuickMoundView()
	{
		InitializeComponent();
		base.Closed += View_Closed;
		base.MouseDown += View_MouseDown;
	}

	private void View_MouseDown(object sender, MouseButtonEventArgs e)
	{
		// DragMove needs the left button to be held down, so other buttons are ignored.
		if (e.ChangedButton == MouseButton.Left)
		{
			DragMove();
		}
	}

	private void View_Closed(object sender, EventArgs e)
	{
		// Both handlers are detached first, then the DataContext is disposed if it is IDisposable.
		base.MouseDown -= View_MouseDown;
		base.Closed -= View_Closed;
		(base.DataContext as IDisposable)?.Dispose();
	}

	public void PromptTextChangedEvent(object sender, TextChangedEventArgs e)
	{
	}
}
