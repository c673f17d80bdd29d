/*
 * Straight-line Euclidean distance between two points, for integer Point and for PointF; the
 * spline code sums the PointF version between samples to build arc lengths.
 */
using System;
using System.Drawing;
using XT.Shared;

namespace XT.Shared
{
    public static class Geometry

    {
        public static double Distance(Point point1, Point point2)
        {
            int dx = point1.X - point2.X;
            int dy = point1.Y - point2.Y;
            return Math.Sqrt((dx * dx) + (dy * dy));
        }

        public static double Distance(PointF point1, PointF point2)
        {
            float dx = point1.X - point2.X;
            float dy = point1.Y - point2.Y;
            return Math.Sqrt((dx * dx) + (dy * dy));
        }


    }
}
