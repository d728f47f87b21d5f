/*
 * Represents one planar curve loop as a one-unit extrusion along a projection direction, so that
 * loops can be cut and merged with Revit solid booleans instead of 2D curve math. The extrusion
 * face whose normal is opposite the projection direction lies on the loop's own plane, and it is
 * kept as the loop's representative face. CutByOther and Join build new instances from the boolean
 * result through the second constructor, reusing that solid. A lazily cached bounding box from
 * tessellated curve points lets both operations return early, without a boolean, when
 * IsIntersectIn2D reports no overlap.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Serilog;

namespace Landscape.FilledRegionFrmFloor
{
    /// <summary>
    /// Cached data
    /// </summary>
    internal class LoopData
    {
        /// <summary>
        /// Null until BoundingBox is first read; Loop only changes in the constructors, so the
        /// cached box stays valid.
        /// </summary>
        private BoundingBoxXYZ _BoundingBox;
        public Solid ProjectedSolid { get; private set; }
        public XYZ ProjectionDirection { get; private set; }
        public CurveLoop Loop { get; private set; }
        public PlanarFace Face { get; private set; }
        public bool IsValid { get; private set; }
        public BoundingBoxXYZ BoundingBox
        {
            get
            {
                if (_BoundingBox == null)
                {
                    // Starting from opposite extremes lets the first point set both bounds; points
                    // (0,0,0) and (2,1,0) give Min (0,0,0) and Max (2,1,0).
                    var minX = double.MaxValue;
                    var minY = double.MaxValue;
                    var minZ = double.MaxValue;

                    var maxX = double.MinValue;
                    var maxY = double.MinValue;
                    var maxZ = double.MinValue;

                    // Each curve is tessellated so that arcs bulging past their end points are
                    // included in the box.
                    foreach (var curve in this.Loop)
                    foreach (var point in curve.Tessellate())
                    {
                        if (point.X < minX)
                            minX = point.X;

                        if (point.Y < minY)
                            minY = point.Y;

                        if (point.Z < minZ)
                            minZ = point.Z;

                        if (point.X > maxX)
                            maxX = point.X;

                        if (point.Y > maxY)
                            maxY = point.Y;

                        if (point.Z > maxZ)
                            maxZ = point.Z;
                    }

                    _BoundingBox = new BoundingBoxXYZ();
                    _BoundingBox.Max = new XYZ(maxX, maxY, maxZ);
                    _BoundingBox.Min = new XYZ(minX, minY, minZ);
                }

                return _BoundingBox;
            }
        }

        public LoopData(CurveLoop curveLoop, XYZ projectionDirection)
        {
            this.Loop = curveLoop;
            this.ProjectionDirection = projectionDirection;

            try
            {
                // The base face of a one-unit extrusion faces away from the extrusion, so its
                // normal equals -projectionDirection; the loop below picks that face, and IsValid
                // stays false when none matches.
                this.ProjectedSolid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>() { this.Loop }, projectionDirection, 1.0);
                foreach (Face face in this.ProjectedSolid.Faces)
                {
                    if (face != null && (face is PlanarFace) && face.ComputeNormal(new UV()).IsAlmostEqualTo(-projectionDirection))
                    {
                        this.Face = face as PlanarFace;
                        this.IsValid = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure ProjectedSolid may remain unset, so IsValid must be checked before
                // the solid is used.
                Log.Logger?.Warning(ex, "Failed to project loop");
                this.IsValid = false;
            }
        }

        /// <summary>
        /// Used for results of CutByOther and Join, where the boolean solid and its base face are
        /// already known.
        /// </summary>
        public LoopData(CurveLoop curveLoop, XYZ projectionDirection, PlanarFace face, Solid projectionSolid)
        {
            this.Loop = curveLoop;
            this.ProjectionDirection = projectionDirection;
            this.Face = face;
            this.ProjectedSolid = projectionSolid;
            this.IsValid = true;
        }

        /// <summary>
        /// Cut other loop
        /// </summary>
        public bool? CutByOther(LoopData otherLoop, out LoopData resultLoop, out LoopData outerLoop, out LoopData innerLoop)
        {
            resultLoop = null;
            outerLoop = null;
            innerLoop = null;
            bool? result = null;

            if (!this.BoundingBox.IsIntersectIn2D(otherLoop.BoundingBox))
                return result;

            try
            {
                var intersectSolid = BooleanOperationsUtils.ExecuteBooleanOperation(this.ProjectedSolid, otherLoop.ProjectedSolid, BooleanOperationsType.Intersect);
                if (intersectSolid != null && !GeometryUtil.IsAlmostEqual(intersectSolid.Volume, 0))
                {
                    // Containment test: the intersection matches the other solid in both volume
                    // and surface area; a 1 by 1 square inside a 4 by 4 square gives an
                    // intersection of volume 1, the same as the inner solid.
                    if (GeometryUtil.IsAlmostEqual(intersectSolid.Volume, otherLoop.ProjectedSolid.Volume)
                        && GeometryUtil.IsAlmostEqual(intersectSolid.SurfaceArea, otherLoop.ProjectedSolid.SurfaceArea))
                    {
                        outerLoop = this;
                        innerLoop = otherLoop;
                        result = false;
                    }
                    else
                    {
                        var cutSolid = BooleanOperationsUtils.ExecuteBooleanOperation(this.ProjectedSolid, intersectSolid, BooleanOperationsType.Difference);

                        // An empty difference means the other loop covers this loop completely.
                        if (cutSolid == null || GeometryUtil.IsAlmostEqual(cutSolid.Volume, 0))
                        {
                            result = true;
                        }
                        else
                        {
                            foreach (Face f in cutSolid.Faces)
                            {
                                if (f != null && (f is PlanarFace) && f.ComputeNormal(new UV()).IsAlmostEqualTo(-this.ProjectionDirection))
                                {
                                    var face = f as PlanarFace;
                                    // Only the first matching face and the first curve loop of its
                                    // edges are kept.
                                    resultLoop = new LoopData(face.GetEdgesAsCurveLoops()[0], this.ProjectionDirection, face, cutSolid);
                                    result = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Logger?.Warning(ex, "Failed to cut loop by other loop");
            }

            return result;
        }

        /// <summary>
        /// Join other loop
        /// return result loop or null
        /// </summary>
        public LoopData Join(LoopData otherLoop)
        {
            LoopData result = null;

            if (!this.BoundingBox.IsIntersectIn2D(otherLoop.BoundingBox))
                return result;

            try
            {
                var joinSolid = BooleanOperationsUtils.ExecuteBooleanOperation(this.ProjectedSolid, otherLoop.ProjectedSolid, BooleanOperationsType.Union);
                // The union is accepted only if it differs from the plain sum of the two solids:
                // two 1 by 1 squares sharing an edge give volumes 1 + 1 = 2 and a union of 2, but
                // surface areas 6 + 6 = 12 against 10 for the joined box, so they merge, while
                // loops whose boxes overlap but whose solids stay apart return null.
                if (joinSolid != null && (!GeometryUtil.IsAlmostEqual(joinSolid.Volume, this.ProjectedSolid.Volume + otherLoop.ProjectedSolid.Volume)
                    || !GeometryUtil.IsAlmostEqual(joinSolid.SurfaceArea, this.ProjectedSolid.SurfaceArea + otherLoop.ProjectedSolid.SurfaceArea)))
                {
                    foreach (Face f in joinSolid.Faces)
                    {
                        if (f != null && (f is PlanarFace) && f.ComputeNormal(new UV()).IsAlmostEqualTo(-this.ProjectionDirection))
                        {
                            var face = f as PlanarFace;
                            result = new LoopData(face.GetEdgesAsCurveLoops()[0], this.ProjectionDirection, face, joinSolid);
                            return result;
                        }
                    }

                    result._BoundingBox = new BoundingBoxXYZ();
                }
            }
            catch (Exception ex)
            {
                // A failing boolean is logged and the method returns null, the same as no join.
                Log.Logger?.Warning(ex, "Failed to join other loop");
            }

            return result;
        }
    }
}
