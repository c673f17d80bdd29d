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
        private bool _unreadable;
        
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
            // A missing file or folder leaves the dictionary as it was; a file that exists but
            // cannot be read leaves it too, and Save then keeps that file rather than overwrite it.
            try
            {
                var json = File.ReadAllText(Path.Combine(_datafolder, _filename));
                // If the file holds the JSON literal null, RacingLines becomes null;
                // Track.RacingLine checks for that case.
                RacingLines = JsonConvert.DeserializeObject<Dictionary<string, BezierSpline>>(json);
                _unreadable = false;
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (Exception)
            {
                _unreadable = true;
            }
        }

        /// <summary>
        /// Returns false when the file could not be written, or was not read.
        /// </summary>
        public bool Save()
        {
            if (_unreadable)
                return false;
            try
            {
                var json = JsonConvert.SerializeObject(RacingLines);
                File.WriteAllText(Path.Combine(_datafolder, _filename), json);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
