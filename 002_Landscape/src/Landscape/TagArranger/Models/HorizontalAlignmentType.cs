/*
 * Horizontal alignment options: centered, on the elbow side, or on the free side.
 */
namespace Landscape.TagArranger.Models;

internal enum HorizontalAlignmentType { Center, ElbowSide, FreeSide }
