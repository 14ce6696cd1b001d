/*
 * Builds the plugin's main form: a settings bar bound to Session.Settings, a tree of added
 * airports with runway and THL check nodes, a map control and a hidden update banner. The form
 * reads all of its state from Session and refreshes whenever Session.Changed fires, marshalling
 * that work onto the GUI thread. User actions such as checking a node, selecting one, pressing
 * Delete, clicking a bar or adding an ICAO call into Session rather than editing the view, and the
 * next change event brings the view in line. The _syncing flag separates programmatic check
 * changes from user clicks, so rebuilding, syncing or reverting the tree never sends claims back
 * to Session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using vatsys;

namespace DalvaNo
{
    public class DalvaNoWindow : BaseForm
    {
        private readonly AirportMapControl _map;
        private readonly TreeView _tree;
        private readonly TextBox _icaoBox;
        private readonly TextBox _tokenBox;
        private readonly Label _status;
        private readonly CheckBox _auto;
        private readonly NumericUpDown _autoDelay;
        private readonly CheckBox _thlSound;
        private readonly CheckBox _showXpg;
        private readonly NumericUpDown _thlHorizon;
        private readonly Label _update;
        private bool _syncing;      // programmatic check changes → ignored
        private string _shown;      // airport currently drawn

        /// <summary>
        /// Tag for the THL child under each runway node. Runway nodes carry the runway name and
        /// airport nodes the ICAO, which is how the handlers tell the three levels apart.
        /// </summary>
        private const string THL_TAG = "#THL";

        public DalvaNoWindow()
        {
            Session.Init();
            Text = "DalvaNo";
            ClientSize = new Size(940, 600);

            // top bar
            var top = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Color.FromArgb(16, 21, 32) };
            var tokenLbl = new Label { Text = "Token", AutoSize = true, ForeColor = Color.Gainsboro, Left = 8, Top = 14 };
            _tokenBox = new TextBox { Left = 50, Top = 11, Width = 170, UseSystemPasswordChar = true, Text = Session.Settings.Token };
            var saveBtn = new Button { Text = "Save", Left = 226, Top = 9, Width = 48 };
            _auto = new CheckBox { Text = "Auto", AutoSize = true, ForeColor = Color.Gainsboro, Left = 290, Top = 13, Checked = Session.Settings.Auto };
            // The saved delay is clamped into the control's 10–60 range before it is assigned,
            // because NumericUpDown throws on an out-of-range Value; for example, a saved 5 shows
            // as 10.
            _autoDelay = new NumericUpDown { Left = 352, Top = 11, Width = 54, Minimum = 10, Maximum = 60, Value = Math.Min(60, Math.Max(10, Session.Settings.AutoDelay)) };
            var sLbl = new Label { Text = "s", AutoSize = true, ForeColor = Color.Gainsboro, Left = 410, Top = 14 };
            _status = new Label { Text = "", AutoSize = true, ForeColor = Color.Gray, Left = 444, Top = 14, MaximumSize = new Size(480, 0) };
            _thlSound = new CheckBox { Text = "THL sound", AutoSize = true, ForeColor = Color.Gainsboro, Left = 8, Top = 46, Checked = Session.Settings.ThlSound };
            _showXpg = new CheckBox { Text = "XPG status", AutoSize = true, ForeColor = Color.Gainsboro, Left = 110, Top = 46, Checked = Session.Settings.ShowXpgStatus };
            var thLbl = new Label { Text = "THL horizon", AutoSize = true, ForeColor = Color.Gainsboro, Left = 263, Top = 47 };
            // Same clamping as the delay box, into 3–30: a saved 0 shows as 3.
            _thlHorizon = new NumericUpDown { Left = 463, Top = 44, Width = 46, Minimum = 3, Maximum = 30, Value = Math.Min(30, Math.Max(3, Session.Settings.ThlHorizon)) };
            var wLbl = new Label { Text = "s", AutoSize = true, ForeColor = Color.Gainsboro, Left = 513, Top = 47 };
            top.Controls.AddRange(new Control[] { tokenLbl, _tokenBox, saveBtn, _auto, _autoDelay, sLbl, _status, _thlSound, _showXpg, thLbl, _thlHorizon, wLbl });

            // left: airport add + runway tree
            var left = new Panel { Dock = DockStyle.Left, Width = 180, BackColor = Color.FromArgb(13, 17, 26) };
            var addRow = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.FromArgb(13, 17, 26) };
            _icaoBox = new TextBox { Left = 8, Top = 7, Width = 86, CharacterCasing = CharacterCasing.Upper };
            var addBtn = new Button { Text = "Add", Left = 98, Top = 5, Width = 72 };
            addRow.Controls.AddRange(new Control[] { _icaoBox, addBtn });
            _tree = new TreeView { Dock = DockStyle.Fill, CheckBoxes = true, BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(13, 17, 26), ForeColor = Color.Gainsboro, HideSelection = false };
            _tree.AfterCheck += Tree_AfterCheck;
            _tree.AfterSelect += Tree_AfterSelect;
            _tree.KeyDown += Tree_KeyDown;
            // The tree is added before addRow so that addRow docks at the top and the tree fills
            // the rest of the panel.
            left.Controls.Add(_tree);
            left.Controls.Add(addRow);

            // map
            _map = new AirportMapControl { Dock = DockStyle.Fill };
            _map.BarClicked += OnBarClicked;

            // update banner row — hidden until the session reports a newer
            // release. Clicking it opens the dashboard.
            _update = new Label { Dock = DockStyle.Top, Height = 24, Visible = false, AutoSize = false,
                Cursor = Cursors.Hand, BackColor = Color.FromArgb(58, 44, 16), ForeColor = Color.FromArgb(236, 166, 60),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(Font.FontFamily, 8.5f, FontStyle.Bold) };
            // A failure to launch the browser is swallowed.
            _update.Click += (s, e) => { try { Process.Start("https://dalvano.example/dashboard"); } catch { } };

            // Docked controls take their places in reverse order of addition: _update, added last,
            // takes the top edge, then the settings bar, then the left panel, and the map fills
            // what remains.
            Controls.Add(_map);
            Controls.Add(left);
            Controls.Add(top);
            Controls.Add(_update);

            addBtn.Click += async (s, e) => await AddAirport();
            _icaoBox.KeyDown += async (s, e) =>
            {
                // SuppressKeyPress keeps the Enter keystroke from reaching the text box.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await AddAirport(); }
            };
            saveBtn.Click += (s, e) => { Session.SetToken(_tokenBox.Text); SetStatus("token saved"); };
            // Each setting is written to Session.Settings and saved at once; the XPG toggle also
            // repaints the map because it changes what is drawn.
            _auto.CheckedChanged += (s, e) => { Session.Settings.Auto = _auto.Checked; Session.Settings.Save(); };
            _autoDelay.ValueChanged += (s, e) => { Session.Settings.AutoDelay = (int)_autoDelay.Value; Session.Settings.Save(); };
            _thlSound.CheckedChanged += (s, e) => { Session.Settings.ThlSound = _thlSound.Checked; Session.Settings.Save(); };
            _showXpg.CheckedChanged += (s, e) => { Session.Settings.ShowXpgStatus = _showXpg.Checked; Session.Settings.Save(); _map.Invalidate(); };
            _thlHorizon.ValueChanged += (s, e) => { Session.Settings.ThlHorizon = (int)_thlHorizon.Value; Session.Settings.Save(); };

            // The tree and map are filled from the current Session state before the form
            // subscribes to Session.Changed.
            RebuildTree();
            ShowAirport(Session.Selected);
            Session.Changed += OnSessionChanged;
        }

        private void OnGui(Action a)
        {
            // Session changes may arrive from worker threads — marshal onto
            // the GUI thread.
            MMI.InvokeOnGUI(new MethodInvoker(() =>
            {
                // A queued change can run after the form has closed, so it is dropped here; any
                // exception thrown by the refresh is swallowed.
                if (IsDisposed || Disposing) return;
                try { a(); } catch { }
            }));
        }

        private void SetStatus(string s) => OnGui(() => _status.Text = s);

        private void OnSessionChanged() => OnGui(RefreshView);

        private void RefreshView()
        {
            // airports added/removed elsewhere → rebuild the tree
            var icaos = Session.Airports.Keys.OrderBy(x => x).ToList();
            // The sorted ICAO lists from Session and from the root-node tags decide the path: a
            // full rebuild when the set of airports differs, otherwise only the checkboxes are
            // updated, so the tree is not cleared on every change.
            var shownIcaos = _tree.Nodes.Cast<TreeNode>().Select(n => (string)n.Tag).OrderBy(x => x).ToList();
            if (!icaos.SequenceEqual(shownIcaos)) RebuildTree();
            else SyncTreeChecks();

            // ShowAirport, and with it ResetView, runs only when the selection differs from what
            // is drawn; for the same airport only the status is pushed to the map.
            if (Session.Selected != _shown)
                ShowAirport(Session.Selected);
            else if (Session.Selected != null && Session.Airports.TryGetValue(Session.Selected, out var st))
                _map.SetStatus(st.Status);
            // THL drawings are filtered to the selected airport on every refresh.
            _map.SetThl(Session.ThlDraw.Where(d => d.Icao == Session.Selected).ToList());
            // The banner text is set and shown once; later refreshes leave it alone, and nothing
            // in this form hides it again.
            if (Session.UpdateAvailable && !_update.Visible)
            {
                _update.Text = "Update available: v" + Session.LatestVersion +
                    " — click to open your dashboard and download it";
                _update.Visible = true;
            }
        }

        private void RebuildTree()
        {
            // _syncing stays raised until the rebuild finishes, so any AfterCheck raised while
            // nodes are built is ignored by Tree_AfterCheck.
            _syncing = true;
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            foreach (var icao in Session.Airports.Keys.OrderBy(x => x))
            {
                var st = Session.Airports[icao];
                var an = new TreeNode(icao) { Tag = icao };
                foreach (var rwy in Session.RunwaysOf(st.Geom))
                {
                    // The APRON entry gets its own label and no THL child node.
                    bool apron = rwy == "APRON";
                    var rn = new TreeNode(apron ? "APRON (shared)" : rwy)
                    { Tag = rwy, Checked = st.MyRunways.Contains(rwy) };
                    if (!apron)
                        rn.Nodes.Add(new TreeNode("THL") { Tag = THL_TAG, Checked = st.MyThl.Contains(rwy) });
                    an.Nodes.Add(rn);
                    rn.Expand();
                }
                _tree.Nodes.Add(an);
                an.Expand();
            }
            _tree.EndUpdate();
            _syncing = false;
        }

        private void SyncTreeChecks()
        {
            _syncing = true;
            foreach (TreeNode an in _tree.Nodes)
            {
                if (!(an.Tag is string icao) || !Session.Airports.TryGetValue(icao, out var st)) continue;
                foreach (TreeNode rn in an.Nodes)
                {
                    string rwy = (string)rn.Tag;
                    // Pending keys have the form ICAO|runway for runway claims and ICAO|thl|runway
                    // for THL claims (e.g. ABCD|09 and ABCD|thl|09). A node with a pending key
                    // keeps its current check instead of being overwritten from MyRunways or
                    // MyThl.
                    if (!Session.Pending.Contains(icao + "|" + rwy)) rn.Checked = st.MyRunways.Contains(rwy);
                    foreach (TreeNode tn in rn.Nodes)
                        if ((string)tn.Tag == THL_TAG && !Session.Pending.Contains(icao + "|thl|" + rwy))
                            tn.Checked = st.MyThl.Contains(rwy);
                }
            }
            _syncing = false;
        }

        private void ShowAirport(string icao)
        {
            // _shown is recorded even when the airport is not found, so RefreshView does not retry
            // the switch on every change.
            _shown = icao;
            if (icao != null && Session.Airports.TryGetValue(icao, out var st))
            {
                _map.SetAirport(st.Geom);
                _map.SetStatus(st.Status);
                _map.SetThl(Session.ThlDraw.Where(d => d.Icao == icao).ToList());
                _map.ResetView();
                // For example, an airport with 12 holds and 2 runways shows "ABCD: 12 bars, 2
                // rwys".
                SetStatus($"{icao}: {st.Geom.Holds.Count} bars, {st.Geom.Runways.Count} rwys");
            }
            else _map.SetAirport(null);
        }

        private async System.Threading.Tasks.Task AddAirport()
        {
            var icao = _icaoBox.Text;
            try
            {
                var result = await Session.AddAirport(icao);
                // A null result means nothing was added; only the airport limit gets a message,
                // and otherwise the status line is cleared.
                if (result == null)
                {
                    SetStatus(Session.Airports.Count >= Session.MAX_AIRPORTS
                        ? "max " + Session.MAX_AIRPORTS + " airports" : "");
                    return;
                }
                // The text box is cleared only on success, so a rejected ICAO stays there to be
                // corrected.
                OnGui(() => _icaoBox.Clear());
            }
            catch (Exception ex) { SetStatus("add failed: " + ex.Message); }
        }

        // ---- input: vatSys tree/map semantics ----

        private void Revert(TreeNode n, bool to)
        {
            _syncing = true;
            n.Checked = to;
            _syncing = false;
        }

        /// <summary>
        /// Walks up to the root node, whose Tag is the ICAO; a THL node goes through its runway
        /// node to the airport node.
        /// </summary>
        private static string IcaoOf(TreeNode n)
        {
            while (n != null && n.Parent != null) n = n.Parent;
            return n?.Tag as string;
        }

        private void Tree_AfterCheck(object sender, TreeViewEventArgs e)
        {
            if (_syncing) return;
            var n = e.Node;
            // Airport nodes cannot be checked, so the box is cleared again at once.
            if (n.Parent == null) { Revert(n, false); return; }   // airport node
            bool on = n.Checked;
            // Checking requires a controller login through Session.TryController; unchecking is
            // passed through without that check.
            if (on && !Session.TryController(out _, out _))
            {
                SetStatus("connect to VATSIM first");
                Revert(n, false); return;
            }
            // A THL node sits under a runway node, so n.Parent.Tag is the runway; for a runway
            // node, n.Parent.Tag is the ICAO.
            if ((string)n.Tag == THL_TAG)
                Session.ClaimReleaseThl(IcaoOf(n), (string)n.Parent.Tag, on);
            else
                Session.ClaimRelease((string)n.Parent.Tag, (string)n.Tag, on);
        }

        private void Tree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            var icao = IcaoOf(e.Node);
            // Selecting any node, including a runway or THL child, selects its airport in Session;
            // the map is switched later by RefreshView when Session.Selected differs from _shown.
            if (icao != null && icao != Session.Selected) Session.Select(icao);
        }

        private async void Tree_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Delete) return;
            var n = _tree.SelectedNode;
            var icao = n == null ? null : IcaoOf(n);
            // Delete on any node within an airport's subtree removes the whole airport.
            if (icao != null) { e.Handled = true; await Session.RemoveAirport(icao); }
        }

        private async void OnBarClicked(object sender, AirportMapControl.BarClickEventArgs e)
        {
            var icao = Session.Selected;
            if (icao == null || !Session.Airports.TryGetValue(icao, out var st)) return;
            var bar = st.Geom.Holds.FirstOrDefault(x => x.Id == e.Id);
            // A known bar can be toggled only while at least one of its runways is claimed; a bar
            // id not found in the geometry goes straight to ToggleBar.
            if (bar != null && !bar.Runways.Any(r => st.MyRunways.Contains(r)))
            {
                // For example, a bar on 09 and 27 with neither claimed prompts "claim 09 first"; a
                // bar with no runways prompts "claim the runway first".
                SetStatus("claim " + (bar.Runways.Count > 0 ? bar.Runways[0] : "the runway") + " first");
                return;
            }
            await Session.ToggleBar(icao, e.Id, e.Permanent);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The handler is removed both on closing and in Dispose, so whichever path runs,
            // Session stops calling into this form.
            Session.Changed -= OnSessionChanged;
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Session.Changed -= OnSessionChanged;
            base.Dispose(disposing);
        }
    }
}
