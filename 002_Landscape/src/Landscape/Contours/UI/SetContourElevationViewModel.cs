/*
 * Backs the dialog that sets contour elevation, line style, text type and label options, keeping
 * each value in a saved-settings instance that is written back on Dispose. Lengths are shown in
 * the project's display units and stored in Revit internal units. The dialog signals a running
 * Revit pick by posting Escape keys to the main Revit window after setting flags. It sets
 * IsResetCommand when single or multiple mode is switched on, IsClosing on Apply, Cancel and
 * Dispose, and IsCancel only on Cancel.
 */
using Autodesk.Revit.DB;
using DA.Common.SavedSettings;
using Landscape.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Autodesk.Windows;
using static Landscape.Contours.UI.SetContourElevationWindow;

namespace Landscape.Contours.UI;

public class SetContourElevationViewModel : BaseViewModel, IDisposable
{
    private const int EscapeKeyCode = 27;

    private readonly nint revitWindowHandle;
    private readonly UnitConverter uConvert;

    public SetContourElevationOptions Options => savedSetting.Instance;

    /// <summary>
    /// Options reads this file's Instance each time, so every setter below edits the same object
    /// that Dispose saves.
    /// </summary>
    private SavedSettingsFile<SetContourElevationOptions> savedSetting = new("Site Modeller Pro", null, null);

    public string LengthUnitSymbol => uConvert.LengthUnitSymbol;

    public double Elevation
    {
        // The option holds the value in internal length units; the getter converts it to display
        // units and the setter converts back before storing.
        get => uConvert.LengthFromInternal(Options.ContourElevationOption.Elevation);
        set
        {
            Options.ContourElevationOption.Elevation = uConvert.LengthToInternal(value);
            OnPropertyChanged(nameof(Elevation));
        }
    }

    public double ElevationInterval
    {
        get => uConvert.LengthFromInternal(Options.ContourElevationOption.ElevationInterval);
        set
        {
            Options.ContourElevationOption.ElevationInterval = uConvert.LengthToInternal(value);
            OnPropertyChanged(nameof(ElevationInterval));
        }
    }

    /// <summary>
    /// Lists every BasePointTypeEnum value for the base picker.
    /// </summary>
    public List<BasePointTypeEnum> AllElevationBases { get; set; } = Enum.GetValues(typeof(BasePointTypeEnum)).Cast<BasePointTypeEnum>().ToList();

    public BasePointTypeEnum ElevationBase
    {
        get => Options.ContourElevationOption.ElevationBase;
        set
        {
            Options.ContourElevationOption.ElevationBase = value;
            OnPropertyChanged(nameof(ElevationBase));
        }
    }


    public bool IsChangeLineStyle
    {
        get => Options.IsChangeLineStyle;
        set
        {
            Options.IsChangeLineStyle = value;
            OnPropertyChanged(nameof(IsChangeLineStyle));
        }
    }

    public List<GraphicsStyle> AllLineStyles { get; }
    private GraphicsStyle _SelectedLineStyle;
    public GraphicsStyle SelectedLineStyle
    {
        get => _SelectedLineStyle;
        set
        {
            _SelectedLineStyle = value;
            // Only the UniqueId is kept, so the choice can be found again in a later session; a
            // null style stores null.
            Options.LineStyleUniqueId = value?.UniqueId;
            OnPropertyChanged(nameof(SelectedLineStyle));
        }
    }

    public List<TextNoteType> AllTextTypes { get; }
    private TextNoteType _SelectedTextType;
    public TextNoteType SelectedTextType
    {
        get => _SelectedTextType;
        set
        {
            _SelectedTextType = value;
            Options.TextTypeUniqueId = value?.UniqueId;
            OnPropertyChanged(nameof(SelectedTextType));
        }
    }

    public bool IsAddContourLabel
    {
        get => Options.IsAddContourLabel;
        set
        {
            Options.IsAddContourLabel = value;
            OnPropertyChanged(nameof(IsAddContourLabel));
        }
    }

