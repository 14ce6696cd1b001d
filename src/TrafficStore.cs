using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace DalvaNo
{
    public class TrafficItem
    {
        public string Callsign;
        public double Lat, Lon, GroundSpeed, Heading, AltFt;
        public DateTime Seen;
    }

    /// <summary>Thread-safe cache of recently seen aircraft positions.</summary>
    public static class TrafficStore
    {
        /// <summary>
        /// Keyed by callsign, so each update replaces the previous position for that aircraft.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TrafficItem> _items
            = new ConcurrentDictionary<string, TrafficItem>();

        public static void Update(string cs, double lat, double lon, double gs, double heading, double altFt)
        {
            // Empty or null callsigns are ignored, since they cannot be keyed.
            if (string.IsNullOrEmpty(cs)) return;
            // The seen time is the local receive time in UTC, not a time sent by the source.
            _items[cs] = new TrafficItem
            {
                Callsign = cs, Lat = lat, Lon = lon,
                GroundSpeed = gs, Heading = heading, AltFt = altFt,
                Seen = DateTime.UtcNow
            };
        }

        public static List<TrafficItem> Snapshot()
        {
            // Entries not updated in the last 20 seconds are evicted here, so the cache is only
            // pruned on read.
            var cutoff = DateTime.UtcNow.AddSeconds(-20);
            // The stale list is copied before removal so entries are not removed while the
            // dictionary is being enumerated. Each is removed only while it still holds the stale
            // item, so a position updated in between is kept.
            foreach (var kv in _items.Where(kv => kv.Value.Seen < cutoff).ToList())
                ((ICollection<KeyValuePair<string, TrafficItem>>)_items).Remove(kv);
            return _items.Values.ToList();
        }
    }
}
