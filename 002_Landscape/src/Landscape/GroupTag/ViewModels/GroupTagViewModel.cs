/*
 * Backs the planting group tag dialog in Revit, either creating a new tag or updating selected
 * ones. Its properties read and write straight through to a GroupTagOptions instance held by the
 * saved settings file. Lengths are converted to and from internal units, and the radio-style flags
 * are kept in sync. The constructor loads planting tag types and detail line styles from the
 * active document, and OnDialogOpened then switches to update mode when tags are passed in,
 * loading options stored on them. The user may draw a guiding path while the window is hidden, and
 * OK validates, saves settings only in create mode, and returns the path points with the options.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DA.Common.SavedSettings;
using DA.IoC.Core.Dialogs;
using ExtensibleStorageExtension.SimpleXData;
using FluentValidation;
using Landscape.Common.Models;
using Landscape.GroupTag.Models;
using Landscape.GroupTag.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;

namespace Landscape.GroupTag.ViewModels;

internal partial class GroupTagViewModel : ObservableObject, IDialogAware
{
    private readonly UIApplication uiApplication;
    private readonly IUnitConverter unitConverter;
    private readonly IValidator<GroupTagViewModel> validator;
    private readonly GroupTagSelectionService selectionService;
    private readonly SavedSettingsFile<GroupTagOptions> savedSettings;

    /// <summary>
    /// Not cached: every property below reads savedSettings.Instance afresh, so replacing Instance
    /// in OnDialogOpened redirects all of them at once.
    /// </summary>
    public GroupTagOptions GroupTagOptions => savedSettings.Instance;

    /// <summary>
    /// Represents an instance of the Autodesk Document class.
    /// </summary>
    private Document Document => uiApplication?.ActiveUIDocument?.Document;

    public string LengthUnitSymbol => unitConverter.LengthUnitSymbol;

    /// <summary>
    /// Determines whether the tag is created or updated.<br/>
    /// If true, the tag is created.<br/>
    /// If false, the tag is updated.
    /// </summary>
    private bool _IsCreateTag = true;

    public bool IsCreateTag
    {
        get => _IsCreateTag;
        set
        {
            // SetProperty runs the callback and notifies only when the value differs; WindowTitle
            // is derived from this flag, so its change is raised by hand inside the callback.
            SetProperty(_IsCreateTag, value, v =>
            {
                _IsCreateTag = value;
                OnPropertyChanged(nameof(WindowTitle));
            });
        }
    }

    /// <summary>
    /// Gets the title of the window.
    /// </summary>
    public string WindowTitle => IsCreateTag ? "Create Planting Group Tag" : "Update Planting Group Tag";

    [NotNull]
    public NameAndId<string> TagType
    {
        get => GroupTagOptions.TagType;
        // Passing the options field by ref lets SetProperty write into the shared options object
        // itself, so the value is saved with the settings.
        set => SetProperty(ref GroupTagOptions.TagType, value);
    }

    /// <summary>
    /// Gets or sets the list of all nameandid of all tag types for this property.
    /// </summary>
    public List<NameAndId<string>> AllTagTypes { get; set; }

    /// <summary>
    /// Gets or sets the length of the elbow.
    /// </summary>
    /// <value>
    /// The length of the elbow.
    /// </value>
    public double ElbowLength
    {
        get => unitConverter.LengthFromInternal(GroupTagOptions.ElbowLength);

        set
        {
            // For example, entering 0 converts to 0 internal units, fails the 0.0026 check below,
            // and the box shows the stored length again.
            double _internal = unitConverter.LengthToInternal(value);

            // Converted values at or below 0.0026 internal units are dropped, and so is one equal
            // to the stored length; the change notification still fires, so the box snaps back to
            // the stored length.
            if (_internal > 0.0026 && _internal != GroupTagOptions.ElbowLength)
            {
                GroupTagOptions.ElbowLength = _internal;
            }

            OnPropertyChanged(nameof(ElbowLength));
        }
    }

    [NotNull]
    public NameAndId<long> Linestyle
    {
        get => GroupTagOptions.Linestyle;
        set => SetProperty(ref GroupTagOptions.Linestyle, value);
    }

    /// <summary>
    /// Gets or sets the list of all linestyles.
    /// </summary>
    public List<NameAndId<long>> AllLinestyles { get; set; }

    /// <summary>
    /// The detect distance from the selected trees.
    /// </summary>
    public double DetectRange
    {
        get => GroupTagOptions.DetectRange;

        set => SetProperty(ref GroupTagOptions.DetectRange, value);
    }

    public bool IsStyleFixDistance
    {
        get => GroupTagOptions.IsStyleFixDistance;

        set => SetProperty(ref GroupTagOptions.IsStyleFixDistance, value);
    }

    public double Distance
    {
        get => unitConverter.LengthFromInternal(GroupTagOptions.Distance);

        set
        {
            double _internal = unitConverter.LengthToInternal(value);

            // Same rule as ElbowLength: tiny or unchanged values leave the stored distance
            // unchanged, and the view is told to re-read it.
            if (_internal > 0.0026 && _internal != GroupTagOptions.Distance)
            {
                GroupTagOptions.Distance = _internal;
            }

            OnPropertyChanged(nameof(Distance));
        }
    }

    public bool IsStyleFixAngle
    {
        get => GroupTagOptions.IsStyleFixAngle;

        set => SetProperty(ref GroupTagOptions.IsStyleFixAngle, value);
    }

    [GreaterThanOrEqual(5)]
    public double Angle
    {
        get => GroupTagOptions.Angle;

        // SetProperty raises the notification for any differing value, but only angles above 0 and
        // up to 90 are stored; 120, for instance, is discarded and the getter keeps returning the
        // old angle.
        set => SetProperty(GroupTagOptions.Angle, value, v =>
        {
            if (v > 0 && v <= 90)
            {
                GroupTagOptions.Angle = v;
            }
        });
    }

    /// <summary>
    /// The three connect flags act as a radio group over the single ConnectSide value: setting one
    /// to false stores nothing, and all three are renotified so the view re-reads them.
    /// </summary>
    public bool IsConnectAlternate
    {
        get => GroupTagOptions.ConnectSide == ConnectSide.Alternate;
        set
        {
            if (value)
            {
                GroupTagOptions.ConnectSide = ConnectSide.Alternate;
            }
            InformConnectTypeChanged();
        }
    }

    public bool IsConnectLeft
    {
        get => GroupTagOptions.ConnectSide == ConnectSide.Left;
        set
        {
            if (value)
            {
                GroupTagOptions.ConnectSide = ConnectSide.Left;
            }
            InformConnectTypeChanged();
        }
    }

    public bool IsConnectRight
    {
        get => GroupTagOptions.ConnectSide == ConnectSide.Right;
        set
        {
            if (value)
            {
                GroupTagOptions.ConnectSide = ConnectSide.Right;
            }

            InformConnectTypeChanged();
        }
    }

    private void InformConnectTypeChanged()
    {
        OnPropertyChanged(nameof(IsConnectAlternate));
        OnPropertyChanged(nameof(IsConnectLeft));
        OnPropertyChanged(nameof(IsConnectRight));
    }

    /// <summary>
    /// Same radio-group pattern as the connect flags, over the single ObjectFiltering value.
    /// </summary>
    public bool IsByCategory
    {
        get => GroupTagOptions.ObjectFiltering == ObjectFiltering.ByCategory;
        set
        {
            if (value)
            {
                GroupTagOptions.ObjectFiltering = ObjectFiltering.ByCategory;
            }
            InformObjectFilteringChanged();
        }
    }

    public bool IsByFamily
    {
        get => GroupTagOptions.ObjectFiltering == ObjectFiltering.ByFamily;
        set
        {
            if (value)
            {
                GroupTagOptions.ObjectFiltering = ObjectFiltering.ByFamily;
            }
            InformObjectFilteringChanged();
        }
    }

    public bool IsByFamilyType
    {
        get => GroupTagOptions.ObjectFiltering == ObjectFiltering.ByFamilyType;
        set
        {
            if (value)
            {
                GroupTagOptions.ObjectFiltering = ObjectFiltering.ByFamilyType;
            }
            InformObjectFilteringChanged();
        }
    }

    private void InformObjectFilteringChanged()
    {
        OnPropertyChanged(nameof(IsByCategory));
        OnPropertyChanged(nameof(IsByFamily));
        OnPropertyChanged(nameof(IsByFamilyType));
    }

    private Func<object, string, bool> _FilterFunction;

    /// <summary>
    /// Built once on first access. Blank search text matches every item; otherwise an item matches
    /// when its Name contains the text ignoring case, for both string- and long-keyed NameAndId
    /// items, and any other object never matches.
    /// </summary>
    public Func<object, string, bool> FilterFunction => _FilterFunction ??= (obj, str) =>
    {
        //If string is null or empty, return true;
        if (string.IsNullOrWhiteSpace(str))
        {
            return true;
        }

        if (obj is INameAndID<string> idString)
        {
            return idString.Name.IndexOf(str, StringComparison.OrdinalIgnoreCase) > -1;
        }

        else if (obj is INameAndID<long> idLong)
        {
            return idLong.Name.IndexOf(str, StringComparison.OrdinalIgnoreCase) > -1;
        }

        return false;
    };

    /// <summary>
    /// Backing field of the redraw guiding path visibility.
    /// </summary>
    private Visibility _RedrawGuidingPathVisibility = Visibility.Collapsed;

    public GroupTagViewModel(
        UIApplication uiApplication,
        IUnitConverter unitConverter,
        SavedSettingsFile<GroupTagOptions> savedSettings,
        IValidator<GroupTagViewModel> validator,
        GroupTagSelectionService selectionService
        )
    {
        this.uiApplication = uiApplication;
        this.unitConverter = unitConverter;
        unitConverter.ReassignDocument();
        this.savedSettings = savedSettings;
        this.validator = validator;
        this.selectionService = selectionService;

        // Tag types are loaded before TagType is touched so the saved tag type can be resolved
        // against them; with none in the document TagType becomes null, which the validator
        // rejects on OK.
        AllTagTypes = GetTagTypes(Document);
        if (AllTagTypes?.Any() == true)
        {
            // The two predicates passed to FirstThenSecondOrDefault compare the saved name
            // ignoring case and the saved id; when it yields null the first type in name order is
            // used.
            TagType = this.AllTagTypes.FirstThenSecondOrDefault(x => string.Equals(x.Name, TagType?.Name, StringComparison.OrdinalIgnoreCase), x => x.Id == TagType?.Id) ?? this.AllTagTypes.First();
        }
        else
        {
            TagType = null;
        }

        AllLinestyles = GetLinestyles(Document);
    }

    /// <summary>
    /// Gets the list of name and id that represents TagTypes from the the specified document.
    /// </summary>
    /// <param name="document">The document.</param>
    /// <returns></returns>
    private List<NameAndId<string>> GetTagTypes(Document document)
    {
        // Only FamilySymbols in the planting tag category are listed, named FamilyName-TypeName
        // and keyed by UniqueId, which is also how OnDialogOpened builds the tag type of an
        // existing tag.
        return new FilteredElementCollector(document)
            .OfCategory(BuiltInCategory.OST_PlantingTags)
            .OfClass(typeof(FamilySymbol))
            .OfType<FamilySymbol>()
            .Select(x => new NameAndId<string>($"{x.FamilyName}-{x.Name}", x.UniqueId))
            .OrderBy(x => x.Name)
            .ToList();
    }

    /// <summary>
    /// Gets the linestyles name and ids.
    /// </summary>
    /// <param name="document">The document.</param>
    /// <returns></returns>
    private List<NameAndId<long>> GetLinestyles(Document document)
    {
        // Line styles are keyed by the numeric element id value rather than by a UniqueId, and
        // sorted by name.
        return Helpers.GetDetailLineLinestyles(document)
            .Select(x => new NameAndId<long>(x.Name, x.Id.GetValue()))
            .OrderBy(x => x.Name)
            .ToList();
    }

    /// <summary>
    /// Gets the writable tree parameters from the specified document.
    /// </summary>
    /// <param name="document">The document.</param>
    /// <returns></returns>
    private List<NameAndId<string>> GetTreeParameters(Document document)
    {
        // Parameters are keyed by their Id converted to a string and sorted by definition name.
        return Helpers.GetWritableTreeParameters(document)
            .Select(x => new NameAndId<string>(x.Definition.Name, x.Id.ToString()))
            .OrderBy(x => x.Name)
            .ToList();
    }

    [RelayCommand]
    private void OK(Window mainWindow)
    {
        try
        {
            // Any validation failure throws, is caught below and shown as a warning, leaving the
            // window open and dialogResult unset.
            validator.ValidateAndThrow(this);
            if (IsCreateTag)
            {
                // In update mode the options came from the tags' stored data, so they are not
                // written back to the settings file.
                savedSettings.Save();
            }

            // The result holds the drawn path points, an empty list when none were drawn, followed
            // by the current options instance.
            dialogResult = DialogResult.OK(new object[] { PathPoints ?? [], savedSettings.Instance });
            mainWindow.Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private void Cancel(Window mainWindow)
    {
        // Cancel leaves dialogResult unassigned, so OnDialogClosed returns the field's default
        // value.
        mainWindow.DialogResult = false;
        mainWindow.Close();
    }

    #region IDialogAware

    public bool CanCloseDialog() => true;

    DialogResult dialogResult;

    public DialogResult OnDialogClosed()
    {
        return dialogResult;
    }

    public void OnDialogOpened(IParameters parameters)
    {
        // A non-empty list of IndependentTag in the parameters switches to update mode; missing
        // parameters or an empty list mean create mode.
        if (parameters?.GetValue<List<IndependentTag>>() is { Count: > 0 } selectedTags)
        {
            IsCreateTag = false;
            SelectedTagsToUpdate = selectedTags;

            // Options come from the first selected tag whose TagXData carries Options; if none
            // does, xdata is the default tuple with both items null.
            var xdata = SelectedTagsToUpdate.Select(x => (x, x.GetXData<TagXData>()))
                .FirstOrDefault(x => x.Item2?.Options is not null);

            GroupTagOptions _options = xdata.Item2?.Options;
            _options ??= new();

            // With a match, the type is read from the tag that carried the options; without one,
            // from the first selected tag.
            var type = xdata switch
            {
                ({ }, _) or (_, { }) => xdata.Item1.GetTypeId(),
                _ => SelectedTagsToUpdate[0].GetTypeId()
            };

            var familySymbol = Document.GetElement(type) as FamilySymbol;
            // The tag type is rebuilt from the actual tag's family symbol, overriding whatever tag
            // type the stored options held.
            _options.TagType = new NameAndId<string>($"{familySymbol.FamilyName}-{familySymbol.Name}", familySymbol.UniqueId);

            if (xdata is ({ }, _) or (_, { }))
            {
                // Stored options replace the settings instance so every property reads them;
                // raising change notification with a null name then refreshes all bindings at
                // once.
                savedSettings.Instance = xdata.Item2?.Options;

                OnPropertyChanged((string)null);
            }
            else
            {
                // Without stored options only the tag type is taken from the tag; the other
                // settings keep their saved values.
                TagType = _options.TagType;
            }
        }
        else
        {
            IsCreateTag = true;
        }
    }

    #endregion


    /// <summary>
    /// Determines whether the redraw guiding path is visible.
    /// </summary>
    public Visibility RedrawGuidingPathVisibility
    {
        get => _RedrawGuidingPathVisibility;
        set => SetProperty(ref _RedrawGuidingPathVisibility, value);
    }

    /// <summary>
    /// Gets or sets the selected tree tags to update.
    /// </summary>
    private List<IndependentTag> _SelectedTagsToUpdate;

    public List<IndependentTag> SelectedTagsToUpdate
    {
        get => _SelectedTagsToUpdate;
        set
        {
            SetProperty(ref _SelectedTagsToUpdate, value);
            // Visibility and tree locations are set only for exactly one tag; with several tags
            // the redraw option keeps its previous visibility, which starts as Collapsed.
            if (SelectedTagsToUpdate?.Count == 1)
            {
                RedrawGuidingPathVisibility = SelectedTagsToUpdate?.Count == 1 ? Visibility.Visible : Visibility.Collapsed;

                // Each tagged reference is resolved to its element; only family instances with a
                // point location contribute a point, and the rest are dropped.
                TreesLocation = SelectedTagsToUpdate[0].GetTaggedReferences()
                    .Select(x => Document.GetElement(x))
                    .Select(x => x as FamilyInstance)
                    .Select(x => x?.Location)
                    .Select(x => x as LocationPoint)
                    .Where(x => x is not null)
                    .Select(x => x.Point)
                    .ToList();
            }
        }
    }

    /// <summary>
    /// Gets or sets the locations of the trees tagged by the selected tag.
    /// </summary>
    private List<XYZ> _TreesLocation;

    public List<XYZ> TreesLocation
    {
        get => _TreesLocation;
        set => SetProperty(ref _TreesLocation, value);
    }

    /// <summary>
    /// Gets or sets the points of the drawn guiding path.
    /// </summary>
    private List<XYZ> PathPoints;

    [RelayCommand]
    private void DrawGuidingPath(Window mainWindow)
    {
        try
        {
            // The dialog is hidden so the user can pick points in the Revit view, with the tree
            // locations passed to the selection service.
            mainWindow.Hide();
            var _pointsList = selectionService.SelectPathPoints(TreesLocation);
            // A path needs at least two points; a shorter or null result leaves any earlier path
            // in place.
            if (_pointsList is { Count: > 1 })
            {
                PathPoints = _pointsList;
            }

            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs after the return and after an error alike, so the dialog is always shown again
            // modally.
            mainWindow.ShowDialog();
        }
    }
}
