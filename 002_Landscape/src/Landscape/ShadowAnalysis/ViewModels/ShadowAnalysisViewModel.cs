/*
 * The shadow analysis dialog binds straight to the fields of the saved ShadowAnalysisOptions. Each
 * property reads from and writes to savedSettings.Instance through SetProperty(ref options.X), so
 * edits land in the settings object as the user makes them, and OK writes them to disk with Save.
 * The constructor lists the non-template 3D views, the plan views and the filled region types as
 * name and unique id pairs sorted by name. It then restores the saved choices. Only the 3D view is
 * required.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DA.Common.SavedSettings;
using DA.IoC.Core.Dialogs;
using Landscape.Common.Models;
using Landscape.ShadowAnalysis.Models;

namespace Landscape.ShadowAnalysis.ViewModels;

/// <summary>
/// The shadow analysis dialog: the 3D view whose sun casts the shadow, and the outputs. Saved
/// choices are found again by name, then by unique id, as the service finds them.
/// </summary>
internal partial class ShadowAnalysisViewModel : ObservableObject, IDialogAware
{
	private readonly Document document;
	private readonly SavedSettingsFile<ShadowAnalysisOptions> savedSettings;
	/// <summary>
	/// Reads savedSettings.Instance on every access; no copy is kept.
	/// </summary>
	private ShadowAnalysisOptions options => savedSettings.Instance;
	/// <summary>
	/// Stays unassigned until OK, so closing the window any other way hands that unassigned value
	/// to OnDialogClosed.
	/// </summary>
	private DialogResult dialogResult;

	[ObservableProperty]
	private SunAndShadowSettingsViewModel _SunAndShadowSettings;

	public ShadowAnalysisViewModel(UIApplication uiApp, SavedSettingsFile<ShadowAnalysisOptions> savedSettings)
	{
		document = uiApp.ActiveUIDocument.Document;
		this.savedSettings = savedSettings;
		AllView3Ds = new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>().Where(x => !x.IsTemplate)
			.Select(x => new NameAndId<string>(x.Name, x.UniqueId)).OrderBy(x => x.Name).ToList();
		// Names are prefixed by the view type, for example "FloorPlan - Level 1", so the sort
		// groups plans of one type together.
		AllPlanViews = new FilteredElementCollector(document).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(x => !x.IsTemplate)
			.Select(x => new NameAndId<string>($"{x.ViewType} - {x.Name}", x.UniqueId)).OrderBy(x => x.Name).ToList();
		AllFilledRegionTypes = new FilteredElementCollector(document).WhereElementIsElementType().OfClass(typeof(FilledRegionType))
			.Select(x => new NameAndId<string>(x.Name, x.UniqueId)).OrderBy(x => x.Name).ToList();
		// Assigning through the setter also builds SunAndShadowSettings, so the sun panel is
		// filled as soon as the dialog opens.
		SelectedView3D = Find(AllView3Ds, options.View3D);
		SelectedPlanView = Find(AllPlanViews, options.PlanView);
		SelectedFilledRegionType = Find(AllFilledRegionTypes, options.FilledRegionType);
	}

	/// <summary>
	/// If neither the name nor the id matches (say the view was deleted), this falls back to the
	/// first item; an empty list yields null.
	/// </summary>
	private static NameAndId<string> Find(List<NameAndId<string>> items, NameAndId<string> saved)
		=> items.FirstThenSecondOrDefault(x => x.Name == saved?.Name, x => x.Id == saved?.Id) ?? items.FirstOrDefault();

	public List<NameAndId<string>> AllView3Ds { get; }

	public List<NameAndId<string>> AllPlanViews { get; }

	public List<NameAndId<string>> AllFilledRegionTypes { get; }

	public NameAndId<string> SelectedView3D
	{
		get => options.View3D;
		set
		{
			SetProperty(ref options.View3D, value);
			// value.Id is a unique id string, so the string overload of GetElement finds the view;
			// each change builds a fresh sun settings model.
			SunAndShadowSettings = value == null ? null : new SunAndShadowSettingsViewModel(((View)document.GetElement(value.Id)).SunAndShadowSettings);
		}
	}

	public NameAndId<string> SelectedPlanView
	{
		get => options.PlanView;
		set => SetProperty(ref options.PlanView, value);
	}

	public NameAndId<string> SelectedFilledRegionType
	{
		get => options.FilledRegionType;
		set => SetProperty(ref options.FilledRegionType, value);
	}

	public bool IsCreateFilledRegion
	{
		get => options.IsCreateFilledRegion;
		set => SetProperty(ref options.IsCreateFilledRegion, value);
	}

	public bool IsCreateShadow3D
	{
		get => options.IsCreateShadow3D;
		set => SetProperty(ref options.IsCreateShadow3D, value);
	}

	[RelayCommand]
	private void OK(Window window)
	{
		// The plan view and the filled region type may stay null; only the 3D view blocks OK.
		if (SelectedView3D == null)
		{
			MessageBox.Show("Please select a 3D view", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}

		// The result and the save come before DialogResult, because setting it ends the modal
		// loop.
		dialogResult = DialogResult.OK(options);
		savedSettings.Save();
		window.DialogResult = true;
		window.Close();
	}

	public bool CanCloseDialog() => true;

	public DialogResult OnDialogClosed() => dialogResult;

	public void OnDialogOpened(IParameters parameters)
	{
	}
}
