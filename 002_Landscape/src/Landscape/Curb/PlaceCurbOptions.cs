/*
 * Holds the Place Curb settings that Newtonsoft.Json serializes: the railing type's unique id, the
 * pick mode flags (single segment by default), the two offsets and an offset history. The history
 * is stored in a private field and created on first read.
 */
using Newtonsoft.Json;
using System;

namespace Landscape.Curb
{
    public class PlaceCurbOptions
    {
        public string RailingTypeUniqueId { get; set; }
        public bool IsSingleSegment { get;  set; } = true;
        public bool IsWholeLoop { get; set; }
        public bool IsByPoints { get; set; }
        public double VerticalOffset { get; set; }
        public double HorizontalOffset { get; set; }

        /// <summary>
        /// Serializing the private field while ignoring the getter means a missing history in the
        /// JSON stays null until first read, when the getter creates an empty one.
        /// </summary>
        [JsonProperty]
        private OffsetHistory _OffsetHistory;
        [JsonIgnore]
        public OffsetHistory OffsetHistory
        {
            get
            {
                return _OffsetHistory ?? (_OffsetHistory = new OffsetHistory());
            }
        }

    }
    public class OffsetHistoryItem
    {
        public DateTime LastUsed { get; set; }
        public double VerticalOffset { get; set; }
        public double HorizontalOffset { get; set; }
    }
}
