/*
 * Declares an offline event cache: events go in singly or as a list, come back together as a list,
 * and the cache can be cleared.
 */
using System.Collections.Generic;

namespace Evritra.QualityStats.Services.EventOfflineCache
{
    internal interface IEventCacheProvider
    {
        bool CacheHasData { get; }
        void UpdateIndexFile(int index);
        bool AddEventToCache(Dictionary<string, string> eventData);
        bool AddEventsToCache(List<Dictionary<string, string>> eventList);
        List<Dictionary<string, string>> ReadEventsFromCache();
        void ClearCache();
    }
}
