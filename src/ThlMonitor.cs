using System;
using System.Collections.Generic;

namespace DalvaNo
{
    /// <summary>
    /// Kinematics helpers for the runway monitor.
    /// Geometry is local planar [m]; speeds m/s; times s.
    /// </summary>
    public static class ThlMath
    {
        public const double PI = Math.PI, KT = 0.514444, Rt = 6378137.0, D2R = Math.PI / 180.0;
        public const double INF = 1e18;

        /// <summary>
        /// Signed difference in (-180, 180]. For example, Angdiff(10, 350) = 20.
        /// </summary>
        public static double Angdiff(double a, double b) { var d = (a - b + 180) % 360; if (d < 0) d += 360; return d - 180; }
        public static double Sgn(double x) => x < 0 ? -1 : 1;

        /// <summary>Smallest time d>=0 with v*d+0.5*a*d^2=dist; INF if dist is never covered.</summary>
        public static double SolveKin(double dist, double v, double a)
        {
            if (dist <= 0) return 0;
            // With near-zero acceleration the speed is floored at 0.3 m/s, so a stopped aircraft
            // gives a finite time.
            if (Math.Abs(a) < 1e-6) return dist / Math.Max(0.3, v);
            double disc = v * v + 2 * a * dist;        // <0 ⇒ never covers dist (for a<0: decelerates to a stop short of it)
            if (disc < 0) return INF;
            // For dist = 10, v = 0, a = 2: disc = 40 and t ≈ 3.16 s.
            double sq = Math.Sqrt(disc), t = (-v + sq) / a;
            if (t < 0) return INF;
            return t;
        }

        public static double AccelTime(double dist, double v0, double a, double vmax)
        {
            if (dist <= 0) return 0;
            // Acceleration is floored at 0.1 so the divisions stay finite.
            v0 = Math.Max(0, Math.Min(v0, vmax)); a = Math.Max(0.1, a);
            // tramp is the distance needed to reach vmax. Beyond it the remainder is flown at
            // vmax.
            double tramp = (vmax * vmax - v0 * v0) / (2 * a);
            // For dist = 100, v0 = 0, a = 2: tramp = 2025 m, so t = sqrt(400)/2 = 10 s.
            if (dist <= tramp) return (-v0 + Math.Sqrt(Math.Max(0, v0 * v0 + 2 * a * dist))) / a;
            return (vmax - v0) / a + (dist - tramp) / vmax;
        }
    }

    /// <summary>All tuned knobs. Distances [m], speeds [m/s], times [s].</summary>
    public class ThlParams
    {
        public double THL_START = 114, THL_LEN = 457.2, SIDE_EXT = 15;
        public double IN_POS_AHEAD = 300, ARM_BACK = 40, ALIGN = 65;
        public double V_INPOS = 18.00554;
        public double DEP_CLEAR = 762;
        public double V_DEP = 38.5833;
        public double RTO_DECEL = 0.5, AS_LEAD = 3.5, HORIZON = 12;
        public double MIN_DWELL = 3, STALE = 12, GS_WIN = 6, CROSS_NEAR = 1000, LOWALT_AGL = 50;
        public double DEFAULT_HALFW = 25, DEP_ALIGN = 20;
        public double A_DEP_MIN = 1.3, A_DEP_MAX = 2.8, V_MAX_DEP = 90, B_ACC = 2.5, B_DEC = 2.5;
        public double WIN_MARGIN = 2, WIN_PAD = 40;
    }

    public class ThlTrack
    {
        public ThlObs last;
        public bool have;
        public double accel; // [m/s2]
        readonly List<double[]> gsHist = new List<double[]>();
        public void Update(ThlObs o, double gsWin)
        {
            last = o; have = true;
            double gs = o.gsKt * ThlMath.KT;
            // Acceleration uses the oldest and newest samples within gsWin seconds. For example,
            // 10 to 16 m/s over 6 s gives 1 m/s².
            gsHist.Add(new double[] { o.t, gs });
            while (gsHist.Count > 0 && gsHist[0][0] < o.t - gsWin) gsHist.RemoveAt(0);
            int n = gsHist.Count;
            // With one sample, or equal timestamps, the acceleration is 0 rather than a division
            // by zero.
            if (n >= 2 && gsHist[n - 1][0] > gsHist[0][0])
                accel = (gsHist[n - 1][1] - gsHist[0][1]) / (gsHist[n - 1][0] - gsHist[0][0]);
            else accel = 0;
        }
    }

