/*
 * Holds the arranging options as mutable public fields; the default lengths are 0.5 and 0.1
 * divided by 0.3048, and the default angle is 135 degrees.
 */
using System;

namespace Landscape.TagArranger.Models
{
    internal class ArrangerSettings
    {
        public double ElbowLength = 0.5 / 0.3048;
        public double ElbowAngle = Math.PI * 3 / 4;
        public double VerticalDistance = 0.1 / 0.3048;

        public HorizontalAlignmentType HorizontalAlignment;
        public bool IsElbowLengthPerGroup = false;
    }
}
