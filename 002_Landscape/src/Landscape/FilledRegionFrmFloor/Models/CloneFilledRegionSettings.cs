/*
 * Holds a single option for cloning filled regions, and raises change notifications so WPF
 * bindings refresh when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Landscape.FilledRegionFrmFloor.Models
{
    class CloneFilledRegionSettings : ObservableObject
    {
        bool _IsReplaceExistingFilledRegions = false;
        /// <summary>
        /// Cover existing filled region
        /// </summary>
        public bool IsReplaceExistingFilledRegions
        {
            get { return _IsReplaceExistingFilledRegions; }
            // SetProperty stores the value and raises PropertyChanged only when the new value
            // differs from the current one.
            set => SetProperty(ref _IsReplaceExistingFilledRegions, value);
        }
    }
}
