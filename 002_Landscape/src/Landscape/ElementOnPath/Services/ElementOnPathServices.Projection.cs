namespace Landscape.ElementOnPath.Services
{
    public partial class ElementOnPathServices
    {
        /// <summary>
        /// Casts a ray up from each seed and takes the farthest hit (the topmost surface), else
        /// down and takes the nearest, on the chosen objects; a seed with no hit keeps its place.
        /// </summary>
        private void ProjectSeedLocations(IList<Transform> seeds, Transform[] result)
        {
            var intersector = new ReferenceIntersector(new ElementIdSetFilter(Objects), FindReferenceTarget.All, State.Document.CreateView3D())
            {
                FindReferencesInRevitLinks = Options.ObjectIds.Any(x => x.Key > 0)
            };
            for (int i = 0; i < seeds.Count; i++)
            {
                var hit = intersector.FindVerticalHit(seeds[i].Origin, x => IsSelectedObject(x) && IsProjectableElement(x));
                result[i] = new Transform(seeds[i]);
                if (hit != null)
                    result[i].Origin = hit.GetReference().GlobalPoint;
            }
        }
    }
}
