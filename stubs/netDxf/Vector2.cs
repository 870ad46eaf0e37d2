// Replacement of the netDxf library: a 2D vector (netDxf.Vector2), the members the project calls.
using System;
using System.Globalization;

namespace netDxf
{
    /// <summary>
    /// A point or direction in the plane, in double precision.
    /// </summary>
    public struct Vector2 : IEquatable<Vector2>
    {
        private double x;
        private double y;

        public Vector2(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 Zero
        {
            get { return new Vector2(0, 0); }
        }

        public double X
        {
            get { return this.x; }
            set { this.x = value; }
        }

        public double Y
        {
            get { return this.y; }
            set { this.y = value; }
        }

        internal double Length
        {
            get { return Math.Sqrt(this.x * this.x + this.y * this.y); }
        }

        internal Vector2 Normalized()
        {
            double len = this.Length;
            return len > 0 ? new Vector2(this.x / len, this.y / len) : Zero;
        }

        internal static double Dot(Vector2 u, Vector2 v)
        {
            return u.x * v.x + u.y * v.y;
        }

        /// <summary>The vector turned a quarter turn counterclockwise.</summary>
        internal Vector2 Perpendicular()
        {
            return new Vector2(-this.y, this.x);
        }

        public static Vector2 operator +(Vector2 u, Vector2 v)
        {
            return new Vector2(u.x + v.x, u.y + v.y);
        }

        internal static Vector2 Subtract(Vector2 u, Vector2 v)
        {
            return new Vector2(u.x - v.x, u.y - v.y);
        }

        public static Vector2 operator *(Vector2 u, double a)
        {
            return new Vector2(u.x * a, u.y * a);
        }

        /// <summary>
        /// This stub compares the coordinates exactly, unlike netDxf, whose Equals allows a small
        /// tolerance (MathHelper.Epsilon).
        /// </summary>
        public bool Equals(Vector2 other)
        {
            return this.x.Equals(other.x) && this.y.Equals(other.y);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector2 other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            return this.x.GetHashCode() ^ (this.y.GetHashCode() * 397);
        }

        /// <summary>
        /// This stub always prints with the invariant culture and a comma, where netDxf uses the
        /// current culture's list separator.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}, {1}", this.x, this.y);
        }
    }
}
