using System.Collections.Generic;

namespace DalvaNo
{
    /// <summary>Per-airport live state (geometry + synced statuses).</summary>
    public class AirportState
    {
        public Airport Geom;
        /// <summary>
        /// Keyed by bar id, true when the bar is on.
        /// </summary>
        public Dictionary<string, bool> Status = new Dictionary<string, bool>();
        public HashSet<string> MyRunways = new HashSet<string>();
        public HashSet<string> MyThl = new HashSet<string>();
    }

    /// <summary>One thl ready to draw.</summary>
    public class ThlDrawItem
    {
        public string Icao;
        public string Name;
        public bool On;
        public bool Predicted;
        /// <summary>
        /// Each endpoint is a [lat, lon] pair, matching the point layout used by the map data.
        /// </summary>
        public double[] LitA, LitB;      // endpoints of the lit section
        public double[] ArmedPos;
        public double[] HazardPos;
    }
}
