/*
 * Runs as a vatSys plugin. The constructor initialises Session, adds a menu item that opens the
 * DalvaNo window, and subscribes to network connect and disconnect events and to host exit. Radar
 * track updates pass each aircraft's callsign, position, ground speed, heading and altitude to
 * TrafficStore, and any error is swallowed. A disconnect arms a one-shot timer; if the network is
 * still down when it fires, Session.Shutdown runs on the GUI thread, while a reconnect first
 * disarms the timer and resumes the session. Host exit runs shutdown at most once and waits up to
 * three seconds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.ComponentModel.Composition;
using vatsys;
using vatsys.Plugin;

namespace DalvaNo
{
    /// <summary>
    /// Exported through MEF as IPlugin so that the host can discover and construct the plugin.
    /// </summary>
    [Export(typeof(IPlugin))]
    public class DalvaNoPlugin : IPlugin
    {
        private CustomToolStripMenuItem _menu;
        private DalvaNoWindow _window;
        /// <summary>
        /// Starts at 0 and becomes 1 when the first host-exit handler runs; because it is static,
        /// every instance of the class shares it.
        /// </summary>
        private static int _shutdownDone;

        public string Name => "DalvaNo";
        public string DisplayName => "DalvaNo";

        public DalvaNoPlugin()
        {
            Session.Init();
            AddMenu();
            Network.Disconnected += OnVatsimDisconnected;
            Network.Connected += OnVatsimConnected;
            // Shut the session down when vatSys exits.
            Application.ApplicationExit += OnHostExit;
            AppDomain.CurrentDomain.ProcessExit += OnHostExit;
        }

        public void OnFDRUpdate(vatsys.FDP2.FDR updated) { }
        /// <summary>
        /// Created on the first disconnect and rearmed on later ones; setting it to
        /// Timeout.Infinite is how a reconnect cancels a pending release.
        /// </summary>
        private System.Threading.Timer _releaseDebounce;
        /// <summary>
        /// Example: a drop at 0 s followed by a reconnect at 3 s never reaches MaybeRelease, but a
        /// drop lasting past 5 s does.
        /// </summary>
        private const int ReconnectGraceMs = 5000;

        public void OnRadarTrackUpdate(vatsys.RDP.RadarTrack updated)
        {
            if (updated == null) return;
            try
            {
                var pos = updated.LatLong;
                var pilot = updated.ActualAircraft;
                // Tracks without a position, an actual aircraft or a callsign are skipped before
                // anything reaches TrafficStore.
                if (pos == null || pilot == null || string.IsNullOrEmpty(pilot.Callsign)) return;
                TrafficStore.Update(pilot.Callsign, pos.Latitude, pos.Longitude,
                    updated.GroundSpeed, updated.Heading, updated.CorrectedAltitude);
            }
            catch { /* radar feed must never be disturbed */ }
        }

        // Manual open from the vatSys menu.
        private void AddMenu()
        {
            _menu = new CustomToolStripMenuItem(
                CustomToolStripMenuItemWindowType.Main,
                CustomToolStripMenuItemCategory.Windows,
                new ToolStripMenuItem("DalvaNo"));
            _menu.Category = CustomToolStripMenuItemCategory.Custom;
            // The click is handed to the GUI thread before the window is created or shown.
            _menu.Item.Click += (s, e) => MMI.InvokeOnGUI(new MethodInvoker(ShowWindow));
            MMI.AddCustomMenuItem(_menu);
        }

        private void ShowWindow()
        {
            // An open window is reused; a closed, disposed one is replaced by a new instance.
            if (_window == null || _window.IsDisposed)
                _window = new DalvaNoWindow();
            _window.Show(Form.ActiveForm);
            _window.BringToFront();
        }

        // ---- a disconnect only shuts the session down if it lasts longer
        // than the grace period, so a brief network drop doesn't end it.
        private void OnVatsimDisconnected(object sender, EventArgs e)
        {
            try
            {
                // A due time of ReconnectGraceMs with an infinite period makes the timer fire once
                // per arming, and each new disconnect restarts the countdown.
                if (_releaseDebounce == null)
                    _releaseDebounce = new System.Threading.Timer(_ => MaybeRelease(), null, ReconnectGraceMs, Timeout.Infinite);
                else
                    _releaseDebounce.Change(ReconnectGraceMs, Timeout.Infinite);
            }
            catch { }
        }

        private void OnVatsimConnected(object sender, EventArgs e)
        {
            try
            {
                // Resume is called on every connect, whether or not a release was pending.
                if (_releaseDebounce != null) _releaseDebounce.Change(Timeout.Infinite, Timeout.Infinite);
                MMI.InvokeOnGUI(new MethodInvoker(() => { try { Session.Resume(); } catch { } }));
            }
            catch { }
        }

        private void MaybeRelease()
        {
            try
            {
                MMI.InvokeOnGUI(new MethodInvoker(async () =>
                {
                    // The connection is checked again when the timer fires, so a reconnect that
                    // raced the timer still keeps the session.
                    try { if (!Network.IsConnected) await Session.Shutdown(); } catch { }
                }));
            }
            catch { }
        }

        private void OnHostExit(object sender, EventArgs e)
        {
            // Run once — Application.ApplicationExit and ProcessExit can both fire.
            if (Interlocked.Exchange(ref _shutdownDone, 1) != 0) return;
            try
            {
                // Shutdown runs on a pool thread and exit blocks for at most three seconds; if
                // shutdown takes longer, exit goes on without it.
                Task.Run(async () => await Session.Shutdown())
                    .Wait(TimeSpan.FromSeconds(3));
            }
            catch { /* host is going away anyway */ }
        }
    }
}
