/*
 * Internal join marker: None, Left or Right.
 */
namespace ZENBERA.Clipper2Lib;

using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

internal enum JoinWith { None, Left, Right }
