/*
 * A settable key and value pair, built empty or from both values.
 */
namespace ExtensibleStorageExtension.SimpleXData;

public class MyPair<TKey, TValue>
{
    public MyPair()
    {
    }

    public MyPair(TKey key, TValue value)
    {
        Key = key;
        Value = value;
    }

    public TKey Key { get; set; }

    public TValue Value { get; set; }
}
