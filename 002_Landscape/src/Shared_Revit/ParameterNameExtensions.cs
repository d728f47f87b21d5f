namespace Shared_Revit
{
    public static class ParameterNameExtensions
    {
        /// <summary>
        /// The names of the element's parameters stored as one of storageTypes, each once.
        /// No caller shows what the two flags mean (all pass false, true); read here as: only
        /// parameters that hold a value, and sort the names.
        /// </summary>
        public static List<string> GetParameterNames(this Element element, bool hasValueOnly, StorageType[] storageTypes, bool sort)
        {
            var names = element.Parameters.Cast<Parameter>()
                .Where(p => storageTypes.Contains(p.StorageType) && (!hasValueOnly || p.HasValue))
                .Select(p => p.Definition.Name)
                .Distinct().ToList();
            if (sort) names.Sort();
            return names;
        }

        /// <summary>
        /// The same for the element's type, each name after prefix; empty when it has no type.
        /// </summary>
        public static List<string> GetTypeParameterNames(this Element element, string prefix, bool hasValueOnly, StorageType[] storageTypes, bool sort)
            => element.Document.GetElement(element.GetTypeId())?.GetParameterNames(hasValueOnly, storageTypes, sort)
                .Select(name => prefix + name).ToList() ?? new List<string>();
    }
}
