namespace Landscape.SubElement.SimplifySlab
{
    class SimplifyOptions
    {
        /// <summary>
        /// Distance between points to delete (in feet)
        /// </summary>
        [Newtonsoft.Json.JsonProperty("P1")]
        public double HorizontalDistance
        {
            get => horizontalDistance;

            set
            {
                horizontalDistance = value;
                // Kept in step with every assignment, including deserialization, so distance
                // checks compare squared lengths. Example: 100 mm = 0.328 ft gives 0.1076 square
                // feet.
                HorizontalDistanceSquare = value * value;
            }
        }

        /// <summary>
        /// Using for horizontal distance comparison to avoid square root calculation
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public double HorizontalDistanceSquare { get; private set; }

        /// <summary>
        /// Whether to remove every point on split border line
        /// </summary>
        [Newtonsoft.Json.JsonProperty("P2")]
        public bool IsRemovePointOnSplitLine { get; set; } = true;

        /// <summary>
        /// Determine if height difference between 2 nearby points should be ignored or not
        /// </summary>
        [Newtonsoft.Json.JsonProperty("P3")]
        public bool IsIgnoreOnElevationDifference { get; set; }

        /// <summary>
        /// Height difference threhold (in feet)
        /// </summary>
        [Newtonsoft.Json.JsonProperty("P4")]
        public double ElevationDifference { get; set; } = 1.6404199475065617; // 500 mm

        double horizontalDistance;

        public SimplifyOptions()
        {
            // Set through the property so the squared value is filled in as well.
            HorizontalDistance = 0.32808398950131235; // 100 mm
        }
    }
}
