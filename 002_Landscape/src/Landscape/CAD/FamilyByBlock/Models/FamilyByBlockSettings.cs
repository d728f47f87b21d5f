/*
 * Bundles the placement options that the block-to-family service reads: the block/family rows, the
 * host level id, and flags that choose how elevation and block location are handled. In the
 * service, IsFixedElevation takes precedence over IsElevationFromBlock, and Offset applies when
 * neither is set.
 */
using DA.WPF;
using System.Collections.ObjectModel;

namespace Landscape.CAD.FamilyByBlock.Models
{
    internal class FamilyByBlockSettings
    {
        private ObservableCollection<BlockItem> _Items;
        public ObservableCollection<BlockItem> Items
        {
            get
            {
                // Creates the collection lazily, so Items never returns null, even after
                // deserialization or after null is assigned.
                return _Items ?? (_Items = new ObservableCollection<BlockItem>());
            }
            set
            {
                _Items = value;
            }
        }
        public string LevelUniqueId { get; set; }
        public bool IsAssignElevation { get; set; }
        public Common.BasePointTypeEnum ElevationType { get; set; }
        public bool IsByOffset { get; set; }
        public double Offset { get; set; }
        public bool IsFixedElevation { get; set; }
        public double FixedElevation { get; set; }
        public bool IsElevationFromBlock { get; set; }
        /// <summary>
        /// Chooses which block-extraction path the service uses, and while it is set the per-item
        /// XY correction is ignored.
        /// </summary>
        public bool IsFixingBlockLocation { get; set; }

    }
}
