using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using vatsys;
using Xunit;
using static DalvaNo.Tests.Host;

namespace DalvaNo.Tests
{
    /// <summary>The jobs run from the plugin's window, against the server stand-in.</summary>
    [Collection("host")]
    public class WindowTests
    {
        private readonly Host _host;
        private readonly DalvaNoWindow _w;
        public WindowTests(Host host) { _host = host; _host.Reset(); _w = _host.Window(); }

        /// <summary>
        /// Task.Run starts f on a pool thread with no WinForms synchronization context. Blocking on
        /// the result then cannot stall continuations waiting for the calling thread.
        /// </summary>
        private static T Run<T>(Func<Task<T>> f) => Task.Run(f).Result;
        private static void Run(Func<Task> f) => Task.Run(f).Wait();
        private string Status => _host.Gui(() => Field<Label>(_w, "_status").Text);
        private TreeView Tree => Field<TreeView>(_w, "_tree");
        private AirportMapControl Map => Field<AirportMapControl>(_w, "_map");
        private TextBox IcaoBox => Field<TextBox>(_w, "_icaoBox");
        /// <summary>
        /// A runway with no claim gives an empty RunwayClaims instead of throwing on the missing
        /// key.
        /// </summary>
        private RunwayClaims Claims(string rwy) => _host.ServerClaims().TryGetValue(rwy, out var c) ? c : new RunwayClaims();
        private bool? Server(string id) =>
            Run(() => _host.Other().GetStatusAsync("XDVN")).TryGetValue(id, out var on) ? on : (bool?)null;

        private void Add(string icao) => _host.Gui(() =>
        {
            IcaoBox.Text = icao;
            // The ICAO box's parent must hold exactly one button, or Single throws.
            IcaoBox.Parent.Controls.OfType<Button>().Single().PerformClick();
        });

        private TreeNode Node(string icao, string rwy, bool thl = false) => _host.Gui(() =>
        {
            // Runway nodes are matched by Tag, and the THL node is taken as the first child. A
            // runway without a child node, such as the apron (0 children), throws here.
            var rn = Tree.Nodes.Cast<TreeNode>().Single(n => n.Text == icao).Nodes.Cast<TreeNode>().Single(n => (string)n.Tag == rwy);
            return thl ? rn.Nodes[0] : rn;
        });

        private void Click(double lat, double lon) => _host.Gui(() =>
        {
            var p = (PointF)Call(Map, "GeoToScreen", lat, lon);
            Call(Map, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, (int)p.X, (int)p.Y, 0));
        });

        [Fact]
        public void SavedTokenIsStoredAndSentAsBearer()
        {
            _host.Gui(() =>
            {
                // The padding checks that the token is trimmed before it is saved.
                Field<TextBox>(_w, "_tokenBox").Text = " tok-j3 ";
                Field<TextBox>(_w, "_tokenBox").Parent.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
            });
            Assert.True(_host.Until(() => Field<Label>(_w, "_status").Text == "token saved"));
            Assert.Equal("tok-j3", (string)JObject.Parse(File.ReadAllText(_host.SettingsFile))["Token"]);
            _host.Gui(async () => { await Session.AddAirport("XDVN"); await Session.ClaimRelease("XDVN", "09/27", true); });
            var api = new Api(_host.Url);
            api.SetToken("tok-j3");
            Assert.True(Run(() => api.GetClaimsAsync("XDVN"))["09/27"].Bar.Mine);
            Run(() => api.ReleaseAllAsync());
            // Later tests on the shared host expect the usual token.
            _host.Gui(() => Session.SetToken(Host.Token));
        }

        [Fact]
        public void SettingsAreSavedAsTheyChangeAndLoadedAtTheNextStart()
        {
            void Set(bool auto, int delay, bool sound, bool xpg, int horizon) => _host.Gui(() =>
            {
                Field<CheckBox>(_w, "_auto").Checked = auto;
                Field<NumericUpDown>(_w, "_autoDelay").Value = delay;
                Field<CheckBox>(_w, "_thlSound").Checked = sound;
                Field<CheckBox>(_w, "_showXpg").Checked = xpg;
                Field<NumericUpDown>(_w, "_thlHorizon").Value = horizon;
            });
            Set(true, 20, true, false, 7);
            var saved = Settings.Load();
            Assert.Equal(new object[] { true, 20, true, false, 7 },
                new object[] { saved.Auto, saved.AutoDelay, saved.ThlSound, saved.ShowXpgStatus, saved.ThlHorizon });
            // Puts the settings back so later tests do not start with Auto on or a 20 s delay.
            Set(false, 45, false, true, 12);
        }

