/*
 * Combinable vertex bit flags; for example, OpenStart | LocalMax gives 1 + 4 = 5.
 */
namespace ZENBERA.Clipper2Lib;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

[Flags]
internal enum VertexFlags
{
    None = 0, OpenStart = 1, OpenEnd = 2, LocalMax = 4, LocalMin = 8
}