    /// <summary>One prepared runway. Pure-geometry, constructed from plain lat/lon doubles.</summary>
    public class ThlRunway
    {
        public string name, icao;
        public double lat0, lon0;   // THRESHOLD
        public double ux = 1, uy = 0;
        public double len;
        public double halfW = 25;
        public double dispThr;
        public double hdg;      // [deg true] direction of travel threshold -> far point

        /// <summary>Set up from the threshold, a far point along the runway and the runway width.
        /// widthM &lt;= 1 falls back to a 25 m half-width.</summary>
        public void Setup(double thrLat, double thrLon, double farLat, double farLon, double widthM, string nm)
        {
            name = nm; lat0 = thrLat; lon0 = thrLon;
            halfW = widthM > 1 ? widthM / 2.0 : 25;
            // This is an equirectangular approximation around the threshold, valid over airport
            // distances.
            double dx = (farLon - lon0) * ThlMath.D2R * ThlMath.Rt * Math.Cos(lat0 * ThlMath.D2R), dy = (farLat - lat0) * ThlMath.D2R * ThlMath.Rt;
            len = Math.Sqrt(dx * dx + dy * dy); if (len < 1) len = 1;
            ux = dx / len; uy = dy / len;
            // Atan2(east, north) gives a compass bearing. For example, a unit vector pointing due
            // east gives 90°.
            hdg = ((Math.Atan2(ux, uy) / ThlMath.D2R) + 360) % 360;
        }

        /// <summary>Project a lat/lon onto THIS runway's frame: s = across runway, t = along runway.</summary>
        public void St(double lat, double lon, out double s, out double t)
        {
            double x = (lon - lon0) * ThlMath.D2R * ThlMath.Rt * Math.Cos(lat0 * ThlMath.D2R);
            double y = (lat - lat0) * ThlMath.D2R * ThlMath.Rt;
            t = x * ux + y * uy;         // along (threshold->far direction)
            s = x * (-uy) + y * ux;      // cross
        }

        /// <summary>Inverse of St (same small-angle equirectangular projection): runway-frame along/cross -> lat/lon.</summary>
        public void LatLon(double along, double perp, out double lat, out double lon)
        {
            // The inverse of St's rotation, with perp taken along (-uy, ux).
            double x = along * ux + perp * (-uy), y = along * uy + perp * ux;
            lat = lat0 + y / ThlMath.D2R / ThlMath.Rt;
            lon = lon0 + x / (ThlMath.D2R * ThlMath.Rt * Math.Cos(lat0 * ThlMath.D2R));
        }
    }

    /// <summary>One radar observation of an aircraft: position [deg], altitude [ft], ground speed [kt],
    /// true heading [deg] and time [s].</summary>
    public struct ThlObs
    {
        public double lat, lon, altFt, gsKt, hdgTrue, t;
    }

    /// <summary>A runway end's verdict: lit, lit by a predicted conflict, the armed aircraft, the
    /// hazard and its along-runway position (0 when not reported).</summary>
    public struct ThlResult
    {
        public bool on, predicted;
        public string armed, hazard;
        public double hazardT;
    }

    public class ThlMonitor
    {
        public ThlParams P = new ThlParams();
        public List<ThlRunway> runways = new List<ThlRunway>();
        readonly Dictionary<string, ThlTrack> tracks = new Dictionary<string, ThlTrack>();
        readonly Dictionary<string, ThlObs> seenObs = new Dictionary<string, ThlObs>();
        readonly List<string> seen = new List<string>();
        readonly Dictionary<string, Hold> dwell = new Dictionary<string, Hold>();
        class Hold { public ThlResult last; public double lastOn = -1e9; }

        /// <summary>The current filtered track position for a callsign (NOT the dwell-held verdict —
        /// use Evaluate for that). false if the callsign isn't currently tracked.</summary>
        public bool Obs(string cs, out ThlObs outObs)
        {
            outObs = default(ThlObs);
            ThlTrack tr;
            if (!tracks.TryGetValue(cs, out tr) || !tr.have) return false;
            outObs = tr.last; return true;
        }

