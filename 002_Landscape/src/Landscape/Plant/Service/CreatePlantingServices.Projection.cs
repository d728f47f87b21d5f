using DA.Common.Extensions.Documents;
using ExtensibleStorageExtension.SimpleXData;

namespace Landscape.Plant.Service
{
    internal partial class CreatePlantingServices
    {
        /// <summary>
        /// Drops each point onto the top of the hosts: a ray up takes the farthest hit, else a ray
        /// down the nearest, from the point and then from each nudge in `tolerances`. Points that hit
        /// nothing are left out; with no hosts the points come back unchanged.
        /// </summary>
        private XYZ[] GetProjectedPoints(XYZ[] points, IEnumerable<SimpleReference> hosts, View3D view)
        {
            if (points is null || hosts?.Any() != true)
                return points;

            var doc = view.Document;
            // Hosts in links are matched by their id in the link document.
            var linked = new List<ElementId>();
            var ids = hosts.Select(x =>
            {
                if (!doc.TryGetElementAndLinkInstance(x.LinkInstanceUniqueId, x.ElementUniqueId, out var link, out var element))
                    return null;
                if (link != null)
                    linked.Add(element.Id);
                return element.Id;
            }).Where(x => x != null).ToList();
            if (ids.Count == 0)
                return points;

            var intersector = new ReferenceIntersector(new ElementIdSetFilter(ids), FindReferenceTarget.All, view) { FindReferencesInRevitLinks = linked.Count > 0 };
            bool IsHost(ReferenceWithContext x)
            {
                var r = x.GetReference();
                return r.LinkedElementId == ElementId.InvalidElementId || linked.Any(id => id.IsEquals(r.LinkedElementId));
            }

            var result = new List<XYZ>();
            foreach (var point in points)
            {
                var hit = tolerances.Select(t => intersector.FindVerticalHit(point + t, IsHost)).FirstOrDefault(x => x != null);
                if (hit != null)
                    result.Add(new XYZ(point.X, point.Y, hit.GetReference().GlobalPoint.Z));
            }
            return result.ToArray();
        }
    }
}
