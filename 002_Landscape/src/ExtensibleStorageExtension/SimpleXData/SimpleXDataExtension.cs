using System.Reflection;
using Newtonsoft.Json;

namespace ExtensibleStorageExtension.SimpleXData;

/// <summary>
/// Stores an object of a [Schema] class on an element as JSON, in the one string field of an entity of
/// the class's schema. The schema is built on the first write; before that, lookups give null.
/// </summary>
public static class SimpleXDataExtension
{
    private const string JsonField = "Json";

    /// <summary>
    /// The stored object, or null when the element holds none. Pass the settings the object was written with.
    /// </summary>
    public static T GetXData<T>(this Element element, JsonSerializerSettings settings = null) where T : class
    {
        var schema = LookupSchema<T>();
        var entity = schema == null ? null : element.GetEntity(schema);
        return entity?.IsValid() == true ? JsonConvert.DeserializeObject<T>(entity.Get<string>(JsonField), settings) : null;
    }

    /// <summary>
    /// Stores data on the element, replacing what was stored; needs the caller's open transaction.
    /// True once stored (a failed write throws).
    /// </summary>
    public static bool SetXData<T>(this Element element, T data, JsonSerializerSettings settings = null) where T : class
    {
        var entity = new Entity(LookupSchema<T>() ?? BuildSchema(typeof(T)));
        entity.Set(JsonField, JsonConvert.SerializeObject(data, settings));
        element.SetEntity(entity);
        return true;
    }

    /// <summary>
    /// Stores data for the whole document, on the document's data storage element of the schema
    /// (made on the first write).
    /// </summary>
    public static bool SetXData<T>(this Document doc, T data) where T : class => (DataStorageOf<T>(doc) ?? DataStorage.Create(doc)).SetXData(data);

    /// <summary>
    /// The data stored for the whole document, or null.
    /// </summary>
    public static T GetXData<T>(this Document doc, JsonSerializerSettings settings = null) where T : class => DataStorageOf<T>(doc)?.GetXData<T>(settings);

    private static Element DataStorageOf<T>(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).WherePasses(typeof(T).GetExtensibleStorageFilter()).FirstOrDefault();

    public static void DeleteXData<T>(this Element element) where T : class
    {
        var schema = LookupSchema<T>();
        if (schema != null) element.DeleteEntity(schema);
    }

    /// <summary>
    /// The type's schema if it is in memory, else null.
    /// </summary>
    public static Schema LookupSchema(Type type) => Schema.Lookup(AttributeOf(type).Guid);

    public static Schema LookupSchema<T>() => LookupSchema(typeof(T));

    public static Schema GetSchema(this Type type) => LookupSchema(type);

    /// <summary>
    /// Passes the elements holding data of the type; works before the schema exists.
    /// </summary>
    public static ExtensibleStorageFilter GetExtensibleStorageFilter(this Type type) => new ExtensibleStorageFilter(AttributeOf(type).Guid);

    private static SchemaAttribute AttributeOf(Type type)
        => type.GetCustomAttribute<SchemaAttribute>() ?? throw new ArgumentException($"{type.Name} has no [Schema] attribute.");

    private static Schema BuildSchema(Type type)
    {
        var attribute = AttributeOf(type);
        var builder = new SchemaBuilder(attribute.Guid).SetSchemaName(attribute.Name);
        builder.AddSimpleField(JsonField, typeof(string));
        return builder.Finish();
    }
}
