/*
 * Checks BezierSpline on Support.Circle: its points, tangents, arc lengths, arc-length stepping,
 * offsets, projection, inversion and racing-line nodes. Geometry.Distance and Vector arithmetic
 * are checked too. A parameter's whole part picks the curve, so 1 is the top of the circle and 4
 * wraps back to the start.
 */
using System;
using System.Drawing;
using System.Linq;
using XT.Shared;
using Xunit;

namespace Tests
{
    public class SplineTests
    {
        private static void Near(PointF expected, PointF actual, float tolerance = 0.5f)
        {
            Assert.InRange(Geometry.Distance(expected, actual), 0, tolerance);
        }

        [Fact]
        public void PointsTangentsAndArcLengths()
        {
            var circle = Support.Circle(100);

            Near(new PointF(100, 0), circle.Spline(0));
            Near(new PointF(0, 100), circle.Spline(1));
            Near(new PointF(100, 0), circle.Spline(4));
            var tangent = circle.FirstOrderSpline(0);
            Assert.Equal(0, tangent.X, 3);
            // At (100, 0) the circle runs straight up, so the tangent's X is 0 and its Y is
            // positive.
            Assert.True(tangent.Y > 0);
            // 2π·100 ≈ 628.3.
            Assert.InRange(circle.ArcLength, 627, 630);
            Assert.InRange(circle.Distance(0, 1), 156, 158);
            // From 3 to 1 the distance wraps past the start: two quarters, about 314.2.
            Assert.InRange(circle.Distance(3, 1), 313, 315);
            Assert.Equal(0, circle.Distance(2, 2));
        }

        [Fact]
        public void InterpolationsStepByArcLength()
        {
            var circle = Support.Circle(100);

            // Half the arc from 0 to 1 lands at 0.5. From 3 to 1 the halfway point is the start,
            // reported as 0.
            Assert.InRange(circle.UniformInterpolation(0.5f, 0, 1), 0.49, 0.51);
            Assert.InRange(circle.UniformInterpolation(0.5f, 3, 1), 0, 0.01);
            // A quarter of the whole circle from 0 lands at 1, and minus a quarter from 1 lands at
            // 0.
            Assert.InRange(circle.UniformInterpolation(0.25f, 0), 0.99, 1.01);
            Assert.InRange(circle.UniformInterpolation(-0.25f, 1), 0, 0.01);
            Assert.InRange(circle.CurvedInterpolation(0.5f, 0, 2), 0.95, 1.05);
            Assert.InRange(circle.UniformInterpolation(0.5f, 4, 1), 0.49, 0.51);
            Assert.InRange(circle.CurvedInterpolation(0.5f, 4, 2), 0.95, 1.05);
            // Curvature of a circle is 1/r = 0.01.
            Assert.InRange(circle.GetCurvature(1), 0.0099, 0.0111);
        }

        [Fact]
        public void OffsetProjectAndInvert()
        {
            var circle = Support.Circle(100);

            // A positive offset moves towards the centre, so (100, 0) becomes (90, 0).
            Near(new PointF(90, 0), circle.Offset(0, 10));
            Assert.All(circle.Offset(10f), x => Assert.InRange(Geometry.Distance(x, PointF.Empty), 89.5, 90.5));
            // A point straight above the circle projects to parameter 1.
            Assert.InRange(circle.ProjectPoint(new PointF(0, 150)), 0.99, 1.01);

            circle.Invert();

            // After Invert the circle runs the other way, so parameter 1 is at the bottom and the
            // start tangent points down.
            Near(new PointF(0, -100), circle.Spline(1));
            Assert.True(circle.FirstOrderSpline(0).Y < 0);
        }

        [Fact]
        public void RacingLineNodesStayWithinTheTrack()
        {
            var circle = Support.Circle(20);

            circle.CalculateRacingLine(2);

            Assert.NotEmpty(circle.RacingLineNodes);
            // Node lengths, taken from the origin, stay within 2.1 of the radius 20.
            Assert.All(circle.RacingLineNodes, x => Assert.InRange(x.Length, 17.9, 22.1));
        }

        [Fact]
        public void GeometryAndVectors()
        {
            Assert.Equal(5, Geometry.Distance(new Point(0, 0), new Point(3, 4)));
            Assert.Equal(5, Geometry.Distance(new PointF(1, 1), new PointF(4, 5)), 5);

            Vector v = new PointF(3, 4);
            Assert.Equal(5, v.Length);
            Assert.Equal(new PointF(0.6f, 0.8f), (PointF)v.Unit());
            Assert.Equal(new PointF(6, 8), (PointF)(2 * v));
            Assert.Equal(new PointF(4, 5), (PointF)(v + 1));
            Assert.Equal(new PointF(1.5f, 2), (PointF)(v / 2));
            // Multiplying two vectors works per component: 3·3 and 4·4.
            Assert.Equal(new PointF(9, 16), (PointF)(v * v));
            Assert.Equal(new PointF(0, 0), (PointF)(v - v));
        }
    }
}
