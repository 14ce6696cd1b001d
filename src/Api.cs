/*
 * Wraps the service's HTTP endpoints, turns their JSON replies into the plugin's model types, and
 * persists local settings as JSON. Every public call builds a fresh request through Req, which
 * adds the bearer token set by SetToken and serialises any body. SendAsync then throws on a
 * non-success status and otherwise returns the raw text for the caller to parse. The parsers
 * accept several reply shapes and skip malformed entries rather than failing. Settings reads and
 * writes one JSON file and swallows every I/O or parse error, falling back to defaults on load.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvaNo
{
    /// <summary>
    /// Client for the DalvaNo API. Sends the Bearer token when one is set.
    /// </summary>
    public class Api
    {
        /// <summary>
        /// Shared by all Api instances, so the 8-second timeout and default headers set in the
        /// static constructor apply to every request; only the token differs per instance.
        /// </summary>
        private static readonly HttpClient http;
        private readonly string _host;
        /// <summary>
        /// Empty means no Authorization header is sent; SetToken maps null to empty so Req only has
        /// to test IsNullOrEmpty.
        /// </summary>
        private string token = "";

        static Api()
        {
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.Add("User-Agent", "RalvaDex/1.0");
        }

        public Api(string host)
        {
            // A null host falls back to the built-in default. Trailing slashes are trimmed because
            // every path begins with '/', so a host ending in '/' would otherwise give a double
            // slash.
            _host = (host ?? "https://api.dalvano.example").TrimEnd('/');
        }

        public void SetToken(string t) { token = t ?? ""; }

        private HttpRequestMessage Req(HttpMethod m, string path, object body = null)
        {
            // A new request message is built for each call because one can be sent only once.
            var r = new HttpRequestMessage(m, _host + path);
            if (!string.IsNullOrEmpty(token))
                r.Headers.Add("Authorization", "Bearer " + token);
            if (body != null)
                r.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return r;
        }

        private async Task<string> SendAsync(HttpRequestMessage r)
        {
            // The response is disposed once its body has been read. The body is read before the
            // status check so the exception can include what the server returned; for example, a
            // 404 becomes "404 Not Found: " followed by the body.
            using (var resp = await http.SendAsync(r))
            {
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    throw new Exception(((int)resp.StatusCode) + " " + resp.ReasonPhrase + ": " + body);
                return body;
            }
        }

        /// <summary>Stop-bar / holding-bar endpoints for an airport. The data is served
        /// either as a bare array or wrapped as { "holds": [...] }; both are accepted.</summary>
        public async Task<List<StopBar>> GetHoldsAsync(string icao)
        {
            var body = await SendAsync(Req(HttpMethod.Get, "/api/holds/" + icao));
            var tok = JToken.Parse(body);
            // A bare array is used as is; otherwise the "holds" field is tried, and any other
            // shape yields an empty list.
            var arr = tok as JArray ?? tok["holds"] as JArray;
            var list = new List<StopBar>();
            if (arr == null) return list;
            foreach (var h in arr)
            {
                // Name falls back to the id, then to empty. Unlike ParseBars, entries with an
                // empty id are still returned here.
                var sb = new StopBar
                {
                    Id = (string)(h["id"] ?? ""),
                    Name = (string)(h["name"] ?? h["id"] ?? "")
                };
                if (h["runways"] is JArray rwys) foreach (var r in rwys) sb.Runways.Add((string)r);
                if (h["nodes"] is JArray nodes)
                {
                    foreach (var n in nodes)
                    {
                        // Each node is either a [lat, lon] pair or an object with lat and lon
                        // fields; anything else is skipped, and elements past the second in a pair
                        // are ignored.
                        if (n is JArray pair && pair.Count >= 2)
                            sb.Nodes.Add(new[] { (double)pair[0], (double)pair[1] });
                        else if (n["lat"] != null && n["lon"] != null)
                            sb.Nodes.Add(new[] { (double)n["lat"], (double)n["lon"] });
                    }
                }
                list.Add(sb);
            }
            return list;
        }

        /// <summary>Current states as a map { id: state } where state is a bool or { on: bool },
        /// either bare or wrapped as { status }.</summary>
        public async Task<Dictionary<string, bool>> GetStatusAsync(string icao)
        {
            var body = await SendAsync(Req(HttpMethod.Get, "/api/status/" + icao));
            var tok = JToken.Parse(body);
            // The wrapper is an object too, so the "status" field is tried first.
            var node = tok["status"] as JObject ?? tok as JObject;
            var map = new Dictionary<string, bool>();
            if (node == null) return map;
            // A bare boolean is taken as is, and an object counts as on only when its "on" field
            // is true. For example, {"status":{"A":true,"B":{"on":false},"C":{}}} gives A true, B
            // false and C false.
            foreach (var kv in node)
                map[kv.Key] = kv.Value.Type == JTokenType.Boolean ? (bool)kv.Value : (kv.Value["on"] != null && (bool)kv.Value["on"]);
            return map;
        }

        /// <summary>Callsigns of everyone who identifies as DalvaNo.</summary>
        public async Task<HashSet<string>> GetActiveClientsAsync()
        {
            var body = await SendAsync(Req(HttpMethod.Get, "/api/dalvano-active"));
            // Case-insensitive, so callsigns that differ only in case collapse to one entry and
            // later lookups ignore case. Null or empty entries are dropped.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var arr = JToken.Parse(body)["callsigns"] as JArray;
            if (arr != null) foreach (var cs in arr) { var s=(string)cs; if (!string.IsNullOrEmpty(s)) set.Add(s); }
            return set;
        }


        /// <summary>
        /// Maps each runway key to its bar claim, read from the entry's own callsign and mine
        /// fields, and its thl claim, read from a nested "thl" object when present. Mine is false
        /// when the field is absent. A non-object entry still gets a RunwayClaims, left as
        /// constructed.
        /// </summary>
        public async Task<Dictionary<string, RunwayClaims>> GetClaimsAsync(string icao)
        {
            var body = await SendAsync(Req(HttpMethod.Get, "/api/claims/" + icao));
            var map = new Dictionary<string, RunwayClaims>();
            var root = JToken.Parse(body) as JObject;
            if (root == null) return map;
            foreach (var kv in root)
            {
                var v = kv.Value as JObject;
                var rc = new RunwayClaims();
                if (v != null)
                {
                    rc.Bar = new ClaimInfo { Callsign = (string)v["callsign"], Mine = v["mine"] != null && (bool)v["mine"] };
                    var thl = v["thl"] as JObject;
                    if (thl != null) rc.Thl = new ClaimInfo { Callsign = (string)thl["callsign"], Mine = thl["mine"] != null && (bool)thl["mine"] };
                }
                map[kv.Key] = rc;
            }
            return map;
        }

        /// <summary>Turn a bar on/off. When len is supplied it is sent along with the state.</summary>
        public Task SetBarStateAsync(string icao, string barId, bool on, int? len = null)
            => SendAsync(Req(HttpMethod.Post, "/api/status/" + icao,
                len == null ? (object)new { id = barId, on = on }
                            : new { id = barId, on = on, len = len.Value }));

        /// <summary>
        /// Kind defaults to "bar"; ReleaseAsync sends the same icao, runway and kind fields.
        /// </summary>
        public Task ClaimAsync(string icao, string runway, string callsign, int facility, string kind = "bar")
            => SendAsync(Req(HttpMethod.Post, "/api/claims", new { icao = icao, runway = runway, callsign = callsign, facility = facility, kind = kind }));

        public Task ReleaseAsync(string icao, string runway, string kind = "bar")
            => SendAsync(Req(HttpMethod.Post, "/api/claims/release", new { icao = icao, runway = runway, kind = kind }));

        /// <summary>Release every claim this controller holds.</summary>
        public Task ReleaseAllAsync() => SendAsync(Req(HttpMethod.Post, "/api/claims/releaseAll", new { }));

        /// <summary>Keeps this controller's claims alive on the server.</summary>
        public Task HeartbeatAsync() => SendAsync(Req(HttpMethod.Post, "/api/claims/heartbeat", new { }));

        /// <summary>The latest released plugin version.</summary>
        public async Task<string> GetVersionAsync()
        {
            var body = await SendAsync(Req(HttpMethod.Get, "/api/version?platform=vatsys"));
            // A missing version field yields an empty string, while a reply that is not a JSON
            // object throws from JObject.Parse.
            return (string)(JObject.Parse(body)["version"] ?? "");
        }

        /// <summary>
        /// Map data for one airport: runways, holds, pavement, the airport center, and the
        /// taxiway lines. Pavement/lines/taxiways are optional.
        /// </summary>
        public async Task<Airport> GetAirportAsync(string icao)
        {
            var body = await SendAsync(Req(HttpMethod.Get, "/api/airport/" + icao));
            var j = JObject.Parse(body);
            var ap = new Airport();
            // Center stays unset unless the field is an array holding at least two values.
            if (j["center"] is JArray c && c.Count >= 2) ap.Center = new[] { (double)c[0], (double)c[1] };
            foreach (var r in (j["runways"] as JArray) ?? new JArray())
            {
                var a = r["a"] as JArray; var b = r["b"] as JArray;
                // Runways lacking either endpoint, or with fewer than two coordinates in one, are
                // skipped. Width defaults to 30 when absent, and name defaults to empty.
                if (a != null && b != null && a.Count >= 2 && b.Count >= 2)
                    ap.Runways.Add(new Runway { A = new[] { (double)a[0], (double)a[1] }, B = new[] { (double)b[0], (double)b[1] },
                        Width = r["width"] != null ? (double)r["width"] : 30, Name = (string)(r["name"] ?? "") });
            }
            // Pavement / lines / taxiways are optional polylines: each is an array of [lat,lon] points.
            foreach (var p in (j["pavement"] as JArray) ?? new JArray()) ap.Pavement.Add(ParsePoly(p as JArray));
            // As with pavement, an entry that is not an array still adds an empty polyline,
            // because ParsePoly returns an empty list for null.
            foreach (var l in (j["lines"] as JArray) ?? new JArray()) ap.Lines.Add(ParsePoly(l as JArray));
            // Each taxiway's segs are flattened into Taxiways as separate polylines, so which
            // segments belonged to which taxiway is not kept.
            foreach (var t in (j["taxiways"] as JArray) ?? new JArray())
            {
                foreach (var s in (t["segs"] as JArray) ?? new JArray()) ap.Taxiways.Add(ParsePoly(s as JArray));
            }
            // Holds go through ParseBars, which drops bars without an id, so this list can be
            // shorter than what GetHoldsAsync returns for the same data.
            ap.Holds = ParseBars(j["holds"] as JArray);
            return ap;
        }

        private static List<double[]> ParsePoly(JArray pts)
        {
            var list = new List<double[]>();
            if (pts == null) return list;
            foreach (var p in pts)
            {
                var a = p as JArray;
                // Points with fewer than two values are skipped and extra values are ignored, so
                // [lat, lon, alt] keeps only lat and lon.
                if (a != null && a.Count >= 2) list.Add(new[] { (double)a[0], (double)a[1] });
            }
            return list;
        }

        private static List<StopBar> ParseBars(JArray arr)
        {
            var list = new List<StopBar>();
            if (arr == null) return list;
            foreach (var h in arr)
            {
                var sb = new StopBar { Id = (string)(h["id"] ?? ""), Name = (string)(h["name"] ?? h["id"] ?? "") };
                foreach (var r in (h["runways"] as JArray) ?? new JArray()) sb.Runways.Add((string)r);
                foreach (var n in (h["nodes"] as JArray) ?? new JArray())
                {
                    if (n is JArray pair && pair.Count >= 2) sb.Nodes.Add(new[] { (double)pair[0], (double)pair[1] });
                    else if (n["lat"] != null && n["lon"] != null) sb.Nodes.Add(new[] { (double)n["lat"], (double)n["lon"] });
                }
                if (!string.IsNullOrEmpty(sb.Id)) list.Add(sb);
            }
            return list;
        }
    }

    /// <summary>Persisted settings (~/AppData/Local/DalvaNo/settings.json).</summary>
    public class Settings
    {
        [JsonIgnore]
        private static string Dir { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvaNo"); } }
        [JsonIgnore]
        private static string FilePath { get { return System.IO.Path.Combine(Dir, "settings.json"); } }

        /// <summary>
        /// Newtonsoft fills a newly constructed instance, so properties missing from the file keep
        /// these initial values; Auto starts false.
        /// </summary>
        public bool Auto { get; set; }               // off by default
        public int AutoDelay { get; set; } = 45;
        public bool ThlSound { get; set; }
        public int ThlHorizon { get; set; } = 12;
        public string Token { get; set; } = "";
        public string Host { get; set; } = "https://api.dalvano.example";
        public bool ShowXpgStatus { get; set; } = true;

        public static Settings Load()
        {
            // A missing file, an unreadable file or bad JSON all yield defaults, as does a file
            // containing only null.
            try { if (System.IO.File.Exists(FilePath))
                return JsonConvert.DeserializeObject<Settings>(System.IO.File.ReadAllText(FilePath)) ?? new Settings(); }
            catch { }
            return new Settings();
        }
        public void Save()
        {
            // The folder is created first so the first save can succeed. Any write error is
            // swallowed and nothing is reported to the caller.
            try { System.IO.Directory.CreateDirectory(Dir); System.IO.File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented)); }
            catch { }
        }
    }
}
