/*
 * Tests for Track that check where InterpolateCarPosition places a car from the last loop it
 * passed and the time since then. Each test builds a track with CircleTrack and places a car with
 * CarAt. CircleTrack is a radius-100 circle with a straight pit lane. The tests check the returned
 * point and the state the method writes back onto the car: lap distance, loop held at, lateness
 * and spline type. Further tests cover a stored racing line, Invert and setup rotation, whose
 * results feed the same interpolation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using XT.Shared;
using Xunit;

namespace Tests
{
    public class TrackTests
    {
        /// <summary>
        /// A circle of radius 100 with main loops at a quarter and half a lap, and a straight pit
        /// lane whose loop 4 is the pit-out, joining the main track at t = 1.
        /// </summary>
        private static Track CircleTrack(RacingLineManager racingLines = null)
        {
            // The pit lane is one straight Bezier curve at y = -50, so its parameter runs from 0
            // at x = 0 to 1 at x = 100.
            var pit = new BezierSpline();
            pit.Add(new BezierCurve(new PointF(0, -50), new PointF(30, -50), new PointF(70, -50), new PointF(100, -50)));
            var track = new Track(racingLines) { Name = "Circle", Length = 1000000000, PitOut = 4, PitJoin = 1 };
            track.AddSetup(new TrackSetup { Name = "Circle", Main = Support.Circle(100), Pit = pit });
            // The three main loops sit at spline parameters 0, 1 and 2, so loop 3 is the highest
            // main loop and the next loop after it must wrap round to loop 1.
            track.Loops = new List<TrackerLoop>
            {
                new TrackerLoop { ID = 1, Location = 0 },
                new TrackerLoop { ID = 2, Location = 1 },
                new TrackerLoop { ID = 3, Location = 2 },
                new TrackerLoop { ID = 4, Location = 0.5f, Type = TrackType.PitLane }
            };
            return track;
        }

        /// <summary>
        /// Back-dates the car's last passing, so InterpolateCarPosition sees exactly that much time
        /// elapsed since it crossed the loop.
        /// </summary>
        private static Car CarAt(int loop, TimeSpan ago)
        {
            var car = new Car { LastLoop = loop };
            car.LastTime = DateTime.Now - ago;
            return car;
        }

        private static TimeSpan Half(TimeSpan segment)
        {
            return TimeSpan.FromTicks(segment.Ticks / 2);
        }

        [Fact]
        public void CarMovesAlongItsSegmentInItsExpectedTime()
        {
            var track = CircleTrack();
            // The expected time from loop 1 to loop 2 comes from the car's own SegmentTime, so the
            // test follows whatever speed model Car uses rather than a fixed number.
            var segment = new Car().SegmentTime(1, 2, track.MainTrack.Distance(0, 1));
            var car = CarAt(1, Half(segment));

            var point = track.InterpolateCarPosition(car);

            // Halfway through a quarter lap of the 1000 m main track is 125, and halfway round a
            // quarter of the radius-100 circle is 45 degrees, giving about (70.7, 70.7).
            Assert.InRange(car.LapDistance, 124, 126);
            Assert.InRange(point.X, 70, 72);
            Assert.InRange(point.Y, 70, 72);
            // AtLoop of -1 means the car is between loops and not held at one.
            Assert.Equal(-1, car.AtLoop);
            Assert.Equal(TrackType.MainTrack, car.SplineType);
            Assert.InRange(car.Angle, 0, 360);
        }

        [Fact]
        public void LateCarWaitsAtTheNextLoopWhichWrapsToTheLowest()
        {
            var track = CircleTrack();
            // Thirty seconds is well beyond the loop 1 to loop 2 segment time, so the car cannot
            // be moved past loop 2.
            var car = CarAt(1, TimeSpan.FromSeconds(30));

            track.InterpolateCarPosition(car);

            Assert.Equal(2, car.AtLoop);
            // Late holds how far the car has overrun; after 30 seconds it falls between 21000 and
            // 22000.
            Assert.InRange(car.Late, 21000, 22000);
            // A car held at loop 2 stands a quarter lap, or 250, round the track.
            Assert.InRange(car.LapDistance, 249, 251);

            // Loop 3 is the last main loop, so a late car there is held at loop 1, the point (100,
            // 0) where the circle begins.
            car = CarAt(3, TimeSpan.FromMinutes(1));
            var point = track.InterpolateCarPosition(car);
            Assert.Equal(1, car.AtLoop);
            Assert.InRange(point.X, 99, 101);
            Assert.Equal(1, track.NextLoops[3].ID);
        }

        [Fact]
        public void UnplacedCarsStandAtTheStart()
        {
            var start = new Point(5, 6);
            // A track with a loop but no setup has no spline to place the car on.
            var empty = new Track(null) { Start = start };
            empty.Loops.Add(new TrackerLoop { ID = 1 });
            Assert.Equal(start, empty.InterpolateCarPosition(CarAt(1, TimeSpan.Zero)));

            var track = CircleTrack();
            track.Start = start;
            // A new car, a car at an unknown loop 9 and a track with no loops all fall back to the
            // Start point.
            Assert.Equal(start, track.InterpolateCarPosition(new Car()));
            Assert.Equal(start, track.InterpolateCarPosition(CarAt(9, TimeSpan.Zero)));
            track.Loops = new List<TrackerLoop>();
            Assert.Equal(start, track.InterpolateCarPosition(CarAt(1, TimeSpan.Zero)));
        }

        [Fact]
        public void PitOutRunsDownThePitLaneThenOnFromPitJoin()
        {
            var track = CircleTrack();
            // Pit-out is loop 4 and the next main loop is 3, so the segment runs down the pit lane
            // and on past PitJoin.
            var segment = new Car().SegmentTime(4, 3, track.PitLane.Distance(0.5f, 2));

            // A tenth of the segment keeps the car on the straight pit lane at y = -50 and marks
            // it as in the pit.
            var inPit = CarAt(4, TimeSpan.FromTicks(segment.Ticks / 10));
            var point = track.InterpolateCarPosition(inPit);
            Assert.True(inPit.InPit);
            Assert.Equal(TrackType.PitLane, inPit.SplineType);
            Assert.InRange(point.Y, -51, -49);

            // By half the segment the car has left the pit lane at the quarter-lap join. It lies
            // on the radius-100 circle between loop 2 (250) and loop 3 (500).
            var rejoined = CarAt(4, Half(segment));
            point = track.InterpolateCarPosition(rejoined);
            Assert.False(rejoined.InPit);
            Assert.Equal(TrackType.MainTrack, rejoined.SplineType);
            Assert.InRange(rejoined.LapDistance, 251, 499);
            Assert.InRange(Math.Sqrt(point.X * point.X + point.Y * point.Y), 99, 101);
        }

        [Fact]
        public void StoredRacingLineCarriesTheCars()
        {
            // A fresh temporary directory gives each run its own racing-line store, keyed by the
            // track name "Circle".
            var racingLines = new RacingLineManager(Directory.CreateTempSubdirectory().FullName);
            racingLines.RacingLines["Circle"] = Support.Circle(90, 8);
            var track = CircleTrack(racingLines);
            var car = CarAt(1, TimeSpan.FromSeconds(1));

            var point = track.InterpolateCarPosition(car);

            Assert.True(track.RacingLine);
            // Loop 2 sits at parameter 1 on the main track but projects to about 2 on the stored
            // racing line, which shows the loops are mapped onto that line.
            Assert.Equal(2f, track.RacingLineLoops.Single(x => x.ID == 2).Location, 2);
            // The car is drawn on the radius-90 racing line, while its lap distance still comes
            // from its angle round the main track.
            Assert.InRange(Math.Sqrt(point.X * point.X + point.Y * point.Y), 89, 91);
            // The lap distance is measured round the main track of 1000 m.
            var aroundTheTrack = Math.Atan2(point.Y, point.X) / (2 * Math.PI) * 1000;
            Assert.InRange(car.LapDistance, aroundTheTrack - 2, aroundTheTrack + 2);

            // New loops are projected onto the line afresh.
            track.Loops = new List<TrackerLoop> { new TrackerLoop { ID = 5, Location = 0 }, new TrackerLoop { ID = 6, Location = 2 } };
            point = track.InterpolateCarPosition(CarAt(5, TimeSpan.FromSeconds(1)));
            Assert.InRange(Math.Sqrt(point.X * point.X + point.Y * point.Y), 89, 91);
        }

        [Fact]
        public void InvertMirrorsTheMainTrackAndItsLoops()
        {
            var racingLines = new RacingLineManager(Directory.CreateTempSubdirectory().FullName);
            var track = CircleTrack(racingLines);
            // Taken before Invert so the reversed spline can be compared with it afterwards.
            var before = track.MainTrack.Spline(1);

            track.Invert();

            // Main loops are mirrored as 4 minus their parameter, turning 0, 1 and 2 into 4, 3 and
            // 2. The pit loop keeps 0.5.
            Assert.Equal(new[] { 4f, 3f, 2f, 0.5f }, track.Loops.Select(x => x.Location));
            Assert.Equal(before.X, track.MainTrack.Spline(3).X, 2);
            Assert.Equal(before.Y, track.MainTrack.Spline(3).Y, 2);
            // The pit lane is reversed as well, so it now starts at x = 100.
            Assert.Equal(new PointF(100, -50), track.PitLane.Spline(0));
            // Loop 1 now stands at the very end of the spline's parameter.
            var point = track.InterpolateCarPosition(CarAt(1, TimeSpan.FromSeconds(1)));
            Assert.InRange(Math.Sqrt(point.X * point.X + point.Y * point.Y), 99, 101);

            // The inverted track's racing line, once settled, is stored and carries the loops.
            var steps = 0;
            // Get is called repeatedly until the new racing line settles. The 5000-step cap keeps
            // the test from looping forever.
            while (!track.RacingLine && steps++ < 5000)
                track.MainTrack.RacingLine.Get();
            var line = racingLines.RacingLines["Circle"];
            Assert.Same(track.MainTrack.RacingLine.Spline, line);
            // Inverted loop 2 stands at parameter 3 of 4, so it should lie about three quarters of
            // the way along the stored line.
            Assert.InRange(track.RacingLineLoops.Single(x => x.ID == 2).Location / line.Count, 0.72, 0.78);
        }

        [Fact]
        public void SetupsReplaceTheEmptyOneRotateAndClear()
        {
            var track = new Track(null);
            var first = new TrackSetup { Name = "Long", Main = Support.Circle(100), Pit = new BezierSpline() };
            var second = new TrackSetup { Name = "Short", Main = Support.Circle(50), Pit = new BezierSpline() };

            // The first setup replaces the track's initial empty setup instead of joining the
            // others, so only the second one shows up in OtherTracks.
            track.AddSetup(first);
            track.AddSetup(second);
            Assert.Same(first, track.CurrentSetup);
            Assert.Same(second.Main, track.OtherTracks.Single());

            // Rotating makes the other setup current and moves the old current one into
            // OtherSetups.
            track.RotateSetup();
            Assert.Same(second, track.CurrentSetup);
            Assert.Same(first, track.OtherSetups.Single());

            // A setup without a pit lane inverts its main track alone.
            track.Invert();
            // Inverting mirrors the radius-50 circle, so parameter 1 lands at y = -50.
            Assert.Equal(-50, track.MainTrack.Spline(1).Y, 2);

            track.Clear();
            Assert.Equal("empty", track.CurrentSetup.Name);
            Assert.Empty(track.OtherSetups);
            Assert.Empty(track.MainTrack);
            // Invert is called on the cleared, empty track to show it runs without a main track or
            // pit lane.
            track.Invert();
        }
    }
}