        /// <summary>
        /// It must be called before each tick's Feed calls, so RawState only sees this tick's
        /// aircraft.
        /// </summary>
        public void BeginTick() { seen.Clear(); seenObs.Clear(); }
        public void Feed(string cs, ThlObs o) { ThlTrack tr; if (!tracks.TryGetValue(cs, out tr)) { tr = new ThlTrack(); tracks[cs] = tr; } tr.Update(o, P.GS_WIN); seen.Add(cs); seenObs[cs] = o; }
        public void EndTick(double now)
        {
            var drop = new List<string>();
            // Tracks not fed for more than STALE seconds are dropped. Collecting keys first avoids
            // modifying the dictionary while iterating it.
            foreach (var kv in tracks) if (now - kv.Value.last.t > P.STALE) drop.Add(kv.Key);
            foreach (var k in drop) tracks.Remove(k);
        }

        public ThlResult Evaluate(ThlRunway r, double now)
        {
            ThlResult res = RawState(r);
            // Dwell is kept per airport and runway name, so identically named runways at one
            // airport share a hold.
            string key = r.icao + "|" + r.name;
            Hold h; if (!dwell.TryGetValue(key, out h)) { h = new Hold(); dwell[key] = h; }
            if (res.on) { h.lastOn = now; h.last = res; return res; }
            // After the raw conflict clears, the last alert stays up for MIN_DWELL seconds,
            // keeping the hazard it last reported.
            if (now - h.lastOn < P.MIN_DWELL) { var held = h.last; held.on = true; return held; }
            return res;
        }

        double AccelOf(string cs) { ThlTrack tr; return tracks.TryGetValue(cs, out tr) ? tr.accel : 0; }

        ThlResult RawState(ThlRunway r)
        {
            var R = new ThlResult(); double wEx = r.halfW + P.SIDE_EXT;
            double perpX = -r.uy, perpY = r.ux;                     // LATERAL axis (perpendicular to r's along axis)
            double keepStart = -P.ARM_BACK;
            double keepEnd = Math.Min(P.THL_START + P.THL_LEN, r.len - P.IN_POS_AHEAD);
            string armed = ""; double armAlt = 0, armS = -1; bool have = false;
            foreach (var cs in seen)
            {
                // St writes the across value first, so here t is across and s is along the runway.
                var o = seenObs[cs]; double s, t; r.St(o.lat, o.lon, out t, out s);
                // The armed zone runs from ARM_BACK behind the threshold to THL_START+THL_LEN
                // (571.2 m by default), or to IN_POS_AHEAD short of the far end on short runways.
                if (s < keepStart || s > keepEnd) continue;
                if (Math.Abs(t) > r.halfW) continue;
                if (Math.Abs(ThlMath.Angdiff(o.hdgTrue, r.hdg)) > P.ALIGN) continue;
                if (o.gsKt * ThlMath.KT > P.V_INPOS) continue;
                // Of all qualifying aircraft, the one nearest the threshold (smallest along value)
                // becomes the armed one.
                if (!have || s < armS) { armed = cs; armAlt = o.altFt; armS = s; have = true; }
            }
            if (!have) return R;
            R.armed = armed;

            double best = ThlMath.INF; bool hazardInPos = false; string hz = ""; bool predicted = false; bool found = false;
            foreach (var id in seen)
            {
                if (id == armed) continue;
                var p = seenObs[id];
                if (Math.Abs(p.altFt - armAlt) > P.LOWALT_AGL) continue;
                // Traffic on a crossing runway is judged by IntersectionConflict instead, so it is
                // not also flagged here.
                if (OnCrossingRunway(id, r)) continue;   // nothing already on a crossing runway
                double sB, tB; r.St(p.lat, p.lon, out tB, out sB);
                // Only traffic more than 30 m ahead of the armed aircraft and not beyond the
                // runway's end can be a hazard.
                if (sB <= armS + 30) continue; if (sB > r.len) continue;
                double gsB = p.gsKt * ThlMath.KT, hrad = p.hdgTrue * ThlMath.D2R;
                double diffB = ThlMath.Angdiff(p.hdgTrue, r.hdg);
                bool onRwy=false,pred=false;
                if (Math.Abs(tB) <= wEx) {
                    double sbB = gsB*Math.Cos(diffB*ThlMath.D2R), tbB = gsB*Math.Sin(diffB*ThlMath.D2R);
                    // A departing roll ahead counts as clear only if all of these hold: it moves
                    // mostly along the runway, it is faster than V_DEP, it is not braking harder
                    // than RTO_DECEL, and it will pass DEP_CLEAR within AS_LEAD seconds.
                    bool rolling = Math.Abs(sbB)>=Math.Abs(tbB) && sbB>P.V_DEP && AccelOf(id)>-P.RTO_DECEL;
                    double reachDepClear = sB>=P.DEP_CLEAR ? 0 : (P.DEP_CLEAR - sB)/Math.Max(0.3,sbB);
                    if (!(rolling && reachDepClear<=P.AS_LEAD)) onRwy=true;
                } else if (Math.Abs(tB)<P.CROSS_NEAR) { double horB=gsB*Math.Sin(hrad), upB=gsB*Math.Cos(hrad), vt=horB*perpX+upB*perpY, approachB=-ThlMath.Sgn(tB)*vt;
                    if (approachB>0.5) { double axb=AccelOf(id)*Math.Sin(hrad), ayb=AccelOf(id)*Math.Cos(hrad), accB=-ThlMath.Sgn(tB)*(axb*perpX+ayb*perpY);
                        // It is flagged as predicted if it would reach the widened strip edge
                        // within HORIZON seconds. SolveKin returns INF when braking stops it
                        // short.
                        if (ThlMath.SolveKin(Math.Abs(tB)-wEx, approachB, accB) < P.HORIZON) { onRwy=true; pred=true; } } }
                // The nearest hazard ahead wins. hazardInPos marks a hazard that is itself lined up
                // and slow, and only then is hazardT reported.
                if (onRwy && sB < best) { best=sB; hz=id; predicted=pred; found=true; hazardInPos=Math.Abs(tB)<=r.halfW && Math.Abs(diffB)<=P.ALIGN && gsB<=P.V_INPOS; }
            }
            // Second leg: an aircraft on a DIFFERENT runway that crosses this runway ahead of the armed aircraft.
            double xT; string xhz = IntersectionConflict(r, armS, armAlt, out xT);
            // A crossing conflict replaces the hazard only when its crossing point lies nearer
            // than the nearest on-runway hazard.
            if (!string.IsNullOrEmpty(xhz) && xT < best) { best = xT; hz = xhz; predicted = true; found = true; hazardInPos = false; }
            if (found) { R.on = true; R.hazard = hz; R.predicted = predicted; R.hazardT = hazardInPos ? best : 0; }
            return R;
        }