    public bool IsSingle
    {
        get => Options.IsSingle;
        set
        {
            Options.IsSingle = value;
            OnPropertyChanged(nameof(IsSingle));

            // Turning the mode on sets IsResetCommand before the Escape is sent, so the flag is
            // already true when Revit handles the key; turning it off sends nothing.
            if (value)
            {
                IsResetCommand = true;
                SendKey.Send(revitWindowHandle, EscapeKeyCode);
            }
        }
    }

    public bool IsMultiple
    {
        get => Options.IsMultiple;
        set
        {
            Options.IsMultiple = value;
            OnPropertyChanged(nameof(IsMultiple));

            if (value)
            {
                IsResetCommand = true;
                SendKey.Send(revitWindowHandle, EscapeKeyCode);
            }
        }
    }

    private string _Prompt;
    public string Prompt
    {
        get => _Prompt;
        set
        {
            _Prompt = value;
            OnPropertyChanged(nameof(Prompt));
        }
    }

    private bool _IsResetCommand;
    public bool IsResetCommand
    {
        get => _IsResetCommand;
        // Unlike the other properties it raises no change notification, so the view is not told
        // when it changes.
        set => _IsResetCommand = value;
    }

    public bool IsCancel { get; set; }
    public bool IsClosing { get; set; }

    public ICommand Apply_CMD { get; set; }
    public ICommand Cancel_CMD { get; set; }

    public SetContourElevationViewModel(RevitContext revitState)
    {
        revitWindowHandle = ComponentManager.ApplicationWindow;

        // Takes the projection graphics style of each subcategory of the Lines category, sorted by
        // name.
        AllLineStyles = revitState.Document.Settings.Categories
                .get_Item(BuiltInCategory.OST_Lines)
                .SubCategories.Cast<Category>()
                .Select(x => x.GetGraphicsStyle(GraphicsStyleType.Projection))
                .OrderBy(x => x.Name)
                .ToList();

        // Restores the saved style by UniqueId and falls back to the first by name; with no
        // subcategories it is null, which also clears the saved id.
        SelectedLineStyle = AllLineStyles.FirstOrDefault(x => x.UniqueId == Options.LineStyleUniqueId) ?? AllLineStyles.FirstOrDefault();

        AllTextTypes = new FilteredElementCollector(revitState.Document)
            .WhereElementIsElementType()
            .OfClass(typeof(TextNoteType))
            .OfType<TextNoteType>()
            .OrderBy(x => x.Name)
            .ToList();

        // Falls back from the saved type to the document's default text note type, then to the
        // first type by name.
        SelectedTextType = AllTextTypes.FirstOrDefault(x => x.UniqueId == Options.TextTypeUniqueId) ??
            revitState.Document.GetElement(revitState.Document.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType)) as TextNoteType ??
            AllTextTypes.FirstOrDefault();

        uConvert = new UnitConverter(revitState.UIApplication);

        // IsClosing is set before the two Escapes so it is already true when Revit handles them.
        Apply_CMD = new RelayCommand<object>(p => true, p =>
        {
            IsClosing = true;
            SendKey.Send(revitWindowHandle, EscapeKeyCode);
            SendKey.Send(revitWindowHandle, EscapeKeyCode);
        });

        // Differs from Apply only in setting IsCancel; neither command saves, as saving is left to
        // Dispose.
        Cancel_CMD = new RelayCommand<object>(p => true, p =>
        {
            IsClosing = true;
            IsCancel = true;
            SendKey.Send(revitWindowHandle, EscapeKeyCode);
            SendKey.Send(revitWindowHandle, EscapeKeyCode);
        });
    }

    /// <summary>
    /// Saves the options whether the dialog was applied or cancelled, then, as the window is gone,
    /// sends one more Escape to the Revit window with IsClosing set, so a running pick ends as Apply
    /// ends it.
    /// </summary>
    public void Dispose()
    {
        savedSetting?.Save();
        IsClosing = true;
        SendKey.Send(revitWindowHandle, EscapeKeyCode);
    }
}
