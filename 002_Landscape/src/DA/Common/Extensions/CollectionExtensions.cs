namespace DA.Common.Extensions;

public static class CollectionExtensions
{
    /// <summary>
    /// The first item with the smallest key, or default when the sequence is empty.
    /// </summary>
    public static T FindMinItem<T>(this IEnumerable<T> source, Func<T, double> key) => FindItem(source, key, true);

    /// <summary>
    /// The first item with the largest key, or default when the sequence is empty.
    /// </summary>
    public static T FindMaxItem<T>(this IEnumerable<T> source, Func<T, double> key) => FindItem(source, key, false);

    public static T MinItem<T>(this IEnumerable<T> source, Func<T, double> key) => FindItem(source, key, true);

    /// <summary>
    /// Index of the first item with the smallest key; -1 when the list is empty or every key is
    /// double.MaxValue (callers give items that must not be chosen that key).
    /// </summary>
    public static int MinIndex<T>(this IList<T> list, Func<T, double> key)
    {
        int index = -1;
        double min = double.MaxValue;
        for (int i = 0; i < list.Count; i++)
        {
            var value = key(list[i]);
            if (value < min) { min = value; index = i; }
        }
        return index;
    }

    /// <summary>
    /// Index of the first item with the largest key; -1 when the list is empty or every key is
    /// double.MinValue (callers give items that must not be chosen that key).
    /// </summary>
    public static int FindMaxIndex<T>(this IList<T> list, Func<T, double> key) => list.MinIndex(x => -key(x));

    /// <summary>
    /// Circular index: Count gives the first item, -1 the last.
    /// </summary>
    public static T GetItemAt<T>(this IList<T> list, int index) => list.GetItemAt(ref index);

    /// <summary>
    /// Circular index; the wrapped index is written back.
    /// </summary>
    public static T GetItemAt<T>(this IList<T> list, ref int index)
    {
        index = (index % list.Count + list.Count) % list.Count;
        return list[index];
    }

    private static T FindItem<T>(IEnumerable<T> source, Func<T, double> key, bool isMin)
    {
        T best = default;
        double bestKey = 0;
        bool isFirst = true;
        foreach (var item in source)
        {
            var value = key(item);
            if (isFirst || (isMin ? value < bestKey : value > bestKey))
            {
                best = item;
                bestKey = value;
                isFirst = false;
            }
        }
        return best;
    }
}
