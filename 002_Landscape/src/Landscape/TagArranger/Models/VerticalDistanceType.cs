/*
 * Whether a vertical distance means spacing or clearance.
 */
namespace Landscape.TagArranger.Models;

internal enum VerticalDistanceType { Spacing, Clearance }
