/*
 * Keeps the session state for a set of airports and coordinates runway claims, stop-bar switching
 * and threshold-light (THL) output against the server API. Two timers hand work to
 * MMI.InvokeOnGUI. A 5 s poll checks the version once, re-arms stop bars whose auto delay has
 * expired, refreshes status and claims for each airport, and on some ticks sends a heartbeat or
 * fetches active clients. A 1 s THL tick rebuilds the claimed runway ends, feeds fresh traffic
 * into the monitor, pushes light changes and publishes draw items. Claim methods flip local sets
 * optimistically, mark a Pending key and then reconcile through RefreshAirport, raising Changed so
 * the UI can redraw. Shutdown stops both timers, switches off lights this session has on and
 * releases all claims, and Resume restarts the timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using vatsys;
using Timer = System.Threading.Timer;

namespace DalvaNo
{
    public static class Session
    {
        /// <summary>
        /// Static initializers run in textual order, so Settings is loaded before Api reads its
        /// Host.
        /// </summary>
        public static readonly Settings Settings = Settings.Load();
        public static readonly Api Api = new Api(Settings.Host);
        /// <summary>
        /// Keyed by the trimmed, upper-cased ICAO that AddAirport produces, which also caps the
        /// count at MAX_AIRPORTS.
        /// </summary>
        public static readonly Dictionary<string, AirportState> Airports = new Dictionary<string, AirportState>();
        public const int MAX_AIRPORTS = 6;
        /// <summary>
        /// Holds "ICAO|rwy" for stop-bar claims and "ICAO|thl|rwy" for THL claims while their
        /// request is in flight.
        /// </summary>
        public static readonly HashSet<string> Pending = new HashSet<string>();
        public const bool RequireVatsim = true;
        public static event Action Changed;
        /// <summary>
        /// Becomes null when the last airport is removed, because FirstOrDefault on empty keys
        /// returns null.
        /// </summary>
        public static string Selected;

        /// <summary>
        /// Maps "ICAO|barId" to the UTC deadline at which AutoReArm switches that bar back on.
        /// </summary>
        private static readonly Dictionary<string, DateTime> AutoReOn = new Dictionary<string, DateTime>();
        private static Timer _timer;
        private static Timer _thlTimer;
        private static volatile bool _shuttingDown;
        /// <summary>
        /// Tick and ThlTick are async void, so a timer firing during a slow await chain would start
        /// a second run; these flags make it return at once.
        /// </summary>
        private static bool _polling;
        /// <summary>
        /// Counts only polls that passed the guard; every 4th (about 20 s) may send a heartbeat and
        /// every 3rd (about 15 s) may fetch active clients.
        /// </summary>
        private static int _tick;
        private static bool _thlBusy;

        /// <summary>
        /// Safe to call again: existing timers are kept and only the token is re-applied.
        /// </summary>
        public static void Init()
        {
            Api.SetToken(Settings.Token);
            if (_timer == null)
            {
                // First poll after 5 s, then every 5 s.
                _timer = new Timer(_ => MMI.InvokeOnGUI((MethodInvoker)Tick), null, 5000, 5000);
            }
            if (_thlTimer == null)
            {
                // First THL tick after 1.5 s, then every second.
                _thlTimer = new Timer(_ => MMI.InvokeOnGUI((MethodInvoker)ThlTick), null, 1500, 1000);
            }
        }

        // Called when a session restarts: clear the shutdown flag and restart
        // both timers so polling and auto re-arm run again.
        public static void Resume()
        {
            // Cleared first so ticks resume; the null-conditional calls skip timers that Init
            // never created, and exceptions from Change are swallowed.
            _shuttingDown = false;
            try { _timer?.Change(5000, 5000); } catch { }
            try { _thlTimer?.Change(1500, 1000); } catch { }
        }

        public static void SetToken(string t)
        {
            // A null token is stored as an empty string; the trimmed value is saved and then
            // pushed to Api.
            Settings.Token = (t ?? "").Trim();
            Settings.Save();
            Api.SetToken(Settings.Token);
        }

        /// <summary>
        /// A throwing subscriber cannot break a claim or tick path, though delegates after it in
        /// the invocation list are not called.
        /// </summary>
        private static void RaiseChanged() { try { Changed?.Invoke(); } catch { } }

        /// <summary>
        /// Maps a callsign suffix to a facility number, case-insensitively: "ml_ctr" becomes
        /// "ML_CTR" and gives 6, "_DEP" gives 5, null or empty gives 0, and an unmatched suffix
        /// such as "_OBS" falls through to 4.
        /// </summary>
        public static int Facility(string cs)
        {
            if (string.IsNullOrEmpty(cs)) return 0;
            cs = cs.ToUpper();
            if (cs.EndsWith("_DEL")) return 2;
            if (cs.EndsWith("_GND")) return 3;
            if (cs.EndsWith("_TWR")) return 4;
            if (cs.EndsWith("_APP") || cs.EndsWith("_DEP")) return 5;
            if (cs.EndsWith("_CTR") || cs.EndsWith("_FSS")) return 6;
            return 4;
        }

        public static bool TryController(out string callsign, out int facility)
        {
            // Network.Me is read only while connected.
            NetworkATC me = Network.IsConnected ? Network.Me : null;
            if (!ReferenceEquals(me, null) && !string.IsNullOrEmpty(me.Callsign))
            {
                callsign = me.Callsign;
                facility = Facility(callsign);
                return true;
            }
            // Callers such as ClaimRelease ignore the return value, so when not connected they
            // send an empty callsign and facility 0.
            callsign = "";
            facility = 0;
            return false;
        }

        public static List<string> RunwaysOf(Airport a)
        {
            // Example: holds listing ["16","34"] and ["16",""] give ["16","34"]; empty names and
            // duplicates are dropped, and the order uses the default string comparer.
            return a.Holds.SelectMany(h => h.Runways).Where(r => !string.IsNullOrEmpty(r)).Distinct().OrderBy(r => r).ToList();
        }

        public static async Task<string> AddAirport(string raw)
        {
            // " ymml " becomes "YMML"; null input is treated as empty and returns null.
            string icao = (raw ?? "").Trim().ToUpper();
            if (string.IsNullOrEmpty(icao)) return null;
            // An airport that is already tracked is only selected, with no network call.
            if (Airports.ContainsKey(icao))
            {
                Selected = icao;
                RaiseChanged();
                return icao;
            }
            // Hitting the cap returns null, the same result as empty input.
            if (Airports.Count >= MAX_AIRPORTS) return null;
            // A failed geometry fetch is not caught, so the exception leaves AddAirport and
            // nothing is added; status and claims failures below are swallowed and keep
            // AirportState's initial values.
            var st = new AirportState { Geom = await Api.GetAirportAsync(icao) };
            try { st.Status = await Api.GetStatusAsync(icao); } catch { }
            try
            {
                var clm = await Api.GetClaimsAsync(icao);
                // Split both systems from the server's structured claims so a
                // controller who occupies both bar and THL sees both checked.
                st.MyRunways = new HashSet<string>(clm.Where(kv => kv.Value.Bar.Mine).Select(kv => kv.Key));
                st.MyThl = new HashSet<string>(clm.Where(kv => kv.Value.Thl.Mine).Select(kv => kv.Key));
            }
            catch { }
            // Stored only after every await has finished.
            Airports[icao] = st;
            Selected = icao;
            RaiseChanged();
            return icao;
        }

        public static async Task RemoveAirport(string icao)
        {
            AirportState st;
            if (!Airports.TryGetValue(icao, out st)) return;
            // Each set is copied because it can change while a release is awaited; failed releases
            // are ignored and the airport is removed anyway.
            foreach (string rwy in st.MyRunways.ToList()) { try { await Api.ReleaseAsync(icao, rwy, "bar"); } catch { } }
            foreach (string rwy in st.MyThl.ToList()) { try { await Api.ReleaseAsync(icao, rwy, "thl"); } catch { } }
            Airports.Remove(icao);
            // Selection moves to some remaining airport, or null when none is left.
            if (Selected == icao) Selected = Airports.Keys.FirstOrDefault();
            RaiseChanged();
        }

        public static void Select(string icao) { Selected = icao; RaiseChanged(); }

        public static async Task ClaimRelease(string icao, string rwy, bool claim)
        {
            AirportState st;
            if (!Airports.TryGetValue(icao, out st)) return;
            // The THL key adds "|thl|", so a runway's bar claim and THL claim never share a
            // Pending entry.
            string key = icao + "|" + rwy;
            // optimistic flip: the tick is shown immediately rather than
            // after the network round trip.
            if (claim) st.MyRunways.Add(rwy); else st.MyRunways.Remove(rwy);
            Pending.Add(key);
            RaiseChanged();
            try
            {
                if (claim)
                {
                    string callsign; int facility;
                    TryController(out callsign, out facility);
                    await Api.ClaimAsync(icao, rwy, callsign, facility, "bar");
                }
                else await Api.ReleaseAsync(icao, rwy, "bar");
            }
            catch
            {
                // Revert on a network failure so the checkbox reflects the
                // true server state.
                if (claim) st.MyRunways.Remove(rwy); else st.MyRunways.Add(rwy);
            }
            finally
            {
                Pending.Remove(key);
                // Runs whatever the outcome: if the claims fetch succeeds, MyRunways is replaced
                // by the server's view, overriding the optimistic or reverted local state.
                await RefreshAirport(icao);
            }
        }

        // THL monitor – independent of stop bars, separate claim/checkbox per
        // runway. No effect on stop-bar behaviour.
        public static async Task ClaimReleaseThl(string icao, string rwy, bool claim)
        {
            AirportState st;
            if (!Airports.TryGetValue(icao, out st)) return;
            // Mirrors ClaimRelease, but uses MyThl and the "thl" channel.
            string key = icao + "|thl|" + rwy;
            if (claim) st.MyThl.Add(rwy); else st.MyThl.Remove(rwy);
            Pending.Add(key);
            RaiseChanged();
            try
            {
                if (claim)
                {
                    string callsign; int facility;
                    TryController(out callsign, out facility);
                    await Api.ClaimAsync(icao, rwy, callsign, facility, "thl");
                }
                else await Api.ReleaseAsync(icao, rwy, "thl");
            }
            catch
            {
                // Revert on a network failure so the checkbox reflects the
                // true server state.
                if (claim) st.MyThl.Remove(rwy); else st.MyThl.Add(rwy);
            }
            finally
            {
                Pending.Remove(key);
                await RefreshAirport(icao);
            }
        }

        // Plugin unloading (user disables the plugin / app closing): the
        // output timer dies with it, so every bar this session still holds —
        // stop bars and THL lights — must be cleared here. Best effort.
        public static async Task Shutdown()
        {
            // Set first so ticks and AutoReArm already in flight stop at their next check.
            _shuttingDown = true;
            try { _timer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            try { _thlTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            // With MyThl empty, BuildThlRunways yields no runways, so a stray THL tick would only
            // switch lights off.
            foreach (var st in Airports.Values) { st.MyRunways.Clear(); st.MyThl.Clear(); }
            // Sweep everything this session turned on. We track only what WE
            // switched on, so clearing is scoped to our own state.
            try
            {
                // Keys are "ICAO|end": "YSSY|16R" sends bar "THL-16R" off at YSSY, and the entry
                // stays in _thlOn marked false.
                var mine = _thlOn.Where(x => x.Value).Select(x => x.Key).ToList();
                foreach (string key in mine)
                {
                    int i = key.IndexOf('|');
                    if (i < 0) continue;
                    try { await Api.SetBarStateAsync(key.Substring(0, i), "THL-" + key.Substring(i + 1), false); } catch { }
                    _thlOn[key] = false;
                }
            }
            catch { }
            // Release every runway this session owns so no lease outlives
            // the session.
            try { await Api.ReleaseAllAsync(); } catch { }
            _thlLen.Clear();
            AutoReOn.Clear();
            // Replaced rather than cleared, matching ThlTick, which also assigns a new list.
            ThlDraw = new List<ThlDrawItem>();
            RaiseChanged();
        }

        /// <summary>
        /// Returns false when the airport is unknown, the bar id is not in its geometry, or this
        /// session claims none of the bar's runways; otherwise returns true even if the request
        /// fails.
        /// </summary>
        public static async Task<bool> ToggleBar(string icao, string barId, bool permanent)
        {
            AirportState st;
            if (!Airports.TryGetValue(icao, out st)) return false;
            var bar = st.Geom.Holds.FirstOrDefault(x => x.Id == barId);
            if (bar == null) return false;
            if (!bar.Runways.Any(r => st.MyRunways.Contains(r))) return false;
            // The new state is the opposite of the server status; a bar missing from Status counts
            // as off, so the first toggle switches it on.
            bool active; bool on = !(st.Status.TryGetValue(barId, out active) && active);
            string key = icao + "|" + barId;
            // Set on the shared geometry object before the request, whatever its outcome.
            bar.Permanent = permanent;
            // A re-arm is scheduled only when a non-permanent bar is switched off with Auto
            // enabled. The delay is clamped to 10–60 s, so AutoDelay 5 gives 10 s and 90 gives 60
            // s; every other case cancels any pending re-arm.
            if (permanent) AutoReOn.Remove(key);
            else if (Settings.Auto && !on) AutoReOn[key] = DateTime.UtcNow.AddSeconds(Math.Max(10, Math.Min(60, Settings.AutoDelay)));
            else AutoReOn.Remove(key);
            try { await Api.SetBarStateAsync(icao, barId, on); } catch { }
            await RefreshAirport(icao);
            return true;
        }

        private static async Task RefreshAirport(string icao)
        {
            AirportState st;
            if (!Airports.TryGetValue(icao, out st)) return;
            // The two fetches fail independently, so a status error still lets claims refresh.
            try { st.Status = await Api.GetStatusAsync(icao); } catch { }
            try
            {
                var clm = await Api.GetClaimsAsync(icao);
                // The sets are replaced, not mutated, so loops over the old instances are
                // unaffected.
                st.MyRunways = new HashSet<string>(clm.Where(kv => kv.Value.Bar.Mine).Select(kv => kv.Key));
                st.MyThl = new HashSet<string>(clm.Where(kv => kv.Value.Thl.Mine).Select(kv => kv.Key));
            }
            catch { }
            RaiseChanged();
        }

        private static async Task AutoReArm()
        {
            // A concurrent Shutdown may clear AutoReOn under our foreach below;
            // re-check before each switch-on so we don't run after shutdown began.
            if (_shuttingDown) return;
            var now = DateTime.UtcNow;
            // Due keys are copied first because entries are removed inside the loop.
            foreach (string key in AutoReOn.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
            {
                if (_shuttingDown) return;
                // Removed before the eligibility check, so a bar that no longer qualifies is
                // dropped rather than retried.
                AutoReOn.Remove(key);
                int i = key.IndexOf('|');
                if (i < 0) continue;
                // Stored keys are "ICAO|barId"; the split uses the first '|' only. As in ToggleBar,
                // the bar is switched on only while this session still holds the airport and one
                // of the bar's runways.
                string icao = key.Substring(0, i), barId = key.Substring(i + 1);
                AirportState st;
                // Skipped when the airport was removed or this session no longer claims any runway
                // of the bar.
                if (!Airports.TryGetValue(icao, out st) || !st.Geom.Holds.Any(h => h.Id == barId && h.Runways.Any(r => st.MyRunways.Contains(r)))) continue;
                try { await Api.SetBarStateAsync(icao, barId, true); } catch { }
            }
        }

        public static readonly string Version = VersionString();
        public static string LatestVersion = "";
        public static bool UpdateAvailable;
        private static bool _verChecked;

        private static string VersionString()
        {
            var v = typeof(Session).Assembly.GetName().Version;
            return v == null ? "0.0.0" : v.Major + "." + v.Minor + "." + v.Build;
        }

        /// <summary>
        /// Compares numeric segments left to right, counting missing or non-numeric ones as 0:
        /// "1.10" is newer than "1.9", and "1.2" equals "1.2.0", which gives false.
        /// </summary>
        private static bool VerNewer(string a, string b)
        {
            string[] x = (a ?? "").Split('.'), y = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int xi = i < x.Length && int.TryParse(x[i], out int t) ? t : 0;
                int yi = i < y.Length && int.TryParse(y[i], out int u) ? u : 0;
                if (xi != yi) return xi > yi;
            }
            return false;
        }

        private static async Task CheckVersion()
        {
            if (_verChecked) return;
            try
            {
                string t = await Api.GetVersionAsync();
                // Set only after the fetch returns, so a throwing fetch is retried on the next
                // poll; an empty reply still counts as checked.
                _verChecked = true;
                if (!string.IsNullOrEmpty(t) && VerNewer(t, Version))
                {
                    LatestVersion = t;
                    UpdateAvailable = true;
                    RaiseChanged();
                }
            }
            catch { }
        }

        // Plugin-side active presence; refreshed on the poll tick when the
        // ShowXpgStatus setting is on.
        public static HashSet<string> ActiveCallsigns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static async void Tick()
        {
            if (_shuttingDown || _polling) return;
            _polling = true;
            try
            {
                await CheckVersion();
                await AutoReArm();
                // Keys are copied because RemoveAirport can change the dictionary during the
                // awaits.
                foreach (string icao in Airports.Keys.ToList()) await RefreshAirport(icao);
                bool online = Network.IsConnected;
                // A heartbeat goes out only while airports are tracked, the network is connected
                // and a token is set.
                if (++_tick % 4 == 0 && Airports.Count > 0 && online && !string.IsNullOrEmpty(Settings.Token))
                {
                    try { await Api.HeartbeatAsync(); } catch { }
                }
                // ActiveCallsigns is replaced as a whole when the fetch succeeds and kept on
                // failure.
                if (Settings.ShowXpgStatus && (_tick % 3) == 0)
                    try { ActiveCallsigns = await Api.GetActiveClientsAsync(); RaiseChanged(); } catch { }
            }
            finally { _polling = false; }
        }

        // ---------------- THL monitor ----------------
        // Lights are a continuous length the monitor computes, pushed to the
        // server's THL channel separately from stop bars.
        readonly static ThlMonitor _thl = new ThlMonitor();
        /// <summary>
        /// _thlOn records, per "ICAO|endName", whether this session last sent the light on; _thlLen
        /// records the last lit length in feet sent while on.
        /// </summary>
        static readonly Dictionary<string, bool> _thlOn = new Dictionary<string, bool>();
        static readonly Dictionary<string, int> _thlLen = new Dictionary<string, int>();
        public static List<ThlDrawItem> ThlDraw = new List<ThlDrawItem>();
        /// <summary>
        /// Monitor timestamps are seconds since this class initialized.
        /// </summary>
        static readonly DateTime _epoch = DateTime.UtcNow;

        /// <summary>
        /// Builds one directional entry per named runway end this session claims for THL. "16R/34L"
        /// gives a forward entry from A to B named "16R" and a reverse one from B to A named "34L";
        /// a name without a slash gives only the forward entry. Ends named "?" and runways whose
        /// computed len is under 500 are skipped.
        /// </summary>
        static void BuildThlRunways()
        {
            var rw = new List<ThlRunway>();
            foreach (var kv in Airports)
            {
                string icao = kv.Key;
                var st = kv.Value;
                if (st.Geom == null) continue;
                foreach (var r in st.Geom.Runways)
                {
                    if (string.IsNullOrEmpty(r.Name)) continue;
                    // runway-end level claim, independent of stop bars
                    if (!st.MyThl.Contains(r.Name)) continue;
                    if (r.A == null || r.B == null) continue;
                    int slash = r.Name.IndexOf('/');
                    string left = slash < 0 ? r.Name.Trim() : r.Name.Substring(0, slash).Trim();
                    string right = slash < 0 ? "" : r.Name.Substring(slash + 1).Trim();
                    var t = new ThlRunway { icao = icao };
                    t.Setup(r.A[0], r.A[1], r.B[0], r.B[1], r.Width, string.IsNullOrEmpty(left) ? r.Name : left);
                    // forward (this end's name) — lights come out this end
                    if (t.len >= 500 && !string.IsNullOrEmpty(left) && left != "?") rw.Add(t);
                    // reverse (other end's name) — lights come out the far end
                    if (t.len >= 500 && !string.IsNullOrEmpty(right) && right != "?")
                    {
                        var r2 = new ThlRunway { icao = icao };
                        r2.Setup(r.B[0], r.B[1], r.A[0], r.A[1], r.Width, right);
                        rw.Add(r2);
                    }
                }
            }
            // Rebuilt every tick, so a claim change in MyThl takes effect on the next tick.
            _thl.runways = rw;
        }

        private static async void ThlTick()
        {
            if (_shuttingDown || _thlBusy) return;
            _thlBusy = true;
            try
            {
                // Apply live from the stored setting each tick (clamped), so a
                // horizon change takes effect immediately.
                _thl.P.HORIZON = Math.Max(3, Math.Min(30, Settings.ThlHorizon));
                BuildThlRunways();
                // With no claimed ends, every light still marked on is switched off, and the draw
                // list is emptied only if it had items.
                if (_thl.runways.Count == 0)
                {
                    // Nothing claimed: switch off every light this session
                    // still has on.
                    foreach (string key in _thlOn.Where(x => x.Value).Select(x => x.Key).ToList())
                    {
                        int i = key.IndexOf('|');
                        if (i < 0) continue;
                        try { await Api.SetBarStateAsync(key.Substring(0, i), "THL-" + key.Substring(i + 1), false); } catch { }
                        _thlOn[key] = false;
                    }
                    if (ThlDraw.Count > 0) { ThlDraw = new List<ThlDrawItem>(); RaiseChanged(); }
                    return;
                }
                double now = (DateTime.UtcNow - _epoch).TotalSeconds;
                _thl.BeginTick();
                foreach (var t in TrafficStore.Snapshot())
                {
                    // Targets whose Seen time is older than P.STALE seconds are not fed.
                    if ((DateTime.UtcNow - t.Seen).TotalSeconds > _thl.P.STALE) continue;
                    _thl.Feed(t.Callsign, new ThlObs { lat = t.Lat, lon = t.Lon, altFt = t.AltFt, gsKt = t.GroundSpeed, hdgTrue = t.Heading, t = now });
                }
                _thl.EndTick(now);
                var draw = new List<ThlDrawItem>(_thl.runways.Count);
                foreach (var r in _thl.runways)
                {
                    // Returning here skips publishing ThlDraw; the finally block still clears
                    // _thlBusy.
                    if (_shuttingDown) return;
                    var res = _thl.Evaluate(r, now);
                    string key = r.icao + "|" + r.name;
                    bool was = _thlOn.TryGetValue(key, out bool lit) && lit;
                    int prevLen = _thlLen.TryGetValue(key, out int pl) ? pl : 0;
                    // Lit length in feet: the full THL length, or up to the
                    // predicted hazard point when a conflict is predicted.
                    int litFt = (int)Math.Round(_thl.P.THL_LEN * 3.28084);
                    if (res.hazardT > 0) litFt = (int)Math.Round(
                        Math.Max(0, Math.Min(res.hazardT - _thl.P.THL_START, _thl.P.THL_LEN)) * 3.28084);
                    // A request is sent only on an on/off change, or while on when the length
                    // moves by more than 8 ft, to avoid a request every second; a length is sent
                    // only with "on".
                    if (res.on != was || (res.on && Math.Abs(litFt - prevLen) > 8))
                    {
                        try { await Api.SetBarStateAsync(r.icao, "THL-" + r.name, res.on, res.on ? (int?)litFt : null); } catch { }
                        // Sound only on an off-to-on edge caused by a
                        // predicted conflict.
                        if (res.on && !was && res.predicted && Settings.ThlSound) ThlSound.Play();
                    }
                    // Recorded even if the send failed, so the same state is not resent until the
                    // result changes.
                    _thlOn[key] = res.on;
                    if (res.on) _thlLen[key] = litFt;
                    // The same metres value as litFt before conversion; the drawn segment runs
                    // along the centreline (offset 0) from THL_START to THL_START plus this
                    // length.
                    double t = res.hazardT > 0 ? Math.Max(0, Math.Min(res.hazardT - _thl.P.THL_START, _thl.P.THL_LEN)) : _thl.P.THL_LEN;
                    double ra, ro, ta, to;
                    r.LatLon(_thl.P.THL_START, 0, out ra, out ro);
                    r.LatLon(_thl.P.THL_START + t, 0, out ta, out to);
                    var item = new ThlDrawItem { Icao = r.icao, Name = r.name, On = res.on, Predicted = res.predicted,
                        LitA = new[] { ra, ro }, LitB = new[] { ta, to } };
                    ThlObs o;
                    // Marker positions are set only when the monitor still holds an observation
                    // for that callsign.
                    if (!string.IsNullOrEmpty(res.armed) && _thl.Obs(res.armed, out o)) item.ArmedPos = new[] { o.lat, o.lon };
                    if (!string.IsNullOrEmpty(res.hazard) && _thl.Obs(res.hazard, out o)) item.HazardPos = new[] { o.lat, o.lon };
                    draw.Add(item);
                }
                // Runways no longer claimed but still lit: switch them off.
                var live = new HashSet<string>(_thl.runways.Select(r => r.icao + "|" + r.name));
                // Ends that dropped out of this tick's runway list but are still marked on are
                // switched off here.
                foreach (string key in _thlOn.Where(x => x.Value && !live.Contains(x.Key)).Select(x => x.Key).ToList())
                {
                    int i = key.IndexOf('|');
                    if (i < 0) continue;
                    try { await Api.SetBarStateAsync(key.Substring(0, i), "THL-" + key.Substring(i + 1), false); } catch { }
                    _thlOn[key] = false;
                }
                ThlDraw = draw;
                RaiseChanged();
            }
            finally { _thlBusy = false; }
        }
    }
}
