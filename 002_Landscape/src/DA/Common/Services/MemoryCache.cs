namespace DA.Common.Services;

/// <summary>
/// Values made by the factory on the first request for a key and kept until removed. Keys use
/// their default equality. Dispose disposes the values that are IDisposable.
/// </summary>
public class MemoryCache<TKey, TValue> : IDisposable
{
    private readonly Dictionary<TKey, TValue> items = new();
    private readonly Func<TKey, TValue> factory;

    public MemoryCache(Func<TKey, TValue> factory) => this.factory = factory;

    /// <summary>
    /// A factory that throws stores nothing, so the next request runs it again.
    /// </summary>
    public TValue Get(TKey key)
    {
        if (!items.TryGetValue(key, out var value))
            items[key] = value = factory(key);
        return value;
    }

    public void Upsert(TKey key, TValue value) => items[key] = value;

    public bool ContainsKey(TKey key) => items.ContainsKey(key);

    public bool Remove(TKey key) => items.Remove(key);

    public void Dispose()
    {
        foreach (var value in items.Values)
            (value as IDisposable)?.Dispose();
        items.Clear();
    }
}
