/*
 * Declares an empty internal base class with only a parameterless constructor.
 */
namespace Landscape.SubElement.InfillSlab.Services;

internal class InfillSlabCreationServiceBase
{
    public InfillSlabCreationServiceBase()
    {
    }
}