        [Fact]
        public void AddingAnAirportListsItsRunwaysDrawsItAndClearsTheBox()
        {
            Add("xdvn");
            // XDVN has five holds (A1, A2, B1, B2, AP1) and two runways; the shared apron is not
            // counted as a runway.
            Assert.True(_host.Until(() => Tree.Nodes.Count == 1 && Field<Label>(_w, "_status").Text == "XDVN: 5 bars, 2 rwys"));
            var runways = _host.Gui(() => Tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text + ":" + n.Nodes.Count).ToArray());
            Assert.Equal(new[] { "09/27:1", "18/36:1", "APRON (shared):0" }, runways);
            Assert.Equal("", _host.Gui(() => IcaoBox.Text));
            Assert.Same(Session.Airports["XDVN"].Geom, _host.Gui(() => Field<Airport>(Map, "_ap")));
            // Enter adds too; an airport already listed is selected again.
            Add("XTST");
            Assert.True(_host.Until(() => Session.Selected == "XTST"));
            _host.Gui(() => { IcaoBox.Text = "XDVN"; Call(IcaoBox, "OnKeyDown", new KeyEventArgs(Keys.Return)); });
            Assert.True(_host.Until(() => Session.Selected == "XDVN" && Session.Airports.Count == 2));
        }

        [Fact]
        public void FailedAddsKeepTheTextAndSayWhy()
        {
            Add("ZZZZ");
            Assert.True(_host.Until(() => Field<Label>(_w, "_status").Text.StartsWith("add failed: 404")));
            Assert.Equal("ZZZZ", _host.Gui(() => IcaoBox.Text));
            // An empty box clears the status line instead of reporting a failure.
            Add("");
            Assert.True(_host.Until(() => Field<Label>(_w, "_status").Text == ""));
            Add("XDVN");
            Assert.True(_host.Until(() => Session.Airports.Count == 1));
            // XDVN plus XDV2 to XDV6 makes 6 airports, so XTST would be the seventh.
            _host.Gui(() => { for (int i = 2; i <= 6; i++) Session.Airports["XDV" + i] = new AirportState { Geom = new Airport() }; });
            Add("XTST");
            Assert.True(_host.Until(() => Field<Label>(_w, "_status").Text == "max 6 airports"));
            Assert.False(Session.Airports.ContainsKey("XTST"));
        }

        [Fact]
        public void SelectingAnotherAirportShowsIt()
        {
            _host.Gui(async () => { await Session.AddAirport("XDVN"); await Session.AddAirport("XTST"); });
            _host.Gui(() => Tree.SelectedNode = Tree.Nodes.Cast<TreeNode>().Single(n => n.Text == "XDVN"));
            Assert.True(_host.Until(() => Field<Airport>(Map, "_ap") == Session.Airports["XDVN"].Geom));
        }

        [Fact]
        public void DeleteRemovesTheAirportAndReleasesItsClaims()
        {
            _host.Gui(async () =>
            {
                await Session.AddAirport("XTST");
                await Session.AddAirport("XDVN");
                await Session.ClaimRelease("XDVN", "09/27", true);
                await Session.ClaimReleaseThl("XDVN", "09/27", true);
            });
            Assert.Equal(Host.Me, Claims("09/27").Thl.Callsign);
            _host.Gui(() => { Tree.SelectedNode = Node("XDVN", "09/27", thl: true); Call(Tree, "OnKeyDown", new KeyEventArgs(Keys.Delete)); });
            Assert.True(_host.Until(() => !Session.Airports.ContainsKey("XDVN")));
            Assert.Empty(_host.ServerClaims());
            Assert.True(_host.Until(() => Field<Airport>(Map, "_ap") == Session.Airports["XTST"].Geom));
        }

        [Fact]
        public void CheckingARunwayClaimsItWithCallsignAndFacilityAndUncheckingReleasesIt()
        {
            _host.Gui(() => Session.AddAirport("XDVN"));
            _host.Gui(() => Node("XDVN", "09/27").Checked = true);
            Assert.True(_host.Until(() => Claims("09/27").Bar.Callsign == Host.Me));
            // A plain substring match on the logged body: a different field order or spacing fails
            // it. Facility 4 comes from the _TWR suffix.
            Assert.Contains("\"runway\":\"09/27\",\"callsign\":\"XDVN_TWR\",\"facility\":4,\"kind\":\"bar\"", _host.Log.ToString());
            _host.Gui(() => Node("XDVN", "09/27").Checked = false);
            Assert.True(_host.Until(() => Claims("09/27").Bar.Callsign == null));
        }

        [Fact]
        public void FacilityComesFromTheCallsignSuffix()
        {
            var facilities = new[] { "YSSY_DEL", "YSSY_GND", "YSSY_TWR", "SY_APP", "SY_DEP", "ML_CTR", "ML_FSS", "YSSY_OBS", "" }
                .Select(Session.Facility);
            Assert.Equal(new[] { 2, 3, 4, 5, 5, 6, 6, 4, 0 }, facilities);
        }

        [Fact]
        public void AClaimThatIsRefusedOrNotConnectedIsUndone()
        {
            _host.Gui(() => Session.AddAirport("XDVN"));
            Run(() => _host.Other().ClaimAsync("XDVN", "18/36", "XDVN_APP", 5));
            _host.Gui(() => Node("XDVN", "18/36").Checked = true);
            Assert.True(_host.Until(() => _host.Log.ToString().Contains("\"runway\":\"18/36\",\"callsign\":\"XDVN_TWR\"") && !Node("XDVN", "18/36").Checked));
            Assert.Equal("XDVN_APP", Claims("18/36").Bar.Callsign);
            Run(() => _host.Other().ReleaseAllAsync());

            // The reconnect is in the same GUI call, so later steps and tests run connected. The
            // node must already be unticked by then.
            _host.Gui(() => { Network.Disconnect(); Node("XDVN", "09/27").Checked = true; Network.Connect(Host.Me); });
            Assert.False(Node("XDVN", "09/27").Checked);
            Assert.Equal("connect to VATSIM first", Status);
        }

        [Fact]
        public void CheckingTheThlNodeClaimsTheRunwaysThl()
        {
            _host.Gui(() => Session.AddAirport("XDVN"));
            _host.Gui(() => Node("XDVN", "09/27", thl: true).Checked = true);
            Assert.True(_host.Until(() => Claims("09/27").Thl.Callsign == Host.Me));
            Assert.Null(Claims("09/27").Bar.Callsign);
            _host.Gui(() => Node("XDVN", "09/27", thl: true).Checked = false);
            Assert.True(_host.Until(() => Claims("09/27").Thl.Callsign == null));
        }

        [Fact]
        public void ClickingABarSwitchesItOnlyOnAClaimedRunway()
        {
            _host.Gui(async () => { await Session.AddAirport("XDVN"); await Session.ClaimRelease("XDVN", "09/27", true); });
            // A bar with no state yet (null) counts as off.
            bool was = Server("A1") == true;
            // These coordinates fall on A1 of runway 09/27; the second click lands on B1, which
            // needs 18/36.
            Click(9.9992, 19.99);
            Assert.True(_host.Until(() => Server("A1") == !was));
            var a1 = Session.Airports["XDVN"].Geom.Holds.Single(h => h.Id == "A1");
            Assert.True(_host.Until(() => a1.On == !was));
            // Ctrl+click: permanent, starred.
            _host.Gui(() => Session.ToggleBar("XDVN", "A1", true));
            Assert.Equal(was, Server("A1"));
            Assert.Equal("*A1", _host.Gui(() => Call(Map, "BarText", a1)));

            bool? b1 = Server("B1");
            Click(10.008, 20.0008);
            Assert.True(_host.Until(() => Field<Label>(_w, "_status").Text == "claim 18/36 first"));
            Assert.Equal(b1, Server("B1"));
        }

        [Fact]
        public void AutoSwitchesABarBackOnAfterTheDelay()
        {
            Session.Settings.Auto = true;
            Session.Settings.AutoDelay = 10;
            try
            {
                _host.Gui(async () => { await Session.AddAirport("XDVN"); await Session.ClaimRelease("XDVN", "09/27", true); });
                // Brings A2 on first, whatever it started as, so the next toggle switches it off.
                if (Server("A2") != true) _host.Gui(() => Session.ToggleBar("XDVN", "A2", false));
                _host.Gui(() => Session.ToggleBar("XDVN", "A2", false));
                Assert.False(Server("A2"));
                // The wait of 25 exceeds the 10 s auto delay.
                Assert.True(_host.Until(() => Server("A2") == true, 25));
            }
            finally { Session.Settings.Auto = false; Session.Settings.AutoDelay = 45; }
        }

        [Fact]
        public void MapPansZoomsAndResetsWhenAnAirportIsShownAgain()
        {
            _host.Gui(() => Session.AddAirport("XDVN"));
            PointF Center() => (PointF)Call(Map, "GeoToScreen", 10.0, 20.0);
            var before = _host.Gui(Center);
            _host.Gui(() =>
            {
                Call(Map, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 100, 100, 0));
                Call(Map, "OnMouseMove", new MouseEventArgs(MouseButtons.Right, 0, 130, 90, 0));
                Call(Map, "OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, 130, 90, 0));
            });
            // A right drag of (+30, -10) pixels moves the airport by the same amount: the pan
            // follows the cursor one to one.
            Assert.Equal(new PointF(before.X + 30, before.Y - 10), _host.Gui(Center));
            float Wheel(int delta) => _host.Gui(() =>
            {
                // Forty notches in each direction reach the zoom limits of 40 and 0.2, whatever
                // the step per notch.
                for (int i = 0; i < 40; i++) Call(Map, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, delta));
                return Field<float>(Map, "_zoom");
            });
            Assert.Equal(40f, Wheel(120));
            Assert.Equal(0.2f, Wheel(-120));
            _host.Gui(() => Session.AddAirport("XTST"));
            // Showing another airport resets zoom to 1 and pan to none.
            Assert.True(_host.Until(() => Field<float>(Map, "_zoom") == 1f && Field<PointF>(Map, "_pan") == PointF.Empty));
        }

        [Fact]
        public void PollShowsAnotherControllersChangesAndSendsHeartbeats()
        {
            _host.Gui(() => Session.AddAirport("XDVN"));
            int beats = _host.Log.ToString().Split('\n').Count(l => l.StartsWith("POST /api/claims/heartbeat"));
            bool b1 = Server("B1") == true;
            // The change comes from another client, so only the poll can bring it to this session.
            Run(() => _host.Other().SetBarStateAsync("XDVN", "B1", !b1));
            var bar = Session.Airports["XDVN"].Geom.Holds.Single(h => h.Id == "B1");
            Assert.True(_host.Until(() => bar.On == !b1));
            Assert.True(_host.Until(() => _host.Log.ToString().Split('\n').Count(l => l.StartsWith("POST /api/claims/heartbeat")) > beats, 25));
        }

        [Fact]
        public void StatusIsReadWhenTheServerWrapsItInAStatusField()
        {
            // Port 0 lets the OS pick a free port; the TCP listener is stopped so HttpListener can
            // bind it.
            var tcp = new TcpListener(IPAddress.Loopback, 0); tcp.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/"; tcp.Stop();
            var wrapping = new HttpListener(); wrapping.Prefixes.Add(url); wrapping.Start();
            Task.Run(() =>
            {
                // Serves exactly one request and then stops.
                var c = wrapping.GetContext();
                // The statuses are wrapped in a "status" field, and B1 is an object with "on", so
                // the Api must unwrap both forms.
                var body = Encoding.UTF8.GetBytes("{ \"status\": { \"A1\": true, \"B1\": { \"on\": true }, \"B2\": false } }");
                c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close();
            });
            var status = Run(() => new Api(url).GetStatusAsync("XDVN"));
            wrapping.Stop();
            Assert.Equal(new Dictionary<string, bool> { ["A1"] = true, ["B1"] = true, ["B2"] = false }, status);
        }

        [Fact]
        public void ANewerServerVersionShowsTheUpdateBanner()
        {
            var banner = Field<Label>(_w, "_update");
            Assert.True(_host.Until(() => banner.Visible && banner.Text.StartsWith("Update available: v9.9.9")));
        }

        [Fact]
        public void ThlLightsForALinedUpAircraftWithTrafficAheadAndGoesOffWhenReleased()
        {
            _host.Gui(async () => { await Session.AddAirport("XDVN"); await Session.ClaimReleaseThl("XDVN", "09/27", true); });
            // Both aircraft are at the same latitude, with VOZ2 east of QFA1, so for 09 the
            // traffic is ahead.
            _host.Radar("QFA1", 10.0, 19.9903);
            _host.Radar("VOZ2", 10.0, 19.998);
            Assert.True(_host.Until(() => _host.Log.ToString().Contains("{\"id\":\"THL-09\",\"on\":true,\"len\":1500}")));
            Assert.Null(Server("THL-27"));
            Assert.True(_host.Until(() => Field<System.Collections.Generic.List<ThlDrawItem>>(Map, "_thl").Any(t => t.Name == "09" && t.On && t.HazardPos != null)));
            _host.Gui(() => Session.ClaimReleaseThl("XDVN", "09/27", false));
            Assert.True(_host.Until(() => Server("THL-09") == false));
        }

        [Fact]
        public void GetHoldsReadsTheAirportsStopBars()
        {
            var holds = Run(() => Session.Api.GetHoldsAsync("XDVN"));
            // Holds come back in the order of the airport file.
            Assert.Equal(new[] { "A1", "A2", "B1", "B2", "AP1" }, holds.Select(h => h.Id));
            Assert.Equal(new[] { "09/27" }, holds[0].Runways);
            Assert.Equal(new[] { 9.9992, 19.9898 }, holds[0].Nodes[0]);
        }
    }
}
