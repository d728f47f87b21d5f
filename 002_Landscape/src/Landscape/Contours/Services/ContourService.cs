/*
 * Moves contour model curves to a new elevation and gathers chains of curves that meet end to end
 * in plan. GetConnectedModelCurveInView grows a chain outward from one curve by repeatedly
 * matching its two free ends against other horizontal-plane curves in the active view.
 * ChangeModelCurveElevation then rehosts each curve of such a chain on a new sketch plane and
 * stamps it with one shared ContourXData. IsModelCurvePlanar is the test that keeps only curves
 * whose sketch plane normal is vertical.
 */
using ExtensibleStorageExtension.SimpleXData;

namespace Landscape.Contours.Services;

public class ContourService
{
    public ContourService() { }

    /// <summary>
    /// Change elevation by creating new sketch planes of the option's internal elevation
    /// </summary>
    /// <param name="modelCurves"></param>
    /// <param name="option"></param>
    /// <param name="contourId"></param>
    public void ChangeModelCurveElevation(
        IEnumerable<ModelCurve> modelCurves,
        SingleContourElevationOption option,
        Guid contourId
    )
    {
        // First throws on an empty sequence, so at least one curve is required.
        Document doc = modelCurves.First().Document;
        // The sketch plane uses the converted value from GetInternalElevation, while the xdata
        // keeps option.Elevation as given.
        double elevationInternal = option.GetInternalElevation(doc);
        // One instance is written to every curve, so the whole chain carries the same ContourId
        // and elevation.
        var xdata = new ContourXData()
        {
            Elevation = option.Elevation,
            ElevationBase = option.ElevationBase,
            ContourId = contourId,
        };
        foreach (ModelCurve modelCurve in modelCurves)
        {
            Plane plane = modelCurve.SketchPlane.GetPlane();

            // The new plane keeps the old normal and the origin's plan position and only replaces
            // the origin's elevation; assigning it moves the curve to that height.
            modelCurve.SketchPlane = SketchPlane.Create(
                doc,
                Plane.CreateByNormalAndOrigin(
                    plane.Normal,
                    plane.Origin.ChangeElevation(elevationInternal)
                )
            );
            _ = modelCurve.SetXData(xdata);
        }
    }

    /// <summary>
    /// Get model curves that are connected, or can be connected, to the given model curve
    /// </summary>
    /// <param name="modelCurve"></param>
    /// <returns></returns>
    internal IEnumerable<ModelCurve> GetConnectedModelCurveInView(ModelCurve modelCurve)
    {
        // The seed curve is always the first item of the result.
        var result = new List<ModelCurve>() { modelCurve };

        Document doc = modelCurve.Document;
        // Candidates are the view's curves on horizontal sketch planes, excluding the seed itself.
        List<ModelCurve> modelCurveOther = new FilteredElementCollector(
            doc,
            doc.ActiveView.Id
        )
            .OfClass(typeof(CurveElement))
            .OfType<ModelCurve>()
            .Where(x => IsModelCurvePlanar(x) && !x.Id.IsEquals(modelCurve.Id))
            .ToList();
        // start and end are the two free ends of the chain built so far.
        XYZ start = modelCurve.GeometryCurve.GetEndPoint(0);
        XYZ end = modelCurve.GeometryCurve.GetEndPoint(1);
        while (true)
        {
            // The outline spans every elevation between the current ends, so candidates are judged
            // on their plan box with a 0.1 tolerance; it is rebuilt each pass because the ends
            // move.
            using (
                var elevationFilter = new BoundingBoxIntersectsFilter(
                    XYZExtensions.CreateOutline(
                        start.ChangeElevation(double.MinValue),
                        end.ChangeElevation(double.MaxValue)
                    ),
                    0.1
                )
            )
            {
                bool isEndpointUpdated = false;
                // Iterating backwards keeps RemoveAt from skipping the next candidate.
                for (int i = modelCurveOther.Count - 1; i >= 0; i--)
                {
                    if (elevationFilter.PassesFilter(modelCurveOther[i]))
                    {
                        XYZ a1 = modelCurveOther[i].GeometryCurve.GetEndPoint(0);
                        XYZ a2 = modelCurveOther[i].GeometryCurve.GetEndPoint(1);
                        // A candidate touching a free end in plan replaces that end with its far
                        // end; with ends (0,0) and (10,0), a curve from (10,0) to (10,5) makes end
                        // (10,5). Only the first matching branch applies.
                        if (XYZEqualOnPlan.Instance.Equals(start, a1))
                        {
                            start = a2;
                            isEndpointUpdated = true;
                        }
                        else if (XYZEqualOnPlan.Instance.Equals(start, a2))
                        {
                            start = a1;
                            isEndpointUpdated = true;
                        }
                        else if (XYZEqualOnPlan.Instance.Equals(end, a1))
                        {
                            end = a2;
                            isEndpointUpdated = true;
                        }
                        else if (XYZEqualOnPlan.Instance.Equals(end, a2))
                        {
                            end = a1;
                            isEndpointUpdated = true;
                        }
                        else
                            continue;

                        result.Add(modelCurveOther[i]);
                        // Removed so a curve can join the chain only once.
                        modelCurveOther.RemoveAt(i);
                    }
                }
                // The loop stops after a full pass adds nothing.
                if (!isEndpointUpdated)
                    break;
            }
        }
        return result;
    }

    public bool IsModelCurvePlanar(ModelCurve mc)
    {
        Plane plane = mc.SketchPlane.GetPlane();
        // A missing plane counts as not planar; otherwise the normal's X and Y must be near zero,
        // meaning a horizontal plane.
        return plane != null
            && GeometryUtil.IsAlmostEqual(plane.Normal.X, 0)
            && GeometryUtil.IsAlmostEqual(plane.Normal.Y, 0);
    }
}
