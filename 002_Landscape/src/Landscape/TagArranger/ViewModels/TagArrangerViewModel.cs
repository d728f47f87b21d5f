/*
 * Hosts the state behind a Revit dialog that arranges selected independent tags, with commands
 * that collect tags, reposition them and change how their leaders look. Each command collects tags
 * from the current selection or by picking, then builds a TagArrangerService inside an
 * ExternalEventUtility transaction. Later edits to elbow length, vertical distance or elbow angle
 * are applied to that same service straight away. The chosen values live in a saved settings
 * object that is written back when the dialog closes. View and document events drop the current
 * service, so each later edit needs a fresh tag selection.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DA.Common.SavedSettings;
using DA.IoC.Core.Dialogs;
using Landscape.TagArranger.Models;
using Landscape.TagArranger.Services;
using Landscape.TagArranger.Views;
using Shared_Revit;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.TagArranger.ViewModels
{
    internal partial class TagArrangerViewModel : ObservableObject, IDialogAware
    {
        private readonly IUnitConverter unitConverter;
        private readonly UIApplication uiApplication;
        /// <summary>
        /// Owns the persisted ArrangerSettings; several properties below pass its public fields by
        /// ref to SetProperty, so edits land directly in the instance that OnDialogClosed saves.
        /// </summary>
        private readonly SavedSettingsFile<ArrangerSettings> savedSetting;
        public ArrangerSettings Settings => savedSetting.Instance;
        /// <summary>
        /// Upper bounds in Revit internal length units; the setters reject larger values, and
        /// MaxElbowLength and MaxVerticalDistance convert them for display.
        /// </summary>
        const double maxElbowLength = 100;
        const double maxVerticalDistance = 100;
        private TagArrangerService _tagArranger;
        /// <summary>
        /// Raising IsTagSelected from this setter lets bindings that depend on having tags refresh
        /// whenever a command replaces the service or an event clears it.
        /// </summary>
        private TagArrangerService tagArranger
        {
            get => _tagArranger;
            set
            {
                _tagArranger = value;
                OnPropertyChanged(nameof(tagArranger));
                OnPropertyChanged(nameof(IsTagSelected));
            }
        }
        /// <summary>
        /// Limits PickObjects to IndependentTag elements, so a pick returns only tags.
        /// </summary>
        private CustomSelectionFilter selectionFilter = new CustomSelectionFilter(e => e is Autodesk.Revit.DB.IndependentTag);
        public TagArrangerViewModel(
            SavedSettingsFile<ArrangerSettings> savedSetting,
            IUnitConverter unitConverter,
            UIApplication uiApplication)
        {
            this.savedSetting = savedSetting;
            this.unitConverter = unitConverter;
            this.uiApplication = uiApplication;
        }
        private int _SelectedTagsCount;
        public int SelectedTagsCount
        {
            get => _SelectedTagsCount;
            set => SetProperty(ref _SelectedTagsCount, value);
        }
        /// <summary>
        /// False until a command has built a service, and false again after a view change, a closed
        /// document or a failed build.
        /// </summary>
        public bool IsTagSelected => tagArranger != null;
        public string LengthUnitSymbol => unitConverter.LengthUnitSymbol;
        public double MaxElbowLength => unitConverter.LengthFromInternal(maxElbowLength);
        public double MaxVerticalDistance => unitConverter.LengthFromInternal(maxVerticalDistance);
        /// <summary>
        /// These three bool properties behave like a radio group over one enum value: a setter acts
        /// only on true, because a button switched off by its neighbour sends false, and acting on
        /// that would overwrite the new choice.
        /// </summary>
        public bool IsHorizontalAlignment_Center
        {
            get => Settings.HorizontalAlignment == HorizontalAlignmentType.Center;
            set
            {
                if (value == true)
                {
                    SetProperty(ref Settings.HorizontalAlignment, HorizontalAlignmentType.Center);
                }
            }
        }
        public bool IsHorizontalAlignment_ElbowSide
        {
            get => Settings.HorizontalAlignment == HorizontalAlignmentType.ElbowSide;
            set
            {
                if (value == true)
                {
                    SetProperty(ref Settings.HorizontalAlignment, HorizontalAlignmentType.ElbowSide);
                }
            }
        }
        public bool IsHorizontalAlignment_FreeSide
        {
            get => Settings.HorizontalAlignment == HorizontalAlignmentType.FreeSide;
            set
            {
                if (value == true)
                {
                    SetProperty(ref Settings.HorizontalAlignment, HorizontalAlignmentType.FreeSide);
                }
            }
        }
        public bool IsElbowLengthPerGroup
        {
            get => Settings.IsElbowLengthPerGroup;
            set => SetProperty(ref Settings.IsElbowLengthPerGroup, value);
        }
        /// <summary>
        /// Shown in display units but stored in internal units; the converter translates in both
        /// directions.
        /// </summary>
        public double ElbowLength
        {
            get => unitConverter.LengthFromInternal(Settings.ElbowLength);
            set
            {
                var internalValue = unitConverter.LengthToInternal(value);
                // Negative or out-of-range values are dropped without changing Settings.
                if (internalValue >= 0 && internalValue <= maxElbowLength)
                {
                    // Nearly equal values are skipped, so an unchanged binding update starts no
                    // transaction.
                    if (!GeometryUtil.IsAlmostEqual(internalValue, Settings.ElbowLength))
                    {
                        Settings.ElbowLength = internalValue;
                        // The new value is kept in Settings even with no tags selected, so the
                        // next arrangement uses it; with tags selected, it is applied to them at
                        // once in its own transaction.
                        if (tagArranger != null)
                        {
                            ExternalEventUtility.RunInTransaction(() => tagArranger.SetElbowLength(Settings.ElbowLength, Settings.IsElbowLengthPerGroup),
                                uiApplication.ActiveUIDocument.Document, true, nameof(Settings.ElbowLength));
                        }
                    }
                }
                // Raised on every path, including rejected input, so the bound control reads the
                // stored value back and shows it instead of the rejected entry.
                OnPropertyChanged(nameof(ElbowLength));
            }
        }
        /// <summary>
        /// Same flow as ElbowLength: range-checked in internal units, saved to Settings, then
        /// applied to the current tags if there are any.
        /// </summary>
        public double VerticalDistance
        {
            get => unitConverter.LengthFromInternal(Settings.VerticalDistance);
            set
            {
                var internalValue = unitConverter.LengthToInternal(value);
                if (internalValue >= 0 && internalValue <= maxVerticalDistance)
                {
                    if (!GeometryUtil.IsAlmostEqual(internalValue, Settings.VerticalDistance))
                    {
                        Settings.VerticalDistance = internalValue;
                        if (tagArranger != null)
                        {
                            ExternalEventUtility.RunInTransaction(() => tagArranger.SetVerticalDistance(Settings.VerticalDistance),
                                uiApplication.ActiveUIDocument.Document, true, nameof(Settings.VerticalDistance));
                        }
                    }
                }
                OnPropertyChanged(nameof(VerticalDistance));
            }
        }
        /// <summary>
        /// Converts radians to degrees; the UI works in degrees and Settings stores radians.
        /// </summary>
        const double RadToDegree = 180 / Math.PI;
        public double ElbowAngle
        {
            get => Settings.ElbowAngle * RadToDegree;
            set
            {
                // Clamps to 90–170 degrees: 45 becomes 90, stored as 90 / (180/π) ≈ 1.5708 rad;
                // 200 becomes 170, about 2.967 rad.
                var limitedValue = value;
                if (limitedValue < 90)
                {
                    limitedValue = 90;
                }
                if (limitedValue > 170)
                {
                    limitedValue = 170;
                }
                if (!GeometryUtil.IsAlmostEqual(limitedValue, Settings.ElbowAngle))
                {
                    Settings.ElbowAngle = limitedValue / RadToDegree;
                    if (tagArranger != null)
                    {
                        ExternalEventUtility.RunInTransaction(() => tagArranger.SetElbowAngle(Settings.ElbowAngle),
                            uiApplication.ActiveUIDocument.Document, true, nameof(Settings.ElbowAngle));
                    }
                }
                // Always raised, so a clamped entry such as 45 is shown again as 90.
                OnPropertyChanged(nameof(ElbowAngle));
            }
        }
        #region IDialogAware
        public bool CanCloseDialog() => true;
        /// <summary>
        /// Unhooks the Revit events through ExternalEventUtility.Run, then saves the settings and
        /// sends key code 27 (Escape) to the Revit main window.
        /// </summary>
        public DialogResult OnDialogClosed()
        {
            // The second action terminates ExternalEventUtility and clears
            // SharedStaticResources.IsRunning.
            ExternalEventUtility.Run(() =>
            {
                uiApplication.ViewActivated -= UiApplication_ViewActivated;
                uiApplication.Application.DocumentClosed -= Application_DocumentClosed;
            },
            () =>
            {
                ExternalEventUtility.Terminate();
                SharedStaticResources.IsRunning = false;
            });
            savedSetting.Save();
            SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, 27);
            return DialogResult.OK();
        }
        /// <summary>
        /// Subscribes to the events that OnDialogClosed removes; without that removal the handlers
        /// would keep firing after the dialog is gone.
        /// </summary>
        public void OnDialogOpened(IParameters parameters)
        {
            uiApplication.ViewActivated += UiApplication_ViewActivated;
            uiApplication.Application.DocumentClosed += Application_DocumentClosed;
        }
        #endregion
        /// <summary>
        /// A closed document may hold the selected tags, so the service is dropped and
        /// IsTagSelected turns false.
        /// </summary>
        private void Application_DocumentClosed(object sender, DocumentClosedEventArgs e)
        {
            tagArranger = null;
        }
        /// <summary>
        /// Any view switch drops the current tags. When the active document itself changes, the
        /// converter is pointed at it, and every unit-dependent property is refreshed so values
        /// show in that document's units.
        /// </summary>
        private void UiApplication_ViewActivated(object sender, ViewActivatedEventArgs e)
        {
            tagArranger = null;
            var doc = uiApplication.ActiveUIDocument?.Document;
            if (doc != null && doc != unitConverter.Document)
            {
                unitConverter.Document = doc;
                OnPropertyChanged(nameof(MaxElbowLength));
                OnPropertyChanged(nameof(MaxVerticalDistance));
                OnPropertyChanged(nameof(LengthUnitSymbol));
                OnPropertyChanged(nameof(ElbowLength));
                OnPropertyChanged(nameof(VerticalDistance));
            }
        }
        /// <summary>
        /// Gathers tags to edit without moving them; later changes to length, distance, angle or
        /// leader apply to this set.
        /// </summary>
        [RelayCommand]
        private void SelectTags()
        {
            if (uiApplication.ActiveUIDocument == null)
            {
                System.Windows.MessageBox.Show("Please open a project to use the command", "Warning", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            try
            {
                // The prompt object shows the current instruction while Revit waits for input and
                // is disposed when the block ends.
                using (var setPromt = new RvtPrompt(""))
                {
                    // Pre-selected elements that are not IndependentTag are quietly ignored.
                    var selectedTags = uiApplication.ActiveUIDocument.Selection.GetElementIds()
                        .Select(x => uiApplication.ActiveUIDocument.Document.GetElement(x))
                        .Where(x => x is IndependentTag)
                        .Select(x => x as IndependentTag)
                        .ToList();
                    // With no tag pre-selected, the user picks tags; cancelling throws
                    // OperationCanceledException, which the outer catch ignores, so Escape just
                    // ends the command.
                    if (selectedTags.Count == 0)
                    {
                        var promptMessage = "Select tags to change their properties";
                        setPromt.Show(promptMessage);
                        selectedTags = uiApplication.ActiveUIDocument.Selection.PickObjects(Autodesk.Revit.UI.Selection.ObjectType.Element, selectionFilter, promptMessage)
                            .Select(x => uiApplication.ActiveUIDocument.Document.GetElement(x) as IndependentTag)
                            .Where(x => x != null)
                            .OfType<IndependentTag>()
                            .ToList();
                    }
                    else
                    {
                        // A pre-selection is cleared once its tags are taken.
                        uiApplication.ActiveUIDocument.Selection.SetElementIds(new ElementId[0]);
                        System.Windows.MessageBox.Show(selectedTags.Count == 1 ? "There is one pre-selected tag" : $"There are {selectedTags.Count} pre-selected tags ", "Tags Arranger", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    }

                    // Picking can still end with nothing chosen, so the count is checked again
                    // before a service is built.
                    if (selectedTags.Count == 0)
                    {
                        System.Windows.MessageBox.Show("No tag is selected", "Tags Arranger", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        return;
                    }
                    // The count is set before the transaction runs, so it can stay at the new
                    // value even if building the service fails.
                    SelectedTagsCount = selectedTags.Count;
                    // The service is built inside a transaction; if it throws, the field is reset
                    // to null so no half-built service is used by later edits.
                    ExternalEventUtility.RunInTransaction(() =>
                    {
                        try
                        {
                            tagArranger = new TagArrangerService(selectedTags);
                        }
                        catch (Exception ex)
                        {
                            tagArranger = null;
                            System.Windows.MessageBox.Show($"Can not initialize selected tag(s):\n{ex.Message}\n{ex.StackTrace}",
                                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        }
                    }, uiApplication.ActiveUIDocument.Document, true, "RelocateTags");
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other failure, such as a Revit API error during selection, is shown in a
                // message box instead of being passed on to the caller.
                System.Windows.MessageBox.Show(ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Like SelectTags, but also asks for a point and places the whole group there using the
        /// current Settings.
        /// </summary>
        [RelayCommand]
        private void RelocateTags()
        {
            if (uiApplication.ActiveUIDocument == null)
            {
                System.Windows.MessageBox.Show("Please open a project to use the command", "Warning", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            try
            {
                using (var rvtPrompt = new RvtPrompt(""))
                {
                    var selectedTags = uiApplication.ActiveUIDocument.Selection.GetElementIds()
                      .Select(x => uiApplication.ActiveUIDocument.Document.GetElement(x))
                      .Where(x => x is IndependentTag)
                      .Select(x => x as IndependentTag)
                      .ToList();
                    string promptMessage;
                    // With a pre-selection, only the point is requested; otherwise the user picks
                    // tags first and then the point.
                    if (selectedTags.Count == 0)
                    {
                        promptMessage = "Select tags to relocate";
                        rvtPrompt.Show(promptMessage);
                        selectedTags = uiApplication.ActiveUIDocument.Selection.PickObjects(Autodesk.Revit.UI.Selection.ObjectType.Element, selectionFilter, promptMessage)
                            .Select(x => uiApplication.ActiveUIDocument.Document.GetElement(x) as IndependentTag)
                            .Where(x => x != null)
                            .OfType<IndependentTag>()
                            .ToList();
                        promptMessage = "Pick a point to relocate tags";
                    }
                    else
                    {
                        uiApplication.ActiveUIDocument.Selection.SetElementIds(new ElementId[0]);
                        promptMessage = $"{selectedTags.Count} tag(s) pre-selected, pick a point to relocate tags";
                    }
                    // Cancelling the point pick also throws OperationCanceledException, so no tags
                    // are moved.
                    rvtPrompt.Show(promptMessage);
                    var alignmentPoint = uiApplication.ActiveUIDocument.Selection.PickPoint(promptMessage);

                    if (selectedTags.Count == 0)
                    {
                        System.Windows.MessageBox.Show("No tag is selected", "Tags Arranger", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        return;
                    }
                    SelectedTagsCount = selectedTags.Count;
                    // Builds a new service from these tags and moves them in the same transaction;
                    // if either step fails, the field is reset to null.
                    ExternalEventUtility.RunInTransaction(() =>
                    {
                        try
                        {
                            tagArranger = new TagArrangerService(selectedTags);
                            tagArranger.SetGroupLocation(alignmentPoint, Settings);
                        }
                        catch (Exception ex)
                        {
                            tagArranger = null;
                            System.Windows.MessageBox.Show($"Can not initialize selected tag(s):\n{ex.Message}\n{ex.StackTrace}",
                                "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        }
                    }, uiApplication.ActiveUIDocument.Document, true, "RelocateTags");
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }

            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Returns the tags in the current selection, or asks the user to pick some when none are
        /// selected. Unlike the commands, it neither clears the selection nor catches a cancelled
        /// pick.
        /// </summary>
        private List<IndependentTag> SelectTags(string promptMessage)
        {
            var selectedTags = uiApplication.ActiveUIDocument.Selection.GetElementIds()
                .Select(x => uiApplication.ActiveUIDocument.Document.GetElement(x))
                .Where(x => x is IndependentTag)
                .Select(x => x as IndependentTag)
                .ToList();
            if (selectedTags.Count == 0)
            {
                selectedTags = uiApplication.ActiveUIDocument.Selection.PickObjects(Autodesk.Revit.UI.Selection.ObjectType.Element, selectionFilter, promptMessage)
                    .Select(x => uiApplication.ActiveUIDocument.Document.GetElement(x) as IndependentTag)
                    .Where(x => x != null)
                    .OfType<IndependentTag>()
                    .ToList();
            }
            return selectedTags;
        }
        /// <summary>
        /// Does nothing when no tags are held; otherwise it runs the service's leader change in one
        /// transaction.
        /// </summary>
        [RelayCommand]
        private void SetHorizontalLeader()
        {
            if (tagArranger != null)
            {
                ExternalEventUtility.RunInTransaction(() =>
                {
                    tagArranger.SetHorizontalLeader();
                }, uiApplication.ActiveUIDocument.Document, true, "HorizontalLeader");
            }
        }
        /// <summary>
        /// Aligns the current tags to a picked point; with no current tags it first asks for some
        /// and builds the service from them.
        /// </summary>
        [RelayCommand]
        private void SetHorizontalAlignmentPoint()
        {
            try
            {
                using (var rvtPrompt = new RvtPrompt(""))
                {
                    IndependentTag[] selectedTags = null;
                    var promptMessage = string.Empty;
                    // Only a missing service triggers picking; an existing service is reused
                    // without asking again.
                    if (tagArranger == null)
                    {
                        System.Windows.MessageBox.Show($"No tag selected!\nPlease select tags, then pick a point to align them.", "Info", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        promptMessage = "Select tags to align";
                        rvtPrompt.Show(promptMessage);
                        selectedTags = uiApplication.ActiveUIDocument.Selection.PickObjects(Autodesk.Revit.UI.Selection.ObjectType.Element, selectionFilter, promptMessage)
                           .Select(x => uiApplication.ActiveUIDocument.Document.GetElement(x) as IndependentTag)
                           .Where(x => x != null)
                           .OfType<IndependentTag>()
                           .ToArray();
                        // Ends quietly when the pick returns no tags.
                        if (selectedTags.Length == 0)
                        {
                            return;
                        }
                    }

                    promptMessage = "Pick a point to align tags horizontally";
                    rvtPrompt.Show(promptMessage);
                    var alignmentPoint = uiApplication.ActiveUIDocument.Selection.PickPoint(promptMessage);
                    ExternalEventUtility.RunInTransaction(() =>
                    {
                        // selectedTags is non-null only when tags were just picked, so the stored
                        // service is replaced only in that case.
                        if (selectedTags != null)
                        {
                            tagArranger = new TagArrangerService(selectedTags);
                        }
                        tagArranger.SetHorizontalAlignmentPoint(alignmentPoint, Settings);
                    }, uiApplication.ActiveUIDocument.Document, true, "RelocateTags");
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closes the window passed in as the command parameter.
        /// </summary>
        [RelayCommand]
        private void OK(System.Windows.Window window) => window.Close();
    }
}
