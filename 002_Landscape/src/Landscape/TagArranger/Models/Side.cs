/*
 * Two-valued side choice: left or right.
 */
namespace Landscape.TagArranger.Models;

internal enum Side { Left, Right }
