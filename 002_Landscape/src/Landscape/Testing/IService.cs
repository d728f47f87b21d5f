/*
 * Test service contract with a count and an increase operation returning an int.
 */
namespace Landscape.Testing;

internal interface IService
{
	int Count { get; }

    int Increase();
}
