// Replacement of the netDxf library: the DXF object coordinate system (arbitrary axis algorithm), used by the reader and writer.
using System;

namespace netDxf
{
    /// <summary>
    /// Converts between world coordinates and the object coordinate system an entity's normal
    /// defines, by the DXF arbitrary axis algorithm.
    /// </summary>
    internal static class Ocs
    {
        private const double ArbitraryAxisLimit = 1.0 / 64.0;

        internal static bool IsWorldZ(Vector3 normal)
        {
            return Math.Abs(normal.X) < 1e-12 && Math.Abs(normal.Y) < 1e-12 && normal.Z > 0;
        }

        internal static void Axes(Vector3 normal, out Vector3 ax, out Vector3 ay)
        {
            Vector3 n = normal.Normalized();
            if (n.Length == 0)
            {
                n = Vector3.UnitZ;
            }
            if (Math.Abs(n.X) < ArbitraryAxisLimit && Math.Abs(n.Y) < ArbitraryAxisLimit)
            {
                ax = Vector3.Cross(new Vector3(0, 1, 0), n).Normalized();
            }
            else
            {
                ax = Vector3.Cross(Vector3.UnitZ, n).Normalized();
            }
            ay = Vector3.Cross(n, ax).Normalized();
        }

        internal static Vector3 ToWcs(Vector3 point, Vector3 normal)
        {
            if (IsWorldZ(normal))
            {
                return point;
            }
            Axes(normal, out Vector3 ax, out Vector3 ay);
            Vector3 n = normal.Normalized();
            return Vector3.Add(Vector3.Add(Vector3.Scale(ax, point.X), Vector3.Scale(ay, point.Y)), Vector3.Scale(n, point.Z));
        }

        internal static Vector3 ToOcs(Vector3 point, Vector3 normal)
        {
            if (IsWorldZ(normal))
            {
                return point;
            }
            Axes(normal, out Vector3 ax, out Vector3 ay);
            Vector3 n = normal.Normalized();
            return new Vector3(Vector3.Dot(point, ax), Vector3.Dot(point, ay), Vector3.Dot(point, n));
        }
    }
}
