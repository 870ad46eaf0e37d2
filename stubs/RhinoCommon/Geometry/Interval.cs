// Stand-in of the CAD host's library (RhinoCommon): Interval and BoundingBox.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rhino.Geometry
{
  [Serializable]
  public struct Interval : IEquatable<Interval>, IComparable<Interval>
  {
    double m_t0, m_t1;
    public Interval(double t0, double t1) { m_t0 = t0; m_t1 = t1; }
    public Interval(Interval other) { m_t0 = other.m_t0; m_t1 = other.m_t1; }

    public double T0 { get => m_t0; set => m_t0 = value; }
    public double T1 { get => m_t1; set => m_t1 = value; }
    public double this[int index]
    {
      get { return index == 0 ? m_t0 : index == 1 ? m_t1 : throw new IndexOutOfRangeException(); }
      set { if (index == 0) m_t0 = value; else if (index == 1) m_t1 = value; else throw new IndexOutOfRangeException(); }
    }
    public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    public double Min => Math.Min(m_t0, m_t1);
    public double Max => Math.Max(m_t0, m_t1);
    public double Mid => Math.Abs(m_t0 - m_t1) <= RhinoMath.ZeroTolerance ? m_t0 : (m_t0 + m_t1) * 0.5;
    public double Length => m_t1 - m_t0;
    public bool IsValid => RhinoMath.IsValidDouble(m_t0) && RhinoMath.IsValidDouble(m_t1);
    public bool IsSingleton => IsValid && m_t0 == m_t1;
    public bool IsIncreasing => IsValid && m_t0 < m_t1;
    public bool IsDecreasing => IsValid && m_t0 > m_t1;

    public double ParameterAt(double normalizedParameter) =>
      RhinoMath.IsValidDouble(normalizedParameter) ? (1.0 - normalizedParameter) * m_t0 + normalizedParameter * m_t1 : RhinoMath.UnsetValue;
    public Interval ParameterIntervalAt(Interval normalizedInterval) => new Interval(ParameterAt(normalizedInterval.T0), ParameterAt(normalizedInterval.T1));
    public double NormalizedParameterAt(double intervalParameter)
    {
      if (!RhinoMath.IsValidDouble(intervalParameter)) return RhinoMath.UnsetValue;
      double d = m_t1 - m_t0;
      return d == 0 ? (intervalParameter < m_t0 ? -1e300 : (intervalParameter > m_t0 ? 1e300 : 0.0)) : (intervalParameter - m_t0) / d;
    }
    public bool IncludesParameter(double t) => IncludesParameter(t, false);
    public bool IncludesParameter(double t, bool strict)
    {
      if (!IsValid || !RhinoMath.IsValidDouble(t)) return false;
      return strict ? (Min < t && t < Max) : (Min <= t && t <= Max);
    }
    public bool IncludesInterval(Interval interval) => IncludesParameter(interval.T0) && IncludesParameter(interval.T1);
    public void Grow(double value)
    {
      if (!IsValid) { m_t0 = m_t1 = value; return; }
      if (IsDecreasing) Swap();
      if (value < m_t0) m_t0 = value; if (value > m_t1) m_t1 = value;
    }
    public void Swap() { double t = m_t0; m_t0 = m_t1; m_t1 = t; }
    public void Reverse() { double t = m_t0; m_t0 = -m_t1; m_t1 = -t; }
    public void MakeIncreasing() { if (IsDecreasing) Swap(); }
    public static Interval FromUnion(Interval a, Interval b) => new Interval(Math.Min(a.Min, b.Min), Math.Max(a.Max, b.Max));
    public static Interval FromIntersection(Interval a, Interval b)
    {
      double lo = Math.Max(a.Min, b.Min), hi = Math.Min(a.Max, b.Max);
      return lo <= hi ? new Interval(lo, hi) : Unset;
    }
    public bool EpsilonEquals(Interval other, double epsilon) => RhinoMath.EpsilonEquals(m_t0, other.m_t0, epsilon) && RhinoMath.EpsilonEquals(m_t1, other.m_t1, epsilon);
    public bool Equals(Interval other) => this == other;
    public override bool Equals(object obj) => obj is Interval i && this == i;
    public override int GetHashCode() => m_t0.GetHashCode() ^ (m_t1.GetHashCode() * 31);
    public int CompareTo(Interval other)
    {
      if (m_t0 < other.m_t0) return -1; if (m_t0 > other.m_t0) return 1;
      if (m_t1 < other.m_t1) return -1; if (m_t1 > other.m_t1) return 1;
      return 0;
    }
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", m_t0, m_t1);
    public static bool operator ==(Interval a, Interval b) => a.m_t0 == b.m_t0 && a.m_t1 == b.m_t1;
    public static bool operator !=(Interval a, Interval b) => !(a == b);
    public static Interval operator +(Interval a, double n) => new Interval(a.m_t0 + n, a.m_t1 + n);
    public static Interval operator -(Interval a, double n) => new Interval(a.m_t0 - n, a.m_t1 - n);
  }

  [Serializable]
  public struct BoundingBox
  {
    Point3d m_min, m_max;
    public BoundingBox(Point3d min, Point3d max) { m_min = min; m_max = max; }
    public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
    { m_min = new Point3d(minX, minY, minZ); m_max = new Point3d(maxX, maxY, maxZ); }
    public BoundingBox(IEnumerable<Point3d> points)
    {
      m_min = new Point3d(1, 0, 0); m_max = new Point3d(-1, 0, 0);
      bool first = true;
      if (points != null)
        foreach (var p in points)
        {
          if (!p.IsValid) continue;
          if (first) { m_min = p; m_max = p; first = false; continue; }
          m_min = new Point3d(Math.Min(m_min.X, p.X), Math.Min(m_min.Y, p.Y), Math.Min(m_min.Z, p.Z));
          m_max = new Point3d(Math.Max(m_max.X, p.X), Math.Max(m_max.Y, p.Y), Math.Max(m_max.Z, p.Z));
        }
    }
    public BoundingBox(IEnumerable<Point3d> points, Transform xform) : this(Xformed(points, xform)) { }
    static IEnumerable<Point3d> Xformed(IEnumerable<Point3d> points, Transform xform)
    {
      foreach (var p in points) { var q = p; q.Transform(xform); yield return q; }
    }

    public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
    public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);
    public Point3d Min { get => m_min; set => m_min = value; }
    public Point3d Max { get => m_max; set => m_max = value; }
    public bool IsValid => m_min.X <= m_max.X && m_min.Y <= m_max.Y && m_min.Z <= m_max.Z && m_min.IsValid && m_max.IsValid;
    public Point3d Center => new Point3d(0.5 * (m_min.X + m_max.X), 0.5 * (m_min.Y + m_max.Y), 0.5 * (m_min.Z + m_max.Z));
    public Vector3d Diagonal => m_max - m_min;
    public double Area
    {
      get { var d = Diagonal; return 2.0 * (d.X * d.Y + d.Y * d.Z + d.Z * d.X); }
    }
    public double Volume { get { var d = Diagonal; return d.X * d.Y * d.Z; } }

    public Point3d Corner(bool minX, bool minY, bool minZ) =>
      new Point3d(minX ? m_min.X : m_max.X, minY ? m_min.Y : m_max.Y, minZ ? m_min.Z : m_max.Z);

    public Point3d[] GetCorners()
    {
      if (!IsValid) return null;
      return new[]
      {
        new Point3d(m_min.X, m_min.Y, m_min.Z), new Point3d(m_max.X, m_min.Y, m_min.Z),
        new Point3d(m_max.X, m_max.Y, m_min.Z), new Point3d(m_min.X, m_max.Y, m_min.Z),
        new Point3d(m_min.X, m_min.Y, m_max.Z), new Point3d(m_max.X, m_min.Y, m_max.Z),
        new Point3d(m_max.X, m_max.Y, m_max.Z), new Point3d(m_min.X, m_max.Y, m_max.Z),
      };
    }

    public Line[] GetEdges()
    {
      var c = GetCorners();
      if (c == null) return null;
      return new[]
      {
        new Line(c[0], c[1]), new Line(c[1], c[2]), new Line(c[2], c[3]), new Line(c[3], c[0]),
        new Line(c[4], c[5]), new Line(c[5], c[6]), new Line(c[6], c[7]), new Line(c[7], c[4]),
        new Line(c[0], c[4]), new Line(c[1], c[5]), new Line(c[2], c[6]), new Line(c[3], c[7]),
      };
    }

    /// <summary>0 = not degenerate, 1 = a rectangle, 2 = a line, 3 = a point, 4 = invalid.</summary>
    public int IsDegenerate(double tolerance)
    {
      if (!IsValid) return 4;
      if (!(tolerance > 0)) tolerance = Math.Max(m_min.MaximumCoordinate, m_max.MaximumCoordinate) * RhinoMath.SqrtEpsilon;
      var d = Diagonal;
      int n = 0;
      if (d.X <= tolerance) n++;
      if (d.Y <= tolerance) n++;
      if (d.Z <= tolerance) n++;
      return n;
    }

    public bool Contains(Point3d point) => Contains(point, false);
    public bool Contains(Point3d point, bool strict)
    {
      if (!point.IsValid || !IsValid) return false;
      if (strict)
        return point.X > m_min.X && point.X < m_max.X && point.Y > m_min.Y && point.Y < m_max.Y && point.Z > m_min.Z && point.Z < m_max.Z;
      return point.X >= m_min.X && point.X <= m_max.X && point.Y >= m_min.Y && point.Y <= m_max.Y && point.Z >= m_min.Z && point.Z <= m_max.Z;
    }
    public bool Contains(BoundingBox box) => Contains(box, false);
    public bool Contains(BoundingBox box, bool strict) => box.IsValid && Contains(box.Min, strict) && Contains(box.Max, strict);

    public void Inflate(double amount) => Inflate(amount, amount, amount);
    public void Inflate(double xAmount, double yAmount, double zAmount)
    {
      if (!IsValid) return;
      m_min = new Point3d(m_min.X - xAmount, m_min.Y - yAmount, m_min.Z - zAmount);
      m_max = new Point3d(m_max.X + xAmount, m_max.Y + yAmount, m_max.Z + zAmount);
    }

    public void Union(BoundingBox other) => this = Union(this, other);
    public void Union(Point3d point) => this = Union(this, point);
    public static BoundingBox Union(BoundingBox a, BoundingBox b)
    {
      if (!a.IsValid) return b;
      if (!b.IsValid) return a;
      return new BoundingBox(
        new Point3d(Math.Min(a.m_min.X, b.m_min.X), Math.Min(a.m_min.Y, b.m_min.Y), Math.Min(a.m_min.Z, b.m_min.Z)),
        new Point3d(Math.Max(a.m_max.X, b.m_max.X), Math.Max(a.m_max.Y, b.m_max.Y), Math.Max(a.m_max.Z, b.m_max.Z)));
    }
    public static BoundingBox Union(BoundingBox box, Point3d point)
    {
      if (!point.IsValid) return box;
      return Union(box, new BoundingBox(point, point));
    }
    public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
    {
      if (!a.IsValid || !b.IsValid) return Empty;
      var min = new Point3d(Math.Max(a.m_min.X, b.m_min.X), Math.Max(a.m_min.Y, b.m_min.Y), Math.Max(a.m_min.Z, b.m_min.Z));
      var max = new Point3d(Math.Min(a.m_max.X, b.m_max.X), Math.Min(a.m_max.Y, b.m_max.Y), Math.Min(a.m_max.Z, b.m_max.Z));
      var r = new BoundingBox(min, max);
      return r.IsValid ? r : Empty;
    }

    public Point3d ClosestPoint(Point3d point) =>
      new Point3d(RhinoMath.Clamp(point.X, m_min.X, m_max.X), RhinoMath.Clamp(point.Y, m_min.Y, m_max.Y), RhinoMath.Clamp(point.Z, m_min.Z, m_max.Z));

    public Point3d PointAt(double tx, double ty, double tz) =>
      new Point3d(m_min.X + tx * (m_max.X - m_min.X), m_min.Y + ty * (m_max.Y - m_min.Y), m_min.Z + tz * (m_max.Z - m_min.Z));

    public bool Transform(Transform xform)
    {
      if (!IsValid) return false;
      this = new BoundingBox(GetCorners(), xform);
      return true;
    }

    public void MakeValid()
    {
      var a = m_min; var b = m_max;
      m_min = new Point3d(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
      m_max = new Point3d(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
    }

    public bool EpsilonEquals(BoundingBox other, double epsilon) => m_min.EpsilonEquals(other.m_min, epsilon) && m_max.EpsilonEquals(other.m_max, epsilon);
    public override string ToString() => m_min + " - " + m_max;
  }
}
