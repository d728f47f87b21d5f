namespace ExtensibleStorageExtension.SimpleXData;

/// <summary>
/// The extensible storage schema a class is stored under. The GUID may come with or without braces.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class SchemaAttribute : Attribute
{
    public SchemaAttribute(string guid, string name)
    {
        Guid = new Guid(guid);
        Name = name;
    }

    public Guid Guid { get; }

    public string Name { get; }
}

/// <summary>
/// Marks a stored field. The whole object is stored as JSON, so the marker changes nothing.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class SimpleFieldAttribute : Attribute
{
}