        // ---- crossing-runways helpers ----

        /// <summary>Intersection of two runway centrelines in rA's local frame. Outputs: rA's along coordinate tXa;
        /// halfA = half-width of the along-rA window around tXa (rB's half-width over the crossing sine + half of
        /// rA's half-width + WIN_PAD); sXb = rB's along coordinate at the crossing point; halfB likewise for rB.
        /// False if near-parallel (|cross|&lt;0.17 ~ &lt;9.8deg) or both ends of rB lie on the same side of rA.</summary>
        bool Crossing(ThlRunway rA, ThlRunway rB, out double tXa, out double halfA, out double sXb, out double halfB)
        {
            tXa = halfA = sXb = halfB = 0;
            double cross = Math.Abs(rA.ux*rB.uy - rA.uy*rB.ux);
            // 0.17 is about sin(9.8°). Below that the crossing point runs off to very large along
            // values and the window widths, which divide by this sine, blow up.
            if (cross < 0.17) return false;   // near-parallel guard: axes closer than ~9.8deg
            // rB's threshold in rA's frame. rbX is across rA and rbY is along rA, because St
            // writes the across value first.
            double rbX, rbY;
            rA.St(rB.lat0, rB.lon0, out rbX, out rbY);                       // rB's threshold in rA's frame
            double rbEndLat, rbEndLon, rbEx, rbEy;
            rB.LatLon(rB.len, 0, out rbEndLat, out rbEndLon);
            rA.St(rbEndLat, rbEndLon, out rbEx, out rbEy);                      // rB's far end in rA's frame
            // A product of at most zero means rB's ends sit on opposite sides of rA's centreline,
            // or one end sits on it, so the centrelines meet.
            if (rbX*rbEx > 0) return false;   // both ends of rB on the same side of A — no crossing
            // w is the fraction of rB's length where the across coordinate reaches zero. For
            // example, rbX = 30 and rbEx = -90 give w = 0.25.
            double w = rbX/(rbX-rbEx);
            tXa = rbY + w*(rbEy-rbY);
            double xLat, xLon;
            // Goes back to lat/lon so the crossing point can be projected into rB's frame.
            rA.LatLon(tXa, 0, out xLat, out xLon);                              // crossing point as lat/lon
            rB.St(xLat, xLon, out _, out sXb);
            // The crossing sine widens the window for oblique crossings. At 90° with both
            // half-widths 25 m: 25/1 + 12.5 + 40 = 77.5 m either side of tXa.
            halfA = rB.halfW/cross + 0.5*rA.halfW + P.WIN_PAD;
            halfB = rA.halfW/cross + 0.5*rB.halfW + P.WIN_PAD;
            return true;
        }

