/*
 * Clipper option enums: the clip operation, the role of a path as subject or clip, the fill rule,
 * the offset join type and the path end type.
 */
namespace ZENBERA.Clipper2Lib;

using System.Diagnostics.CodeAnalysis;

public enum ClipType { None, Intersection, Union, Difference, Xor }

public enum PathType { Subject, Clip }

public enum FillRule { EvenOdd, NonZero, Positive, Negative }

public enum JoinType { Miter, Square, Bevel, Round }

public enum EndType { Polygon, Joined, Butt, Square, Round }
