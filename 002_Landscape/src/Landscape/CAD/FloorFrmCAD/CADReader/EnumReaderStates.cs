/*
 * States a CAD reader can be in, including None and Finish.
 */
namespace Landscape.CAD.FloorFrmCAD.CADReader;

public enum EnumReaderStates
{
    None, Finish, State1, State2, State3
}
