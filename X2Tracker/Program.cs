using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using XT.External;
using XT.Shared;

namespace X2Tracker
{
    /// <summary>
    /// The tracker's start: passings read from the X2 server move the cars along the track, and
    /// their lap distances go to the External feed's clients five times a second until Enter,
    /// while the track's racing line is relaxed.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: X2Tracker <track file> <X2 connection settings file>");
                return;
            }
            var track = LoadTrack(args[0]);

            var connection = new X2Connection();
            connection.Parse(JObject.Parse(File.ReadAllText(args[1])));
            connection.Connected += (sender, e) => Console.WriteLine("Connected to X2 server {0}", connection.Hostname);
            connection.Disconnected += (sender, e) => Console.WriteLine("Disconnected from X2 server {0}", connection.Hostname);
            connection.Passing += (sender, e) => OnPassing(track, e);

            var external = new External();
            external.Start();
            connection.Start();

            using (new Timer(state => SendLapDistances(track, external), null, 0, 200))
            {
                Console.ReadLine();
            }
            connection.Stop();
        }

        /// <summary>
        /// The file holds the Track's own JSON; its CurrentSetup goes in through AddSetup.
        /// </summary>
        private static Track LoadTrack(string path)
        {
            var json = JObject.Parse(File.ReadAllText(path));
            var setup = json["CurrentSetup"].ToObject<TrackSetup>();
            json.Remove("CurrentSetup");

            var track = new Track(new RacingLineManager(Persistence.DataFolder));
            JsonConvert.PopulateObject(json.ToString(), track);
            track.AddSetup(setup);
            return track;
        }

        private static void OnPassing(Track track, PassingEventArgs e)
        {
            lock (track.Cars)
            {
                var car = track.Cars.FirstOrDefault(x => x.TransponderID == e.TransponderID);
                if (car == null)
                {
                    car = new Car() { TransponderID = e.TransponderID };
                    track.Cars.Add(car);
                }
                if (e.Competitor != null)
                    car.Parse(e.Competitor);
                car.LastLoop = (int)e.LoopID;
                Console.WriteLine("Transponder {0} ({1} {2}) passed loop {3}", e.TransponderID, car.Number, car.LastName, e.LoopID);
            }
        }

        private static void SendLapDistances(Track track, External external)
        {
            lock (track.Cars)
            {
                track.Cars.ForEach(x => track.InterpolateCarPosition(x));
                external.SendToAll(new CarsLapDistanceLine(track.Cars));
                // Until the track has a racing line, one step relaxes it; once it settles, the
                // track stores it and it is kept in the data folder for the next start.
                if (!track.RacingLine)
                {
                    track.MainTrack.RacingLine.Get();
                    if (track.RacingLine && !track.RacingLineManager.Save())
                        Console.WriteLine("Could not keep the racing line in {0}", Persistence.DataFolder);
                }
            }
        }
    }
}
