/*
 * Defines concrete cache entries for transient graphics, each storing one source object (point,
 * curve, edge, element, arrow or axis slider) with Color and Size. Each entry overrides
 * GenerateMeshes(sizeFactor), which disposes and rebuilds Outline and returns meshes from
 * PrimitiveService. The drawn size is Size times sizeFactor, never below minPointSize or
 * minCurveSize. The point, curve and edge kinds apply Transform once in the constructor. The
 * element kind stores the element untouched and applies Transform on every generation.
 */
using Autodesk.Revit.DB;
using System;
using System.Linq;

namespace ZENBERA.Revit.TransientGraphics.BufferCache
{
    // Point
    internal class CubePointBufferCacheItem : BufferCacheItem
    {
        private readonly XYZ point;

        public CubePointBufferCacheItem(XYZ point, ColorWithTransparency color, double size, Transform transform)
        {
            // A null or identity transform skips OfPoint; Transform is still stored even though
            // the point is already moved.
            this.point = transform == null || Transform.Identity.Equals(transform) ? point : transform.OfPoint(point);
            Color = color;
            Size = size;
            Transform = transform;
        }

        protected override TransientGraphicsServer.MeshInfo[] GenerateMeshes(double sizeFactor)
        {
            // e.g. Size 0.1 and sizeFactor 2 give 0.2, unless minPointSize is larger.
            var calculatedSize = Math.Max(minPointSize, sizeFactor * Size);
            var addPoint = new XYZ(calculatedSize, calculatedSize, calculatedSize);
            Outline?.Dispose();
            // A cube of half-width calculatedSize centred on the point bounds the drawn marker.
            Outline = new Outline(this.point - addPoint, this.point + addPoint);
            var result = PrimitiveService.GetCubePointPrimitives(this.point, Color, calculatedSize).ToArray();
            // An empty primitive set is reported as null rather than an empty array.
            return result.Length == 0 ? null : result;
        }
    }
    /// <summary>
    /// Identical to CubePointBufferCacheItem except for the PrimitiveService overload that builds
    /// the marker.
    /// </summary>
    internal class PointBufferCacheItem : BufferCacheItem
    {
        private readonly XYZ point;

        public PointBufferCacheItem(XYZ point, ColorWithTransparency color, double size, Transform transform)
        {
            this.point = transform == null || Transform.Identity.Equals(transform) ? point : transform.OfPoint(point);
            Color = color;
            Size = size;
            Transform = transform;
        }

        protected override TransientGraphicsServer.MeshInfo[] GenerateMeshes(double sizeFactor)
        {
            var calculatedSize = Math.Max(minPointSize, sizeFactor * Size);
            var addPoint = new XYZ(calculatedSize, calculatedSize, calculatedSize);
            Outline?.Dispose();
            Outline = new Outline(this.point - addPoint, this.point + addPoint);
            var result = PrimitiveService.GetPrimitives(this.point, Color, calculatedSize).ToArray();
            return result.Length == 0 ? null : result;
        }
    }

    // Curve, Edge
    internal class CurveBufferCacheItem : BufferCacheItem
    {
        private readonly Curve curve;

        public CurveBufferCacheItem(Curve curve, ColorWithTransparency color, double size, Transform transform)
        {
            this.curve = transform == null || Transform.Identity.Equals(transform) ? curve : curve.CreateTransformed(transform);
            Color = color;
            Size = size;
            Transform = transform;
        }

        protected override TransientGraphicsServer.MeshInfo[] GenerateMeshes(double sizeFactor)
        {
            var calculatedSize = Math.Max(Size * sizeFactor, minCurveSize);
            // Padding is a fixed 1 unit per axis, regardless of the drawn size.
            var addPoint = new XYZ(1, 1, 1);
            Outline?.Dispose();
            // The outline covers both padded endpoints plus the unpadded point at normalized
            // parameter 0.5; on a curved path only these three samples are enclosed.
            Outline = new Outline(curve.GetEndPoint(0) - addPoint, curve.GetEndPoint(0) + addPoint);
            Outline.AddPoint(curve.GetEndPoint(1) - addPoint);
            Outline.AddPoint(curve.GetEndPoint(1) + addPoint);
            Outline.AddPoint(curve.Evaluate(0.5, true));
            // Unlike the point kinds, an empty result is returned as an empty array.
            return PrimitiveService.GetPrimitives(curve, Color, calculatedSize).ToArray();
        }
    }
    internal class EdgeBufferCacheItem : BufferCacheItem
    {
        private readonly Curve curve;

        public EdgeBufferCacheItem(Edge edge, ColorWithTransparency color, double size, Transform transform)
        {
            // After AsCurve the edge is handled exactly like CurveBufferCacheItem.
            this.curve = transform == null || Transform.Identity.Equals(transform) ? edge.AsCurve() : edge.AsCurve().CreateTransformed(transform);
            Color = color;
            Size = size;
            Transform = transform;
        }

