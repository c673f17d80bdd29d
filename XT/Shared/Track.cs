/*
 * Holds one track's current layout (main and pit splines), its other layouts and its loops, and
 * estimates where each car is between loop detections. InterpolateCarPosition finds the loop a car
 * last passed and takes the next loop from NextLoop's cache. It then moves the car along the
 * spline by the share of the expected segment time that has passed, on the racing line from
 * RacingLineManager under this track's Name when one exists. When the main track's RacingLine
 * raises ConvertedToSpline, the handler stores the spline in the manager and projects the loops
 * onto it. Changing Loops, rotating setups or inverting clears the next-loop cache.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace XT.Shared
{
    public class Track
    {
        public TimeSpan InactiveTimeoutTrack { get; set; }

        public TimeSpan InactiveTimeoutPit { get; set; }

        [JsonIgnore]
        public BezierSpline MainTrack {
            get { 
                return _currentSetup.Main;
            }
            set { 
                _currentSetup.Main = value;
            }
        }

        [JsonIgnore]
        public BezierSpline PitLane
        {
            get
            {
                return _currentSetup.Pit;
            }
        }

        public string Name { get; set; }

        private List<TrackSetup> _otherSetups = new List<TrackSetup>();
        public List<TrackSetup> OtherSetups { 
            get { return _otherSetups; }
            set { _otherSetups = value; }
        }
        /// <summary>
        /// Placeholder setup named "empty", so MainTrack and PitLane are not null before a setup is
        /// added; AddSetup replaces it rather than queuing behind it.
        /// </summary>
        private TrackSetup _currentSetup = new TrackSetup(){Name = "empty", Main = new BezierSpline(), Pit = new BezierSpline()};

        public TrackSetup CurrentSetup { get {
                return _currentSetup;
            }
            set {
                _currentSetup = value;
            }
        }
        private List<TrackerLoop> _loops;

        public List<TrackerLoop> Loops { get { 
                return _loops;
            } set { 
                _loops = value;
                // The next-loop cache is keyed by loop instances, so it must be cleared whenever
                // the loop list changes, and the loops are projected onto the racing line afresh.
                _nextLoops.Clear();
                RacingLineLoops = new List<TrackerLoop>();
            }
        }
        
        public int PitOut { get; set; }
        public float PitJoin { get; set; }

        /// <summary>
        /// Maps each loop instance to the loop a car reaches after it, filled lazily by NextLoop.
        /// </summary>
        private Dictionary<TrackerLoop, TrackerLoop> _nextLoops = new Dictionary<TrackerLoop, TrackerLoop>();

        public Track(RacingLineManager rclm)
        {
            Cars = new List<Car>();
            Loops = new List<TrackerLoop> ();
            // Before any setup is added, this racing line belongs to the placeholder main track.
            MainTrack.RacingLine = new RacingLine(MainTrack);
            MainTrack.RacingLine.ConvertedToSpline += RacingLine_ConvertedToSpline;
            RacingLineManager = rclm;
            RacingLineLoops = new List<TrackerLoop>();
        }

        public List<Car> Cars { get; set; }
        
        public Point Start { get; set; }
        public int InfoTexture { get; set; }

        /// <summary>
        /// Returns the estimated position and, along the way, updates the car's AtLoop, Late,
        /// InPit, LastSpline, Angle, Speed, LastPoint, LapDistance and SplineType.
        /// </summary>
        public PointF InterpolateCarPosition(Car car)
        {
            try
            {
                // Missing data (no main track, no loops, no last loop or an unknown loop ID)
                // returns Start, and any exception returns the origin.
                if (MainTrack == null || MainTrack.Count == 0)
                {
                    return Start;
                }
                if(Loops.Count == 0)
                {
                    return Start;
                }
                if(car.LastLoop < 0)
                {
                    return Start;
                }
                var prevLoop = Loops.FirstOrDefault(x => x.ID == car.LastLoop);
                if(prevLoop == null)
                {
                    return Start;
                }
                var track = (prevLoop.Type == TrackType.MainTrack) ? MainTrack : PitLane;
                var nextLoop = NextLoop(prevLoop);

                // On the main track the racing line replaces the centre line, and the loops are
                // swapped for their racing-line copies with the same IDs, which are projected on
                // first use.
                if(RacingLine && prevLoop.Type == TrackType.MainTrack)
                {
                    if(RacingLineLoops.Count == 0)
                    {
                        ProjectLoopsOntoRacingLine();
                    }
                    track = RacingLineManager.RacingLines[Name];
                    prevLoop = RacingLineLoops.FirstOrDefault(x => x.ID == prevLoop.ID);
                    nextLoop = RacingLineLoops.FirstOrDefault(x => x.ID == nextLoop.ID);
                }
                // With no next loop, the car is shown at the loop it last passed.
                if(nextLoop == null)
                {
                    return track.Spline(prevLoop.Location);
                }

                var currentTime = DateTime.Now;
                var ms_since_last_message = (currentTime - car.LastTime).TotalMilliseconds;

                var start = prevLoop.Location;
                var end = nextLoop.Location;

                var distance = track.Distance(start, end);

                var segmenttime = car.SegmentTime(prevLoop.ID, nextLoop.ID, distance).TotalMilliseconds * car.TimeFactor;

                // Share of the expected segment time that has passed since the car's last message;
                // e.g. 500 ms into a 2000 ms segment gives 0.25, while 2500 ms gives Late = 500,
                // sets AtLoop to the next loop and holds progress at 1.
                var progress = (float)(ms_since_last_message / segmenttime);

                if(progress > 1f)
                {
                    car.Late = ms_since_last_message - segmenttime;
                    car.AtLoop = nextLoop.ID;
                    progress = 1f;
                }
                else
                {
                    car.AtLoop = -1;
                }
                car.InPit = prevLoop.Type == TrackType.PitLane;

                TrackType type = prevLoop.Type;
                // From the pit-exit loop the segment runs to the end of the pit lane and then
                // along the main track from PitJoin, so progress is split by the two distances.
                // E.g. 30 on the pit and 70 on the track give a ratio of 0.3, so 0.15 becomes 0.5
                // of the way to PitLane.Count and 0.65 becomes 0.5 of the way from PitJoin.
                if(prevLoop.ID == PitOut)
                {
                    // Calculate ratio of distances for track/pit
                    var pitdistance = PitLane.Distance(prevLoop.Location, PitLane.Count);
                    var trackdistance = MainTrack.Distance(PitJoin, nextLoop.Location);
                    var ratio = pitdistance / (pitdistance + trackdistance);
                    if(progress < ratio)
                    {
                        end = PitLane.Count;
                        progress /= ratio;
                    }
                    else
                    {
                        progress = (progress - ratio)/(1 - ratio);
                        start = PitJoin;
                        track = MainTrack;
                        type = TrackType.MainTrack;
                        car.InPit = false;
                    }
                }

                // UniformInterpolation maps progress between start and end to a spline parameter,
                // and the first derivative there gives the heading.
                var interpolPoint = track.UniformInterpolation(progress, start, end);
                var location = track.Spline(interpolPoint);

                var firstOrder = track.FirstOrderSpline(interpolPoint);

                car.LastSpline = interpolPoint;
                // Heading in degrees from the tangent (x, y): a tangent of (0, 1) gives 180 and
                // (1, 0) gives 90.
                car.Angle = (Math.PI - Math.Atan2(firstOrder.X, firstOrder.Y)) / Math.PI * 180.0;
                // Distance from the previously returned point divided by the seconds since the
                // car's last message.
                car.Speed = Geometry.Distance(location, car.LastPoint) / (ms_since_last_message/1000.0);
                car.LastPoint = location;

                // The distance is measured round the main track, so a point on the racing line or
                // the pit lane is first projected onto it; the result is scaled by Length/1e6 over
                // the main-track arc length.
                var mainPoint = track == MainTrack ? interpolPoint : MainTrack.ProjectPoint(location);
                car.LapDistance = (int)Math.Round( (MainTrack.Distance(StartLocation, mainPoint) * Length / 1000000f) / MainTrack.ArcLength);
                car.SplineType = type;
                return location;
            } catch
            {

            }
            return new PointF();
        }

        public Dictionary<int, TrackerLoop> NextLoops { get {
                // Copy of the cache keyed by loop ID; two cached loops with the same ID make
                // ToDictionary throw.
                return _nextLoops.ToDictionary(x => x.Key.ID, y => y.Value);
            }
        }

        /// <summary>
        /// Picks the loop of the same type with the smallest location strictly greater than the
        /// current one, wrapping to the smallest overall, while the pit-exit loop searches the main
        /// track from PitJoin. E.g. with main loops at 1.0, 4.0 and 7.5, the next after 4.0 is 7.5
        /// and the next after 7.5 is 1.0. Throws when no loop of that type exists.
        /// </summary>
        private TrackerLoop NextLoop(TrackerLoop prevLoop)
        {
            if(_nextLoops.ContainsKey(prevLoop))
            {
                return _nextLoops[prevLoop];
            }
            var track = (prevLoop.ID == PitOut) ? TrackType.MainTrack : prevLoop.Type;
            var location = (prevLoop.ID == PitOut) ? PitJoin : prevLoop.Location;
            var sortedLoops = Loops.Where(x => x.Type == track).OrderByDescending(x => x.Location);
            var loopsAhead = sortedLoops.Where(x => x.Location > location).ToList();
            var next = loopsAhead.Any() ? loopsAhead.Last() : sortedLoops.Last();
            _nextLoops[prevLoop] = next;
            return _nextLoops[prevLoop];
        }
        
        public long Length { get; set; }

        [JsonIgnore]
        public List<BezierSpline> OtherTracks { get {
                return _otherSetups.Select(x => x.Main).ToList();
            } }

        [JsonIgnore]
        public PointF StartFinish { get {
                return _currentSetup.StartFinish;
            } }
        [JsonIgnore]
        public PointF PitIn { get {
                return _currentSetup.PitIn;
            }
        }

        public float StartLocation { get; set; }

        public RacingLineManager RacingLineManager { get; set; }

        public List<TrackerLoop> RacingLineLoops { get; set; }

        /// <summary>
        /// True only when the manager holds a non-null spline under this track's Name.
        /// </summary>
        public bool RacingLine { get {
                return RacingLineManager != null
                    && RacingLineManager.RacingLines != null
                    && RacingLineManager.RacingLines.ContainsKey(Name)
                    && RacingLineManager.RacingLines[Name] != null;
            } }

        /// <summary>
        /// Moves the current setup to the end of the list and makes the first one current, cycling
        /// through all setups; with no other setups the current one stays.
        /// </summary>
        public void RotateSetup()
        {
            _otherSetups.Add(_currentSetup);
            _currentSetup = _otherSetups.First();
            _nextLoops.Clear();
            _otherSetups.RemoveAt(0);
        }

        /// <summary>
        /// The setup's main track must already have a RacingLine, since its event is subscribed
        /// here. The first setup added replaces the placeholder, and later ones queue in
        /// OtherSetups.
        /// </summary>
        public void AddSetup(TrackSetup setup)
        {
            setup.Main.RacingLine.ConvertedToSpline += RacingLine_ConvertedToSpline;
            if(_currentSetup.Name == "empty")
            {
                _currentSetup = setup;
                return;
            }
            _otherSetups.Add(setup);
        }

        /// <summary>
        /// Restores the placeholder setup and gives its main track a fresh racing line hooked to
        /// this track.
        /// </summary>
        public void Clear()
        {
            _otherSetups.Clear();
            _currentSetup = new TrackSetup(){Name = "empty", Main = new BezierSpline(), Pit = new BezierSpline()};
            RacingLineLoops.Clear();
            MainTrack.RacingLine = new RacingLine(MainTrack);
            MainTrack.RacingLine.ConvertedToSpline += RacingLine_ConvertedToSpline;
        }

        /// <summary>
        /// Overwrites any spline stored under Name, then projects the loops onto it.
        /// </summary>
        private void RacingLine_ConvertedToSpline(object sender, EventArgs e)
        {
            if(RacingLineManager != null)
            {
                RacingLineManager.RacingLines[Name] = MainTrack.RacingLine.Spline;
            }
            ProjectLoopsOntoRacingLine();
        }

        /// <summary>
        /// Main-track loops move to the racing-line parameter ProjectPoint returns for their
        /// main-track point, taken modulo the racing line's segment count so that a projection at
        /// the very end wraps to the start. Pit loops keep their location.
        /// </summary>
        private void ProjectLoopsOntoRacingLine()
        {
            RacingLineLoops = new List<TrackerLoop>();
            foreach(var l in Loops)
            {
                RacingLineLoops.Add(new TrackerLoop(){
                    ID = l.ID,
                    Location = (l.Type == TrackType.MainTrack ? 
                        (RacingLineManager.RacingLines[Name].ProjectPoint(MainTrack.Spline(l.Location)) 
                            % RacingLineManager.RacingLines[Name].Count) : l.Location),
                    Type = l.Type
                });
            }
        }

        /// <summary>
        /// Reverses the driving direction: main-track loop locations are mirrored as Count −
        /// location (e.g. 3 on a 20-segment track becomes 17), and the racing line is rebuilt from
        /// scratch for the reversed main track.
        /// </summary>
        public void Invert()
        {
            MainTrack.Invert();
            PitLane.Invert();
            Loops.Where(x => x.Type == TrackType.MainTrack).ToList().ForEach(x => x.Location = (MainTrack.Count) - x.Location);
            _nextLoops.Clear();
            MainTrack.RacingLine = new RacingLine(MainTrack);
            MainTrack.RacingLine.ConvertedToSpline += RacingLine_ConvertedToSpline;
        }
    }
}
