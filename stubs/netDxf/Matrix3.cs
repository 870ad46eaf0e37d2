// Replacement of the netDxf library: a 3x3 matrix (netDxf.Matrix3), the members the project calls.
namespace netDxf
{
    /// <summary>
    /// A 3x3 matrix given row by row (m11 m12 m13 / m21 m22 m23 / m31 m32 m33), used to
    /// transform entities.
    /// </summary>
    public struct Matrix3
    {
        private readonly double m11, m12, m13, m21, m22, m23, m31, m32, m33;

        public Matrix3(double m11, double m12, double m13,
                       double m21, double m22, double m23,
                       double m31, double m32, double m33)
        {
            this.m11 = m11; this.m12 = m12; this.m13 = m13;
            this.m21 = m21; this.m22 = m22; this.m23 = m23;
            this.m31 = m31; this.m32 = m32; this.m33 = m33;
        }

        public static Matrix3 Identity
        {
            get { return new Matrix3(1, 0, 0, 0, 1, 0, 0, 0, 1); }
        }

        /// <summary>The product of this matrix and the column vector v.</summary>
        internal Vector3 Multiply(Vector3 v)
        {
            return new Vector3(
                this.m11 * v.X + this.m12 * v.Y + this.m13 * v.Z,
                this.m21 * v.X + this.m22 * v.Y + this.m23 * v.Z,
                this.m31 * v.X + this.m32 * v.Y + this.m33 * v.Z);
        }
    }
}
