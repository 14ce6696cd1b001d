using DalvaNo;
using Xunit;

namespace DalvaNo.Tests
{
    /// <summary>The rules the THL monitor rests on (src/ThlMonitor.cs), on a made-up airport: runway
    /// 09/27 runs east 2.2 km, 18/36 south across its middle.</summary>
    public class ThlMonitorTests
    {
        private readonly ThlMonitor _m = new ThlMonitor();
        private readonly ThlRunway _r09 = Runway(10.0, 19.99, 10.0, 20.01, "09");

        private static ThlRunway Runway(double lat, double lon, double farLat, double farLon, string name)
        {
            var r = new ThlRunway { icao = "XDVN" };
            r.Setup(lat, lon, farLat, farLon, 45, name);
            return r;
        }

        // An aircraft at along/across metres from the runway's threshold.
        private static ThlObs At(ThlRunway r, double along, double across, double gsKt, double hdg, double t)
        {
            double lat, lon;
            r.LatLon(along, across, out lat, out lon);
            return new ThlObs { lat = lat, lon = lon, altFt = 20, gsKt = gsKt, hdgTrue = hdg, t = t };
        }

        private ThlResult Tick(double now, params (string cs, ThlObs o)[] traffic)
        {
            _m.BeginTick();
            foreach (var (cs, o) in traffic) _m.Feed(cs, o);
            _m.EndTick(now);
            return _m.Evaluate(_r09, now);
        }

        [Fact]
        public void LinedUpSlowAircraftWithTrafficOnTheRunwayAheadLights()
        {
            _m.runways.Add(_r09);
            var res = Tick(0, ("QFA1", At(_r09, 30, 0, 0, 90, 0)), ("VOZ2", At(_r09, 800, 0, 0, 90, 0)));
            Assert.True(res.on);
            Assert.False(res.predicted);
            Assert.Equal("QFA1", res.armed);
            Assert.Equal("VOZ2", res.hazard);
            // Nothing lined up at the threshold: nothing armed, nothing lit.
            Assert.False(new ThlMonitor { runways = { _r09 } }.Evaluate(_r09, 0).on);
        }

        [Fact]
        public void TrafficPredictedToEnterTheStripLightsAsPredicted()
        {
            _m.runways.Add(_r09);
            // 80 m south of the centreline, taxiing north at 10 kt: at the strip edge in about 8 s.
            var res = Tick(0, ("QFA1", At(_r09, 30, 0, 0, 90, 0)), ("JST3", At(_r09, 800, -80, 10, 0, 0)));
            Assert.True(res.on);
            Assert.True(res.predicted);
            Assert.Equal("JST3", res.hazard);
            // Taxiing away from the runway instead: no conflict.
            Assert.False(Tick(20, ("QFA1", At(_r09, 30, 0, 0, 90, 20)), ("JST3", At(_r09, 800, -80, 10, 180, 20))).on);
        }

        [Fact]
        public void DepartureRollingClearAheadDoesNotLight()
        {
            _m.runways.Add(_r09);
            var res = Tick(0, ("QFA1", At(_r09, 30, 0, 0, 90, 0)), ("VOZ2", At(_r09, 800, 0, 100, 90, 0)));
            Assert.Equal("QFA1", res.armed);
            Assert.False(res.on);
        }

        [Fact]
        public void DwellHoldsTheLightAfterTheConflictClears()
        {
            _m.runways.Add(_r09);
            Assert.True(Tick(0, ("QFA1", At(_r09, 30, 0, 0, 90, 0)), ("VOZ2", At(_r09, 800, 0, 0, 90, 0))).on);
            var held = Tick(1, ("QFA1", At(_r09, 30, 0, 0, 90, 1)));
            Assert.True(held.on);
            Assert.Equal("VOZ2", held.hazard);
            Assert.False(Tick(4, ("QFA1", At(_r09, 30, 0, 0, 90, 4))).on);
        }

        [Fact]
        public void TrafficRollingOnACrossingRunwayLightsAsPredicted()
        {
            var r18 = Runway(10.009, 20.0, 9.993, 20.0, "18");
            _m.runways.Add(_r09);
            _m.runways.Add(r18);
            // Rolling south at 10 kt from 18's threshold, 1 km short of where it crosses 09.
            var res = Tick(0, ("QFA1", At(_r09, 30, 0, 0, 90, 0)), ("RXA4", At(r18, 0, 0, 10, 180, 0)));
            Assert.True(res.on);
            Assert.True(res.predicted);
            Assert.Equal("RXA4", res.hazard);
            // The same aircraft rolling away from the crossing, past it: no conflict.
            Assert.False(Tick(20, ("QFA1", At(_r09, 30, 0, 0, 90, 20)), ("RXA4", At(r18, 1400, 0, 10, 180, 20))).on);
        }
    }
}
