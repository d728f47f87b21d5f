/*
 * View model of the planting window. It loads PlantInfoSettings from the document and lists every
 * mix, single-type ones first, along with the planting types. It also holds the linear and area
 * settings and the host references that CreatePlantingUIServices reads. Mix commands edit
 * PlantInfoSettings.PlantMixes and AllMixes together so the two stay in step. The action, Finish
 * and Cancel commands signal the command loop through ActiveCommand, IsResetCommand and IsCancel,
 * followed by ESC.
 */
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Plant.Model;
using Landscape.Plant.Settings;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Landscape.Plant.UI
{
    /// <summary>
    /// Options of the modeless planting window. An action sets ActiveCommand and IsResetCommand,
    /// then sends ESC, so the command's waiting pick ends and the loop runs that action.
    /// </summary>
    public class CreatePlantViewModel : BaseViewModel
    {
        public CreatePlantViewModel(UIDocument uidoc)
        {
            // One converter is shared by the settings read and every mix created here.
            var unitConverter = new UnitConverter(uidoc.Application);
            PlantInfoSettings = PlantInfoSettings.Read(uidoc.Document, unitConverter);
            AllMixes = new ObservableCollection<MixableObject>(PlantInfoSettings.AllMixes);
            AllPlantSymbols = PlantInfoSettings.PlantFamilySymbols.Select(x => x.FamilySymbol).ToList();
            // SelectedMix stays null when the project has no planting types and no stored mixes.
            SelectedMix = AllMixes.FirstOrDefault();

            // The command repeats the pick of a planting until an item of the mix is active to take its type.
            CMD_Action = new RelayCommand<enumActionType>(p => p != enumActionType.SelectFamilyInstace || ActivePlantItem != null, p => { ActiveCommand = p; IsResetCommand = true; SendEsc(); });
            // Finish clears the action without setting IsCancel; Cancel also sets IsCancel, so the
            // loop can tell the two apart.
            CMD_Finish = new RelayCommand<object>(null, p => { ActiveCommand = enumActionType.None; SendEsc(); });
            CMD_Cancel = new RelayCommand<object>(null, p => { IsCancel = true; ActiveCommand = enumActionType.None; SendEsc(); });
            CMD_AddMix = new RelayCommand<object>(null, p =>
            {
                // The name counts user mixes only: with two existing mixes the new one is "Mix 3".
                var mix = new PlantMix(unitConverter) { Guid = System.Guid.NewGuid().ToString(), Name = $"Mix {PlantInfoSettings.PlantMixes.Count + 1}" };
                PlantInfoSettings.PlantMixes.Add(mix);
                AllMixes.Add(mix);
                SelectedMix = mix;
            });
            // Only user mixes can be removed; single-type mixes come from the project's planting
            // types.
            CMD_RemoveMix = new RelayCommand<object>(p => SelectedMix is PlantMix, p =>
            {
                PlantInfoSettings.PlantMixes.Remove((PlantMix)SelectedMix);
                AllMixes.Remove(SelectedMix);
                // Selection falls back to the first entry, which is a single-type mix whenever the
                // project has any planting type.
                SelectedMix = AllMixes.FirstOrDefault();
            });
            CMD_AddPlantItem = new RelayCommand<object>(p => SelectedMix is PlantMix, p =>
            {
                // A new item starts with the first planting type at 100% and becomes the active
                // item, so a following planting pick sets its type.
                ActivePlantItem = new PlantItem { FamilySymbol = AllPlantSymbols.FirstOrDefault(), Percentage = 100 };
                ((PlantMix)SelectedMix).PlantItems.Add(ActivePlantItem);
            });
            // Items can be removed only from user mixes, and only while an item is active.
            CMD_RemovePlantItem = new RelayCommand<object>(p => SelectedMix is PlantMix && ActivePlantItem != null, p => ((PlantMix)SelectedMix).PlantItems.Remove(ActivePlantItem));
        }

        public PlantInfoSettings PlantInfoSettings { get; }
        public ObservableCollection<MixableObject> AllMixes { get; }
        public List<FamilySymbol> AllPlantSymbols { get; }

        private MixableObject _SelectedMix;
        public MixableObject SelectedMix
        {
            get => _SelectedMix;
            set { _SelectedMix = value; OnPropertyChanged(); }
        }

        private PlantItem _ActivePlantItem;
        public PlantItem ActivePlantItem
        {
            get => _ActivePlantItem;
            set { _ActivePlantItem = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Starts empty; with no hosts, GetProjectedPoints returns the points unchanged.
        /// </summary>
        private List<SimpleReference> _HostReferences = new();
        public List<SimpleReference> HostReferences
        {
            get => _HostReferences;
            set { _HostReferences = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Both are fixed instances. The view binds to their fields, and DO_PlacePlantByArea writes
        /// the row direction points into AreaSettings.
        /// </summary>
        public LinearSettings LinearSettings { get; } = new();
        public AreaSettings AreaSettings { get; } = new();

        /// <summary>
        /// After ESC, the command loop reads this to choose the next action.
        /// </summary>
        public enumActionType ActiveCommand { get; set; }
        public bool IsResetCommand { get; set; }
        public bool IsCancel { get; set; }

        /// <summary>
        /// Supplies the text of the pick currently running, based on ActiveCommand.
        /// </summary>
        public string GetPrompt() => ActiveCommand switch
        {
            enumActionType.SelectFamilyInstace => "Pick a planting to take its type",
            enumActionType.SelectHostElements => "Select the host elements, then Finish",
            enumActionType.PlaceAtPoint => "Pick points to place plants, ESC to stop",
            enumActionType.PlaceOnPath => "Pick a curve or an outline element as the path",
            enumActionType.PlaceOnArea or enumActionType.PlaceOnArea_Rotated => "Pick an outline element as the area",
            _ => "Choose an action in the window",
        };

        /// <summary>
        /// 27 is the key code of ESC.
        /// </summary>
        private static void SendEsc() => SendKey.Send(Autodesk.Windows.ComponentManager.ApplicationWindow, 27);

        public ICommand CMD_Action { get; }
        public ICommand CMD_Finish { get; }
        public ICommand CMD_Cancel { get; }
        public ICommand CMD_AddMix { get; }
        public ICommand CMD_RemoveMix { get; }
        public ICommand CMD_AddPlantItem { get; }
        public ICommand CMD_RemovePlantItem { get; }
    }
}
