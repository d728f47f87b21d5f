/*
 * Splits a list into consecutive chunks of chunkSize items, with the last chunk possibly shorter;
 * for example, 7 items in chunks of 3 give [0..2], [3..5] and [6].
 */
using System.Collections.Generic;
using System.Linq;

namespace ZENBERA.Revit.ShadowFinder
{
    public static class ListExtensions
    {
        public static List<List<T>> ChunkBy<T>(this IList<T> source, int chunkSize)
        {
            // Each item's key is its index divided by chunkSize, so a chunkSize of 0 throws
            // DivideByZeroException.
            return source
                .Select((x, i) => new { Index = i, Value = x })
                .GroupBy(x => x.Index / chunkSize)
                .Select(x => x.Select(v => v.Value).ToList())
                .ToList();
        }
    }
}
