/*
 * Draws an airport surface map in a WinForms control from lat/lon geometry, with stop-bar lights,
 * THL items and live traffic, and lets the user pan, zoom and click stop bars. SetAirport stores
 * the model and caches a bounding box and centre. GeoToScreen turns points into pixels through a
 * fit-to-control scale, a zoom factor and a pixel pan offset, and painting and hit-testing share
 * that state. OnPaint draws its layers in a fixed order, so later ones cover earlier ones. A left
 * click that hits a bar raises BarClicked, SetStatus writes On flags into the model's StopBar
 * objects, and a 1.5-second timer repaints so traffic from TrafficStore refreshes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace DalvaNo
{
    // One airport surface (WGS84). Paths and holds are lists of [lat,lon].
    public class Runway { public double[] A, B; public double Width; public string Name; }

    /// <summary>
    /// Every point here is a double[] read as [0] latitude and [1] longitude by all code in this
    /// control.
    /// </summary>
    public class Airport
    {
        /// <summary>
        /// Read only when the model has no geometry points at all, to place the collapsed bounds.
        /// </summary>
        public double[] Center;
        public List<Runway> Runways = new List<Runway>();
        /// <summary>
        /// Polygons with fewer than three points are not filled, but their points still widen the
        /// bounds.
        /// </summary>
        public List<List<double[]>> Pavement = new List<List<double[]>>();   // closed polygons
        public List<List<double[]>> Taxiways = new List<List<double[]>>();    // open centerlines
        public List<List<double[]>> Lines = new List<List<double[]>>();       // other linework
        /// <summary>
        /// SetStatus changes these StopBar objects in place, so the caller's Airport sees the new
        /// On values too.
        /// </summary>
        public List<StopBar> Holds = new List<StopBar>();
    }

    // Claim annotation: who owns it (callsign + whether it is us).
    public class ClaimInfo
    {
        public string Callsign;
        public bool Mine;
    }

    /// <summary>
    /// Both claims start as empty ClaimInfo instances rather than null.
    /// </summary>
    public class RunwayClaims
    {
        public ClaimInfo Bar = new ClaimInfo();
        public ClaimInfo Thl = new ClaimInfo();
    }

    /// <summary>
    /// Embedded airport surface map: stop bars, hold lights and live traffic.
    /// </summary>
    public class AirportMapControl : Control
    {
        /// <summary>
        /// Null means no airport; painting, hit-testing and the timer all check this before using
        /// the model.
        /// </summary>
        private Airport _ap;
        private List<ThlDrawItem> _thl = new List<ThlDrawItem>();
        /// <summary>
        /// Multiplies BaseScale; the mouse wheel keeps it between 0.2 and 40.
        /// </summary>
        private float _zoom = 1f;
        /// <summary>
        /// Pixel offset added after scaling, so the geographic centre stays at control centre plus
        /// pan whatever the zoom; zooming pivots there, not at the mouse.
        /// </summary>
        private PointF _pan = PointF.Empty;
        private bool _dragging;
        private Point _lastMouse;
        /// <summary>
        /// Cached by ComputeBounds and read by every projection; _cosLat is kept at 0.01 or more.
        /// </summary>
        private double _minLat, _maxLat, _minLon, _maxLon, _cLat, _cLon, _cosLat;
        private readonly Font _barFont = new Font("Tahoma", 7.5f, FontStyle.Bold);
        private readonly System.Windows.Forms.Timer _repaint;

        /// <summary>
        /// Raised only for left clicks that land on a bar whose Id is not null.
        /// </summary>
        public event EventHandler<BarClickEventArgs> BarClicked;
        public class BarClickEventArgs : EventArgs { public string Id; public bool Permanent; }

        public AirportMapControl()
        {
            // Double buffering and all-painting-in-WM_PAINT avoid flicker; ResizeRedraw is needed
            // because BaseScale depends on Width and Height.
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = Color.FromArgb(10, 14, 22);
            // Repaint periodically to animate/refresh traffic positions.
            _repaint = new System.Windows.Forms.Timer { Interval = 1500 };
            // A Windows Forms timer ticks on the UI thread, so Invalidate can be called directly.
            _repaint.Tick += (_, __) => { if (_ap != null) Invalidate(); };
            _repaint.Start();
        }

        /// <summary>
        /// Null is accepted and leaves the map showing its empty message; zoom and pan are not
        /// reset.
        /// </summary>
        public void SetAirport(Airport ap)
        {
            _ap = ap;
            ComputeBounds();
            Invalidate();
        }

        /// <summary>Set stop-bar state from {id: on}.</summary>
        public void SetStatus(Dictionary<string, bool> status)
        {
            // Ids missing from status leave a bar unchanged, and bars with a null Id are never
            // updated.
            if (_ap != null && status != null)
                foreach (var b in _ap.Holds)
                    if (b.Id != null && status.TryGetValue(b.Id, out var on)) b.On = on;
            Invalidate();
        }

        /// <summary>Install the THL items to draw.</summary>
        public void SetThl(List<ThlDrawItem> thl) { _thl = thl ?? new List<ThlDrawItem>(); Invalidate(); }

        // ---------------------------------------------------------------- transform

        private IEnumerable<double[]> AllPoints()
        {
            // Enumerated lazily so OnPaint can stop after the first point; runways add only their
            // two endpoints.
            if (_ap == null) yield break;
            foreach (var p in _ap.Pavement) foreach (var q in p) yield return q;
            foreach (var p in _ap.Taxiways) foreach (var q in p) yield return q;
            foreach (var p in _ap.Lines) foreach (var q in p) yield return q;
            foreach (var r in _ap.Runways) { yield return r.A; yield return r.B; }
            foreach (var h in _ap.Holds) foreach (var q in h.Nodes) yield return q;
        }

        private void ComputeBounds()
        {
            // Materialised once because the list is scanned four times for min and max.
            var pts = AllPoints().ToList();
            if (pts.Count == 0)
            {
                // With no points the bounds collapse to one point at Center, or at the previous
                // centre (0,0 at first) when Center is null.
                if (_ap != null && _ap.Center != null) { _cLat = _ap.Center[0]; _cLon = _ap.Center[1]; }
                _minLat = _maxLat = _cLat; _minLon = _maxLon = _cLon;
            }
            else
            {
                _minLat = pts.Min(p => p[0]); _maxLat = pts.Max(p => p[0]);
                _minLon = pts.Min(p => p[1]); _maxLon = pts.Max(p => p[1]);
                _cLat = (_minLat + _maxLat) / 2; _cLon = (_minLon + _maxLon) / 2;
            }
            // Example: at latitude 60° cosLat is 0.5, so a degree of longitude gets half the
            // pixels of a degree of latitude. The clamp keeps the horizontal scale from reaching
            // zero near the poles.
            _cosLat = Math.Cos(_cLat * Math.PI / 180.0);
            if (_cosLat < 0.01) _cosLat = 0.01;
        }

        // Pixels-per-degree scale that fits the airport in the control, with a little margin. Longitude is scaled
        // by cos(lat) so east-west distances are true ground distances.
        private double BaseScale()
        {
            // The 1e-6 floor prevents division by zero when all points share a latitude or
            // longitude, such as a single point.
            double spanLon = Math.Max((_maxLon - _minLon) * _cosLat, 1e-6);
            double spanLat = Math.Max(_maxLat - _minLat, 1e-6);
            const double pad = 40;
            // Example: an 840×640 control, lon span × cos 0.03 and lat span 0.02 give sx≈26667 and
            // sy=30000. The smaller one wins so both axes fit, with 20 px of margin each side.
            double sx = (Width - pad) / spanLon;
            double sy = (Height - pad) / spanLat;
            double s = Math.Min(sx, sy);
            // A control narrower or shorter than the 40 px pad gives a non-positive scale, which
            // falls back to a fixed 1e5 px per degree.
            return (double.IsInfinity(s) || s <= 0) ? 1e5 : s;
        }

        private PointF GeoToScreen(double lat, double lon)
        {
            double s = BaseScale() * _zoom;
            float x = (float)(Width / 2.0 + (lon - _cLon) * _cosLat * s + _pan.X);
            // Subtracted because screen y grows downward while latitude grows northward.
            float y = (float)(Height / 2.0 - (lat - _cLat) * s + _pan.Y);
            return new PointF(x, y);
        }

        private PointF[] Project(List<double[]> poly) =>
            poly.Select(p => GeoToScreen(p[0], p[1])).ToArray();

        // ---------------------------------------------------------------- paint

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);

            // Also shows the message when an airport is loaded but has no geometry.
            if (_ap == null || !AllPoints().Take(1).Any())
            {
                TextRenderer.DrawText(g, "No airport loaded", Font, ClientRectangle, Color.Gray,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }

            // Layers are drawn bottom-up: pavement, taxiways, runways, lines, stop bars, THL,
            // traffic.
            using (var padB = new SolidBrush(Color.FromArgb(32, 38, 48)))
                foreach (var poly in _ap.Pavement)
                    if (poly.Count >= 3) g.FillPolygon(padB, Project(poly));

            using (var txB = new Pen(Color.FromArgb(74, 82, 96), 1.2f))
                foreach (var poly in _ap.Taxiways)
                    if (poly.Count >= 2) g.DrawLines(txB, Project(poly));

            // Runways, width in meters converted to pixels so they scale with zoom.
            double pixelsPerMeter = BaseScale() * _zoom / 111320.0;
            // pixelsPerMeter assumes about 111320 m per degree. Example: 26667 px/deg at zoom 1
            // gives about 0.24 px/m, so a 45 m runway is about 10.8 px wide; the Max keeps at
            // least 2 px.
            using (var rwPen = new Pen(Color.FromArgb(120, 128, 142)) { StartCap = LineCap.Flat, EndCap = LineCap.Flat })
                foreach (var rw in _ap.Runways)
                {
                    var a = GeoToScreen(rw.A[0], rw.A[1]);
                    var b = GeoToScreen(rw.B[0], rw.B[1]);
                    rwPen.Width = (float)Math.Max(2, rw.Width * pixelsPerMeter);
                    g.DrawLine(rwPen, a, b);
                    // The name is drawn at the midpoint of the screen segment, with its top-left
                    // corner there.
                    if (!string.IsNullOrEmpty(rw.Name))
                        TextRenderer.DrawText(g, rw.Name, Font, Point.Round(new PointF((a.X + b.X) / 2, (a.Y + b.Y) / 2)),
                            Color.FromArgb(170, 178, 190));
                }

            using (var lnB = new Pen(Color.FromArgb(236, 166, 60), 1f))
                foreach (var ln in _ap.Lines)
                    if (ln.Count >= 2) g.DrawLines(lnB, Project(ln));

            // Stop bars: red = ON, grey = OFF, drawn over the surface with their label.
            using (var onPen = new Pen(Color.FromArgb(233, 69, 64), 5f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var offPen = new Pen(Color.FromArgb(95, 105, 120), 3f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                foreach (var b in _ap.Holds)
                {
                    // Bars with fewer than two nodes are neither drawn nor clickable.
                    if (b.Nodes.Count < 2) continue;
                    var pts = Project(b.Nodes);
                    g.DrawLines(b.On ? onPen : offPen, pts);
                    DrawBarLabel(g, pts, b);
                }
            }

            DrawThl(g);
            DrawTraffic(g);
        }

        /// <summary>
        /// Draws only items whose On is set. A red segment needs both lit ends, a 14 px amber ring
        /// marks the hazard position, and a "THL name" chip sits 8 px right and 20 px up from
        /// ArmedPos, or from LitA when no armed position exists.
        /// </summary>
        private void DrawThl(Graphics g)
        {
            if (_thl == null || _thl.Count == 0) return;
            using (var lit = new Pen(Color.FromArgb(233, 69, 64), 6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var ring = new Pen(Color.FromArgb(255, 196, 0), 2f))
            using (var chip = new SolidBrush(Color.FromArgb(210, 20, 8, 8)))
            {
                foreach (var h in _thl)
                {
                    if (!h.On) continue;
                    if (h.LitA != null && h.LitB != null)
                        g.DrawLine(lit, GeoToScreen(h.LitA[0], h.LitA[1]), GeoToScreen(h.LitB[0], h.LitB[1]));
                    if (h.HazardPos != null)
                    {
                        var c = GeoToScreen(h.HazardPos[0], h.HazardPos[1]);
                        g.DrawEllipse(ring, c.X - 7, c.Y - 7, 14, 14);
                    }
                    var anchor = h.ArmedPos ?? h.LitA;   // armed position if any, else the lit segment start
                    if (anchor != null)
                    {
                        var c = GeoToScreen(anchor[0], anchor[1]);
                        string label = "THL " + h.Name;
                        var sz = TextRenderer.MeasureText(label, _barFont);
                        var box = new RectangleF(c.X + 8, c.Y - 20, sz.Width + 6, sz.Height + 2);
                        g.FillRectangle(chip, box.X, box.Y, box.Width, box.Height);
                        TextRenderer.DrawText(g, label, _barFont, Point.Round(new PointF(box.X + 3, box.Y + 1)),
                            Color.FromArgb(255, 120, 110));
                    }
                }
            }
        }

        // Label text: the bar name (or id) with a star when it's permanently lit.
        private string BarText(StopBar b)
        {
            // Falls back to Id, then to an empty string, which suppresses the label.
            string name = !string.IsNullOrEmpty(b.Name) ? b.Name : (b.Id ?? "");
            return (b.Permanent ? "*" : "") + name;
        }

        // The rectangle (screen px) occupied by a bar's label at its midpoint; used for rendering and hit-testing.
        private RectangleF BarBox(StopBar b, PointF[] pts)
        {
            // The midpoint of the first and last nodes only, so on a bent bar the label can sit
            // off the drawn line.
            var mid = new PointF((pts[0].X + pts[pts.Length - 1].X) / 2f, (pts[0].Y + pts[pts.Length - 1].Y) / 2f);
            var sz = TextRenderer.MeasureText(BarText(b), _barFont);
            // The text size is padded by 4 px on every side. Example: a 30×12 text gives a 38×20
            // box centred on mid.
            return new RectangleF(mid.X - sz.Width / 2f - 4, mid.Y - sz.Height / 2f - 4, sz.Width + 8, sz.Height + 8);
        }

        // Stop-bar label at its midpoint: name/id plus a star when lit permanently; toned by state.
        private void DrawBarLabel(Graphics g, PointF[] pts, StopBar b)
        {
            string text = BarText(b);
            if (text.Length == 0) return;
            var box = BarBox(b, pts);
            // Permanent's amber border takes precedence over the On colour; the chip fill follows
            // On alone.
            Color lbl = b.Permanent ? Color.FromArgb(236, 166, 60) : (b.On ? Color.FromArgb(255, 150, 145) : Color.FromArgb(95, 105, 120));
            using (var chip = new SolidBrush(b.On ? Color.FromArgb(233, 69, 64) : Color.FromArgb(26, 32, 42)))
            using (var border = new Pen(lbl, b.Permanent ? 2f : 1f))
            {
                g.FillRectangle(chip, box.X, box.Y, box.Width, box.Height);
                g.DrawRectangle(border, box.X, box.Y, box.Width, box.Height);
            }
            TextRenderer.DrawText(g, text, _barFont, Point.Round(new PointF(box.X + 4, box.Y + 3)),
                b.On ? Color.White : Color.Gainsboro);
        }

        private void DrawTraffic(Graphics g)
        {
            // Read fresh on every paint, which is what the repaint timer relies on to move
            // traffic.
            var live = TrafficStore.Snapshot();
            if (live.Count == 0) return;
            bool show = Session.Settings.ShowXpgStatus;
            var clients = Session.ActiveCallsigns;
            using (var mover = new SolidBrush(Color.FromArgb(39, 209, 124)))
            using (var still = new SolidBrush(Color.FromArgb(90, 200, 255)))
            using (var ownPen = new Pen(Color.FromArgb(39, 209, 124), 1.6f))
            {
                foreach (var t in live)
                {
                    var c = GeoToScreen(t.Lat, t.Lon);
                    // Skips targets more than 40 px outside the control, leaving room for labels
                    // of targets just off-edge.
                    if (c.X < -40 || c.X > Width + 40 || c.Y < -40 || c.Y > Height + 40) continue;
                    // Targets with GroundSpeed above 5 are drawn green, all others blue.
                    g.FillEllipse(t.GroundSpeed > 5 ? mover : still, c.X - 3, c.Y - 3, 6, 6);
                    // The ring is drawn only when the setting is enabled and the callsign is in
                    // the active set.
                    if (show && clients != null && clients.Contains(t.Callsign))
                        g.DrawEllipse(ownPen, c.X - 6, c.Y - 6, 12, 12);
                    TextRenderer.DrawText(g, t.Callsign, Font, Point.Round(new PointF(c.X + 5, c.Y - 7)),
                        Color.FromArgb(200, 220, 235));
                }
            }
        }

        // ---------------------------------------------------------------- interaction

        // Distance from point p to segment a-b, all in screen pixels.
        private static float SegDist(PointF p, PointF a, PointF b)
        {
            // Projects p onto the line through a and b, then clamps t to [0,1] so the nearest
            // point lies on the segment; a zero-length segment measures to a. Example: p=(5,5),
            // a=(0,0), b=(10,0) gives t=0.5, closest (5,0), distance 5.
            float dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
            float t = len2 <= 0 ? 0 : ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            t = Math.Max(0, Math.Min(1, t));
            float cx = a.X + t * dx, cy = a.Y + t * dy;
            return (float)Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
        }

        private string BarAtPoint(Point pt)
        {
            if (_ap == null) return null;
            // A segment hit must be under 8 px; the globally nearest such segment wins.
            float best = 8f; string bestId = null;
            foreach (var b in _ap.Holds)
            {
                if (b.Nodes.Count < 2) continue;
                var pts = Project(b.Nodes);
                var box = BarBox(b, pts);
                // Hit anywhere on the label text box.
                if (box.Contains(pt.X, pt.Y)) return b.Id;
                for (int i = 0; i + 1 < pts.Length; i++)
                {
                    float d = SegDist(pt, pts[i], pts[i + 1]);
                    if (d < best) { best = d; bestId = b.Id; }
                }
            }
            return bestId;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button == MouseButtons.Left)
            {
                string id = BarAtPoint(e.Location);
                if (id != null)
                {
                    // Holding Ctrl during the click marks the request as permanent.
                    bool perm = (ModifierKeys & Keys.Control) == Keys.Control;
                    BarClicked?.Invoke(this, new BarClickEventArgs { Id = id, Permanent = perm });
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Middle or right button pans, leaving the left button for bar clicks.
            if (e.Button == MouseButtons.Middle || e.Button == MouseButtons.Right)
            {
                _dragging = true; _lastMouse = e.Location; Cursor = Cursors.SizeAll;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging)
            {
                // Pan accumulates raw pixel deltas, so dragging moves the map exactly with the
                // mouse at any zoom.
                _pan.X += e.X - _lastMouse.X;
                _pan.Y += e.Y - _lastMouse.Y;
                _lastMouse = e.Location;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_dragging) { _dragging = false; Cursor = Cursors.Default; }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel event steps by ×1.15 or ÷1.15 whatever its Delta size; five steps up from
            // 1 give about 2.01.
            _zoom = Math.Max(0.2f, Math.Min(40f, _zoom * (e.Delta > 0 ? 1.15f : 1f / 1.15f)));
            Invalidate();
        }

        /// <summary>
        /// Restores the fit-to-control view without recomputing the bounds.
        /// </summary>
        public void ResetView() { _zoom = 1f; _pan = PointF.Empty; Invalidate(); }

        protected override void Dispose(bool disposing)
        {
            // Pens and brushes are disposed after each paint; only the timer and the label font
            // live this long.
            if (disposing) { _repaint?.Dispose(); _barFont?.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Nodes form a [lat,lon] polyline. Id is the key used by SetStatus and BarClicked, On draws
    /// the bar red, and Permanent adds a star and an amber label border.
    /// </summary>
    public class StopBar
    {
        public string Id;
        public string Name;
        public List<string> Runways = new List<string>();
        public List<double[]> Nodes = new List<double[]>();
        public bool On;
        public bool Permanent;
    }
}
