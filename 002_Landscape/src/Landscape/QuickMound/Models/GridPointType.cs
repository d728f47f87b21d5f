/*
 * Marks a grid point as normal, at a range end, or at the radius.
 */
namespace Landscape.QuickMound.Models;

internal enum GridPointType { Normal, AtRangeEnds, AtRadius }
