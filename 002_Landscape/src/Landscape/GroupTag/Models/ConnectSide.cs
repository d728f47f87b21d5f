/*
 * Enums for the side to connect on and for filtering objects by category, family or type.
 */
namespace Landscape.GroupTag.Models;

internal enum ConnectSide { Alternate, Left, Right }

internal enum ObjectFiltering { ByCategory, ByFamily, ByFamilyType }
