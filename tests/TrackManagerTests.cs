/*
 * Serves track names and SVGs from a local HttpListener named by XT_TRACK_SERVER. The test then
 * checks that TrackManager fetches the name list in the background, asks for each SVG by track
 * name, and keeps the last list when a later fetch finds no server.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using XT.Shared;
using Xunit;

namespace Tests
{
    public class TrackManagerTests
    {
        [Fact]
        public async Task FetchesTrackNamesAndSvgFromTheServerInTheSetting()
        {
            var port = Support.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            _ = Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    // Any path but the list names its last segment in the SVG, so the test can see
                    // which track was asked for.
                    var body = context.Request.Url.AbsolutePath == "/x2tracker/tracks" ? "Oval,Circle" : "<svg id=\"" + context.Request.Url.Segments.Last() + "\"/>";
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            // Set before the manager is made.
            Environment.SetEnvironmentVariable("XT_TRACK_SERVER", "http://127.0.0.1:" + port);
            var manager = new TrackManager();

            manager.Fetch();

            // Fetch returns before the names arrive, hence the polling.
            Assert.True(Support.Eventually(() => manager.TrackNames.Count == 2));
            Assert.Equal(new[] { "Oval", "Circle" }, manager.TrackNames);
            Assert.Equal("<svg id=\"Oval\"/>", await manager.GetSVG("Oval"));

            listener.Stop();
            manager.Fetch();
            // Gives the failing fetch time to finish before the list is checked as kept.
            Thread.Sleep(300);
            Assert.Equal(new[] { "Oval", "Circle" }, manager.TrackNames);
            // Cleared so that later tests do not see this server.
            Environment.SetEnvironmentVariable("XT_TRACK_SERVER", null);
        }
    }
}
