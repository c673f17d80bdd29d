/*
 * Tracks one car: identity copied from a competitor record, drawing state, and observed travel
 * times between pairs of timing loops. Each set of LastLoop times the segment from the previous
 * loop, and when that segment was timed before, it sets TimeFactor to the new time divided by the
 * old one. SegmentTime seeds the same table with a distance-based estimate, which then serves as
 * the baseline for the next passing.
 */
using System;
using System.Drawing;
using MylapsSDK.Objects;
using XT.Graphics;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace XT.Shared
{
    public class Car
    {
        private int _lastLoop = -1;

        /// <summary>
        /// Each new car takes the next color from the shared dark pool.
        /// </summary>
        [JsonIgnore()]
        Color _color = XT.Graphics.ColorMaps.DarkColor;

        Dictionary<Tuple<int, int>, TimeSpan> _segmentTimes = new Dictionary<Tuple<int, int>, TimeSpan>();

        bool _isActive = false;

        public Car()
        {
            this.LastTime = DateTime.Now;
            this.TimeFactor = 1.0f;
        }

        public float TimeFactor { get; set; }

        [JsonIgnore()]
        public int LastLoop
        {
            get
            {
                return _lastLoop;
            }
            set
            {               
                // The first assignment has nothing to time from, so it only stores the loop and
                // the time.
                if (_lastLoop >= 0)
                {
                    var ts = (DateTime.Now - LastTime);
                    // A repeat of the same loop within one second is dropped without touching
                    // LastTime, so timing continues from the first read.
                    if (ts.TotalSeconds < 1 && value == _lastLoop)
                    {
                        return;
                    }
                    // Gaps of five minutes or more are not recorded, but the loop and time still
                    // update below.
                    if (ts.TotalMinutes < 5) 
                    {
                        var key = new Tuple<int, int>(_lastLoop, value);
                        if (SplineType != TrackType.PitLane && _segmentTimes.ContainsKey(key))
                        {
                            // E.g. a stored 20 s and 22 s now give TimeFactor 1.1, then 22 s
                            // replaces the stored time. Pit lane segments update the table but
                            // keep TimeFactor.
                            this.TimeFactor = (float)(ts.TotalMilliseconds / _segmentTimes[key].TotalMilliseconds);
                        }
                        _segmentTimes[key] = ts;
                    }
                }

                _lastLoop = value;
                LastTime = DateTime.Now;
            }
        }

        public DateTime LastTime { get; set; }

        public uint BackupTransponderID { get; set; }

        /// <summary>
        /// Unique MYLAPS TransponderID.
        /// </summary>
        public uint TransponderID
        {
            get;
            set;
        }
     
        public PointF LastPoint { get; set; }

        public double Speed { get; set; }

        /// <summary>
        /// First name of shown competitor.
        /// </summary>
        public string FirstName
        {
            get;
            set;
        }

        /// <summary>
        /// Last name of shown competitor.
        /// </summary>
        public string LastName
        {
            get;
            set;
        }

        /// <summary>
        /// String holding the number of the competitor, e.g. NK001.
        /// </summary>
        public string Number
        {
            get;
            set;
        }
        public Color Color
        {
            get
            {
                return _color;
            }
            set
            {
                _color = value;
            }
        }

        [JsonIgnore()]
        public int InfoTexture { get; set; }
        
        public double Angle { get; set; }

        [JsonIgnore()]
        public int Labelwidth { get; set; }

        public int AtLoop { get; set; }
        public float LastSpline { get; set; }

        public bool ShowTag { get; set; }

        public float LastTf { get; set; }


        public DateTime ActivityChanged { get; set; }
        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            set
            {
                // ActivityChanged is stamped only on a real change.
                if (_isActive == value)
                    return;

                _isActive = value;
                ActivityChanged = DateTime.Now;
            }
        }

        public bool IsBlocked { get; set; }

        public int ActualNumber
        {
            get
            {
                int n = 0;
                // TryParse leaves n at 0 on failure, so NK001 yields 0.
                int.TryParse(this.Number, out n);

                return n;
            }
        }

        public bool IsRunningFromBackup { get; set; }

        public bool Enabled { get; set; }

        public bool InPit { get; set; }

        public int LapDistance { get; set; }

        public TrackType SplineType { get; set; }
        public double Late { get; set; }

        public int NextLoop { get; set; }

        public TimeSpan SegmentTime(int lastLoopID, int nextLoopID, float distance)
        {
            var key = new Tuple<int, int>(lastLoopID, nextLoopID);
            if (!_segmentTimes.ContainsKey(key))
            {
                // The estimate is distance/18 seconds, e.g. 360 gives 20 s; storing it makes it
                // the baseline for the next TimeFactor.
                _segmentTimes[key] = TimeSpan.FromSeconds(distance / 18);
            }

            return _segmentTimes[key];
        }

        public void Parse(Competitor competitor)
        {
            LastName = competitor.LastName;
            FirstName = competitor.FirstName;
            Number = competitor.Number;
        }
    }
}
