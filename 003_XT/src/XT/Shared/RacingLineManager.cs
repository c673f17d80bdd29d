using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace XT.Shared
{
    /// <summary>
    /// Keeps the finished racing-line splines, keyed by track name, in a single file inside the
    /// data folder.
    /// </summary>
    public class RacingLineManager
    {
        private string _datafolder;
        
        public Dictionary<string, BezierSpline> RacingLines { get; set; }

        private const string _filename = "rcls";

        public RacingLineManager(string datafolder)
        {
            _datafolder = datafolder;
            RacingLines = new Dictionary<string, BezierSpline>();
            Load();
        }

        public void Load()
        {
            // A file that is missing or unreadable leaves the dictionary as it was; no error is
            // raised.
            try
            {
                var json = File.ReadAllText(Path.Combine(_datafolder, _filename));
                // If the file holds the JSON literal null, RacingLines becomes null;
                // Track.RacingLine checks for that case.
                RacingLines = JsonConvert.DeserializeObject<Dictionary<string, BezierSpline>>(json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Write failures are swallowed, so a failed save is silent.
        /// </summary>
        public void Save()
        {
            try
            {
                var json = JsonConvert.SerializeObject(RacingLines);
                File.WriteAllText(Path.Combine(_datafolder, _filename), json);
            }
            catch
            {
            }
        }
    }
}
