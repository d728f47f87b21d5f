/*
 * Dialog window whose code-behind loads the XAML and, once the window closes, disposes its data
 * context if it implements IDisposable.
 */
using System;
using DA_HC.Controls;
using System.Windows;

namespace Landscape.CAD.FloorFrmCAD.Views
{
	/// <summary>
	/// Interaction logic for FloorFrmCADView.xaml
	/// </summary>
	public partial class FloorFrmCADView : DA_HC.Controls.Window
	{
		public FloorFrmCADView()
		{
			InitializeComponent();
			this.Closed += (o, e) => (((o as System.Windows.Window)?.DataContext) as IDisposable)?.Dispose();
		}
	}
}
