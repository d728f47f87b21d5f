/*
 * Moves family instances vertically so that each point location lands on a host surface, found by
 * casting vertical rays through a 3D view. The hosts are either chosen elements, elements of
 * chosen categories, or the host recorded on an earlier run. Each public method collects seed
 * points and calls one of the GetVerticalProjectionToElement overloads. Each overload works inside
 * a transaction opened through NewTransaction and returns results parallel to the seed points,
 * with null for a miss. The caller then moves each instance, stores host and offset data on it for
 * later updates, and selects the instances that missed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DA.Common.Extensions.Documents;
using ZENBERA.Revit.Extensions;
using DA.WPF;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.DrapeFamily.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Landscape.DrapeFamily.Services
{
    /// <summary>
    /// Реализация логики панели
    /// </summary>
    internal class DrapeFamilyService
    {
        /// <summary>
        /// Sideways distance probed around a seed point after a direct vertical ray misses, in the
        /// same units as the point coordinates. settings.Tolerance is tried afterwards only when it
        /// is larger than this.
        /// </summary>
        private const double defaultTolerance = 0.05;
        /// <summary>
        /// Tolerances within this distance of zero count as zero, so no sideways probes are made
        /// for them.
        /// </summary>
        private const double minTolerance = 1e-9;
        private readonly IUnitConverter unitConverter;

        public DrapeFamilyService(
            IUnitConverter unitConverter)
        {
            this.unitConverter = unitConverter;
        }

        /// <summary>
        /// One hit: the element that was hit, the link instance it came through (null for an
        /// element of the current document), and the hit's GlobalPoint.
        /// </summary>
        private class DrapeResult
        {
            public Element Element { get; set; }
            public RevitLinkInstance RevitLinkInstance { get; set; }
            public XYZ Point { get; set; }
        }

        /// <summary>
        /// Drapes new instances. All instances are taken to belong to the document of the first
        /// one, and each is expected to have a point location. Null or empty input throws before
        /// any work is done.
        /// </summary>
        public void DrapeFamilyInstances(
            IList<FamilyInstance> instances,
            DrapeFamilySettings settings,
            IEnumerable<(Element Element, RevitLinkInstance RevitLinkInstance)> hostElements,
            ProgressInformation progress)
        {
            if (instances is null || !instances.Any())
            {
                throw new Exception("No family instances selected");
            }
            var doc = instances[0].Document;
            progress.UpdateProgress($"Trying to drape {instances.Count} family instance(s)");
            var seedLocations = instances.Select(x => (x.Location as LocationPoint).Point).ToArray();
            // DetectHost searches by settings.Categories; otherwise only the given hostElements
            // can be hit.
            var ptsIntersection = settings.DetectHost
                ? GetVerticalProjectionToElement(doc, seedLocations, settings, progress)
                : GetVerticalProjectionToElement(doc, seedLocations, settings, hostElements, progress);
            var unsortedInstances = new List<ElementId>();
            int newInstancesCount = 0;
            // ptsIntersection is indexed like instances and seedLocations, so index i refers to
            // the same instance in all three.
            for (int i = 0; i < ptsIntersection.Length; i++)
            {
                progress.UpdateProgress(1);
                var intYZ = ptsIntersection[i];
                // Misses are collected and reported together at the end rather than stopping the
                // loop.
                if (intYZ is null)
                {
                    unsortedInstances.Add(instances[i].Id);
                }
                else
                {
                    // The per-instance parameter is used only when the flag is set and a non-blank
                    // name is given; otherwise the fixed settings.Offset applies.
                    double offset = settings.IsOffsetFromParam && !string.IsNullOrWhiteSpace(settings.OffsetParameterName)
                        ? GetOffsetValue(instances[i], settings.Offset, settings.OffsetParameterName, progress)
                        : settings.Offset;
                    // Only Z changes. For example, a hit at Z 10.0 with offset 0.5 and a seed at Z
                    // 3.0 gives a move of 7.5.
                    var translation = new XYZ(0, 0, intYZ.Point.Z + offset - seedLocations[i].Z);
                    try
                    {
                        ElementTransformUtils.MoveElement(doc, instances[i].Id, translation);
                        // Stores the link UniqueId (null for a local host), the host UniqueId, the
                        // raw settings.Offset rather than any value resolved from the parameter,
                        // and the parameter name only when IsOffsetFromParam is set.
                        // UpdateDrapedFamilyInstances reads these back to find the same host
                        // again.
                        var xData = new DrapeFamilyXData()
                        {
                            RevitLinkInstanceId = intYZ.RevitLinkInstance?.UniqueId,
                            HostId = intYZ.Element.UniqueId,
                            Offset = settings.Offset,
                            OffsetParameterName = settings.IsOffsetFromParam ? settings.OffsetParameterName : string.Empty
                        };
                        instances[i].SetXData(xData);
                        newInstancesCount++;
                    }
                    catch (Exception ex)
                    {
                        // A failed move is only logged. It is not added to unsortedInstances, is
                        // not counted, and the loop goes on.
                        progress.UpdateProgress($"Can not move family instance {instances[i].Id} : {ex.Message}");
                    }
                }
            }
            progress.UpdateProgress($"{newInstancesCount} family instance(s) draped successfully");
            if (unsortedInstances.Count > 0)
            {
                var ids = string.Join(",", unsortedInstances.Select(x => x.Value.ToString()));
                progress.UpdateProgress($"Can not drape {unsortedInstances.Count} family instance(s): {ids}");
                // Replaces the current selection with the instances that found no host, so the
                // user can see them.
                new UIDocument(doc).Selection.SetElementIds(unsortedInstances);
            }
        }

        /// <summary>
        /// Resolves the offset for one instance from the named parameter through ParameterService.
        /// It falls back to defaultOffsetValue when the parameter is missing or yields no value.
        /// Each fallback is logged with the default converted out of internal units and printed to
        /// three decimals.
        /// </summary>
        private double GetOffsetValue(FamilyInstance instances,
            double defaultOffsetValue, string offsetParameter,
            ProgressInformation progress)
        {
            var offset = defaultOffsetValue;
            var parameter = ParameterService.GetOffsetParameter(instances, offsetParameter);
            if (parameter is null)
            {
                progress.UpdateProgress($"Cannot find parameter '{offsetParameter}' for family instance {instances.Id}," +
                    $" default value {unitConverter.LengthFromInternal(offset).ToString("0.000")} is used");
            }
            else
            {
                var offsetFromParam = ParameterService.GetOffsetValue(parameter, this.unitConverter);
                if (!offsetFromParam.HasValue)
                {
                    progress.UpdateProgress($"Cannot get offset from parameter '{offsetParameter}' for family instance {instances.Id}," +
                        $" default value {unitConverter.LengthFromInternal(offset).ToString("0.000")} is used");
                }
                else
                {
                    offset = offsetFromParam.Value;
                }
            }

            return offset;
        }

        /// <summary>
        /// Re-drapes instances that already carry DrapeFamilyXData. Instances without it are
        /// skipped silently and count neither as updated nor as failed. Null or empty input throws.
        /// </summary>
        public void UpdateDrapedFamilyInstances(IList<FamilyInstance> instances, DrapeFamilySettings settings, ProgressInformation progress)
        {
            if (instances is null || !instances.Any())
            {
                throw new Exception("No family instances selected");
            }
            var doc = instances[0].Document;
            progress.UpdateProgress($"Trying to update {instances.Count} family instance(s)");
            // Groups instances by link id concatenated with host id, so each group shares one
            // stored host and one intersector setup. A null link id adds nothing, leaving just the
            // host id as the key.
            var instancesWithXData = instances.Select(x => (Instance: x, Data: x.GetXData<DrapeFamilyXData>()))
                .Where(x => x.Data is not null).GroupBy(x => x.Data.RevitLinkInstanceId + x.Data.HostId).ToArray();
            var unsortedInstances = new List<ElementId>();
            int newInstancesCount = 0;
            foreach (var hs in instancesWithXData)
            {
                var firstItem = hs.ToArray();
                var revitLinkInstanceId = firstItem[0].Data.RevitLinkInstanceId;
                var hostId = firstItem[0].Data.HostId;
                var seedLocations = firstItem.Select(x => (x.Instance.Location as LocationPoint)?.Point).ToArray();
                // The update overload tries the stored host first and may fall back to a category
                // search.
                var ptsIntersection = GetVerticalProjectionToElement(doc, revitLinkInstanceId, hostId, seedLocations, settings, progress);
                for (int i = 0; i < ptsIntersection.Length; i++)
                {
                    progress.UpdateProgress(1);
                    var intYZ = ptsIntersection[i];
                    var instance = firstItem[i].Instance;
                    var data = firstItem[i].Data;
                    if (intYZ is null)
                    {
                        unsortedInstances.Add(instance.Id);
                    }
                    else
                    {
                        // UpdateOffset replaces the stored offset with the current settings value.
                        // Otherwise the offset recorded at drape time is reused.
                        double offset = settings.UpdateOffset ? settings.Offset : data.Offset;
                        // The stored parameter name, not the current settings, decides whether the
                        // offset is read from the instance. The offset chosen above serves only as
                        // its fallback.
                        double offsetFromParam = !string.IsNullOrWhiteSpace(data.OffsetParameterName)
                            ? GetOffsetValue(instance, offset, data.OffsetParameterName, progress)
                            : offset;
                        var translation = new XYZ(0, 0, intYZ.Point.Z + offsetFromParam - seedLocations[i].Z);

                        try
                        {
                            ElementTransformUtils.MoveElement(doc, instance.Id, translation);
                            // Rewrites the data with the host actually hit, which can differ from
                            // the stored one when the category fallback found it. Offset keeps the
                            // unresolved value, so a later update resolves the parameter again.
                            var xData = new DrapeFamilyXData()
                            {
                                RevitLinkInstanceId = intYZ.RevitLinkInstance?.UniqueId,
                                HostId = intYZ.Element.UniqueId,
                                Offset = offset,
                                OffsetParameterName = data.OffsetParameterName
                            };
                            instance.SetXData(xData);
                            newInstancesCount++;
                        }
                        catch (Exception ex)
                        {
                            progress.UpdateProgress($"Can not move family instance {instance.Id} : {ex.Message}");
                        }
                    }
                }
            }
            progress.UpdateProgress($"{newInstancesCount} family instance(s) updated successfully");
            if (unsortedInstances.Count > 0)
            {
                var ids = string.Join(",", unsortedInstances.Select(x => x.Value.ToString()));
                progress.UpdateProgress($"Can not update {unsortedInstances.Count} family instance(s): {ids}");
                new UIDocument(doc).Selection.SetElementIds(unsortedInstances);
            }
        }

        /// <summary>
        /// Update overload for one group. For each seed point it tries the stored host, if
        /// TryGetElementAndLinkInstance still resolves it, at growing tolerances. Only if that
        /// misses and DetectHostWhenUpdate is set does it search by category. Both intersectors
        /// stay null when their condition fails, and the result for that point is then null.
        /// </summary>
        private DrapeResult[] GetVerticalProjectionToElement(
            Document doc,
            string revitLinkInstanceId,
            string hostElementId,
            XYZ[] seedLocations,
            DrapeFamilySettings settings,
            ProgressInformation progress)
        {
            var retVal = new DrapeResult[seedLocations.Length];
            try
            {
                doc.NewTransaction("temp", false, () =>
                {
                    var view = CreateView3D(doc);
                    if (view is not null)
                    {
                        ReferenceIntersector refIntersector = null;
                        ReferenceIntersector refIntersector2 = null;
                        RevitLinkInstance revitLinkInstance;
                        Element hostElement;
                        if (doc.TryGetElementAndLinkInstance(revitLinkInstanceId, hostElementId, out revitLinkInstance, out hostElement))
                        {
                            // The intersector is limited to the stored host's id and looks into
                            // links only when the host came through a link instance.
                            var filter = new ElementIdSetFilter(new ElementId[] { hostElement.Id });
                            refIntersector = new ReferenceIntersector(filter, FindReferenceTarget.All, view);
                            refIntersector.FindReferencesInRevitLinks = revitLinkInstance is not null;
                        }
                        if (settings.DetectHostWhenUpdate)
                        {
                            var filter = new ElementMulticategoryFilter(settings.Categories);
                            refIntersector2 = new ReferenceIntersector(filter, FindReferenceTarget.All, view);
                            refIntersector2.FindReferencesInRevitLinks = settings.DetectHostInLinkedProject;
                        }
                        // ids stays null for a local host. FindTopmostIntersectionResultWithHosts
                        // reads the list only for references that carry a LinkedElementId, which
                        // cannot come from an intersector that does not search links.
                        var ids = revitLinkInstance is null
                            ? null
                            : new ElementId[] { hostElement.Id };
                        for (int i = 0; i < seedLocations.Length; i++)
                        {
                            progress.UpdateProgress(1);
                            var pt = seedLocations[i];
                            DrapeResult intYZ = null;
                            // Escalation order: exact point, then the defaultTolerance probes,
                            // then settings.Tolerance probes only if larger. The first hit wins.
                            if (refIntersector != null)
                            {
                                intYZ = FindTopmostIntersectionResultWithHosts(doc, refIntersector, pt, ids) ??
                                    FindTopmostIntersectionResultWithHostsWithTolerance(doc, refIntersector, pt, ids, defaultTolerance);
                                if (intYZ is null && settings.Tolerance > defaultTolerance)
                                {
                                    intYZ = FindTopmostIntersectionResultWithHostsWithTolerance(doc, refIntersector, pt, ids, settings.Tolerance);
                                }
                            }
                            // Category search, used only when the stored host gave nothing, with
                            // the same escalation order.
                            if (intYZ is null && refIntersector2 != null)
                            {
                                intYZ = FindTopmostIntersectionResult(doc, refIntersector2, pt) ??
                                    FindTopmostIntersectionResultWithTolerance(doc, refIntersector2, pt, defaultTolerance);
                                if (intYZ is null && settings.Tolerance > defaultTolerance)
                                {
                                    intYZ = FindTopmostIntersectionResultWithTolerance(doc, refIntersector2, pt, settings.Tolerance);
                                }
                            }
                            retVal[i] = intYZ;
                        }
                    }
                });
            }
            catch (Exception)
            {
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Overload for explicitly chosen hosts. The filter holds every host's element id. Hits
        /// coming through a link are accepted only when their linked element id is among the hosts
        /// that came from a link.
        /// </summary>
        private DrapeResult[] GetVerticalProjectionToElement(
            Document doc,
            XYZ[] seedLocations,
            DrapeFamilySettings settings,
            IEnumerable<(Element Element, RevitLinkInstance RevitLinkInstance)> hostElements,
            ProgressInformation progress)
        {
            var retVal = new DrapeResult[seedLocations.Length];
            try
            {
                doc.NewTransaction("temp", false, () =>
                {
                    var view = CreateView3D(doc);
                    if (view is not null)
                    {
                        var idsInLinkedProject = hostElements.Where(x => x.RevitLinkInstance != null).Select(x => x.Element.Id).ToArray();
                        var ids = hostElements.Select(x => x.Element.Id).ToArray();
                        var filter = new ElementIdSetFilter(ids);
                        var refIntersector = new ReferenceIntersector(filter, FindReferenceTarget.All, view);
                        // Links are searched only when at least one chosen host came from a link.
                        refIntersector.FindReferencesInRevitLinks = idsInLinkedProject.Length != 0;
                        for (int i = 0; i < seedLocations.Length; i++)
                        {
                            progress.UpdateProgress(1);
                            var pt = seedLocations[i];
                            DrapeResult intYZ = FindTopmostIntersectionResultWithHosts(doc, refIntersector, pt, idsInLinkedProject) ??
                                FindTopmostIntersectionResultWithHostsWithTolerance(doc, refIntersector, pt, idsInLinkedProject, defaultTolerance);
                            if (intYZ is null && settings.Tolerance > defaultTolerance)
                            {
                                intYZ = FindTopmostIntersectionResultWithHostsWithTolerance(doc, refIntersector, pt, idsInLinkedProject, settings.Tolerance);
                            }
                            retVal[i] = intYZ;
                        }
                    }
                });
            }
            catch (Exception)
            {
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Overload for host detection. Any element of settings.Categories can be hit, and linked
        /// models are searched when DetectHostInLinkedProject is set.
        /// </summary>
        private DrapeResult[] GetVerticalProjectionToElement(
            Document doc,
            XYZ[] seedLocations,
            DrapeFamilySettings settings,
            ProgressInformation progress)
        {
            var retVal = new DrapeResult[seedLocations.Length];
            try
            {
                doc.NewTransaction("temp", false, () =>
                {
                    var view = CreateView3D(doc);
                    if (view is not null)
                    {
                        var filter = new ElementMulticategoryFilter(settings.Categories);
                        var refIntersector2 = new ReferenceIntersector(filter, FindReferenceTarget.All, view);
                        refIntersector2.FindReferencesInRevitLinks = settings.DetectHostInLinkedProject;
                        for (int i = 0; i < seedLocations.Length; i++)
                        {
                            progress.UpdateProgress(1);
                            var pt = seedLocations[i];
                            var intYZ = FindTopmostIntersectionResult(doc, refIntersector2, pt) ??
                                FindTopmostIntersectionResultWithTolerance(doc, refIntersector2, pt, defaultTolerance);
                            if (intYZ is null && settings.Tolerance > defaultTolerance)
                            {
                                intYZ = FindTopmostIntersectionResultWithTolerance(doc, refIntersector2, pt, settings.Tolerance);
                            }
                            if (intYZ is not null)
                            {
                                retVal[i] = intYZ;
                            }
                        }
                    }
                });
            }
            catch (Exception)
            {
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Probes a 3×3 grid around the point at ±tolerance in X and Y and skips the centre, giving
        /// up to 8 rays. The first hit is returned. At (10, 20) with 0.05, the first probe is (10,
        /// 19.95) and the second (10, 20.05). With a tolerance of about zero only the centre
        /// remains, and that is skipped, so the result is null.
        /// </summary>
        private DrapeResult FindTopmostIntersectionResultWithTolerance(Document doc, ReferenceIntersector refIntersector, XYZ point, double tolerance = 0)
        {
            var xs = GeometryUtil.IsAlmostEqual(tolerance, 0, minTolerance)
                ? new double[] { point.X }
                : new double[] { point.X, point.X - tolerance, point.X + tolerance };
            var ys = GeometryUtil.IsAlmostEqual(tolerance, 0, minTolerance)
                ? new double[] { point.Y }
                : new double[] { point.Y, point.Y - tolerance, point.Y + tolerance };
            DrapeResult result = null;
            foreach (var x in xs)
            {
                foreach (var y in ys)
                {
                    // The centre is skipped because every caller has already tried the exact
                    // point.
                    if (x == point.X && y == point.Y)
                    {
                        continue;
                    }
                    var newPoint = new XYZ(x, y, point.Z);
                    result = FindTopmostIntersectionResult(doc, refIntersector, newPoint);
                    if (result is not null)
                    {
                        return result;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same grid probing as FindTopmostIntersectionResultWithTolerance, but each probe goes
        /// through the link-aware filter of FindTopmostIntersectionResultWithHosts.
        /// </summary>
        private DrapeResult FindTopmostIntersectionResultWithHostsWithTolerance(
            Document doc,
            ReferenceIntersector refIntersector,
            XYZ point,
            IList<ElementId> idsInLinkedProject,
            double tolerance = 0)
        {
            var xs = GeometryUtil.IsAlmostEqual(tolerance, 0, minTolerance)
                ? new double[] { point.X }
                : new double[] { point.X, point.X - tolerance, point.X + tolerance };
            var ys = GeometryUtil.IsAlmostEqual(tolerance, 0, minTolerance)
                ? new double[] { point.Y }
                : new double[] { point.Y, point.Y - tolerance, point.Y + tolerance };
            DrapeResult result = null;
            foreach (var x in xs)
            {
                foreach (var y in ys)
                {
                    if (x == point.X && y == point.Y)
                    {
                        continue;
                    }
                    var newPoint = new XYZ(x, y, point.Z);
                    result = FindTopmostIntersectionResultWithHosts(doc, refIntersector, newPoint, idsInLinkedProject);
                    if (result is not null)
                    {
                        return result;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Casts a ray upward first and takes the farthest reference, that is, the highest surface
        /// above. Only if none is accepted does it cast downward and take the nearest, which is the
        /// highest surface below. For example, from Z 0 with surfaces at 2 and 5 above, it picks 5;
        /// with only -1 and -4 below, it picks -1. References from links pass only when their
        /// LinkedElementId is in idsInLinkedProject.
        /// </summary>
        private DrapeResult FindTopmostIntersectionResultWithHosts(Document doc,
            ReferenceIntersector refIntersector,
            XYZ pointXY,
            IList<ElementId> idsInLinkedProject)
        {
            var refs = refIntersector.Find(pointXY, XYZ.BasisZ);
            var intReference = refs?.OrderByDescending(x => x.Proximity)?.Select(x => x.GetReference())?
                .Where(x => x.LinkedElementId == null || x.LinkedElementId == ElementId.InvalidElementId || idsInLinkedProject.Any(id => id.IsEquals(x.LinkedElementId)))?
                .FirstOrDefault();

            if (intReference == null)
            {
                refs = refIntersector.Find(pointXY, -XYZ.BasisZ);
                intReference = refs?.OrderBy(x => x.Proximity)?.Select(x => x.GetReference())?
                .Where(x => x.LinkedElementId == null || x.LinkedElementId == ElementId.InvalidElementId || idsInLinkedProject.Any(id => id.IsEquals(x.LinkedElementId)))?
                .FirstOrDefault();
            }

            // No accepted reference in either direction means a miss, and the caller may go on to
            // probe with a tolerance.
            if (intReference == null)
            {
                return null;
            }
            return GetDrapeResultFromReference(doc, intReference);
        }

        /// <summary>
        /// Same up-then-down search as FindTopmostIntersectionResultWithHosts, but any reference
        /// the intersector returns is accepted with no linked-id check.
        /// </summary>
        private DrapeResult FindTopmostIntersectionResult(Document doc, ReferenceIntersector refIntersector, XYZ pointXY)
        {
            var refs = refIntersector.Find(pointXY, XYZ.BasisZ);
            var intReference = refs?.OrderByDescending(x => x.Proximity)?.FirstOrDefault();

            if (intReference == null)
            {
                refs = refIntersector.Find(pointXY, -XYZ.BasisZ);
                intReference = refs?.OrderBy(x => x.Proximity)?.FirstOrDefault();
            }

            if (intReference == null)
            {
                return null;
            }
            return GetDrapeResultFromReference(doc, intReference.GetReference());
        }

        /// <summary>
        /// A reference with no valid LinkedElementId is resolved in doc itself. Otherwise the
        /// element doc returns for the reference must be a RevitLinkInstance, and the hit element
        /// is looked up in that link's document. If it is not a link instance, null is returned and
        /// the caller treats it as a miss.
        /// </summary>
        private DrapeResult GetDrapeResultFromReference(Document doc, Reference intReference)
        {
            if (intReference.LinkedElementId == null || intReference.LinkedElementId == ElementId.InvalidElementId)
            {
                return new DrapeResult()
                {
                    Element = doc.GetElement(intReference),
                    RevitLinkInstance = null,
                    Point = intReference.GlobalPoint
                };
            }
            var elementHostInLinkedProject = doc.GetElement(intReference) as RevitLinkInstance;
            if (elementHostInLinkedProject is null)
            {
                return null;
            }
            return new DrapeResult()
            {
                Element = elementHostInLinkedProject.GetLinkDocument().GetElement(intReference.LinkedElementId),
                RevitLinkInstance = elementHostInLinkedProject,
                Point = intReference.GlobalPoint
            };
        }

        /// <summary>
        /// Supplies the view for ReferenceIntersector, which only intersects geometry as it is
        /// shown in a 3D view. It therefore sets the detail level to Fine, changing the user's
        /// active 3D view if that one is reused.
        /// </summary>
        private View3D CreateView3D(Document doc)
        {
            if (doc.ActiveView is View3D active3dView)
            {
                if (active3dView.DetailLevel != ViewDetailLevel.Fine)
                {
                    active3dView.DetailLevel = ViewDetailLevel.Fine;
                }
                return active3dView;
            }

            // With no active 3D view, an isometric view is created from the first ThreeDimensional
            // view family type. When no such type exists, null is returned and the callers leave
            // every result null.
            View3D view = null;
            using (var coll = new FilteredElementCollector(doc))
            {
                var vftype = coll.OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                if (vftype is not null)
                {
                    // The view is created within the caller's transaction, since the callers
                    // invoke this inside NewTransaction.
                    view = View3D.CreateIsometric(doc, vftype.Id);
                    if (view.DetailLevel != ViewDetailLevel.Fine)
                    {
                        view.DetailLevel = ViewDetailLevel.Fine;
                    }
                }
            }
            return view;
        }
    }
}
