/*
 * Holds one track layout: main and pit splines, start/finish and pit-in points, and further main
 * splines.
 */
using System.Collections.Generic;
using System.Drawing;

namespace XT.Shared
{
    public class TrackSetup
    {
        public string Name { get; set; }
        public BezierSpline Main { get; set; }
        public BezierSpline Pit { get; set; }

        public PointF PitIn { get; set; }
        public PointF StartFinish { get; set; }
        public List<BezierSpline> OtherMains {get;set;}
    }
}
