/*
 * Models a closed track centerline as a chain of cubic Bézier curves and measures positions along
 * it. A position t runs from 0 up to the curve count: its integer part picks the curve and its
 * fraction is the parameter within it. Sampling t every Resolution step builds cumulative
 * arc-length and heading-change tables. Distance, interpolation and offsets map t to an index into
 * these tables, and CalculateRacingLine relaxes nodes sideways within a fixed offset of the
 * centerline.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace XT.Shared
{
    public class BezierCurve
    {
        public PointF Start { get; set; }
        public PointF End { get; set; }
        public PointF Control1 { get; set; }
        public PointF Control2 { get; set; }

        public BezierCurve() { }

        public BezierCurve(PointF start, PointF c1, PointF c2, PointF end)
        {
            this.Start = start;
            this.Control1 = c1;
            this.Control2 = c2;
            this.End = end;
        }

        /// <summary>
        /// Bernstein form of the cubic: t=0 returns Start and t=1 returns End.
        /// </summary>
        public PointF Cubic(float t)
        {
            float oneMinusT = 1 - t;

            float x = oneMinusT * oneMinusT * oneMinusT * this.Start.X +
                     3 * oneMinusT * oneMinusT * t * this.Control1.X +
                     3 * oneMinusT * t * t * this.Control2.X +
                     t * t * t * this.End.X;

            float y = oneMinusT * oneMinusT * oneMinusT * this.Start.Y +
                     3 * oneMinusT * oneMinusT * t * this.Control1.Y +
                     3 * oneMinusT * t * t * this.Control2.Y +
                     t * t * t * this.End.Y;

            return new PointF(x, y);
        }

        /// <summary>
        /// Derivative of Cubic with respect to t, i.e. the tangent; Offset and the heading table
        /// use only its direction.
        /// </summary>
        public PointF FirstOrderCubic(float t)
        {
            float oneMinusT = 1 - t;

            var d1 = new PointF(
                3 * oneMinusT * oneMinusT * (this.Control1.X - this.Start.X),
                3 * oneMinusT * oneMinusT * (this.Control1.Y - this.Start.Y)
            );

            var d2 = new PointF(
                6 * oneMinusT * t * (this.Control2.X - this.Control1.X),
                6 * oneMinusT * t * (this.Control2.Y - this.Control1.Y)
            );

            var d3 = new PointF(
                3 * t * t * (this.End.X - this.Control2.X),
                3 * t * t * (this.End.Y - this.Control2.Y)
            );

            return new PointF(d1.X + d2.X + d3.X, d1.Y + d2.Y + d3.Y);
        }

        /// <summary>
        /// Swapping the end points and the controls traces the same shape backwards, so the new
        /// Cubic(t) equals the old Cubic(1-t).
        /// </summary>
        public void Invert()
        {
            var s = Start;
            var c = Control1;

            Start = End;
            Control1 = Control2;
            Control2 = c;
            End = s;
        }
    }

    public class BezierSpline : List<BezierCurve>
    {
        /// <summary>
        /// Step in t between table samples; at 0.001 each curve adds about 1000 entries, and every
        /// table lookup divides t by this value.
        /// </summary>
        public float Resolution = 0.001f;
        private readonly List<float> _arcLengths = new List<float>();

        private readonly List<float> _arcCurvatures = new List<float>();

        private readonly Dictionary<float, List<PointF>> _arcOffsets = new Dictionary<float, List<PointF>>();

        /// <summary>
        /// Count of Resolution steps ahead at which the tangent is sampled for the heading table.
        /// </summary>
        private int _apexShift =10;
        public List<Vector> RacingLineNodes = new List<Vector>();
        public BezierSpline()
        {
            RacingLine = new RacingLine(this);
        }

        public double Length
        {
            get;
            set;
        }

        public RacingLine RacingLine { get; set; }

        /// <summary>
        /// Last throws on an empty table, so the tables must be built before this is read.
        /// </summary>
        public float ArcLength { get { return _arcLengths.Last(); } }

        public List<float> ArcLengths
        {
            get
            {
                if (_arcLengths.Count == 0)
                {
                    CalculateArcLengths();
                }

                return _arcLengths;
            }
        }

        /// <summary>
        /// Hides List.Add so each added curve rebuilds the tables; a call through a
        /// List&lt;BezierCurve&gt; reference runs the base Add without a rebuild.
        /// </summary>
        public new void Add(BezierCurve c)
        {
            base.Add(c);
            CalculateArcLengths();
        }

        /// <summary>
        /// E.g. with 3 curves, t=2.25 evaluates curve 2 at 0.25, and t=3.0 wraps to curve 0 at 0; t
        /// must not be negative.
        /// </summary>
        public PointF Spline(float t)
        {
            int i = (int)Math.Floor(t);
            return this[i % Count].Cubic(t - i);
        }

        public PointF FirstOrderSpline(float t)
        {
            int i = (int)Math.Floor(t);
            return this[i % Count].FirstOrderCubic(t - i);
        }


        /// <summary>
        /// Steps t1 from t0 one Resolution at a time, forward for positive df and backward for
        /// negative df, until the table distance reaches |df| times the lap; with a 1000-unit lap,
        /// df=0.05 stops after 50 units. df=0 returns t0 at once.
        /// </summary>
        public float UniformInterpolation(float df, float t0)
        {
            //calcul t1 on a basis so that arcLength(t0,t1)=df*|length|
            if (_arcLengths.Count == 0)
            {
                this.CalculateArcLengths();
            }

            float l = Math.Abs(df) * _arcLengths.Last();
            float t1 = t0;
            if (df < 0)
            {
                while (Distance(t1, t0) < l)
                {
                    // Adding Count before the modulo keeps backward steps non-negative.
                    t1 = (t1 - Resolution + Count) % Count;
                }
            }
            else
            {
                while (Distance(t0, t1) < l)
                {
                    t1 = (t1 + Resolution) % Count;
                }
            }
            return t1;
        }
        /// <summary>
        /// Moves from t0 by fraction df of the arc distance t0→t1 using the cumulative length
        /// table, wrapping past the end like Distance, so t0 = Count starts at 0; e.g. df=0.5
        /// lands halfway along that stretch.
        /// </summary>
        public float UniformInterpolation(float df, float t0, float t1)
        {
            if (_arcLengths.Count == 0)
            {
                this.CalculateArcLengths();
            }

            float l0 = _arcLengths[((int)Math.Round(t0 / Resolution)) % _arcLengths.Count];
            float length = Distance(t0, t1);
            float l = (l0 + df * length) % _arcLengths.Last();
            // When l falls between entries, BinarySearch returns the complement of the next larger
            // entry's index. Entries 123.1 and 123.6 with l=123.4 give the index of 123.6, which
            // is then turned back into t.
            var index = _arcLengths.BinarySearch(l);
            if (index < 0)
                index = ~index;

            return index * Resolution;
        }

        /// <summary>
        /// Same search over the heading-change table, so positions advance by accumulated turning;
        /// since each step adds 0.01 to 0.011, a fixed df covers about 9% less t in bends than on
        /// straights.
        /// </summary>
        public float CurvedInterpolation(float df, float t0, float t1)
        {
            // Checking only _arcLengths works because CalculateArcLengths fills both tables
            // together.
            if (_arcLengths.Count == 0)
            {
                this.CalculateArcLengths();
            }

            float l0 = _arcCurvatures[((int)Math.Round(t0 / Resolution)) % _arcCurvatures.Count];
            float length = ArcCurvature(t0, t1);
            float l = (l0 + df * length) % _arcCurvatures.Last();
            var index = _arcCurvatures.BinarySearch(l);
            if (index < 0)
                index = ~index;

            return index * Resolution;
        }

        /// <summary>
        /// Offset polylines are cached per offset value until the arc tables are rebuilt.
        /// </summary>
        public List<PointF> Offset(float offset)
        {
            if (!_arcOffsets.ContainsKey(offset))
            {
                this.CalculateArcOffsets(offset);
            }
            return _arcOffsets[offset];
        }


        void CalculateArcOffsets(float offset)
        {
            List<PointF> points = new List<PointF>();
            float t = 0;
            while (t <= this.Count)
            {
                points.Add(Offset(t, offset));
                t += Resolution;
            }
            _arcOffsets[offset] = points;
        }

        /// <summary>
        /// The normal is the tangent turned a quarter turn, (-dy, dx): tangent (3,0) gives unit
        /// normal (0,1), so offset 5 moves the point +5 in y, and a negative offset moves it the
        /// other way. A zero tangent yields NaN coordinates.
        /// </summary>
        public PointF Offset(float t, float offset)
        {
            var point = Spline(t);
            var d = FirstOrderSpline(t);
            var normal = new Vector()
            {
                x = -d.Y,
                y = d.X
            };

            Vector unit = normal / normal.Length;
            Vector v = offset * unit;

            return new PointF(point.X + v.x, point.Y + v.y);
        }


        void CalculateArcLengths()
        {
            // Cached offsets come from the old geometry, so they are dropped here.
            _arcOffsets.Clear();
            _arcLengths.Clear();
            _arcCurvatures.Clear();
            var lastPoint = Spline(0);
            var lastZ = FirstOrderSpline(_apexShift * Resolution);
            var zu = (new Vector() { x = lastZ.X, y = lastZ.Y}).Unit();
            // Atan2(x, y) measures from the y axis; adding 2π, taking the remainder and dividing
            // by π gives a heading in [0, 2).
            var lastT = ((Math.Atan2(zu.x, zu.y) + 2 * Math.PI) % (Math.PI * 2)) / Math.PI;

            float l = 0;
            float curve = 0;
            float t = Resolution;

            while (t <= Count)
            {
                var p = Spline(t);

                l += (float)Geometry.Distance(lastPoint, p);
                _arcLengths.Add(l);
                lastPoint = p;

                var z = FirstOrderSpline((t + _apexShift * Resolution) % Count);

                var curT = ((Math.Atan2(z.X, z.Y) + 2 * Math.PI) % (Math.PI * 2)) / Math.PI;

                // The change is clamped to [0.01, 0.011]: a straight adds 0.01, a bend changing by
                // 0.05 adds 0.011, and a wrap from 1.999 to 0.001 also adds only 0.011.
                double curveTime = (Math.Max(Math.Min(Math.Abs(curT - lastT), 0.011f), 0.01f));
                curve = (float)(curve + curveTime);
                _arcCurvatures.Add(curve);

                lastT = curT;
                t += Resolution;
            }
        }

        /// <summary>
        /// Places nodes about every 7 length units, each anchored to its sample t. It then iterates
        /// a damped spring model that moves nodes only across the track and keeps each node within
        /// maxOffset of its anchor.
        /// </summary>
        public void CalculateRacingLine(float maxOffset)
        {
            CalculateArcLengths();

          

            // Its length equals |maxOffset| because Offset scales a unit normal; it is the clamp
            // radius below.
            Vector maxOffsetV = (Vector)Spline(0) - (Vector)Offset(0, maxOffset);

            int nodeDistance = 7;
            var points = new List<Vector>() { };
            var splineLocations = new List<float>();
            var velocities = new List<Vector>();

            var forces = new List<Vector>();
            int lastIndex=0;
            for (int i = 0; i < ArcLengths.Count; i++)
            {
                // Index 0 always equals lastIndex initially, so the first node lands after
                // nodeDistance of travel, not at t=0.
                if (ArcLengths[i] - ArcLengths[lastIndex] >= nodeDistance)
                {
                    var p = Spline(i * Resolution);
                    splineLocations.Add(i * Resolution);
                    points.Add(new Vector{ x = p.X, y = p.Y});
                    forces.Add(new Vector());
                    velocities.Add(new Vector());
                    lastIndex = i;
                }
            }

            int n = points.Count;
            float stiffness = 1;
            float nodeMass = 2;
            float timestep = 1;
            float damping = 0.1f;
            int maxStep = 1;

            int maxStepPerPoint = 100000;
            bool simplify = false;

            for (int steps = 0; steps < maxStep; steps++)
            {

                // This assigns the same list, so in-place updates to points show through
                // RacingLineNodes.
                RacingLineNodes = points;
                if (simplify)
                {
                    int c = 0;

                    for (int i = 0; i < n; i += 2)
                    {
                        points[c] = points[i];
                        forces[c] = forces[i];
                        velocities[c] = velocities[i];
                        c++;
                    }
                    points.RemoveRange(c, points.Count - c);
                    forces.RemoveRange(c, forces.Count - c);
                    velocities.RemoveRange(c, velocities.Count - c);
                    n = points.Count;
                }

                for (int s = 0; s < maxStepPerPoint; s++)
                {
                    for (int i = 0; i < n; i++)
                    {
                        forces[i] = new Vector();
                    }    
                    for (int i = 0; i < n; i++)
                    {
                        var v1 = points[i];
                        var v = points[(i + 1) % n];
                        var v2 = points[(i + 2) % n];
                        var ba = new Vector() { x = v1.x - v.x, y = v1.y - v.y};
                        var bc = new Vector() { x = v2.x - v.x, y = v2.y - v.y };
                        // Cross product of the unit vectors from the middle node, i.e. the sine of
                        // the bend: 0 for collinear nodes, with the sign set by the turn
                        // direction.
                        var angle = bc.Unit().x * ba.Unit().y - bc.Unit().y * ba.Unit().x;
                        var fx = stiffness / bc.Length * angle * bc.Unit().y;
                        var fy = stiffness / bc.Length * angle * -(bc.Unit().x);
                        forces[i] += new Vector() {x = fx, y = fy };
                        // The middle node takes -2 times each outer force, so the three forces sum
                        // to zero.
                        forces[(i + 1) % n] += new Vector(){x = -2 * (fx), y = -2 * (fy)};
                        forces[(i + 2) % n] += new Vector(){ x = fx, y = fy };
                    }

                    float totalDisplacement = 0;
                    for (int i = 0; i < n; i++)
                    {
                        // Span across the track at this anchor; projecting the force onto it
                        // removes any component along the track.
                        Vector maxoff = (Vector)Offset(splineLocations[i], -maxOffset) - (Vector)Offset(splineLocations[i], maxOffset);
                        Vector limitdir = maxoff / maxoff.Length;

                        forces[i] = (forces[i].x * limitdir.x + forces[i].y * limitdir.y) * maxoff.Unit();
                        // Velocity update with damping; the force is divided by the node mass.
                        velocities[i] += timestep * (forces[i] / nodeMass - damping * velocities[i]);

                        Vector newPoint = points[i] + timestep * velocities[i];
                        PointF splinePoint = Spline(splineLocations[i]);
                        Vector directionMovement = newPoint - (Vector)splinePoint;
                        // A node that would drift farther than |maxOffset| from its anchor is
                        // pulled back to that distance in the same direction.
                        if (directionMovement.Length > maxOffsetV.Length)
                        {
                            directionMovement = maxOffsetV.Length * directionMovement.Unit();
                        }
                        totalDisplacement += ((Vector)splinePoint + directionMovement - points[i]).Length;

                        points[i] = (Vector)splinePoint + directionMovement;
                    }
                    // Ends early only when no node moved at all in a step.
                    if (totalDisplacement == 0)
                        break;
                }
                simplify = true;
            }
        }

        /// <summary>
        /// Heading change of the single step at t; below one step both reads hit entry 0, so the
        /// result is 0.
        /// </summary>
        public float GetCurvature(float t)
        {
            return _arcCurvatures[(int)(t / Resolution)] - _arcCurvatures[Math.Max(0, (int)(t / Resolution) - 1)];
        }
        /// <summary>
        /// l0 and l1 are spline positions, rounded to table indices. The result is the forward
        /// length from l0 to l1, wrapping at the end: with a 1000-unit lap, entries 990 and 10 give
        /// 1000-990+10 = 20. Equal indices give 0.
        /// </summary>
        public float Distance(float l0, float l1)
        {
            if (_arcLengths.Count == 0)
            {
                this.CalculateArcLengths();
            }

            int i0 = ((int)Math.Round(l0 / Resolution )) % _arcLengths.Count;
            int i1 = ((int)Math.Round(l1 / Resolution)) % _arcLengths.Count;

            if (i0 == i1)
                return 0;

            if (i1 > i0)
            {
                return _arcLengths[i1] - _arcLengths[i0];
            }
            else
            {
                return _arcLengths.Last() - _arcLengths[i0] + _arcLengths[i1];
            }
        }
        /// <summary>
        /// Same forward measure over the heading-change table; without an equality check, equal
        /// indices take the wrap branch and return the full lap total.
        /// </summary>
        public float ArcCurvature(float l0, float l1)
        {
            if (_arcLengths.Count == 0)
            {
                this.CalculateArcLengths();
            }

            int i0 = ((int)Math.Round(l0 / Resolution)) % _arcCurvatures.Count;
            int i1 = ((int)Math.Round(l1 / Resolution)) % _arcCurvatures.Count;

            if (i1 > i0)
                return _arcCurvatures[i1] - _arcCurvatures[i0];
            else
            {
                return _arcCurvatures.Last() - _arcCurvatures[i0] + _arcCurvatures[i1];
            }
        }

        /// <summary>
        /// Brute-force scan of every sample for the one nearest p; strict &lt; keeps the earliest
        /// sample on ties, and an empty spline returns 0.
        /// </summary>
        public float ProjectPoint(PointF p)
        {
            float res = 0;
            float minDistance= float.MaxValue;
            for (float l =0;l<this.Count;l+=Resolution)
            {
                var np = this.Spline(l);
                var d = (float)Geometry.Distance(p, np);
                if (d< minDistance)
                {
                    res = l;
                    minDistance = d;
                }
            }

            return res;
        }


        /// <summary>
        /// Reverses segment order and each segment, so travel direction flips, then rebuilds the
        /// arc tables of a spline that has segments, which drops the cached offsets.
        /// </summary>
        public void Invert()
        {
            Reverse();
            ForEach(x => x.Invert());
            if (Count > 0)
                CalculateArcLengths();
        }
    }
}
