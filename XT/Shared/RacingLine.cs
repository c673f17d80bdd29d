/*
 * Computes a racing line for a closed track spline by relaxing a ring of nodes that behave like a
 * bent elastic rod, then fits a closed cubic Bezier spline through the settled nodes. Each call to
 * Get advances the simulation by one step. On the first call it samples nodes along the track.
 * Each step sums bending forces from every run of three consecutive nodes, lets each node move
 * only across the track within a band either side of the centre, and records how far all nodes
 * moved. Once a step moves nothing, ToSpline builds the curve through CyclicSolve and
 * TridiagonalSolve, and setting Spline raises ConvertedToSpline.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace XT.Shared
{
    public class RacingLine
    {
        /// <summary>
        /// Scales the bending force; because node mass and time step are both 1, the velocity
        /// update adds the summed force directly.
        /// </summary>
        private const float _stiffness = 2f;
        private const float _nodemass = 1f;
        private const float _timestep = 1f;
        /// <summary>
        /// Minimum arc length between sampled nodes; a node is placed at the first arc-length
        /// sample at least this far past the previous node.
        /// </summary>
        private const float _nodeDistance = 8f;

        private BezierSpline _trackspline;

        private BezierSpline _spline;
        public List<float> Curvatures {get;set;}

        /// <summary>
        /// Half-width of the band the nodes may move in, passed to Offset with both signs.
        /// </summary>
        private float _maxOffset = 2.5f;
        /// <summary>
        /// Share of the velocity removed each step, so that oscillations die out.
        /// </summary>
        private float _damping = 0.1f;

        private List<Vector> _positions = new List<Vector>();
        private List<Vector> _velocities = new List<Vector>();

        /// <summary>
        /// Spline parameter of each node's track point, parallel to _positions and _velocities;
        /// each step measures a node's offset from that point.
        /// </summary>
        private List<float> _splineLocations = new List<float>();

        public RacingLine(BezierSpline spline)
        {
            _trackspline = spline;
            Curvatures = new List<float>();
        }

        /// <summary>
        /// Starts at 1 so the first Get runs a step; each step resets it to 0, and once a step
        /// leaves it at exactly zero, later calls return the positions unchanged.
        /// </summary>
        private float _totalDisplacement = 1f;

        public List<Vector> Get(){
            if(_totalDisplacement == 0f)
            {
                return _positions;
            }
            _totalDisplacement = 0f;
            var n = _positions.Count;
            if(n == 0)
            {
                int prevsplineloc = 0;
                // The first node is not at index 0 but where the arc length first reaches 8; e.g.
                // arc lengths 0, 5, 9, 14, 18 give nodes at indices 2 and 4 (9 − 0 ≥ 8, then 18 −
                // 9 ≥ 8).
                for(int i = 0; i < _trackspline.ArcLengths.Count; i++)
                {
                    if(_trackspline.ArcLengths[i] - _trackspline.ArcLengths[prevsplineloc] >= _nodeDistance)
                    {
                        var p = _trackspline.Spline(i * _trackspline.Resolution);
                        _splineLocations.Add(i * _trackspline.Resolution);
                        _positions.Add(new Vector(){x = p.X, y = p.Y});
                        _velocities.Add(new Vector());
                        prevsplineloc = i;
                    }
                }
                
            }
            n = _positions.Count;
            var forces = new List<Vector>();
            for(int i = 0; i < n; i++)
            {
                forces.Add(new Vector());
            }
            // For nodes i, i+1, i+2, wrapping round the ring, the bend at the middle node is the
            // cross product of the unit vectors toward its neighbours, the sine of the angle
            // between them, which is 0 when the three lie on a line.
            for(int i = 0; i < n; i++)
            {
                Vector prev = _positions[i];
                Vector curr = _positions[(i + 1) % n];
                Vector next = _positions[(i + 2) % n];

                Vector ba = new Vector(){x = prev.x - curr.x, y = prev.y - curr.y};
                Vector bc = new Vector(){x = next.x - curr.x, y = next.y - curr.y};

                float curvature = bc.Unit().x * ba.Unit().y - bc.Unit().y * ba.Unit().x;

                // The force points along bc turned a quarter turn, (y, −x), scaled by stiffness
                // over the segment length; e.g. bc = (4, 0) with curvature 0.5 gives (0, −0.25).
                float forcex = _stiffness/bc.Length * curvature * bc.Unit().y;
                float forcey = _stiffness/bc.Length * curvature * (-bc.Unit().x);
                
                // Entries are added only while the list is shorter than the node count, so it
                // keeps the values from the first step, each divided by the segment length.
                if(i >= Curvatures.Count)
                {
                    Curvatures.Add(curvature/bc.Length);
                }

                // The outer nodes get the force and the middle node twice its opposite, so the
                // three add up to zero and the ring as a whole is not pushed.
                forces[i] += new Vector(){x = forcex, y = forcey};
                forces[(i + 1) % n] += new Vector(){x = -2 * forcex, y = -2 * forcey};
                forces[(i + 2) % n] += new Vector(){x = forcex, y = forcey};
            }
            for(int i = 0; i < n; i++)
            {
                var splinePoint = _trackspline.Spline(_splineLocations[i]);
                var leftmax = (Vector) _trackspline.Offset((_splineLocations[i]), _maxOffset);
                var rightmax = (Vector) _trackspline.Offset((_splineLocations[i]), -_maxOffset);
                
                // Direction across the track at this node, from the +_maxOffset side to the
                // −_maxOffset side.
                Vector maxoff = rightmax - leftmax;

                Vector limitdir = maxoff / maxoff.Length;

                // Keeps only the part of the force along that direction, so nodes slide across the
                // track while staying at their spline parameter along it.
                forces[i] = (forces[i].x * limitdir.x + forces[i].y * limitdir.y) * maxoff.Unit();

                // With mass 1 and step 1, this makes the new velocity 0.9·v + F.
                _velocities[i] += _timestep * (forces[i]/_nodemass - _damping * _velocities[i]);
                // Offset of the moved node from its track point; n1 runs from the −_maxOffset
                // point back to the track point, and its length is the limit.
                Vector newpoint = _positions[i] + _timestep * _velocities[i] - (Vector) splinePoint;
                var n1 = (Vector) splinePoint - rightmax;

                // Clamping keeps the offset's direction and cuts its length to that of n1.
                if(newpoint.Length > n1.Length)
                {
                    newpoint = n1.Length * newpoint.Unit();
                }
                // Summed over all nodes, so any node moving at all keeps the next call stepping.
                _totalDisplacement += ((Vector)splinePoint + newpoint - _positions[i]).Length;
                _positions[i] = (Vector)splinePoint + newpoint;
            }

            // Only a step with no movement at all builds the spline, and the setter then notifies
            // listeners.
            if(_totalDisplacement == 0f)
            {
                Spline = ToSpline();
            }
            return _positions;
        }

        public event EventHandler ConvertedToSpline;

        [JsonProperty("Spline")]
        public BezierSpline Spline{
            get {
                return _spline;
            }
            set {
                _spline = value;
                if(ConvertedToSpline != null)
                {
                    ConvertedToSpline(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Fits a closed curve through every second node (indices 0, 2, 4, …), with one Bezier
        /// segment per kept point and a final segment wrapping from the last point back to the
        /// first. Fewer than two positions give null. Two to four positions keep at most two
        /// points, for which CyclicSolve throws.
        /// </summary>
        public BezierSpline ToSpline()
        {
            if(_positions.Count <= 1)
            {
                return null;
            }
            const int step = 2;

            var pts = _positions.Where((v, i) => i % step == 0).ToList();
            
            double[] a = new double[pts.Count];
            double[] b = new double[pts.Count];
            double[] c = new double[pts.Count];

            for (int i = 0; i < pts.Count; i++)
            {
                a[i] = 1;
                b[i] = 4;
                c[i] = 1;
            }

            double[] r = new double[pts.Count];

            // Right side of the periodic system P1[i−1] + 4·P1[i] + P1[i+1] = 4·K[i] + 2·K[i+1]
            // for each segment's first control point P1, solved once per coordinate.
            for (int i = 0; i < pts.Count; i++)
            {
                r[i] = 4 * pts[i].x + 2 * pts[(i + 1) % pts.Count].x;
            }
            double[] px = CyclicSolve(a, b, c, 1.0f, 1.0f, r);

            for (int i = 0; i < pts.Count; i++)
            {
                r[i] = 4 * pts[i].y + 2 * pts[(i + 1) % pts.Count].y;
            }

            double[] py = CyclicSolve(a, b, c, 1.0f, 1.0f, r);

            var p1 = new List<PointF>();
            var p2 = new List<PointF>();
            for (int i = 0; i < pts.Count; i++)
            {
                p1.Add(new PointF((float)px[i], (float)py[i]));
                // The second control point mirrors the next segment's first one through the shared
                // point, P2[i] = 2·K[i+1] − P1[i+1], so the tangent runs straight through each
                // joint.
                p2.Add(new PointF((float)(2 * pts[(i + 1) % pts.Count].x - px[(i + 1) % pts.Count]), (float)(2 * pts[(i + 1) % pts.Count].y - py[(i + 1) % pts.Count])));
            }

            var s = new BezierSpline();
            for (int i = 0; i < pts.Count; i++)
            {
                s.Add(new BezierCurve(pts[i], p1[i], p2[i], pts[(i + 1) % pts.Count]));
            }
            return s;
        }

        /// <summary>
        /// Solves a tridiagonal system with extra corner entries, alpha in the last row and first
        /// column and beta in the first row and last column, by the Sherman–Morrison formula: two
        /// plain tridiagonal solves on a diagonal adjusted at both ends, then one combination. a[0]
        /// and c[n−1] are never read.
        /// </summary>
        public static double[] CyclicSolve(double[] a, double[] b, double[] c, double alpha, double beta, double[] rhs)
        {
            if (a.Length != b.Length || c.Length != b.Length || rhs.Length != b.Length)
            {
                throw new ArgumentException("Diagonal and rhs vectors must have the same size.");
            }
            int n = b.Length;
            if (n <= 2)
            {
                throw new ArgumentException("n too small in Cyclic; must be greater than 2.");
            }

            double gamma = -b[0]; /* Choose gamma to avoid rounding problems */

            var bb = new double[n];
            // Folds the corners into the diagonal; e.g. b = 4 and alpha = beta = 1 give gamma =
            // −4, bb[0] = 8 and bb[n−1] = 4 + 0.25 = 4.25.
            bb[0] = b[0] - gamma;
            bb[n - 1] = b[n - 1] - alpha * beta / gamma;
            for (int i = 1; i < n - 1; i++)
            {
                bb[i] = b[i];
            }

            var x = TridiagonalSolve(a, bb, c, rhs);


            var u = new double[n];
            for (int i = 0; i < n; i++)
            {
                u[i] = x[i];
            }

            var z = new double[n];

            // Right side for the correction vector: gamma at the top, alpha at the bottom and zero
            // in between.
            z[0] = gamma;
            z[n - 1] = alpha;
            for (int i = 1; i < n - 1; i++)
            {
                z[i] = 0;
            }

            x = TridiagonalSolve(a, bb, c, z);

            var v = new double[n];
            for (int i = 0; i < n; i++)
            {
                v[i] = x[i];
            }

            // Weight of the correction that restores the corner terms; the result is u − fact·v.
            var fact = (u[0] + beta * u[n - 1] / gamma) / (1 + v[0] + beta * v[n - 1] / gamma);

            for (int i = 0; i < n; i++)
            {
                u[i] = u[i] - fact * v[i];
            }

            return u;
        }

        /// <summary>
        /// Forward elimination then back substitution with no pivoting, throwing when a pivot comes
        /// out exactly zero; for b = 4 and a = c = 1 the pivots run 4, 3.75, 3.733.
        /// </summary>
        public static double[] TridiagonalSolve(double[] a, double[] b, double[] c, double[] rhs)
        {
            if (a.Length != b.Length || c.Length != b.Length || rhs.Length != b.Length)
            {
                throw new ArgumentException("Diagonal and rhs vectors must have the same size.");
            }
            if (b[0] == 0)
            {
                throw new InvalidOperationException("Singular matrix.");
            }
            ulong n = Convert.ToUInt64(rhs.Length);

            double[] u = new double[n];

            double[] gam = new double[n];

            var bet = b[0];
            u[0] = rhs[0] / bet;

            for (ulong j = 1UL; j < n; j++)
            {
                gam[j] = c[j - 1UL] / bet;
                bet = b[j] - a[j] * gam[j];
                if (bet == 0)
                {
                    throw new InvalidOperationException("Singular matrix.");
                }
                u[j] = (rhs[j] - a[j] * u[j - 1UL]) / bet;
            }
            // Back substitution from the second-last row up to row 0, using the ratios kept in
            // gam.
            for (ulong k = 1UL; k < n; k++)
            {
                u[n - k - 1UL] -= gam[n - k] * u[n - k];
            }

            return u;
        }
    }
}
