namespace DA.Common;

public static class ParameterExtensions
{
    /// <summary>
    /// The value of the element's first parameter with this name and storage type (string,
    /// double, int or ElementId), or null when it has none.
    /// </summary>
    public static object GetParameterValue(this Element element, string name, StorageType storageType)
    {
        var parameter = element.Parameters.Cast<Parameter>()
            .FirstOrDefault(p => p.Definition?.Name == name && p.StorageType == storageType);
        return parameter is null ? null : storageType switch
        {
            StorageType.String => parameter.AsString(),
            StorageType.Double => parameter.AsDouble(),
            StorageType.Integer => parameter.AsInteger(),
            StorageType.ElementId => parameter.AsElementId(),
            _ => null,
        };
    }

    /// <summary>
    /// The same, read from the element's type; null when the element has no type.
    /// </summary>
    public static object GetTypeParameterValue(this Element element, string name, StorageType storageType)
        => element.Document.GetElement(element.GetTypeId())?.GetParameterValue(name, storageType);
}