        protected override TransientGraphicsServer.MeshInfo[] GenerateMeshes(double sizeFactor)
        {
            var calculatedSize = Math.Max(Size * sizeFactor, minCurveSize);
            var addPoint = new XYZ(1, 1, 1);
            Outline?.Dispose();
            Outline = new Outline(curve.GetEndPoint(0) - addPoint, curve.GetEndPoint(0) + addPoint);
            Outline.AddPoint(curve.GetEndPoint(1) - addPoint);
            Outline.AddPoint(curve.GetEndPoint(1) + addPoint);
            Outline.AddPoint(curve.Evaluate(0.5, true));
            return PrimitiveService.GetPrimitives(curve, Color, calculatedSize).ToArray();
        }
    }

    // Element
    internal class ElementBufferCacheItem : BufferCacheItem
    {
        private readonly Element element;
        /// <summary>
        /// Set only when the element is a CurveElement; null here selects the element branch in
        /// GenerateMeshes.
        /// </summary>
        private readonly CurveElement curveElement;

        public ElementBufferCacheItem(Element element, ColorWithTransparency color, double size, Transform transform)
        {
            this.element = element;
            if (element is CurveElement curveElement)
            {
                this.curveElement = curveElement;
            }
            Color = color;
            Size = size;
            Transform = transform;
        }

        protected override TransientGraphicsServer.MeshInfo[] GenerateMeshes(double sizeFactor)
        {
            var calculatedSize = Math.Max(Size * sizeFactor, minCurveSize);

            Outline?.Dispose();
            // Passing null asks Revit for the element's model bounding box rather than a
            // view-specific one.
            var boundingBox = element.get_BoundingBox(null);
            // The element is stored untransformed, so its box must be moved here on every
            // generation.
            if (Transform != null && !Transform.IsIdentity)
            {
                boundingBox = boundingBox.CreateTransformed(Transform);
            }
            Outline = boundingBox.ToOutline();

            if (this.curveElement == null)
            {
                // Non-curve elements pass Transform to PrimitiveService instead of being moved
                // here.
                return PrimitiveService.GetPrimitives(element, Color, Transform, calculatedSize).ToArray();
            }
            else
            {
                // This branch moves the geometry curve by Transform before it is drawn.
                var geometryCurve = Transform != null && !Transform.IsIdentity ? this.curveElement.GeometryCurve.CreateTransformed(Transform) : this.curveElement.GeometryCurve;
                return PrimitiveService.GetPrimitives(geometryCurve, Color, calculatedSize).ToArray();
            }
        }
    }

    // Freestyle item
    internal class ArrowBufferCacheItem : BufferCacheItem
    {
        private readonly Curve curve;

        /// <summary>
        /// No transform is taken, so the curve is used as given.
        /// </summary>
        public ArrowBufferCacheItem(Curve arrowCurve, ColorWithTransparency color, double arrowCurveSize)
        {
            curve = arrowCurve;
            Color = color;
            Size = arrowCurveSize;
        }

        protected override TransientGraphicsServer.MeshInfo[] GenerateMeshes(double sizeFactor)
        {
            var calculatedSize = Math.Max(Size * sizeFactor, minCurveSize);
            var addPoint = new XYZ(1, 1, 1);
            Outline?.Dispose();
            Outline = new Outline(curve.GetEndPoint(0) - addPoint, curve.GetEndPoint(0) + addPoint);
            Outline.AddPoint(curve.GetEndPoint(1) - addPoint);
            Outline.AddPoint(curve.GetEndPoint(1) + addPoint);
            Outline.AddPoint(curve.Evaluate(0.5, true));

            // The fourth argument is ten times the drawn size, so it scales with sizeFactor
            // together with the line.
            var result2 = PrimitiveService.GetArrowPrimitives(curve, Color, calculatedSize, 10 * calculatedSize).ToArray();
            return result2;
        }
    }
    internal class AxisSliderBufferCacheItem : BufferCacheItem
    {
        private readonly XYZ origin;
        private readonly XYZ normalizedDirection;
        private readonly bool isOneSideArrow;

        public AxisSliderBufferCacheItem(XYZ origin, XYZ normalizedDirection, ColorWithTransparency color, double size, bool isOneSideArrow)
        {
            this.origin = origin;
            this.normalizedDirection = normalizedDirection;
            this.isOneSideArrow = isOneSideArrow;
            Color = color;
            Size = size;
        }

        protected override TransientGraphicsServer.MeshInfo[] GenerateMeshes(double sizeFactor)
        {
            // Clamped by minPointSize, not minCurveSize, unlike the other curve-like kinds.
            var calculatedSize = Math.Max(Size * sizeFactor, minPointSize);
            // Half-width is ten times the drawn size, e.g. 0.05 gives ±0.5 around origin on each
            // axis.
            var addPoint = new XYZ(calculatedSize * 10, calculatedSize * 10, calculatedSize * 10);
            Outline?.Dispose();
            Outline = new Outline(origin - addPoint, origin + addPoint);
            return PrimitiveService.GetAxisSliderPrimitives(origin, this.normalizedDirection, Color, calculatedSize, this.isOneSideArrow).ToArray();
        }
    }
}
