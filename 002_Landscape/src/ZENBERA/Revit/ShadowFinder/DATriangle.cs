/*
 * Represents a triangle as three vertices, an optional normal and a bounding box computed once at
 * construction, and measures other geometry against the plane through P0 with that normal.
 * GetPointPosition sorts points into above, on or below the plane. Intersect, the two TakeTopPart
 * overloads and both Project overloads all build on that plane. The triangle-clipping TakeTopPart
 * clips each edge with the segment TakeTopPart, then tidies the joined points with
 * RemoveInvalidPoints. Every plane-based method calls Normal.DotProduct, so it needs a triangle
 * built with a normal. The XY helpers (Get2DPathD, IsPointInside2D) ignore Z.
 */
using Autodesk.Revit.DB;
using ZENBERA.Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENBERA.Revit.ShadowFinder
{
    /// <summary>
    /// A segment given by two endpoints; as a struct it can be returned as a nullable DALine? to
    /// signal "no part kept".
    /// </summary>
    internal struct DALine
    {
        public XYZ P0 { get; }
        public XYZ P1 { get; }
        public DALine(XYZ p0, XYZ p1)
        {
            P0 = p0; P1 = p1;
        }
    }


    internal class DATriangle
    {
        public XYZ P0 { get; private set; }
        public XYZ P1 { get; private set; }
        public XYZ P2 { get; private set; }
        public XYZ Normal { get; private set; }
        public BoundingBoxXYZ BoundingBox { get; private set; }
        public DATriangle(XYZ p0, XYZ p1, XYZ p2)
        {
            Init(p0, p1, p2, null);
        }
        public DATriangle(XYZ p0, XYZ p1, XYZ p2, XYZ normal)
        {
            Init(p0, p1, p2, normal);
        }
        private void Init(XYZ p0, XYZ p1, XYZ p2, XYZ normal)
        {
            P0 = p0; P1 = p1; P2 = p2; Normal = normal;
            // Only Init sets the vertices and their setters are private, so this box stays in step
            // with P0, P1 and P2 for the object's lifetime.
            BoundingBox = GetBoundingBox();
        }
        /// <summary>
        /// 创建平移后的三角形
        /// </summary>
        public DATriangle CreateTransformed(Transform transform)
        {
            // A missing normal stays missing; when present it goes through OfVector so the
            // transform's translation does not shift a direction.
            if (Normal == null)
            {
                return new DATriangle(
                transform.OfPoint(P0),
                transform.OfPoint(P1),
                transform.OfPoint(P2));
            }
            else
            {
                return new DATriangle(
                transform.OfPoint(P0),
                transform.OfPoint(P1),
                transform.OfPoint(P2),
                transform.OfVector(Normal));
            }
        }
        /// <summary>
        /// 获取当前三角的边界
        /// </summary>
        private BoundingBoxXYZ GetBoundingBox()
        {
            // Per-axis minimum and maximum over the three vertices give an axis-aligned box that
            // tightly encloses the triangle.
            double minX = Math.Min(Math.Min(P0.X, P1.X), P2.X);
            double minY = Math.Min(Math.Min(P0.Y, P1.Y), P2.Y);
            double minZ = Math.Min(Math.Min(P0.Z, P1.Z), P2.Z);

            double maxX = Math.Max(Math.Max(P0.X, P1.X), P2.X);
            double maxY = Math.Max(Math.Max(P0.Y, P1.Y), P2.Y);
            double maxZ = Math.Max(Math.Max(P0.Z, P1.Z), P2.Z);

            return new BoundingBoxXYZ()
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ)
            };
        }
        /// <summary>
        /// 三角形与直线相交
        /// </summary>
        public XYZ[] Intersect(DALine line)
        {
            int position0 = GetPointPosition(line.P0);
            int position1 = GetPointPosition(line.P1);

            // 共面了
            if (position0 == 0 && position1 == 0) return new XYZ[] { line.P0, line.P1 };
            // 线段的一个端点在面上
            if (position0 == 0) return new XYZ[] { line.P0 };
            // When only one endpoint lies on the plane, that endpoint is returned by itself
            // wherever the other endpoint is.
            if (position1 == 0) return new XYZ[] { line.P1 };
            // 线段的两个端点都不在面上，且在面的同侧
            if (position0 * position1 > 0) return null;

            // Substituting P = line.P0 + t·vDir into Normal·(P − P0) = 0 gives t below; e.g.
            // Normal (0,0,1), P0 at z=0, segment from z=2 to z=−2: dot = −4, Normal·v0 = 2, t =
            // 0.5, the midpoint.
            var vDir = line.P1 - line.P0;
            var dot = Normal.DotProduct(vDir);
            // 线段平行于平面，而且不共面
            if (dot.IsAlmostEqual(0)) return null;

            var v0 = line.P0 - P0;
            var t = -Normal.DotProduct(v0) / dot;

            // The point lies on the triangle's plane; whether it falls within the three edges is
            // not tested here.
            var intersection = line.P0 + vDir * t;
            return new XYZ[] { intersection };
        }
        /// <summary>
        /// 将指定点投影到当前三角形上
        /// </summary>
        public XYZ Project(XYZ point, XYZ projectDirection)
        {
            // A null direction means projecting along the Z axis.
            if (projectDirection == null) projectDirection = XYZ.BasisZ;
            var dot = Normal.DotProduct(projectDirection);
            // A direction lying in the plane never meets it, so there is no projection.
            if (dot.IsAlmostEqual(0)) return null;

            var v0 = point - P0;
            // projectDirection need not be unit length, because t scales with it and the result
            // still lands on the plane.
            var t = -Normal.DotProduct(v0) / dot;

            return point + projectDirection * t;
        }
        /// <summary>
        /// 将指定路径的点投影到当前三角形上
        /// </summary>
        public List<XYZ> Project(PathD path, XYZ projectDirection)
        {
            if (projectDirection == null) projectDirection = XYZ.BasisZ;
            var dot = Normal.DotProduct(projectDirection);
            if (dot.IsAlmostEqual(0)) return null;

            // Each path vertex is lifted to z=0 before projecting, so the result depends only on
            // its XY and the direction.
            var result = path.Select(p => new XYZ(p.x, p.y, 0))
                .Select(p => Project(p, projectDirection))
                .Where(x => x != null).ToList();

            if (result.Count < 3) return null;
            return result;
        }
        /// <summary>
        /// 返回指定点在当前三角平面的上方（分正负值），或贴合在三角面上（0）
        /// </summary>
        private int GetPointPosition(XYZ point)
        {
            // Despite the name this is a dot product, and only its sign is used: positive means
            // the side Normal points to.
            var angle = (point - P0).DotProduct(Normal);
            if (!angle.IsAlmostEqual(0)) return angle > 0 ? 1 : -1;
            return 0;
        }
        /// <summary>
        /// 截取线段在当前三角面上方的线段部分。
        /// 返回的线段，顺序和输入一致：如果只有一部分在上方，则仍将该端点放在第一位。
        /// </summary>
        public DALine? TakeTopPart(DALine line)
        {
            int position0 = GetPointPosition(line.P0);
            int position1 = GetPointPosition(line.P1);

            // 两端点都在上方
            if (position0 >= 0 && position1 >= 0) return line;
            // 两端点都在下方或面上
            if (position0 <= 0 && position1 <= 0) return null;

            var vDir = line.P1 - line.P0;
            var dot = Normal.DotProduct(vDir);
            // 线段平行于平面，而且不共面
            if (dot.IsAlmostEqual(0)) return null;

            var v0 = line.P0 - P0;
            var t = -Normal.DotProduct(v0) / dot;

            var intersection = line.P0 + vDir * t;

            // The endpoint above is kept, and the crossing point replaces the one below, so input
            // order is preserved.
            if (position0 > 0) return new DALine(line.P0, intersection);
            else return new DALine(intersection, line.P1);
        }
        /// <summary>
        /// 将指定三角形的上半部分作为新三角形返回。
        /// </summary>
        public XYZ[] TakeTopPart(DATriangle otherTriangle)
        {
            int position0 = GetPointPosition(otherTriangle.P0);
            int position1 = GetPointPosition(otherTriangle.P1);
            int position2 = GetPointPosition(otherTriangle.P2);
            // 三个端点都在上方（含同面）
            if (position0 >= 0 && position1 >= 0 && position2 >= 0) return new XYZ[] { otherTriangle.P0, otherTriangle.P1, otherTriangle.P2 };
            // 三个端点都在下方
            if (position0 < 0 && position1 < 0 && position2 < 0) return null;

            // Edges are clipped in order P0→P1, P1→P2, P2→P0 and their kept parts joined, e.g.
            // only P0 above gives [P0, I01, I20, P0], trimmed to [P0, I01, I20]; P0 and P1 above
            // give [P0, P1, P1, I12, I20, P0], trimmed to four points.
            var result = new List<XYZ>();
            var fLine = TakeTopPart(new DALine(otherTriangle.P0, otherTriangle.P1));
            if (fLine.HasValue)
            {
                result.Add(fLine.Value.P0);
                result.Add(fLine.Value.P1);
            }
            var sLine = TakeTopPart(new DALine(otherTriangle.P1, otherTriangle.P2));
            if (sLine.HasValue)
            {
                result.Add(sLine.Value.P0);
                result.Add(sLine.Value.P1);
            }
            var tLine = TakeTopPart(new DALine(otherTriangle.P2, otherTriangle.P0));
            if (tLine.HasValue)
            {
                result.Add(tLine.Value.P0);
                result.Add(tLine.Value.P1);
            }

            // Strips the repeated closing point and adjacent duplicates from shared vertices
            // before the point count is checked.
            RemoveInvalidPoints(ref result);
            if (result.Count < 3) return null;
            return result.ToArray();
        }
        /// <summary>
        /// 将当前三角形转换为Clipper2Lib.PathD对象（只包含XY）
        /// </summary>
        public PathD Get2DPathD()
        {
            // Clipper.MakePath reads the flat array as x,y pairs; Z is dropped.
            return Clipper.MakePath(new double[]
            {
                P0.X, P0.Y, P1.X, P1.Y, P2.X, P2.Y
            });
        }

        /// <summary>
        /// Creates a sketch plane and three model curves in doc, so it needs an open Revit
        /// transaction.
        /// </summary>
        public void Draw(Document doc, Autodesk.Revit.DB.Transform toWorldTransform)
        {
            var p0 = toWorldTransform.OfPoint(P0);
            var p1 = toWorldTransform.OfPoint(P1);
            var p2 = toWorldTransform.OfPoint(P2);
            var centerPoint = (p0 + p1 + p2) / 3;
            // The normal is rebuilt from the world-space edges rather than taken from Normal, so
            // the plane is guaranteed to contain the curves drawn on it.
            var normal = (p1 - p0).CrossProduct(p2 - p1).Normalize();
            var skplane = SketchPlane.Create(doc,
                Plane.CreateByNormalAndOrigin(normal, centerPoint));
            doc.Create.NewModelCurve(Line.CreateBound(p0, p1), skplane);
            doc.Create.NewModelCurve(Line.CreateBound(p1, p2), skplane);
            doc.Create.NewModelCurve(Line.CreateBound(p2, p0), skplane);
        }

        /// <summary>
        /// Inside or on an edge, the three sub-triangle areas add up to the whole; e.g. triangle
        /// (0,0),(1,0),(0,1) has area 0.5, (0.25,0.25) gives 0.125+0.25+0.125 = 0.5 (true), and
        /// (1,1) gives 1.5 (false). The 0.01 tolerance is absolute, in squared model units.
        /// </summary>
        public bool IsPointInside2D(XYZ point)
        {
            // Function to calculate area of a triangle given its vertices
            double Area(XYZ p1, XYZ p2, XYZ p3)
            {
                return Math.Abs((p1.X * (p2.Y - p3.Y) + p2.X * (p3.Y - p1.Y) + p3.X * (p1.Y - p2.Y)) / 2.0);
            }

            double Ar = Area(P0, P1, P2);
            double A1 = Area(point, P0, P1);
            double A2 = Area(point, P1, P2);
            double A3 = Area(point, P2, P0);

            return Ar.IsAlmostEqual(A1 + A2 + A3, 0.01);
        }

        internal static void RemoveInvalidPoints(ref List<XYZ> points)
        {
            if (points.Count < 3) return;
            // Drops trailing points equal to the first, i.e. a closing repeat, while keeping at
            // least two points.
            while (points.Count > 2 && points[0].IsAlmostEqualTo(points[points.Count - 1]))
            {
                points.RemoveAt(points.Count - 1);
            }
            if (points.Count < 3) return;
            // Scanning backward means a removal never shifts an index that has not been visited
            // yet.
            for (int i = points.Count - 1; i >= 1; i--) // 0 != points.Count - 1，所以不会误删到。
            {
                if (points[i - 1].IsAlmostEqualTo(points[i]))
                {
                    points.RemoveAt(i);
                }
            }
        }
    }
}
