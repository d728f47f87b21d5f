// The Clipper2 package does the clipping; these names reach it from the ShadowFinder files.
global using Clipper = Clipper2Lib.Clipper;
global using FillRule = Clipper2Lib.FillRule;
global using PathD = Clipper2Lib.PathD;
global using PathsD = Clipper2Lib.PathsD;
global using PointD = Clipper2Lib.PointD;
global using PointInPolygonResult = Clipper2Lib.PointInPolygonResult;