        /// <summary>Is cs on ANOTHER known runway's strip (within [-ARM_BACK, len], roughly aligned with it)
        /// where that runway crosses rA?</summary>
        bool OnCrossingRunway(string cs, ThlRunway rA)
        {
            var o = seenObs[cs];
            foreach (var rB in runways)
            {
                if (rB == rA) continue;
                double sB, tB; rB.St(o.lat, o.lon, out tB, out sB);
                if (Math.Abs(tB) > rB.halfW + P.SIDE_EXT) continue;
                if (sB < -P.ARM_BACK || sB > rB.len) continue;
                if (Math.Abs(ThlMath.Angdiff(o.hdgTrue, rB.hdg)) > P.DEP_ALIGN) continue;
                if (Crossing(rA, rB, out _, out _, out _, out _)) return true;
            }
            return false;
        }

        /// <summary>Armed aircraft i on rA vs any aircraft j rolling on a DIFFERENT runway that crosses rA:
        /// can j stop short of / clear the crossing window before i gets there? Returns j's id (empty if none)
        /// and sets outT = the crossing point's along-rA coordinate.</summary>
        string IntersectionConflict(ThlRunway rA, double armedT, double armedAlt, out double outT)
        {
            outT = 0;
            foreach (var rB in runways)
            {
                if (rB == rA) continue;
                double tXa, halfA, sXb, halfB;
                if (!Crossing(rA, rB, out tXa, out halfA, out sXb, out halfB)) continue;
                if (tXa <= armedT) continue;   // crossing point already behind i
                if (tXa > rA.len) continue;    // beyond rA's own end
                // tIn is the quickest the armed aircraft, starting from rest, could reach the
                // window's near edge. aLead is the slowest it could pass the far edge.
                double tIn = ThlMath.AccelTime(Math.Max(0, tXa - halfA - armedT), 0, P.A_DEP_MAX, P.V_MAX_DEP);
                double aLead = ThlMath.AccelTime(Math.Max(0, tXa + halfA - armedT), 0, P.A_DEP_MIN, P.V_MAX_DEP);
                foreach (var cs in seen)
                {
                    var o = seenObs[cs];
                    if (Math.Abs(o.altFt - armedAlt) > P.LOWALT_AGL) continue;
                    // Here s is across rB and t is along rB.
                    double s, t; rB.St(o.lat, o.lon, out s, out t);
                    if (Math.Abs(s) > rB.halfW + P.SIDE_EXT) continue;
                    if (Math.Abs(ThlMath.Angdiff(o.hdgTrue, rB.hdg)) > P.DEP_ALIGN) continue;
                    double vj = (o.gsKt * ThlMath.KT) * Math.Cos(ThlMath.Angdiff(o.hdgTrue, rB.hdg) * ThlMath.D2R);
                    double dist = sXb - t;                                    // signed distance along rB to the crossing point
                    double adist = Math.Abs(dist);
                    // outside the crossing window and not moving towards it: no conflict
                    if (adist > halfB && vj*dist <= 0.5) continue;
                    double avj = Math.Abs(vj);   // speed along j's own rolling direction (always >=0)
                    double tOut = ThlMath.AccelTime(Math.Max(0, adist - halfB), avj, P.B_ACC, P.V_MAX_DEP);
                    double acc = Math.Max(-P.B_DEC, Math.Min(P.B_ACC, AccelOf(cs)));
                    // This is the time to pass through the whole window at the current clamped
                    // acceleration. It is INF when j would stop first, which makes the second test
                    // below true.
                    double tBrk = ThlMath.SolveKin(adist + halfB, avj, acc);
                    // A conflict exists when j would still be in or entering the window before the
                    // armed aircraft could have passed it, and the armed aircraft could arrive
                    // before j is through, each with WIN_MARGIN slack.
                    if (tOut <= aLead + P.WIN_MARGIN && tIn <= tBrk + P.WIN_MARGIN) {
                        outT = tXa; return cs;
                    }
                }
            }
            return "";
        }
    }
}
