// Stand-in for the host's API (Autodesk Revit 2025): transforms, planes, frames, boxes, outlines and geometry options.
using System;

namespace Autodesk.Revit.DB
{
    // An affine transform: OfPoint(p) = Origin + p.X·BasisX + p.Y·BasisY + p.Z·BasisZ.
    // No value equality, as in Revit.
    public partial class Transform : APIObject
    {
        internal Transform() { }

        internal Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ)
        {
            Origin = origin; BasisX = basisX; BasisY = basisY; BasisZ = basisZ;
        }

        public Transform(Transform source) : this(source.Origin, source.BasisX, source.BasisY, source.BasisZ) { }

        public XYZ Origin { get; set; } = new XYZ(0, 0, 0);
        public XYZ BasisX { get; set; } = new XYZ(1, 0, 0);
        public XYZ BasisY { get; set; } = new XYZ(0, 1, 0);
        public XYZ BasisZ { get; set; } = new XYZ(0, 0, 1);

        // A new identity transform on every read.
        public static Transform Identity => new Transform();

        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };

        // A rotation about axis through the origin, counter-clockwise looking against the axis.
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            if (k.IsZeroLength()) throw new Exceptions.ArgumentException("The rotation axis is a zero-length vector.");
            double c = Math.Cos(angle), s = Math.Sin(angle);
            XYZ Rot(XYZ v) => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            var t = new Transform(XYZ.Zero, Rot(XYZ.BasisX), Rot(XYZ.BasisY), Rot(XYZ.BasisZ));
            t.Origin = point - t.OfVector(point);
            return t;
        }

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);

        public XYZ OfVector(XYZ vec) => BasisX * vec.X + BasisY * vec.Y + BasisZ * vec.Z;

        // this × right: applies right first.
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        internal double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));

        public Transform Inverse
        {
            get
            {
                double det = Determinant;
                if (Math.Abs(det) < 1e-15) throw new InvalidOperationException("The transform is not invertible.");
                // Rows of the inverse matrix are the cross products of the columns over the determinant.
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det, r1 = BasisZ.CrossProduct(BasisX) / det, r2 = BasisX.CrossProduct(BasisY) / det;
                var t = new Transform(XYZ.Zero, new XYZ(r0.X, r1.X, r2.X), new XYZ(r0.Y, r1.Y, r2.Y), new XYZ(r0.Z, r1.Z, r2.Z));
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }

        public bool HasReflection => Determinant < 0;

        public bool IsIdentity =>
            Origin.IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);

        // A new transform with the basis vectors scaled; the origin stays.
        public Transform ScaleBasis(double scale) => new Transform(Origin, BasisX * scale, BasisY * scale, BasisZ * scale);
    }

    public partial class Plane : APIObject
    {
        private Plane(XYZ origin, XYZ xVec, XYZ yVec)
        {
            Origin = origin; XVec = xVec; YVec = yVec; Normal = xVec.CrossProduct(yVec).Normalize();
        }

        public XYZ Origin { get; }
        public XYZ Normal { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            if (n.IsZeroLength()) throw new Exceptions.ArgumentException("The normal is a zero-length vector.");
            XYZ x = ArbitraryXAxis(n);
            return new Plane(origin, x, n.CrossProduct(x));
        }

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY)
        {
            // Here basisX is normalized and the y axis is rebuilt at right angles to it, so
            // non-unit or non-orthogonal inputs pass; Revit rejects such basis vectors with an
            // exception.
            XYZ x = basisX.Normalize(), n = x.CrossProduct(basisY).Normalize();
            if (n.IsZeroLength()) throw new Exceptions.ArgumentException("The basis vectors are parallel or zero.");
            return new Plane(origin, x, n.CrossProduct(x));
        }

        // An x axis for a plane of unit normal n (the arbitrary-axis rule of drawing exchange files).
        internal static XYZ ArbitraryXAxis(XYZ n) =>
            (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? XYZ.BasisY.CrossProduct(n) : XYZ.BasisZ.CrossProduct(n)).Normalize();
    }

    public partial class Frame
    {
        /// <summary>
        /// The arguments are ignored in this stub, unlike Revit, whose Frame keeps the given origin
        /// and basis vectors as its own.
        /// </summary>
        public Frame(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ) { }
    }

    public partial class BoundingBoxXYZ : APIObject
    {
        public XYZ Min { get; set; } = new XYZ(0, 0, 0);
        public XYZ Max { get; set; } = new XYZ(0, 0, 0);
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public partial class BoundingBoxUV : APIObject
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV); Max = new UV(maxU, maxV);
        }

        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public partial class Outline : APIObject
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }

        public Outline(Outline outline) : this(outline.MinimumPoint, outline.MaximumPoint) { }

        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }

        // True when the minimum exceeds the maximum in some coordinate.
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;

        public void AddPoint(XYZ point)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
        }
    }

    public partial class Options : APIObject
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }
}
