/*
 * Wraps any single value, null included, as a one-item lazily yielded sequence through an
 * extension method.
 */
using System.Collections.Generic;


namespace Landscape.Common
{
    static class EnumerableHelper
    {
        public static IEnumerable<T> ToEnumerable<T>(this T singleObj)
        {
            yield return singleObj;
        }
    }
}
