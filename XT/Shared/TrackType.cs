/*
 * Marks a loop or spline as main track or pit lane.
 */
namespace XT.Shared
{
    public enum TrackType
    {
        MainTrack,
        PitLane
    }
}
