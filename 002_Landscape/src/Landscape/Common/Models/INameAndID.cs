/*
 * Generic contract for items that expose a name and an identifier of type TIDType.
 */
namespace Landscape.Common.Models;

public interface INameAndID<TIDType>
{
    string Name { get; }
    TIDType Id { get; }
}
