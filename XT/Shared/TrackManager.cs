/*
 * Downloads the list of track names and single track SVGs from a server whose base address comes
 * from the XT_TRACK_SERVER environment variable, with a built-in fallback. Fetch replaces
 * TrackNames with the comma-separated reply, and GetSVG hands back the download task itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace XT.Shared
{
    public class TrackManager
    {
        /// <summary>
        /// Read on each use, so changing the variable affects later requests.
        /// </summary>
        private static string HOST => Environment.GetEnvironmentVariable("XT_TRACK_SERVER") ?? "https://live.trackserver.example";
        private const string TRACK_MANAGER_LIST_URL = "/x2tracker/tracks";
        private const string TRACK_SVG_URL = "/x2tracker/tracks/{0}";

        public List<string> TrackNames { get; set; }
        public bool Visible { get; set; }
        public string TrackSVG { get; set; }

        public TrackManager()
        {
            TrackNames = new List<string>();
        }

        /// <summary>
        /// Returns before the reply arrives; a failure, whether on starting or in the callback,
        /// leaves TrackNames unchanged.
        /// </summary>
        public void Fetch()
        {
            try
            {
                var web = new WebClient();
                web.Encoding = Encoding.UTF8;
                web.DownloadStringCompleted += (object sender, DownloadStringCompletedEventArgs args) => {
                    try{
                        TrackNames = args.Result.Split(',').ToList();
                    } catch{}
                    web.Dispose();
                };
                web.DownloadStringAsync(new Uri(HOST + TRACK_MANAGER_LIST_URL));
            } catch { }
        }

        /// <summary>
        /// Returns null only if starting the download throws; the client is disposed once the task
        /// finishes, whatever its outcome.
        /// </summary>
        public Task<string> GetSVG(string trackname)
        {
            try
            {
                var web = new WebClient();
                var download = web.DownloadStringTaskAsync(new Uri(HOST + string.Format(TRACK_SVG_URL, trackname)));
                download.ContinueWith(t => web.Dispose());
                return download;
            } catch { }
            return null;
        }
    }
}
