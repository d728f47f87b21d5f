/*
 * Internal three-way position value: Bottom, Middle or Top.
 */
namespace ZENBERA.Clipper2Lib;

using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;


internal enum HorzPosition { Bottom, Middle, Top }
