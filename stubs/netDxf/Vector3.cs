// Replacement of the netDxf library: a 3D vector (netDxf.Vector3), the members the project calls.
using System;
using System.Globalization;

namespace netDxf
{
    /// <summary>
    /// A point or direction in space, in double precision.
    /// </summary>
    public struct Vector3 : IEquatable<Vector3>
    {
        private double x;
        private double y;
        private double z;

        public Vector3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 Zero
        {
            get { return new Vector3(0, 0, 0); }
        }

        internal static Vector3 UnitZ
        {
            get { return new Vector3(0, 0, 1); }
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

        public double Z
        {
            get { return this.z; }
            set { this.z = value; }
        }

        internal double Length
        {
            get { return Math.Sqrt(this.x * this.x + this.y * this.y + this.z * this.z); }
        }

        internal Vector3 Normalized()
        {
            double len = this.Length;
            return len > 0 ? new Vector3(this.x / len, this.y / len, this.z / len) : Zero;
        }

        internal static Vector3 Cross(Vector3 u, Vector3 v)
        {
            return new Vector3(u.y * v.z - u.z * v.y, u.z * v.x - u.x * v.z, u.x * v.y - u.y * v.x);
        }

        internal static double Dot(Vector3 u, Vector3 v)
        {
            return u.x * v.x + u.y * v.y + u.z * v.z;
        }

        internal static Vector3 Add(Vector3 u, Vector3 v)
        {
            return new Vector3(u.x + v.x, u.y + v.y, u.z + v.z);
        }

        internal static Vector3 Subtract(Vector3 u, Vector3 v)
        {
            return new Vector3(u.x - v.x, u.y - v.y, u.z - v.z);
        }

        internal static Vector3 Scale(Vector3 u, double a)
        {
            return new Vector3(u.x * a, u.y * a, u.z * a);
        }

        /// <summary>
        /// This stub compares the coordinates exactly, unlike netDxf, whose Equals allows a small
        /// tolerance (MathHelper.Epsilon).
        /// </summary>
        public bool Equals(Vector3 other)
        {
            return this.x.Equals(other.x) && this.y.Equals(other.y) && this.z.Equals(other.z);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector3 other && this.Equals(other);
        }

        public override int GetHashCode()
        {
            return this.x.GetHashCode() ^ (this.y.GetHashCode() * 397) ^ (this.z.GetHashCode() * 7919);
        }

        /// <summary>
        /// This stub always prints with the invariant culture and a comma, where netDxf uses the
        /// current culture's list separator.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", this.x, this.y, this.z);
        }
    }
}
