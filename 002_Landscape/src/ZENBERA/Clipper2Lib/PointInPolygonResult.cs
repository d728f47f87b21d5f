/*
 * Point-in-polygon outcome: on the boundary, inside or outside, where IsOn is the zero value.
 */
namespace ZENBERA.Clipper2Lib;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

[Flags]
public enum PointInPolygonResult { IsOn = 0, IsInside = 1, IsOutside = 2 }
