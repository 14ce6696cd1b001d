// Stand-in for the DalvaNo API server: not the real service. It serves, on 127.0.0.1, exactly the
// endpoints that the plugin's Api calls, with state in memory and airports from JSON files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace DalvaNoServer
{
    public class Server
    {
        private class Claim { public string Token, Callsign; public int Facility; }

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _version, _dir;
        private readonly TextWriter _log;
        // icao -> bar or light id -> on
        private readonly Dictionary<string, Dictionary<string, bool>> _status = new Dictionary<string, Dictionary<string, bool>>();
        // "ICAO|runway|kind" -> holder
        private readonly Dictionary<string, Claim> _claims = new Dictionary<string, Claim>();
        private readonly Dictionary<string, DateTime> _heartbeats = new Dictionary<string, DateTime>();

        /// <summary>dir holds airports/{ICAO}.json and dalvano-active.txt.</summary>
        public Server(int port, string version, string dir, TextWriter log)
        {
            _version = version; _dir = dir; _log = log;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() => { while (_listener.IsListening) { try { Handle(_listener.GetContext()); } catch { } } }) { IsBackground = true }.Start();
        }

        private void Handle(HttpListenerContext ctx)
        {
            string method = ctx.Request.HttpMethod, path = ctx.Request.Url.AbsolutePath, body;
            using (var r = new StreamReader(ctx.Request.InputStream)) body = r.ReadToEnd();
            _log.WriteLine(method + " " + path + " " + body);
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            string token = auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : "";
            int code = 200; JToken answer;
            lock (_claims)
            {
                if (method == "POST" && token == "") { code = 401; answer = new JObject { ["error"] = "no token" }; }
                else try { answer = Route(method, path.Split('/').Skip(2).ToArray(), body == "" ? new JObject() : JObject.Parse(body), token, ref code); }
                    catch (Exception ex) { code = 400; answer = new JObject { ["error"] = ex.Message }; }
            }
            var bytes = Encoding.UTF8.GetBytes(answer.ToString());
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        // seg: the path after "/api/", split on '/'.
        private JToken Route(string method, string[] seg, JObject b, string token, ref int code)
        {
            string what = seg.Length > 0 ? seg[0] : "", arg = seg.Length > 1 ? seg[1].ToUpperInvariant() : "";
            string airport = Path.Combine(_dir, "airports", arg + ".json");
            if (method == "GET" && (what == "airport" || what == "holds") && arg != "" && File.Exists(airport))
            {
                var ap = JObject.Parse(File.ReadAllText(airport));
                return what == "airport" ? ap : new JObject { ["holds"] = ap["holds"] };
            }
            if (what == "status" && arg != "")
            {
                if (!_status.TryGetValue(arg, out var states)) _status[arg] = states = new Dictionary<string, bool>();
                if (method == "POST") states[(string)b["id"]] = (bool)b["on"];
                return JObject.FromObject(states);
            }
            if (what == "claims" && method == "GET" && arg != "") return Claims(arg, token);
            if (what == "claims" && method == "POST")
            {
                string key = (string)b["icao"] + "|" + (string)b["runway"] + "|" + (string)b["kind"];
                if (arg == "")
                {
                    if (_claims.TryGetValue(key, out var held) && held.Token != token)
                    {
                        code = 409;
                        return new JObject { ["error"] = "held by " + held.Callsign };
                    }
                    _claims[key] = new Claim { Token = token, Callsign = (string)b["callsign"], Facility = (int)b["facility"] };
                }
                else if (arg == "RELEASE") { if (_claims.TryGetValue(key, out var held) && held.Token == token) _claims.Remove(key); }
                else if (arg == "RELEASEALL") foreach (var k in _claims.Where(kv => kv.Value.Token == token).Select(kv => kv.Key).ToList()) _claims.Remove(k);
                else if (arg == "HEARTBEAT") _heartbeats[token] = DateTime.UtcNow;
                else { code = 404; return new JObject(); }
                return new JObject { ["ok"] = true };
            }
            if (what == "dalvano-active" && method == "GET")
            {
                string file = Path.Combine(_dir, "dalvano-active.txt");
                var lines = File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l != "") : new string[0];
                return new JObject { ["callsigns"] = new JArray(lines) };
            }
            if (what == "version" && method == "GET") return new JObject { ["version"] = _version };
            code = 404;
            return new JObject { ["error"] = "not found" };
        }

        // For each runway with a claim: { callsign, mine, thl: { callsign, mine } }.
        private JObject Claims(string icao, string token)
        {
            var result = new JObject();
            foreach (var kv in _claims.Where(kv => kv.Key.StartsWith(icao + "|")))
            {
                var parts = kv.Key.Split('|');
                var rwy = result[parts[1]] as JObject ?? new JObject { ["callsign"] = null, ["mine"] = false };
                var info = new JObject { ["callsign"] = kv.Value.Callsign, ["mine"] = token != "" && kv.Value.Token == token };
                if (parts[2] == "thl") rwy["thl"] = info; else rwy.Merge(info);
                result[parts[1]] = rwy;
            }
            return result;
        }

        /// <summary>DalvaNoServer.exe PORT [VERSION] [DIR]; DIR defaults to this program's folder.</summary>
        public static void Main(string[] args)
        {
            var dir = args.Length > 2 ? args[2] : AppDomain.CurrentDomain.BaseDirectory;
            new Server(int.Parse(args[0]), args.Length > 1 ? args[1] : "1.0.0", dir, TextWriter.Synchronized(Console.Out)).Start();
            Console.WriteLine("DalvaNo API stand-in on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
