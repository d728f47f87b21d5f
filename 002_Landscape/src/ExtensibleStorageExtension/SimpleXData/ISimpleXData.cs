namespace ExtensibleStorageExtension.SimpleXData;

/// <summary>
/// Marks a class stored on elements by SimpleXDataExtension; the class also carries [Schema].
/// </summary>
public interface ISimpleXData
{
}
