/*
 * Hosts the floating edge-elevation panel and its view model. When the window closes it disposes a
 * DataContext that is IDisposable, which here saves the settings and sends Escape, and it can be
 * dragged with the left mouse button. The view model exposes the saved settings through bindable
 * properties and converts VerticalOffset between display and internal length units. Apply, Cancel
 * and pick-mode changes each send Escape to the Revit application window, and they leave IsCancel
 * or IsResetCommand set so they can be told apart.
 */
using DA.Common;
using ZENBERA.Revit;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Landscape.SubElement.EditEdgeElevation.UI
{
	public partial class EditEdgeElevationView : DA_HC.Controls.Window
	{
		public EditEdgeElevationView()
		{
			InitializeComponent();

			// The static handlers read the window from the sender, so no reference to this
			// instance is captured.
			Closed += static (o, e) =>
			{
				if (o is Window wnd)
				{
					if (wnd.DataContext is IDisposable disposable)
						disposable.Dispose();
				}
			};

			MouseDown += static (o, e) =>
			{
				if (e.ChangedButton == MouseButton.Left)
				{
					if (o is Window wnd)
					{
						wnd.DragMove();
					}
				}
			};
		}

		public void PromptTextChangedEvent(object sender, TextChangedEventArgs e)
		{
			// Replays the storyboard on every prompt change; FindResource throws if the resource
			// key is not found.
			promptPanel.BeginStoryboard((System.Windows.Media.Animation.Storyboard)promptPanel.FindResource("TextChangedStoryboard"));
		}
	}

	public class EditEdgeElevationViewModel : BaseViewModel, IDisposable
	{
		private readonly UnitConverter uConvert;

		public EditEdgeElevationSettings Options => savedSetting.Instance;

		/// <summary>
		/// Options always returns this file's current Instance, and Dispose writes it back.
		/// </summary>
		private DA.Common.SavedSettings.SavedSettingsFile<EditEdgeElevationSettings> savedSetting = new("Site Modeller Pro");

		public EditEdgeElevationViewModel(RevitContext revitState)
		{
			uConvert = new UnitConverter(revitState.UIApplication);

			CMD_Apply = new RelayCommand<object>(p => true, p =>
			{
				Serilog.Log.Logger.Information("Edge elevation: Apply button Click");
				// Apply sets no flag, which is what separates it from Cancel and a mode switch.
				SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, (int)System.Windows.Forms.Keys.Escape);
			});

			CMD_Cancel = new RelayCommand<object>(p => true, p =>
			{
				IsCancel = true;
				Serilog.Log.Logger.Information("Edge elevation: Cancel button Click");
				SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, (int)System.Windows.Forms.Keys.Escape);
			});
		}

		public string LengthUnitSymbol => uConvert.LengthUnitSymbol;

		public bool IsByOffset
		{
			get => Options.IsByOffset;
			set { Options.IsByOffset = value; OnPropertyChanged(nameof(IsByOffset)); }
		}
		public double VerticalOffset
		{
			// Stored in internal length units; the UI shows the display unit named by
			// LengthUnitSymbol.
			get => uConvert.LengthFromInternal(Options.VerticalOffset);
			set { Options.VerticalOffset = uConvert.LengthToInternal(value); OnPropertyChanged(nameof(VerticalOffset)); }
		}

		public bool IsBySlope
		{
			get => Options.IsBySlope;
			set { Options.IsBySlope = value; OnPropertyChanged(nameof(IsBySlope)); }
		}
		public double Slope
		{
			// No conversion: the value is a percentage, divided by 100 in FoundPoint.GetPoint.
			get => Options.Slope;
			set { Options.Slope = value; OnPropertyChanged(nameof(Slope)); }
		}

		public bool IsAddIntermediatePoints
		{
			get => Options.IsAddIntermediatePoints;
			set { Options.IsAddIntermediatePoints = value; OnPropertyChanged(nameof(IsAddIntermediatePoints)); }
		}

		public bool IsByEdge
		{
			get => Options.IsByEdge;
			set
			{
				Options.IsByEdge = value;
				OnPropertyChanged(nameof(IsByEdge));
				// Only switching a mode on flags a reset, which refreshes Prompt, and sends
				// Escape.
				if (value)
				{
					IsResetCommand = true;
					SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, (int)System.Windows.Forms.Keys.Escape);
				}
			}
		}

		public bool IsByObject
		{
			get => Options.IsByObject;
			set
			{
				Options.IsByObject = value;
				OnPropertyChanged(nameof(IsByObject));
				if (value)
				{
					IsResetCommand = true;
					SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, (int)System.Windows.Forms.Keys.Escape);
				}
			}
		}

		private string _Prompt;
		public string Prompt { get => _Prompt; set { _Prompt = value; OnPropertyChanged(nameof(Prompt)); } }

		/// <summary>
		/// Depends only on IsByEdge; every other state yields the object prompt.
		/// </summary>
		public string GetPrompt()
		{
			if (IsByEdge)
			{
				return "Select an edge to refer its elevation";
			}
			else
			{
				return "Select an object to refer its top edges' elevation";
			}
		}
		private bool _IsResetCommand;
		public bool IsResetCommand
		{
			get => _IsResetCommand;
			// Setting false only clears the flag and leaves Prompt unchanged.
			set { _IsResetCommand = value; if (value) Prompt = GetPrompt(); }
		}

		public bool IsCancel { get; set; }

		public ICommand CMD_Apply { get; set; }

		public ICommand CMD_Cancel { get; set; }

		/// <summary>
		/// Called through the view's Closed handler when this is its DataContext.
		/// </summary>
		public void Dispose()
		{
			savedSetting?.Save();
			SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, (int)System.Windows.Forms.Keys.Escape);
		}
	}
}
