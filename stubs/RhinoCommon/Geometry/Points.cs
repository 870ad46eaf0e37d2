// Stand-in of the CAD host's library (RhinoCommon): points and vectors (Point2d, Point3d, Vector2d, Vector3d).
using System;
using System.Globalization;

namespace Rhino.Geometry
{
  [Serializable]
  public struct Point3d : IEquatable<Point3d>, IComparable<Point3d>, IComparable
  {
    internal double m_x, m_y, m_z;
    public Point3d(double x, double y, double z) { m_x = x; m_y = y; m_z = z; }
    public Point3d(Point3d point) { m_x = point.m_x; m_y = point.m_y; m_z = point.m_z; }
    public Point3d(Vector3d vector) { m_x = vector.X; m_y = vector.Y; m_z = vector.Z; }
    public Point3d(Point2d point) { m_x = point.X; m_y = point.Y; m_z = 0; }

    public double X { get => m_x; set => m_x = value; }
    public double Y { get => m_y; set => m_y = value; }
    public double Z { get => m_z; set => m_z = value; }

    public double this[int index]
    {
      get { return index == 0 ? m_x : index == 1 ? m_y : index == 2 ? m_z : throw new IndexOutOfRangeException(); }
      set { if (index == 0) m_x = value; else if (index == 1) m_y = value; else if (index == 2) m_z = value; else throw new IndexOutOfRangeException(); }
    }

    public static Point3d Origin => new Point3d(0, 0, 0);
    public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

    public bool IsValid => RhinoMath.IsValidDouble(m_x) && RhinoMath.IsValidDouble(m_y) && RhinoMath.IsValidDouble(m_z);
    public double MinimumCoordinate => Math.Min(Math.Min(Math.Abs(m_x), Math.Abs(m_y)), Math.Abs(m_z));
    public double MaximumCoordinate => Math.Max(Math.Max(Math.Abs(m_x), Math.Abs(m_y)), Math.Abs(m_z));

    public double DistanceTo(Point3d other) => Math.Sqrt(DistanceToSquared(other));
    public double DistanceToSquared(Point3d other)
    {
      double dx = other.m_x - m_x, dy = other.m_y - m_y, dz = other.m_z - m_z;
      return dx * dx + dy * dy + dz * dz;
    }

    public void Transform(Transform xform)
    {
      double w = xform.M30 * m_x + xform.M31 * m_y + xform.M32 * m_z + xform.M33;
      if (w != 0.0) w = 1.0 / w; else w = 1.0;
      double x = w * (xform.M00 * m_x + xform.M01 * m_y + xform.M02 * m_z + xform.M03);
      double y = w * (xform.M10 * m_x + xform.M11 * m_y + xform.M12 * m_z + xform.M13);
      double z = w * (xform.M20 * m_x + xform.M21 * m_y + xform.M22 * m_z + xform.M23);
      m_x = x; m_y = y; m_z = z;
    }

    public bool EpsilonEquals(Point3d other, double epsilon) =>
      RhinoMath.EpsilonEquals(m_x, other.m_x, epsilon) && RhinoMath.EpsilonEquals(m_y, other.m_y, epsilon) && RhinoMath.EpsilonEquals(m_z, other.m_z, epsilon);

    public static Point3d Interpolate(Point3d pA, Point3d pB, double t) =>
      new Point3d(pA.m_x + t * (pB.m_x - pA.m_x), pA.m_y + t * (pB.m_y - pA.m_y), pA.m_z + t * (pB.m_z - pA.m_z));

    public static bool TryParse(string input, out Point3d result)
    {
      result = Unset;
      if (string.IsNullOrWhiteSpace(input)) return false;
      var parts = input.Split(new[] { ',' }, StringSplitOptions.None);
      if (parts.Length < 2 || parts.Length > 3) return false;
      var v = new double[3];
      for (int i = 0; i < parts.Length; i++)
      {
        if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
      }
      result = new Point3d(v[0], v[1], v[2]);
      return true;
    }

