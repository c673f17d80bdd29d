/*
 * Tests the racing line. A track's main setup is stepped until its line settles. The cyclic and
 * tridiagonal solvers are checked on known 4×4 systems and on bad input. RacingLineManager writes
 * its lines to a file in its folder, reads them back, and leaves a file it could not read as it
 * was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using XT.Shared;
using Xunit;

namespace Tests
{
    public class RacingLineTests
    {
        [Fact]
        public void SettledLineBecomesTheTracksClosedSpline()
        {
            var racingLines = new RacingLineManager(Directory.CreateTempSubdirectory().FullName);
            var track = new Track(racingLines) { Name = "Circle" };
            track.AddSetup(new TrackSetup { Name = "Circle", Main = Support.Circle(100), Pit = new BezierSpline() });
            track.Loops = new List<TrackerLoop> { new TrackerLoop { ID = 1, Location = 0 }, new TrackerLoop { ID = 2, Location = 2 } };

            var steps = 0;
            // Get is called until the track reports a settled line. The cap of 5000 steps makes a
            // line that never settles fail the assert instead of hanging.
            while (!track.RacingLine && steps++ < 5000)
                track.MainTrack.RacingLine.Get();

            Assert.True(track.RacingLine);
            var spline = racingLines.RacingLines["Circle"];
            // The settled spline is stored under the track's name and is the same object the main
            // track holds.
            Assert.Same(track.MainTrack.RacingLine.Spline, spline);
            // The line is closed: the last curve ends where the first begins.
            Assert.Equal(spline.Last().End, spline.First().Start);
            Assert.Equal(2, track.RacingLineLoops.Count);
            // Loop 2 sits at location 2 of the 4-curve circle, halfway round, so its location on
            // the line divided by the curve count should be near 0.5.
            Assert.InRange(track.RacingLineLoops[1].Location / spline.Count, 0.47, 0.53);
        }

        [Fact]
        public void SolversSolveKnownSystems()
        {
            double[] Ones(double value) => Enumerable.Repeat(value, 4).ToArray();
            var x = new double[] { 1, 2, 3, 4 };
            // The cyclic system 4 on the diagonal, 1 beside it and 1 in the corners.
            var cyclic = Enumerable.Range(0, 4).Select(i => 4 * x[i] + x[(i + 1) % 4] + x[(i + 3) % 4]).ToArray();
            // The same system without the corner terms, which is plain tridiagonal.
            var plain = new[] { 4 * x[0] + x[1], x[0] + 4 * x[1] + x[2], x[1] + 4 * x[2] + x[3], x[2] + 4 * x[3] };

            // Arguments are the band below, the diagonal, the band above, the two corner values
            // and the right-hand side. Results are rounded to 9 places to absorb float error.
            Assert.Equal(x, RacingLine.CyclicSolve(Ones(1), Ones(4), Ones(1), 1, 1, cyclic).Select(v => Math.Round(v, 9)));
            Assert.Equal(x, RacingLine.TridiagonalSolve(Ones(1), Ones(4), Ones(1), plain).Select(v => Math.Round(v, 9)));

            var two = new double[] { 1, 1 };
            // A cyclic system of only two unknowns is refused.
            Assert.Throws<ArgumentException>(() => RacingLine.CyclicSolve(two, two, two, 1, 1, two));
            // A right-hand side whose length differs from the bands is refused.
            Assert.Throws<ArgumentException>(() => RacingLine.TridiagonalSolve(Ones(1), Ones(4), Ones(1), two));
            Assert.Throws<InvalidOperationException>(() => RacingLine.TridiagonalSolve(Ones(1), Ones(0), Ones(1), plain));
            // In Thomas elimination the second pivot is 1 − 1·1/1 = 0, so the solve cannot go on.
            Assert.Throws<InvalidOperationException>(() => RacingLine.TridiagonalSolve(Ones(1), new double[] { 1, 1, 4, 4 }, Ones(1), plain));
        }

        [Fact]
        public void ManagerSavesAndLoadsTheLines()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var saved = new RacingLineManager(folder);
            Assert.Empty(saved.RacingLines);
            saved.RacingLines["Circle"] = Support.Circle(90);

            saved.Save();
            // A new manager on the same folder loads what Save wrote.
            var loaded = new RacingLineManager(folder);

            var line = loaded.RacingLines["Circle"];
            Assert.Equal(4, line.Count);
            Assert.Equal(saved.RacingLines["Circle"][2].Control1, line[2].Control1);
            // The loaded line is checked by its curve count, one control point and one arc
            // distance.
            Assert.Equal(saved.RacingLines["Circle"].Distance(0, 2), line.Distance(0, 2));

            // A file that can't be read is left as it is.
            File.WriteAllText(Path.Combine(folder, "rcls"), "{\"Circle\":[");
            var unread = new RacingLineManager(folder);
            unread.RacingLines["Oval"] = Support.Circle(50);
            // Save reports failure and does not overwrite the unread file with only the Oval line.
            Assert.False(unread.Save());
            Assert.Equal("{\"Circle\":[", File.ReadAllText(Path.Combine(folder, "rcls")));
        }
    }
}
