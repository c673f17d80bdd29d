/*
 * Mutable 2D float vector with the arithmetic the spline code needs, plus implicit conversions to
 * and from PointF so the two mix in expressions.
 */
using System;
using System.Drawing;

namespace XT.Shared
{
    public class Vector 
    {
        public float x { get; set; }

        public float y { get; set; }
        public float Length { get { return (float)Math.Sqrt(x * x + y * y); } }

        public static Vector operator *(float k, Vector v)
        {
            return new Vector() { x = k * v.x, y = k * v.y };
        }

        /// <summary>
        /// Adds the scalar to both components.
        /// </summary>
        public static Vector operator +(Vector v, float k)
        {
            return new Vector() { x = k + v.x, y = k + v.y };
        }

        public static Vector operator -(Vector v, float k)
        {
            return new Vector() { x = k - v.x, y = k - v.y };
        }

        public static Vector operator /(Vector v, float k)
        {
            return new Vector() { x = v.x / k, y = v.y / k };
        }

        public static Vector operator -(Vector v1, Vector v2)
        {
            return new Vector() { x = v1.x - v2.x, y = v1.y - v2.y };
        }

        /// <summary>
        /// Operators return new instances, so += on a list element replaces that element rather
        /// than changing a shared object.
        /// </summary>
        public static Vector operator +(Vector v1, Vector v2)
        {
            return new Vector() { x = v1.x + v2.x, y = v1.y + v2.y };
        }

        /// <summary>
        /// Component-wise product, not a dot product.
        /// </summary>
        public static Vector operator *(Vector v1, Vector v2)
        {
            return new Vector() { x = v1.x * v2.x, y = v1.y * v2.y };
        }

        /// <summary>
        /// A zero vector divides 0 by 0, which gives NaN components.
        /// </summary>
        public Vector Unit()
        {
            return new Vector() { x = this.x / this.Length, y = this.y / this.Length };
        }

        public static implicit operator PointF(Vector v)
        {
            return new PointF(v.x, v.y);
        }


        public static implicit operator Vector(PointF p)
        {
            return new Vector() {x = p.X, y =p.Y };
        }

    }


}