    public override bool Equals(object obj) => obj is Point3d p && this == p;
    public bool Equals(Point3d other) => this == other;
    public override int GetHashCode() => m_x.GetHashCode() ^ m_y.GetHashCode() ^ m_z.GetHashCode();
    public int CompareTo(Point3d other)
    {
      if (m_x < other.m_x) return -1; if (m_x > other.m_x) return 1;
      if (m_y < other.m_y) return -1; if (m_y > other.m_y) return 1;
      if (m_z < other.m_z) return -1; if (m_z > other.m_z) return 1;
      return 0;
    }
    int IComparable.CompareTo(object obj) => obj is Point3d p ? CompareTo(p) : throw new ArgumentException("Input must be of type Point3d", nameof(obj));

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", m_x, m_y, m_z);
    public string ToString(string format, IFormatProvider formatProvider) =>
      string.Format(formatProvider ?? CultureInfo.InvariantCulture, "{0},{1},{2}", m_x.ToString(format, formatProvider), m_y.ToString(format, formatProvider), m_z.ToString(format, formatProvider));

    public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.m_x + b.m_x, a.m_y + b.m_y, a.m_z + b.m_z);
    public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.m_x + v.X, a.m_y + v.Y, a.m_z + v.Z);
    public static Point3d operator +(Vector3d v, Point3d a) => new Point3d(a.m_x + v.X, a.m_y + v.Y, a.m_z + v.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.m_x - b.m_x, a.m_y - b.m_y, a.m_z - b.m_z);
    public static Point3d operator -(Point3d a, Vector3d v) => new Point3d(a.m_x - v.X, a.m_y - v.Y, a.m_z - v.Z);
    public static Point3d operator -(Point3d a) => new Point3d(-a.m_x, -a.m_y, -a.m_z);
    public static Point3d operator *(Point3d a, double t) => new Point3d(a.m_x * t, a.m_y * t, a.m_z * t);
    public static Point3d operator *(double t, Point3d a) => new Point3d(a.m_x * t, a.m_y * t, a.m_z * t);
    public static Point3d operator /(Point3d a, double t) => new Point3d(a.m_x / t, a.m_y / t, a.m_z / t);
    public static bool operator ==(Point3d a, Point3d b) => a.m_x == b.m_x && a.m_y == b.m_y && a.m_z == b.m_z;
    public static bool operator !=(Point3d a, Point3d b) => !(a == b);
    public static bool operator <(Point3d a, Point3d b) => a.CompareTo(b) < 0;
    public static bool operator >(Point3d a, Point3d b) => a.CompareTo(b) > 0;
    public static bool operator <=(Point3d a, Point3d b) => a.CompareTo(b) <= 0;
    public static bool operator >=(Point3d a, Point3d b) => a.CompareTo(b) >= 0;
    public static explicit operator Point3d(Vector3d v) => new Point3d(v.X, v.Y, v.Z);
    public static explicit operator Point3d(ControlPoint pt) => pt.Location;
    public static implicit operator Point3d(Point3f pt) => new Point3d(pt.X, pt.Y, pt.Z);
    public static Point3d Add(Point3d a, Vector3d v) => a + v;
    public static Vector3d Subtract(Point3d a, Point3d b) => a - b;
    public static Point3d Multiply(Point3d a, double t) => a * t;
    public static Point3d Divide(Point3d a, double t) => a / t;
  }

  [Serializable]
  public struct Point3f : IEquatable<Point3f>
  {
    public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public static Point3f Origin => new Point3f(0, 0, 0);
    public bool Equals(Point3f other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object obj) => obj is Point3f p && Equals(p);
    public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
  }

  [Serializable]
  public struct Point2f : IEquatable<Point2f>
  {
    public Point2f(float x, float y) { X = x; Y = y; }
    public Point2f(double x, double y) { X = (float)x; Y = (float)y; }
    public float X { get; set; }
    public float Y { get; set; }
    public bool Equals(Point2f other) => X == other.X && Y == other.Y;
    public override bool Equals(object obj) => obj is Point2f p && Equals(p);
    public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode();
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
  }

  [Serializable]
  public struct Point2d : IEquatable<Point2d>, IComparable<Point2d>
  {
    double m_x, m_y;
    public Point2d(double x, double y) { m_x = x; m_y = y; }
    public Point2d(Point3d point) { m_x = point.X; m_y = point.Y; }
    public Point2d(Vector2d vector) { m_x = vector.X; m_y = vector.Y; }

    public double X { get => m_x; set => m_x = value; }
    public double Y { get => m_y; set => m_y = value; }
    public double this[int index]
    {
      get { return index == 0 ? m_x : index == 1 ? m_y : throw new IndexOutOfRangeException(); }
      set { if (index == 0) m_x = value; else if (index == 1) m_y = value; else throw new IndexOutOfRangeException(); }
    }
    public static Point2d Origin => new Point2d(0, 0);
    public static Point2d Unset => new Point2d(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    public bool IsValid => RhinoMath.IsValidDouble(m_x) && RhinoMath.IsValidDouble(m_y);

    public double DistanceTo(Point2d other) { double dx = other.m_x - m_x, dy = other.m_y - m_y; return Math.Sqrt(dx * dx + dy * dy); }
    public double DistanceToSquared(Point2d other) { double dx = other.m_x - m_x, dy = other.m_y - m_y; return dx * dx + dy * dy; }

    public void Transform(Transform xform)
    {
      double w = xform.M30 * m_x + xform.M31 * m_y + xform.M33;
      if (w != 0.0) w = 1.0 / w; else w = 1.0;
      double x = w * (xform.M00 * m_x + xform.M01 * m_y + xform.M03);
      double y = w * (xform.M10 * m_x + xform.M11 * m_y + xform.M13);
      m_x = x; m_y = y;
    }

    public bool EpsilonEquals(Point2d other, double epsilon) => RhinoMath.EpsilonEquals(m_x, other.m_x, epsilon) && RhinoMath.EpsilonEquals(m_y, other.m_y, epsilon);
    public bool Equals(Point2d other) => this == other;
    public override bool Equals(object obj) => obj is Point2d p && this == p;
    public override int GetHashCode() => m_x.GetHashCode() ^ m_y.GetHashCode();
    public int CompareTo(Point2d other)
    {
      if (m_x < other.m_x) return -1; if (m_x > other.m_x) return 1;
      if (m_y < other.m_y) return -1; if (m_y > other.m_y) return 1;
      return 0;
    }
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", m_x, m_y);

    public static Point2d operator +(Point2d a, Point2d b) => new Point2d(a.m_x + b.m_x, a.m_y + b.m_y);
    public static Point2d operator +(Point2d a, Vector2d v) => new Point2d(a.m_x + v.X, a.m_y + v.Y);
    public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.m_x - b.m_x, a.m_y - b.m_y);
    public static Point2d operator -(Point2d a, Vector2d v) => new Point2d(a.m_x - v.X, a.m_y - v.Y);
    public static Point2d operator -(Point2d a) => new Point2d(-a.m_x, -a.m_y);
    public static Point2d operator *(Point2d a, double t) => new Point2d(a.m_x * t, a.m_y * t);
    public static Point2d operator *(double t, Point2d a) => new Point2d(a.m_x * t, a.m_y * t);
    public static Point2d operator /(Point2d a, double t) => new Point2d(a.m_x / t, a.m_y / t);
    public static bool operator ==(Point2d a, Point2d b) => a.m_x == b.m_x && a.m_y == b.m_y;
    public static bool operator !=(Point2d a, Point2d b) => !(a == b);
    public static explicit operator Point2d(Vector2d v) => new Point2d(v.X, v.Y);
  }

  [Serializable]
  public struct Vector2d : IEquatable<Vector2d>
  {
    double m_x, m_y;
    public Vector2d(double x, double y) { m_x = x; m_y = y; }
    public double X { get => m_x; set => m_x = value; }
    public double Y { get => m_y; set => m_y = value; }
    public static Vector2d Zero => new Vector2d(0, 0);
    public static Vector2d Unset => new Vector2d(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    public double Length => Math.Sqrt(m_x * m_x + m_y * m_y);
    public double SquareLength => m_x * m_x + m_y * m_y;
    public bool IsValid => RhinoMath.IsValidDouble(m_x) && RhinoMath.IsValidDouble(m_y);
    public bool Unitize()
    {
      double l = Length;
      if (l <= 0 || !IsValid) return false;
      m_x /= l; m_y /= l; return true;
    }
    public bool EpsilonEquals(Vector2d other, double epsilon) => RhinoMath.EpsilonEquals(m_x, other.m_x, epsilon) && RhinoMath.EpsilonEquals(m_y, other.m_y, epsilon);
    public bool Equals(Vector2d other) => this == other;
    public override bool Equals(object obj) => obj is Vector2d v && this == v;
    public override int GetHashCode() => m_x.GetHashCode() ^ m_y.GetHashCode();
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", m_x, m_y);
    public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.m_x + b.m_x, a.m_y + b.m_y);
    public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.m_x - b.m_x, a.m_y - b.m_y);
    public static Vector2d operator -(Vector2d a) => new Vector2d(-a.m_x, -a.m_y);
    public static Vector2d operator *(Vector2d a, double t) => new Vector2d(a.m_x * t, a.m_y * t);
    public static Vector2d operator *(double t, Vector2d a) => new Vector2d(a.m_x * t, a.m_y * t);
    public static double operator *(Vector2d a, Vector2d b) => a.m_x * b.m_x + a.m_y * b.m_y;
    public static Vector2d operator /(Vector2d a, double t) => new Vector2d(a.m_x / t, a.m_y / t);
    public static bool operator ==(Vector2d a, Vector2d b) => a.m_x == b.m_x && a.m_y == b.m_y;
    public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);
  }

  [Serializable]
  public struct Vector3d : IEquatable<Vector3d>, IComparable<Vector3d>
  {
    double m_x, m_y, m_z;
    public Vector3d(double x, double y, double z) { m_x = x; m_y = y; m_z = z; }
    public Vector3d(Point3d point) { m_x = point.X; m_y = point.Y; m_z = point.Z; }
    public Vector3d(Vector3d vector) { m_x = vector.m_x; m_y = vector.m_y; m_z = vector.m_z; }

    public double X { get => m_x; set => m_x = value; }
    public double Y { get => m_y; set => m_y = value; }
    public double Z { get => m_z; set => m_z = value; }
    public double this[int index]
    {
      get { return index == 0 ? m_x : index == 1 ? m_y : index == 2 ? m_z : throw new IndexOutOfRangeException(); }
      set { if (index == 0) m_x = value; else if (index == 1) m_y = value; else if (index == 2) m_z = value; else throw new IndexOutOfRangeException(); }
    }

    public static Vector3d Zero => new Vector3d(0, 0, 0);
    public static Vector3d XAxis => new Vector3d(1, 0, 0);
    public static Vector3d YAxis => new Vector3d(0, 1, 0);
    public static Vector3d ZAxis => new Vector3d(0, 0, 1);
    public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

    public bool IsValid => RhinoMath.IsValidDouble(m_x) && RhinoMath.IsValidDouble(m_y) && RhinoMath.IsValidDouble(m_z);
    public double Length => Math.Sqrt(m_x * m_x + m_y * m_y + m_z * m_z);
    public double SquareLength => m_x * m_x + m_y * m_y + m_z * m_z;
    public bool IsZero => m_x == 0 && m_y == 0 && m_z == 0;
    public bool IsUnitVector => Math.Abs(Length - 1.0) <= RhinoMath.SqrtEpsilon;
    public bool IsTiny(double tolerance) => Math.Abs(m_x) <= tolerance && Math.Abs(m_y) <= tolerance && Math.Abs(m_z) <= tolerance;
    public bool IsTiny() => IsTiny(RhinoMath.ZeroTolerance);

    public bool Unitize()
    {
      double l = Length;
      if (!(l > 0) || !IsValid) return false;
      m_x /= l; m_y /= l; m_z /= l; return true;
    }

    public bool Reverse() { m_x = -m_x; m_y = -m_y; m_z = -m_z; return true; }

    public void Transform(Transform xform)
    {
      double x = xform.M00 * m_x + xform.M01 * m_y + xform.M02 * m_z;
      double y = xform.M10 * m_x + xform.M11 * m_y + xform.M12 * m_z;
      double z = xform.M20 * m_x + xform.M21 * m_y + xform.M22 * m_z;
      m_x = x; m_y = y; m_z = z;
    }

    /// <summary>Rotates this vector around an axis (right hand rule).</summary>
    public bool Rotate(double angleRadians, Vector3d rotationAxis)
    {
      if (!rotationAxis.Unitize()) return false;
      var xf = Geometry.Transform.Rotation(angleRadians, rotationAxis, Point3d.Origin);
      Transform(xf);
      return true;
    }

    public bool PerpendicularTo(Vector3d other)
    {
      double x = Math.Abs(other.m_x), y = Math.Abs(other.m_y), z = Math.Abs(other.m_z);
      Vector3d axis = (x <= y && x <= z) ? XAxis : (y <= z ? YAxis : ZAxis);
      var c = CrossProduct(other, axis);
      m_x = c.m_x; m_y = c.m_y; m_z = c.m_z;
      // This stub unitizes the result and returns false when the input is zero or invalid.
      // RhinoCommon's PerpendicularTo leaves the result not unitized.
      return Unitize();
    }

    public int IsParallelTo(Vector3d other) => IsParallelTo(other, RhinoMath.DefaultAngleTolerance);
    public int IsParallelTo(Vector3d other, double angleTolerance)
    {
      double la = Length, lb = other.Length;
      if (la <= 0 || lb <= 0) return 0;
      double cos = (this * other) / (la * lb);
      double ct = Math.Cos(angleTolerance);
      if (cos >= ct) return 1;
      if (cos <= -ct) return -1;
      return 0;
    }

    public bool IsPerpendicularTo(Vector3d other) => IsPerpendicularTo(other, RhinoMath.DefaultAngleTolerance);
    public bool IsPerpendicularTo(Vector3d other, double angleTolerance)
    {
      double la = Length, lb = other.Length;
      if (la <= 0 || lb <= 0) return false;
      return Math.Abs((this * other) / (la * lb)) <= Math.Sin(angleTolerance);
    }

    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
      new Vector3d(a.m_y * b.m_z - b.m_y * a.m_z, a.m_z * b.m_x - b.m_z * a.m_x, a.m_x * b.m_y - b.m_x * a.m_y);

    public static double Multiply(Vector3d a, Vector3d b) => a * b;
    public static Vector3d Multiply(Vector3d v, double t) => v * t;
    public static Vector3d Multiply(double t, Vector3d v) => v * t;
    public static Vector3d Add(Vector3d a, Vector3d b) => a + b;
    public static Vector3d Subtract(Vector3d a, Vector3d b) => a - b;
    public static Vector3d Negate(Vector3d v) => -v;
    public static Vector3d Divide(Vector3d v, double t) => v / t;

    public static double VectorAngle(Vector3d a, Vector3d b)
    {
      if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
      double d = a * b;
      if (d > 1.0) d = 1.0; if (d < -1.0) d = -1.0;
      return Math.Acos(d);
    }

    /// <summary>Angle from a to b measured in the plane, from 0 to 2*pi.</summary>
    public static double VectorAngle(Vector3d a, Vector3d b, Plane plane)
    {
      var pa = new Vector3d(a * plane.XAxis, a * plane.YAxis, 0);
      var pb = new Vector3d(b * plane.XAxis, b * plane.YAxis, 0);
      if (!pa.Unitize() || !pb.Unitize()) return RhinoMath.UnsetValue;
      double ang = Math.Atan2(pb.Y, pb.X) - Math.Atan2(pa.Y, pa.X);
      while (ang < 0) ang += 2 * Math.PI;
      while (ang >= 2 * Math.PI) ang -= 2 * Math.PI;
      return ang;
    }

    public static double VectorAngle(Vector3d a, Vector3d b, Vector3d vNormal) => VectorAngle(a, b, new Plane(Point3d.Origin, vNormal));

    public bool EpsilonEquals(Vector3d other, double epsilon) =>
      RhinoMath.EpsilonEquals(m_x, other.m_x, epsilon) && RhinoMath.EpsilonEquals(m_y, other.m_y, epsilon) && RhinoMath.EpsilonEquals(m_z, other.m_z, epsilon);
    public bool Equals(Vector3d other) => this == other;
    public override bool Equals(object obj) => obj is Vector3d v && this == v;
    public override int GetHashCode() => m_x.GetHashCode() ^ m_y.GetHashCode() ^ m_z.GetHashCode();
    public int CompareTo(Vector3d other)
    {
      if (m_x < other.m_x) return -1; if (m_x > other.m_x) return 1;
      if (m_y < other.m_y) return -1; if (m_y > other.m_y) return 1;
      if (m_z < other.m_z) return -1; if (m_z > other.m_z) return 1;
      return 0;
    }
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", m_x, m_y, m_z);

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.m_x + b.m_x, a.m_y + b.m_y, a.m_z + b.m_z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.m_x - b.m_x, a.m_y - b.m_y, a.m_z - b.m_z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.m_x, -a.m_y, -a.m_z);
    public static Vector3d operator *(Vector3d a, double t) => new Vector3d(a.m_x * t, a.m_y * t, a.m_z * t);
    public static Vector3d operator *(double t, Vector3d a) => new Vector3d(a.m_x * t, a.m_y * t, a.m_z * t);
    public static double operator *(Vector3d a, Vector3d b) => a.m_x * b.m_x + a.m_y * b.m_y + a.m_z * b.m_z;
    public static Vector3d operator /(Vector3d a, double t) => new Vector3d(a.m_x / t, a.m_y / t, a.m_z / t);
    public static bool operator ==(Vector3d a, Vector3d b) => a.m_x == b.m_x && a.m_y == b.m_y && a.m_z == b.m_z;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
    public static bool operator <(Vector3d a, Vector3d b) => a.CompareTo(b) < 0;
    public static bool operator >(Vector3d a, Vector3d b) => a.CompareTo(b) > 0;
    public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
  }

}
