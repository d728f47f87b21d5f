/*
 * View model for a WPF dialog that builds filled regions from slabs (floors, toposolids and
 * footprint roofs), with optional cutout elements and a choice of filled region type. The
 * ExternalCommandData constructor loads every filled region type in the document and takes the
 * slabs already selected in Revit. Setting HostElements rebuilds the list of slab parameter names
 * the user can compare with a filled region type parameter. The two pick commands hide the dialog,
 * let the user pick in Revit, then reopen it. Most options are read and written straight through
 * settings.Instance, which OK saves only after ValidateData passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DA.Common.SavedSettings;
using Landscape.FilledRegionFrmFloor.Models;
using Shared_Revit;

namespace Landscape.FilledRegionFrmFloor.ViewModels
{
    public partial class CreateFilledRegionModel : ObservableObject
    {
        /// <summary>
        /// Holds every persisted option; the option properties below have no backing fields of
        /// their own, so the values OK saves are the ones the user changed.
        /// </summary>
        private SavedSettingsFile<CreateFilledRegionFrmFloorSettings> settings =
            new SavedSettingsFile<CreateFilledRegionFrmFloorSettings>("Site Modeller Pro", null, null);

        private Document m_doc;
        private UIDocument m_uidoc;
        /// <summary>
        /// Set in InitData from the document's active view.
        /// </summary>
        public View ActivetView { get; set; }

        /// <summary>
        /// This flag and the three after it get and set settings.Instance directly and raise
        /// PropertyChanged under their own names.
        /// </summary>
        public bool IsFromMaterial
        {
            get => settings.Instance.IsFromMaterial;
            set
            {
                settings.Instance.IsFromMaterial = value;
                OnPropertyChanged();
            }
        }

        public bool IsPredefined
        {
            get => settings.Instance.IsPredefined;
            set
            {
                settings.Instance.IsPredefined = value;
                OnPropertyChanged();
            }
        }

        public bool IsMatching
        {
            get => settings.Instance.IsMatching;
            set
            {
                settings.Instance.IsMatching = value;
                OnPropertyChanged();
            }
        }

        public bool IsBackgroundTransparent
        {
            get => settings.Instance.IsBackgroundTransparent;
            set
            {
                settings.Instance.IsBackgroundTransparent = value;
                OnPropertyChanged();
            }
        }
        List<FilledRegionType> _AllFRTypes;
        /// <summary>
        /// The setter derives FRParameters from the first type in the list only. It then raises
        /// change notices for both selected-type properties, because their getters resolve against
        /// this list.
        /// </summary>
        public List<FilledRegionType> AllFRTypes
        {
            get => _AllFRTypes;
            set
            {
                _AllFRTypes = value;
                OnPropertyChanged(nameof(AllFRTypes));
                if (value == null || value.Count == 0)
                    FRParameters = null;
                else FRParameters = value.First().GetParameterNames(false, new[] { StorageType.String }, true);
                OnPropertyChanged(nameof(SelectedFRType));
                OnPropertyChanged(nameof(SelectedFRType_NotMatch));
            }
        }

        /// <summary>
        /// Resolved by name rather than stored as an element: the saved name is matched
        /// case-insensitively, so a saved "solid black" finds "Solid Black". If no name matches,
        /// the getter falls back to the first type and writes that name back to settings, so
        /// reading it can change the saved value. It returns null only when there are no types.
        /// </summary>
        public FilledRegionType SelectedFRType
        {
            get
            {
                if (AllFRTypes == null || AllFRTypes.Count == 0) return null;
                var type = AllFRTypes.FirstOrDefault(x => x.Name
                    .Equals(settings.Instance.SelectedFRType, StringComparison.OrdinalIgnoreCase));
                if (type == null)
                {
                    type = AllFRTypes.First();
                    settings.Instance.SelectedFRType = type.Name;
                }

                return type;
            }
            set
            {
                settings.Instance.SelectedFRType = value == null ? "" : value.Name;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Same lookup and fallback as SelectedFRType, but under its own settings entry.
        /// ValidateData requires it when IsMatching is on, as the type to use when no match is
        /// found.
        /// </summary>
        public FilledRegionType SelectedFRType_NotMatch
        {
            get
            {
                if (AllFRTypes == null || AllFRTypes.Count == 0) return null;
                var type = AllFRTypes.FirstOrDefault(x => x.Name
                    .Equals(settings.Instance.SelectedFRType_NotMatch, StringComparison.OrdinalIgnoreCase));
                if (type == null)
                {
                    type = AllFRTypes.First();
                    settings.Instance.SelectedFRType_NotMatch = type.Name;
                }

                return type;
            }
            set
            {
                settings.Instance.SelectedFRType_NotMatch = value == null ? "" : value.Name;
                OnPropertyChanged();
            }
        }

        List<string> _ObjectParameters;

        /// <summary>
        /// Keeps the saved SelectedObjectParameter while it is still in the new list, compared
        /// case-sensitively. Otherwise it switches to the first name. For example, saved "Mark"
        /// with a new list [Comments, Mark] stays "Mark", and with [Comments] it becomes
        /// "Comments". A null or empty list leaves the selection unchanged.
        /// </summary>
        public List<string> ObjectParameters
        {
            get => _ObjectParameters;
            set
            {
                _ObjectParameters = value;
                if (value != null && value.Count > 0
                                  && value.FirstOrDefault(x => x.Equals(SelectedObjectParameter, StringComparison.Ordinal)) == null)
                    SelectedObjectParameter = value.First();
                OnPropertyChanged(nameof(ObjectParameters));
            }
        }

        public string SelectedObjectParameter
        {
            get => settings.Instance.SelectedObjectParameter;
            set
            {
                settings.Instance.SelectedObjectParameter = value;
                OnPropertyChanged();
            }
        }

        List<string> _FRParameters;

        /// <summary>
        /// Same rule as ObjectParameters: the saved SelectedFRParameter survives only if the new
        /// list contains it exactly, otherwise the first name is chosen.
        /// </summary>
        public List<string> FRParameters
        {
            get => _FRParameters;
            set
            {
                _FRParameters = value;
                if (value != null && value.Count > 0 &&
                    value.FirstOrDefault(x => x.Equals(SelectedFRParameter, StringComparison.Ordinal)) == null)
                    SelectedFRParameter = value.First();
                OnPropertyChanged(nameof(FRParameters));
            }
        }

        public string SelectedFRParameter
        {
            get => settings.Instance.SelectedFRParameter;
            set
            {
                settings.Instance.SelectedFRParameter = value;
                OnPropertyChanged();
            }
        }

        List<Element> _HostElements = new List<Element>();

        /// <summary>
        /// Setting this rebuilds ObjectParameters from the selected slabs, so the parameter choices
        /// always follow the current host selection.
        /// </summary>
        public List<Element> HostElements
        {
            get => _HostElements;
            set
            {
                _HostElements = value;
                if (value == null)
                    ObjectParameters = null;
                else
                {
                    // Each list gets at most one entry per element kind present (floor, footprint
                    // roof, toposolid), holding that kind's string parameter names.
                    var floorParams = new List<List<string>>();
                    var floorTypeParams = new List<List<string>>();
                    // This reads HostElements, which already returns the new value because the
                    // field was assigned first. Only the first element of each kind is sampled.
                    var floors = HostElements.FirstOrDefault(x => x is Floor);
                    if (floors != null)
                    {
                        var floorParam = floors.GetParameterNames(false, new[] { StorageType.String }, true);
                        if (floorParam?.Count > 0) floorParams.Add(floorParam);
                        var floorTypeParam = floors.GetTypeParameterNames("[Type]", false, new[] { StorageType.String }, true);
                        if (floorTypeParam?.Count > 0) floorTypeParams.Add(floorTypeParam);
                    }

                    var roofs = HostElements.FirstOrDefault(x => x is FootPrintRoof);
                    if (roofs != null)
                    {
                        var roofParam = roofs.GetParameterNames(false, new[] { StorageType.String }, true);
                        if (roofParam?.Count > 0) floorParams.Add(roofParam);
                        var roofTypeParam = roofs.GetTypeParameterNames("[Type]", false, new[] { StorageType.String }, true);
                        if (roofTypeParam?.Count > 0) floorTypeParams.Add(roofTypeParam);
                    }

                    var toposolids = HostElements.FirstOrDefault(x => x is Toposolid);
                    if (toposolids != null)
                    {
                        var toposolidParam = toposolids.GetParameterNames(false, new[] { StorageType.String }, true);
                        if (toposolidParam?.Count > 0) floorParams.Add(toposolidParam);
                        var toposolidTypeParam = toposolids.GetTypeParameterNames("[Type]", false, new[] { StorageType.String }, true);
                        if (toposolidTypeParam?.Count > 0) floorTypeParams.Add(toposolidTypeParam);
                    }

                    if (floorParams.Count == 0 && floorTypeParams.Count == 0)
                        ObjectParameters = null;
                    
                    // Intersecting across kinds keeps only names shared by every kind present. For
                    // example, floor [A,B,C] and toposolid [B,C,D] give [B,C].
                    var instanceParams = new List<string>();
                    if (floorParams.Count > 0)
                    {
                        instanceParams.AddRange(floorParams[0]);
                        for (int i = 1; i < floorParams.Count; i++)
                            instanceParams = instanceParams.Intersect(floorParams[i]).ToList();
                        instanceParams.Sort();
                    }

                    // Type parameter names are intersected the same way and sorted on their own,
                    // then appended. The final list is therefore the sorted instance names
                    // followed by the sorted type names.
                    if (floorTypeParams.Count > 0)
                    {
                        var typeParams = floorTypeParams[0];
                        for (int i = 1; i < floorTypeParams.Count; i++)
                            typeParams = typeParams.Intersect(floorTypeParams[i]).ToList();
                        typeParams.Sort();
                        instanceParams.AddRange(typeParams);
                    }

                    // Assigning here also re-checks SelectedObjectParameter against the new names.
                    ObjectParameters = instanceParams;

                }

                OnPropertyChanged(nameof(HostElements));
            }
        }

        List<Element> _CutoutElements = new List<Element>();

        public List<Element> CutoutElements
        {
            get => _CutoutElements;
            set
            {
                _CutoutElements = value;
                OnPropertyChanged(nameof(CutoutElements));
            }
        }

        #region String
        /// <summary>
        /// Fixed display text bound by the dialog.
        /// </summary>
        public string String0 => "FilledRegion from Floors/Toposolids";
        public string String1 => "Select slabs (floor/toposolid) >>>";
        public string String2 => "Select slabs (floor/toposolid) to create filled regions based on the boundary of selected slabs.";
        #endregion

        /// <summary>
        /// InitData is not run and the document fields stay null; only the ExternalCommandData
        /// constructor prepares them.
        /// </summary>
        public CreateFilledRegionModel() { }

        public CreateFilledRegionModel(ExternalCommandData commandData)
        {
            m_doc = commandData.Application.ActiveUIDocument.Document;
            m_uidoc = commandData.Application.ActiveUIDocument;
            InitData();
        }

        private void InitData()
        {
            this.ActivetView = m_doc.ActiveView;
            try
            {
                // Assigning through the property also fills FRParameters and refreshes both
                // selected types. The types are ordered by name, so the first-type fallbacks pick
                // the alphabetically first one.
                this.AllFRTypes = new FilteredElementCollector(m_doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>()
                    .OrderBy(x => x.Name).ToList().ToList();
            }
            catch (Exception e)
            {
                MessageBox.Show($"Error:\n{e.Message}");
            }
            if (AllFRTypes.Count > 0 && !AllFRTypes.Contains(SelectedFRType))
                SelectedFRType = AllFRTypes[0];

            var selection = m_uidoc.Selection;
            // The pre-existing Revit selection is kept only for Floor and Toposolid elements.
            // Footprint roofs join only through SelectHosts.
            HostElements = selection.GetElementIds().Select(x => m_doc.GetElement(x)).Where(x => x is Floor || x is Toposolid).ToList();
        }

        /// <summary>
        /// The dialog is hidden because the user must be able to pick in the Revit view. The
        /// current hosts are passed as preselected references, so the pick adds to and removes from
        /// the existing set. The result replaces HostElements, which rebuilds the parameter list.
        /// </summary>
        [RelayCommand]
        private void SelectHosts(Window window)
        {
            try
            {
                window.Hide();
                using (var form = new RvtPrompt("", false))
                {
                    var instruction = "Select Floors, Toposolids or Roofs (by Footprint) to create Filled Regions:";
                    form.Show(instruction);
                    var filter = new CustomSelectionFilter(e => e is Floor || e is Toposolid || e is FootPrintRoof, null, null, false);
                    HostElements = m_uidoc.Selection.PickObjects(ObjectType.Element, filter, instruction, HostElements.Select(x => new Reference(x)).ToArray())
                    .Select(m_doc.GetElement).ToList();
                }
            }
            catch { }
            finally
            {
                // Runs whether the pick succeeds, is cancelled or fails. The dialog is always
                // shown again modally, and any exception from picking has already been swallowed
                // by the empty catch.
                window.ShowDialog();
            }
        }

        [RelayCommand]
        private void SelectCutouts(Window window)
        {
            try
            {
                window.Hide();
                using (var form = new RvtPrompt("", false))
                {
                    var instruction = "Add/remove elements as cutouts for filled region";
                    form.Show(instruction);
                    // The filter rejects elements that are hosts at the moment of picking, so a
                    // host can't be picked as its own cutout. Hosts chosen later are not checked
                    // against the cutouts.
                    var filter = new CustomSelectionFilter(e => IsNotHost(e), null, null, false);
                    var eles = m_uidoc.Selection.PickObjects(ObjectType.Element, filter, instruction, CutoutElements.Select(x => new Reference(x)).ToArray())
                    .Select(m_doc.GetElement).ToList();
                    // The picked set replaces the previous cutouts. Elements deselected in the
                    // pick are dropped.
                    CutoutElements = eles;
                }
            }
            catch { }
            finally
            {
                window.ShowDialog();
            }
        }

        private bool IsNotHost(Element e) => !HostElements.Any(x => x.Id.IsEquals(e.Id));

        /// <summary>
        /// On a validation failure the warning is shown and the dialog stays open with nothing
        /// saved. Settings are written only after every check passes.
        /// </summary>
        [RelayCommand]
        private void OK(Window mainWindow)
        {
            try
            {
                ValidateData();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            settings?.Save();
            mainWindow.DialogResult = true;
            mainWindow.Close();
        }

        /// <summary>
        /// The checks run in order and the first failure's message is the only one shown.
        /// </summary>
        private void ValidateData()
        {
            // This covers both a null list and an empty one.
            if (!(HostElements?.Count > 0))
                throw new Exception("Please select at least one slab.");
            // Because the getter falls back to the first type, this fails only when the document
            // has no filled region types.
            if(IsPredefined && SelectedFRType == null)
                throw new Exception("Please select a filled region type.");
            if (IsMatching)
            {
                if (string.IsNullOrEmpty(SelectedObjectParameter))
                    throw new Exception("Please select a parameter of the slab to compare with filled region type parameter.");
                if (string.IsNullOrEmpty(SelectedFRParameter))
                    throw new Exception("Please select a parameter of filled region type to compare with slab's parameter.");
                if (SelectedFRType_NotMatch == null)
                    throw new Exception("Please select a filled region type, incase no matching found.");
            }
        }

        /// <summary>
        /// Closes without calling settings.Save. Changes already made to settings.Instance are not
        /// written by this method.
        /// </summary>
        [RelayCommand]
        private void Cancel(Window mainWindow)
        {
            mainWindow.DialogResult = false;
            mainWindow.Close();
        }
    }
}
