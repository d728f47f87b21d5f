using DA.WPF;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.Common;
using Landscape.Common.Triangulation;

namespace Landscape.FloorByTopo.Services;

/// <summary>
/// Drapes slabs onto a base element: shape points on the slab's boundary and over the base's
/// vertices, split lines along the base's edges, all at the base's height plus the offset of the
/// elevation method; each slab then records the drape for the update. Each slab is edited in its own
/// transaction, and about 70 progress steps go to each.
/// </summary>
internal class DrapeSlabService
{
    public void Execute(IEnumerable<ISlabShapeElement> slabs, IBaseElement baseElement, DrapeSlabToElementSettings s, ProgressInformation progress)
    {
        // Boundary points that miss the base are nudged up to the snapping distance either way.
        var tolerances = new[] { 0.00164, 0.0164, s.MaxSnappingDistance, -s.MaxSnappingDistance };
        foreach (var slab in slabs)
        {
            progress?.UpdateProgress($"Drape slab [{slab.BaseElement.Id}]", 10);
            var offset = s.ElevationMethod switch
            {
                SlabDrapeMethodEnum.BottomToTop => s.Offset + slab.Thickness,
                SlabDrapeMethodEnum.TopToBottom => s.Offset - baseElement.Thickness,
                SlabDrapeMethodEnum.BottomToBottom => s.Offset + slab.Thickness - baseElement.Thickness,
                _ => s.Offset,
            };

            var boundaryPoints = new List<XYZ>();
            if (s.IsAddOnBoundary)
            {
                var curves = slab.BoundaryCurves2D.SelectMany(x => x).ToList();
                boundaryPoints.AddRange(curves.Select(c => c.GetEndPoint(0)));
                foreach (var curve in curves)
                {
                    var isLine = curve is Line;
                    if (!(isLine ? s.IsAdditionalPointOnLine : s.IsAdditionalPointOnCurve)) continue;
                    var count = (int)Math.Ceiling(curve.Length / (isLine ? s.PointSpacingOnLine : s.PointSpacingOnCurve));
                    for (int i = 1; i < count; i++)
                    {
                        var point = curve.Evaluate((double)i / count, true);
                        if (boundaryPoints.All(p => p.DistanceTo(point) >= s.MinPointDistance)) boundaryPoints.Add(point);
                    }
                }
            }
            var projected = baseElement.GetVerticalProjectionToElement(boundaryPoints, tolerances)?.Where(p => p != null) ?? Enumerable.Empty<XYZ>();
            progress?.UpdateProgress(30);

            // Base vertices inside the slab: inside an odd number of its boundary loops.
            var insidePoints = s.IsAddInside
                ? baseElement.MeshInfo.Vertices.Select(v => v.Location).Where(p => slab.TessellatedBoundaries2D.Count(b => p.IsInPolygon(b)) % 2 == 1)
                : Enumerable.Empty<XYZ>();

            var doc = slab.BaseElement.Document;
            var lift = new XYZ(0, 0, offset);
            doc.RunInTransaction("Drape slab to element", () =>
            {
                if (!slab.SlabShapeEditor.IsEnabled) slab.SlabShapeEditor.Enable();
                else if (s.IsResetShape) slab.SlabShapeEditor.ResetSlabShape();
                doc.Regenerate();

                foreach (var point in projected.Concat(insidePoints)) slab.AddPoint(point + lift);
                progress?.UpdateProgress(10);

                if (s.IsAddSplitLine)
                {
                    var vertices = baseElement.MeshInfo.Vertices;
                    foreach (var edge in baseElement.MeshInfo.Edges)
                        slab.AddLine(vertices[edge.StartVertexIndex].Location + lift, vertices[edge.EndVertexIndex].Location + lift);
                }
                progress?.UpdateProgress(20);

                slab.BaseElement.SetXData(new DrapeSlabToElementXData
                {
                    HostUniqueId = baseElement.BaseElement.UniqueId,
                    LinkInsUniqueId = baseElement.LinkInstance?.UniqueId,
                    DrapeSettings = s,
                });
            });
        }
    }
}
