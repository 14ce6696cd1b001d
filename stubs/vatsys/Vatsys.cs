// Stand-in for vatSys, the host program that loads the plugin: not the real vatSys. It holds only
// the members that the plugin calls, written from those callers.
using System;
using System.Windows.Forms;

namespace vatsys.Plugin
{
    public interface IPlugin
    {
        string Name { get; }
        void OnFDRUpdate(FDP2.FDR updated);
        void OnRadarTrackUpdate(RDP.RadarTrack updated);
    }
}

namespace vatsys
{
    public enum CustomToolStripMenuItemWindowType { Main }
    public enum CustomToolStripMenuItemCategory { Windows, Custom }

    public class CustomToolStripMenuItem
    {
        public CustomToolStripMenuItem(CustomToolStripMenuItemWindowType windowType, CustomToolStripMenuItemCategory category, ToolStripMenuItem item)
        {
            Category = category;
            Item = item;
        }
        public CustomToolStripMenuItemCategory Category { get; set; }
        public ToolStripMenuItem Item { get; }
    }

    public static class MMI
    {
        /// <summary>Runs d on the main window's GUI thread; inline when there is no main window (or no
        /// longer one, as the program exits).</summary>
        public static void InvokeOnGUI(Delegate d)
        {
            var main = MainWindow.Current;
            if (main == null || !main.IsHandleCreated || !main.InvokeRequired) d.DynamicInvoke();
            else main.BeginInvoke(d);
        }

        /// <summary>Puts the item under the main window's "Windows" menu.</summary>
        public static void AddCustomMenuItem(CustomToolStripMenuItem item)
        {
            MainWindow.Current?.WindowsMenu.DropDownItems.Add(item.Item);
        }
    }

    public class NetworkATC
    {
        public string Callsign { get; set; }
    }

    public static class Network
    {
        public static bool IsConnected { get; private set; }
        public static NetworkATC Me { get; private set; }
        public static event EventHandler Connected;
        public static event EventHandler Disconnected;

        // The host's part: its Network menu connects and disconnects.
        public static void Connect(string callsign)
        {
            Me = new NetworkATC { Callsign = callsign };
            IsConnected = true;
            Connected?.Invoke(null, EventArgs.Empty);
        }

        public static void Disconnect()
        {
            IsConnected = false;
            Me = null;
            Disconnected?.Invoke(null, EventArgs.Empty);
        }
    }

    public class BaseForm : Form { }

    public class FDP2
    {
        public class FDR { }
    }

    public class Coordinate
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class NetworkPilot
    {
        public string Callsign { get; set; }
    }

    public class RDP
    {
        public class RadarTrack
        {
            public Coordinate LatLong { get; set; }
            public NetworkPilot ActualAircraft { get; set; }
            public double GroundSpeed { get; set; }
            public double Heading { get; set; }
            public double CorrectedAltitude { get; set; }
        }
    }
}
