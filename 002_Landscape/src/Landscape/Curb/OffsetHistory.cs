/*
 * Keeps a per-railing-type history of horizontal and vertical curb offsets, keyed by the type's
 * Name, so earlier values can be offered again. Each upsert or read stamps the entry's LastUsed
 * with the current time, and CleanOldItems uses those stamps to drop the least recently used
 * entries. Only the private dictionary is serialized, through JsonProperty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json;

namespace Landscape.Curb
{
    public class OffsetHistory
    {
        [JsonProperty]
        private Dictionary<string, OffsetHistoryItem> cache = new Dictionary<string, OffsetHistoryItem>();

        /// <summary>
        /// With maxIem 10 and 13 entries, the entries are sorted by LastUsed oldest first and the 3
        /// oldest are removed; nothing happens when the count is within the limit or when the limit
        /// is below 2.
        /// </summary>
        public void CleanOldItems(int maxIem = 10)
        {
            if (cache.Count <= maxIem || maxIem < 2)
            {
                return;
            }

            var temp = cache.OrderBy(x => x.Value.LastUsed).Take(cache.Count - maxIem)
                .Select(x => x.Key).ToArray();
            
            foreach (var item in temp)
            {
                cache.Remove(item);
            }
        }

        public void UpsertHorizontalOffset(RailingType curbType, double value)
        {
            if (curbType == null)
            {
                return;
            }
            
            string key = curbType.Name;
            // A new entry sets only HorizontalOffset, so VerticalOffset stays unset until
            // UpsertVerticalOffset is called for the same type name.
            if (cache.Count == 0 || !cache.ContainsKey(key) )
            {
                cache.Add(key, new OffsetHistoryItem
                {
                    HorizontalOffset = value,
                    LastUsed = DateTime.Now
                });

                return;
            }
            
            var item = cache[key];
            item.HorizontalOffset = value;
            item.LastUsed = DateTime.Now;
        }

        public void UpsertVerticalOffset(RailingType curbType, double value)
        {
            if (curbType == null)
            {
                return;
            }
            
            string key = curbType.Name;
            // Mirrors the horizontal upsert: a new entry sets only VerticalOffset, and an existing
            // entry keeps its horizontal value.
            if (cache.Count == 0 || !cache.ContainsKey(key) )
            {
                cache.Add(key, new OffsetHistoryItem
                {
                    VerticalOffset = value,
                    LastUsed = DateTime.Now
                });

                return;
            }
            
            var item = cache[key];
            item.VerticalOffset = value;
            item.LastUsed = DateTime.Now;
        }

        public OffsetHistoryItem GetCacheItem(RailingType curbType)
        {
            if (curbType == null)
            {
                return null;
            }
            
            if (!cache.ContainsKey(curbType.Name))
            {
                return null;
            }

            var result = cache[curbType.Name];
            // Reading counts as use, so a looked-up entry moves to the back of the eviction order
            // in CleanOldItems.
            result.LastUsed = DateTime.Now;
            return result;
        }
    }
}
