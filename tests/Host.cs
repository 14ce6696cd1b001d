using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DalvaNoServer;
using vatsys;
using Xunit;

namespace DalvaNo.Tests
{
    /// <summary>The program as a user runs it: the server stand-in on a free loopback port,
    /// settings.json pointing at it (in a settings folder of the tests' own), and the vatSys
    /// stand-in's main window on a GUI thread that loads the plugin through MEF.</summary>
    public class Host : IDisposable
    {
        public const string Me = "XDVN_TWR", Token = "tok-me";
        public readonly StringWriter Log = new StringWriter();
        public readonly string Url, DataDir;
        public MainWindow Main;

        public Host()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            Url = "http://127.0.0.1:" + port;
            DataDir = AppDomain.CurrentDomain.BaseDirectory;
            // A second airport, for the jobs that need two.
            File.Copy(Path.Combine(DataDir, "airports", "XDVN.json"), Path.Combine(DataDir, "airports", "XTST.json"), true);
            new Server(port, "9.9.9", DataDir, TextWriter.Synchronized(Log)).Start();

            var home = Path.Combine(Path.GetTempPath(), "dalvano-tests-" + port);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            Directory.CreateDirectory(Path.Combine(home, "DalvaNo"));
            File.WriteAllText(SettingsFile, "{ \"Host\": \"" + Url + "\", \"Token\": \"" + Token + "\" }");

            // The host's GUI thread; when its main window closes, the host starts again on it.
            var gui = new Thread(() => { while (true) { Main = new MainWindow(Me, null); Main.Shown += (s, e) => _ready.Set(); Application.Run(Main); } }) { IsBackground = true };
            gui.SetApartmentState(ApartmentState.STA);
            gui.Start();
            Started();
        }

        private readonly AutoResetEvent _ready = new AutoResetEvent(false);

        /// <summary>Waits for the host's main window, then loads the plugin into it.</summary>
        public void Started()
        {
            Assert.True(_ready.WaitOne(10000));
            Gui(() => Main.LoadPlugins(DataDir));
        }

        public string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvaNo", "settings.json");

        /// <summary>Runs f on the GUI thread, as the host runs the plugin, and waits for it.</summary>
        public T Gui<T>(Func<Task<T>> f)
        {
            var task = (Task<T>)Main.Invoke(f);
            Assert.True(task.Wait(TimeSpan.FromSeconds(30)), "timed out");
            return task.Result;
        }
        public void Gui(Func<Task> f) => Gui(async () => { await f(); return 0; });
        public void Gui(Action a) => Gui(() => { a(); return Task.FromResult(0); });
        public T Gui<T>(Func<T> f) => Gui(() => Task.FromResult(f()));

        /// <summary>True once the condition holds on the GUI thread, false after the timeout.</summary>
        public bool Until(Func<bool> cond, int seconds = 10)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
                if (Gui(cond)) return true;
            return false;
        }

        /// <summary>Opens (or brings up) the plugin's window through the host's menu item.</summary>
        public DalvaNoWindow Window() => Gui(() =>
        {
            Main.WindowsMenu.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "DalvaNo").PerformClick();
            return Field<DalvaNoWindow>(Main.Plugins[0], "_window");
        });

        /// <summary>A clean start for each job: connected as a controller, polling, no airports.</summary>
        public void Reset()
        {
            Gui(async () =>
            {
                Network.Disconnect();
                Network.Connect(Me);
                foreach (var icao in Session.Airports.Keys.ToList()) await Session.RemoveAirport(icao);
            });
        }

        /// <summary>Another controller, on the same server.</summary>
        public Api Other()
        {
            var api = new Api(Url);
            api.SetToken("tok-other");
            return api;
        }

        /// <summary>XDVN's claims as the server holds them, read by another controller.</summary>
        public Dictionary<string, RunwayClaims> ServerClaims() => Task.Run(() => Other().GetClaimsAsync("XDVN")).Result;

        /// <summary>A radar track from the host, on the ground, standing still on a heading of 090.</summary>
        public void Radar(string callsign, double lat, double lon) => Gui(() => Main.Plugins[0].OnRadarTrackUpdate(new RDP.RadarTrack
        {
            ActualAircraft = new NetworkPilot { Callsign = callsign }, LatLong = new Coordinate { Latitude = lat, Longitude = lon },
            GroundSpeed = 0, Heading = 90, CorrectedAltitude = 20
        }));

        public static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        public static object Call(object o, string name, params object[] args) =>
            o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).Where(m => m.Name == name)
                .Single(m => m.GetParameters().Length == args.Length).Invoke(o, args);

        public void Dispose() { }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host> { }
}
