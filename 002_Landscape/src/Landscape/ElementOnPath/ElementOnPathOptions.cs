/*
 * Holds the choices for one placement. These cover how positions are found (by a count of
 * locations, or by minimum and maximum or fixed distance with start and end offsets), the family
 * type, the offset and rotation relative to the path, the level and vertical offset, and ids of
 * related objects. The same type is kept in the saved UI settings and in the data stored on placed
 * instances. Defaults ask for three locations with start and end placement on and no rotation.
 */
using ExtensibleStorageExtension.SimpleXData;
using System.Collections.Generic;

namespace Landscape.ElementOnPath
{
    public class ElementOnPathOptions
    {
        public bool IsByNumberOfLocations { get; set; } = true;
        public int NumberOfLocations { get; set; } = 3;

        public bool IsByDistance { get; set; } = false;
        public bool IsFixedDistance { get; set; } = false;
        public double MinDistance { get; set; } = 5.0;
        public double MaxDistance { get; set; } = 10.0;
        public double OffsetFromStart { get; set; } = 0;
        public double OffsetFromEnd { get; set; } = 0;
        public bool IsPlaceAtStart { get; set; } = true;
        public bool IsPlaceAtEnd { get; set; } = true;

        public string FamilySymbolUniqueId { get; set; }
        public double OffsetFromPath { get; set; } = 0;
        public bool IsAlongPath { get; set; } = false;
        public double AlongPathAngle { get; set; } = 0;
        public bool IsFacingPath { get; set; } = false;
        public double FacingPathAngle { get; set; } = 0;
        public bool IsNotRotate { get; set; } = true;

        public List<MyPair<long, long>> ObjectIds { get; set; }

        public bool IsOnLevel { get; set; } = false;
        public string LevelUniqueId { get; set; }
        public double VerticalOffset { get; set; } = 0;

        public bool IsPlaceDetailItem { get; set; }

        public bool IsTopObjects { get; set; } = true;
    }
}
