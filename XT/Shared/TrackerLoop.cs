/*
 * A loop cars are detected at: ID, spline location, track type.
 */
namespace XT.Shared
{
    public class TrackerLoop
    {
        public int ID { get; set; }
        public float Location { get; set; }
        public TrackType Type { get; set; }
    }
}
