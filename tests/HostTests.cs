using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using vatsys;
using Xunit;

namespace DalvaNo.Tests
{
    /// <summary>The jobs that the vatSys host starts: J1, J2, J14, J17, J18.</summary>
    [Collection("host")]
    public class HostTests
    {
        private readonly Host _host;
        /// <summary>
        /// Tests in the "host" collection share one host and do not run in parallel, so each test
        /// starts from Reset() rather than from what the last test left.
        /// </summary>
        public HostTests(Host host) { _host = host; _host.Reset(); }

        [Fact]
        public void MefLoadsThePluginAndItsMenuItemReachesTheHostMenu()
        {
            var plugin = Assert.Single(_host.Main.Plugins);
            Assert.IsType<DalvaNoPlugin>(plugin);
            Assert.Equal("DalvaNo", plugin.Name);
            Assert.Contains(_host.Main.WindowsMenu.DropDownItems.Cast<ToolStripItem>(), i => i.Text == "DalvaNo");
        }

        [Fact]
        public void MenuItemOpensTheWindowAndASecondClickReusesIt()
        {
            var first = _host.Window();
            var second = _host.Window();
            Assert.Same(first, second);
            Assert.True(_host.Gui(() => first.Visible));
        }

        [Fact]
        public void RadarTracksShowOnTheMapWithARingOnDalvaNoClients()
        {
            var w = _host.Window();
            _host.Gui(() => Session.AddAirport("XDVN"));
            // JST3 is listed in the server's dalvano-active.txt; it stands still, so its dot is blue.
            _host.Radar("JST3", 9.9985, 19.995);
            Assert.Contains(TrafficStore.Snapshot(), t => t.Callsign == "JST3" && t.Lat == 9.9985);
            Assert.True(_host.Until(() => Session.ActiveCallsigns.Contains("JST3"), 20));
            var map = Host.Field<AirportMapControl>(w, "_map");
            Assert.True(_host.Gui(() => RingPixels(map)) > 0);
            _host.Gui(() => Host.Field<CheckBox>(w, "_showXpg").Checked = false);
            Assert.Equal(0, _host.Gui(() => RingPixels(map)));
            _host.Gui(() => Host.Field<CheckBox>(w, "_showXpg").Checked = true);
        }

        // Pixels in the ring's green.
        private static int RingPixels(AirportMapControl map)
        {
            using (var bmp = new Bitmap(map.Width, map.Height))
            {
                map.DrawToBitmap(bmp, new Rectangle(0, 0, map.Width, map.Height));
                int n = 0;
                for (int x = 0; x < bmp.Width; x++)
                    for (int y = 0; y < bmp.Height; y++)
                    {
                        var c = bmp.GetPixel(x, y);
                        // Counts every pixel in this green range, not only the ring. The check
                        // after hiding the ring needs nothing else on the map to fall in it.
                        if (c.G > 150 && c.R < 100 && c.B < 170) n++;
                    }
                return n;
            }
        }

        [Fact]
        public void ADisconnectLasting5sShutsDownButAReconnectWithinItDoesNot()
        {
            _host.Gui(async () => { await Session.AddAirport("XDVN"); await Session.ClaimRelease("XDVN", "09/27", true); });
            _host.Gui(() => Network.Disconnect());
            // Disconnected 2000 ms, then 4500 ms after the reconnect: 6.5 s past the disconnect in
            // all. That is beyond the 5 s limit, so a surviving claim shows the reconnect
            // cancelled the shutdown rather than it simply not having fired yet.
            Thread.Sleep(2000);
            _host.Gui(() => Network.Connect(Host.Me));
            Thread.Sleep(4500);
            Assert.True(_host.ServerClaims().ContainsKey("09/27"));

            _host.Gui(() => Network.Disconnect());
            // This time no reconnect follows, and the wait of 8 leaves room above the 5 s delay.
            Assert.True(_host.Until(() => Session.Airports["XDVN"].MyRunways.Count == 0, 8));
            Assert.True(_host.Until(() => _host.Log.ToString().Contains("POST /api/claims/releaseAll")));
            Assert.False(_host.ServerClaims().ContainsKey("09/27"));
        }

        [Fact]
        public void ClosingTheHostShutsTheSessionDownOnce()
        {
            _host.Gui(async () => { await Session.AddAirport("XDVN"); await Session.ClaimRelease("XDVN", "18/36", true); });
            int before = Count(_host.Log.ToString(), "POST /api/claims/releaseAll");
            // The main window closes twice (the host restarted in between): the session shuts down on the first.
            for (int i = 0; i < 2; i++)
            {
                _host.Gui(() => _host.Main.Close());
                _host.Started();
                Assert.False(_host.ServerClaims().ContainsKey("18/36"));
            }
            // Only the first close may post releaseAll; a second post would make this before + 2.
            Assert.Equal(before + 1, Count(_host.Log.ToString(), "POST /api/claims/releaseAll"));
        }

        /// <summary>
        /// Counts non-overlapping matches from the length lost when they are removed: "abab" with
        /// "ab" gives (4 - 0) / 2 = 2. `what` must not be empty.
        /// </summary>
        private static int Count(string s, string what) => (s.Length - s.Replace(what, "").Length) / what.Length;
    }
}
