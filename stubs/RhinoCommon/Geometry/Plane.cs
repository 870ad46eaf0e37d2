// Stand-in of the CAD host's library (RhinoCommon): Plane, Line, Circle, Arc, Rectangle3d, Sphere.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  [Serializable]
  public struct Plane : IEquatable<Plane>
  {
    Point3d m_origin; Vector3d m_x, m_y, m_z;

    public Plane(Plane other) { this = other; }
    public Plane(Point3d origin, Vector3d normal)
    {
      m_origin = origin;
      m_z = normal; m_z.Unitize();
      m_x = new Vector3d(); m_x.PerpendicularTo(m_z);
      m_y = Vector3d.CrossProduct(m_z, m_x); m_y.Unitize();
      if (m_z.EpsilonEquals(Vector3d.ZAxis, 1e-12)) { m_x = Vector3d.XAxis; m_y = Vector3d.YAxis; }
      else if (m_z.EpsilonEquals(-Vector3d.ZAxis, 1e-12)) { m_x = -Vector3d.XAxis; m_y = Vector3d.YAxis; }
    }
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
      m_origin = origin;
      m_x = xDirection; m_x.Unitize();
      var y = yDirection - (yDirection * m_x) * m_x; y.Unitize();
      m_y = y;
      m_z = Vector3d.CrossProduct(m_x, m_y); m_z.Unitize();
    }
    public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }
    public Plane(double a, double b, double c, double d) : this(PointOnEquation(a, b, c, d), new Vector3d(a, b, c)) { }
    static Point3d PointOnEquation(double a, double b, double c, double d)
    {
      double l2 = a * a + b * b + c * c;
      return l2 > 0 ? new Point3d(-d * a / l2, -d * b / l2, -d * c / l2) : Point3d.Origin;
    }

    public static Plane WorldXY => new Plane { m_origin = Point3d.Origin, m_x = Vector3d.XAxis, m_y = Vector3d.YAxis, m_z = Vector3d.ZAxis };
    public static Plane WorldYZ => new Plane { m_origin = Point3d.Origin, m_x = Vector3d.YAxis, m_y = Vector3d.ZAxis, m_z = Vector3d.XAxis };
    public static Plane WorldZX => new Plane { m_origin = Point3d.Origin, m_x = Vector3d.ZAxis, m_y = Vector3d.XAxis, m_z = Vector3d.YAxis };
    public static Plane Unset => new Plane { m_origin = Point3d.Unset, m_x = Vector3d.Unset, m_y = Vector3d.Unset, m_z = Vector3d.Unset };

    public Point3d Origin { get => m_origin; set => m_origin = value; }
    public double OriginX { get => m_origin.X; set => m_origin.X = value; }
    public double OriginY { get => m_origin.Y; set => m_origin.Y = value; }
    public double OriginZ { get => m_origin.Z; set => m_origin.Z = value; }
    public Vector3d XAxis { get => m_x; set => m_x = value; }
    public Vector3d YAxis { get => m_y; set => m_y = value; }
    public Vector3d ZAxis { get => m_z; set => m_z = value; }
    public Vector3d Normal => m_z;
    public bool IsValid => m_origin.IsValid && m_x.IsValid && m_y.IsValid && m_z.IsValid && m_x.Length > 0.5 && m_y.Length > 0.5;

    public Point3d PointAt(double u, double v) => m_origin + u * m_x + v * m_y;
    public Point3d PointAt(double u, double v, double w) => m_origin + u * m_x + v * m_y + w * m_z;

    public bool ClosestParameter(Point3d testPoint, out double s, out double t)
    {
      var v = testPoint - m_origin;
      s = v * m_x; t = v * m_y;
      return true;
    }
    public Point3d ClosestPoint(Point3d testPoint)
    {
      ClosestParameter(testPoint, out double s, out double t);
      return PointAt(s, t);
    }
    public double DistanceTo(Point3d testPoint) => (testPoint - m_origin) * m_z;
    public double[] GetPlaneEquation()
    {
      return new[] { m_z.X, m_z.Y, m_z.Z, -(m_z.X * m_origin.X + m_z.Y * m_origin.Y + m_z.Z * m_origin.Z) };
    }
    public double ValueAt(Point3d p) => DistanceTo(p);

    public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
    {
      var v = ptSample - m_origin;
      ptPlane = new Point3d(v * m_x, v * m_y, v * m_z);
      return true;
    }

    public bool Transform(Transform xform)
    {
      var o = m_origin; o.Transform(xform);
      var px = m_origin + m_x; px.Transform(xform);
      var py = m_origin + m_y; py.Transform(xform);
      var p = new Plane(o, px - o, py - o);
      if (!p.IsValid) return false;
      this = p;
      return true;
    }

    public bool Translate(Vector3d delta) { m_origin = m_origin + delta; return true; }

    public bool Rotate(double angle, Vector3d axis) => Rotate(Math.Sin(angle), Math.Cos(angle), axis, m_origin);
    public bool Rotate(double angle, Vector3d axis, Point3d centerOfRotation) => Rotate(Math.Sin(angle), Math.Cos(angle), axis, centerOfRotation);
    public bool Rotate(double sinAngle, double cosAngle, Vector3d axis) => Rotate(sinAngle, cosAngle, axis, m_origin);
    public bool Rotate(double sinAngle, double cosAngle, Vector3d axis, Point3d centerOfRotation)
    {
      var r = Geometry.Transform.Rotation(sinAngle, cosAngle, axis, centerOfRotation);
      var o = m_origin; o.Transform(r);
      var x = m_x; x.Transform(r); var y = m_y; y.Transform(r); var z = m_z; z.Transform(r);
      m_origin = o; m_x = x; m_y = y; m_z = z;
      return true;
    }

    public void Flip() { var t = m_x; m_x = m_y; m_y = t; m_z = -m_z; }

    public bool EpsilonEquals(Plane other, double epsilon) =>
      m_origin.EpsilonEquals(other.m_origin, epsilon) && m_x.EpsilonEquals(other.m_x, epsilon) && m_y.EpsilonEquals(other.m_y, epsilon) && m_z.EpsilonEquals(other.m_z, epsilon);
    public bool Equals(Plane other) => this == other;
    public override bool Equals(object obj) => obj is Plane p && this == p;
    public override int GetHashCode() => m_origin.GetHashCode() ^ m_x.GetHashCode() ^ m_y.GetHashCode() ^ m_z.GetHashCode();
    public static bool operator ==(Plane a, Plane b) => a.m_origin == b.m_origin && a.m_x == b.m_x && a.m_y == b.m_y && a.m_z == b.m_z;
    public static bool operator !=(Plane a, Plane b) => !(a == b);
    public override string ToString() => "Origin=" + m_origin + " XAxis=" + m_x + ", YAxis=" + m_y + ", ZAxis=" + m_z;

    /// <summary>Fits a plane through points (least squares in the main directions).</summary>
    public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
    {
      var pts = points?.ToList() ?? new List<Point3d>();
      plane = Unset;
      if (pts.Count < 2) return PlaneFitResult.Failure;
      bool ok = GeometryKernel.TryFitPlane(pts, 0, out plane, out double dev);
      if (!ok) return PlaneFitResult.Failure;
      return dev <= RhinoMath.SqrtEpsilon ? PlaneFitResult.Success : PlaneFitResult.Inconclusive;
    }
  }

  public enum PlaneFitResult { Failure = -1, Success = 0, Inconclusive = 1 }

  [Serializable]
  public struct Line : IEquatable<Line>
  {
    Point3d m_from, m_to;
    public Line(Point3d from, Point3d to) { m_from = from; m_to = to; }
    public Line(Point3d start, Vector3d span) { m_from = start; m_to = start + span; }
    public Line(Point3d start, Vector3d direction, double length)
    {
      var d = direction; d.Unitize();
      m_from = start; m_to = start + d * length;
    }
    public Line(double x0, double y0, double z0, double x1, double y1, double z1) { m_from = new Point3d(x0, y0, z0); m_to = new Point3d(x1, y1, z1); }

    public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);
    public Point3d From { get => m_from; set => m_from = value; }
    public Point3d To { get => m_to; set => m_to = value; }
    public double FromX { get => m_from.X; set => m_from.X = value; }
    public double FromY { get => m_from.Y; set => m_from.Y = value; }
    public double FromZ { get => m_from.Z; set => m_from.Z = value; }
    public double ToX { get => m_to.X; set => m_to.X = value; }
    public double ToY { get => m_to.Y; set => m_to.Y = value; }
    public double ToZ { get => m_to.Z; set => m_to.Z = value; }
    public bool IsValid => m_from.IsValid && m_to.IsValid && m_from != m_to;
    public double Length
    {
      get => m_from.DistanceTo(m_to);
      set { var d = UnitTangent; m_to = m_from + d * value; }
    }
    public Vector3d Direction => m_to - m_from;
    public Vector3d UnitTangent { get { var d = Direction; d.Unitize(); return d; } }
    public BoundingBox BoundingBox => new BoundingBox(new[] { m_from, m_to });

    public Point3d PointAt(double t) => new Point3d(m_from.X + t * (m_to.X - m_from.X), m_from.Y + t * (m_to.Y - m_from.Y), m_from.Z + t * (m_to.Z - m_from.Z));
    public Point3d PointAtLength(double distance) => m_from + UnitTangent * distance;

    public double ClosestParameter(Point3d testPoint)
    {
      var d = Direction; double l2 = d.SquareLength;
      if (l2 <= 0) return 0;
      return ((testPoint - m_from) * d) / l2;
    }
    public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
    {
      double t = ClosestParameter(testPoint);
      if (limitToFiniteSegment) t = RhinoMath.Clamp(t, 0.0, 1.0);
      return PointAt(t);
    }
    public double DistanceTo(Point3d testPoint, bool limitToFiniteSegment) => ClosestPoint(testPoint, limitToFiniteSegment).DistanceTo(testPoint);
    public double MinimumDistanceTo(Point3d testPoint) => DistanceTo(testPoint, true);
    public double MinimumDistanceTo(Line testLine)
    {
      if (Intersect.Intersection.LineLine(this, testLine, out double a, out double b, 0.0, true))
        return PointAt(a).DistanceTo(testLine.PointAt(b));
      return Math.Min(Math.Min(DistanceTo(testLine.From, true), DistanceTo(testLine.To, true)),
                      Math.Min(testLine.DistanceTo(m_from, true), testLine.DistanceTo(m_to, true)));
    }

    public bool Transform(Transform xform) { m_from.Transform(xform); m_to.Transform(xform); return true; }
    public void Flip() { var t = m_from; m_from = m_to; m_to = t; }
    public bool Extend(double startLength, double endLength)
    {
      var d = UnitTangent;
      if (!d.IsValid || d.IsZero) return false;
      var f = m_from - d * startLength; var t = m_to + d * endLength;
      m_from = f; m_to = t; return true;
    }
    public NurbsCurve ToNurbsCurve() => NurbsCurve.CreateFromLine(this);

    public bool EpsilonEquals(Line other, double epsilon) => m_from.EpsilonEquals(other.m_from, epsilon) && m_to.EpsilonEquals(other.m_to, epsilon);
    public bool Equals(Line other) => this == other;
    public override bool Equals(object obj) => obj is Line l && this == l;
    public override int GetHashCode() => m_from.GetHashCode() ^ (m_to.GetHashCode() * 31);
    public static bool operator ==(Line a, Line b) => a.m_from == b.m_from && a.m_to == b.m_to;
    public static bool operator !=(Line a, Line b) => !(a == b);
    public override string ToString() => m_from + "," + m_to;
  }

  [Serializable]
  public struct Circle
  {
    Plane m_plane; double m_radius;
    public Circle(double radius) : this(Plane.WorldXY, radius) { }
    public Circle(Plane plane, double radius) { m_plane = plane; m_radius = radius; }
    public Circle(Point3d center, double radius) { m_plane = Plane.WorldXY; m_plane.Origin = center; m_radius = radius; }
    public Circle(Plane plane, Point3d center, double radius) { m_plane = plane; m_plane.Origin = center; m_radius = radius; }
    public Circle(Point3d point1, Point3d point2, Point3d point3)
    {
      m_plane = Plane.WorldXY; m_radius = 0;
      if (GeometryKernel.CircleFrom3Points(point1, point2, point3, out var c, out var r, out var n))
      {
        m_plane = new Plane(c, point1 - c, Vector3d.CrossProduct(n, point1 - c));
        m_radius = r;
      }
    }
    public Circle(Plane plane, Point3d point1, Point3d point2, Point3d point3) : this(point1, point2, point3) { }

    public static Circle Unset => new Circle(Plane.Unset, RhinoMath.UnsetValue);
    public Plane Plane { get => m_plane; set => m_plane = value; }
    public Point3d Center { get => m_plane.Origin; set => m_plane.Origin = value; }
    public Vector3d Normal => m_plane.ZAxis;
    public double Radius { get => m_radius; set => m_radius = value; }
    public double Diameter { get => 2 * m_radius; set => m_radius = value * 0.5; }
    public double Circumference { get => 2 * Math.PI * m_radius; set => m_radius = value / (2 * Math.PI); }
    public bool IsValid => m_plane.IsValid && RhinoMath.IsValidDouble(m_radius) && m_radius > 0;
    public BoundingBox BoundingBox
    {
      get
      {
        var pts = new List<Point3d>();
        for (int i = 0; i < 64; i++) pts.Add(PointAt(i * 2 * Math.PI / 64));
        var b = new BoundingBox(pts);
        // exact extents along world axes
        var c = Center; var x = m_plane.XAxis; var y = m_plane.YAxis;
        double ex = m_radius * Math.Sqrt(x.X * x.X + y.X * y.X), ey = m_radius * Math.Sqrt(x.Y * x.Y + y.Y * y.Y), ez = m_radius * Math.Sqrt(x.Z * x.Z + y.Z * y.Z);
        return new BoundingBox(c.X - ex, c.Y - ey, c.Z - ez, c.X + ex, c.Y + ey, c.Z + ez);
      }
    }

    public Point3d PointAt(double t) => m_plane.Origin + m_radius * Math.Cos(t) * m_plane.XAxis + m_radius * Math.Sin(t) * m_plane.YAxis;
    public Vector3d TangentAt(double t) { var v = -Math.Sin(t) * m_plane.XAxis + Math.Cos(t) * m_plane.YAxis; v.Unitize(); return v; }
    public Vector3d DerivativeAt(int derivative, double t)
    {
      double r = m_radius; double c = Math.Cos(t), s = Math.Sin(t);
      switch (((derivative % 4) + 4) % 4)
      {
        case 0: return r * c * m_plane.XAxis + r * s * m_plane.YAxis;
        case 1: return -r * s * m_plane.XAxis + r * c * m_plane.YAxis;
        case 2: return -r * c * m_plane.XAxis - r * s * m_plane.YAxis;
        default: return r * s * m_plane.XAxis - r * c * m_plane.YAxis;
      }
    }
    public bool ClosestParameter(Point3d testPoint, out double t)
    {
      m_plane.ClosestParameter(testPoint, out double u, out double v);
      t = (u == 0 && v == 0) ? 0 : Math.Atan2(v, u);
      if (t < 0) t += 2 * Math.PI;
      return true;
    }
    public Point3d ClosestPoint(Point3d testPoint) { ClosestParameter(testPoint, out double t); return PointAt(t); }
    public bool Transform(Transform xform)
    {
      var c = Center; var px = c + m_plane.XAxis * m_radius; var py = c + m_plane.YAxis * m_radius;
      c.Transform(xform); px.Transform(xform); py.Transform(xform);
      double rx = px.DistanceTo(c), ry = py.DistanceTo(c);
      if (Math.Abs(rx - ry) > 1e-9 * Math.Max(1, rx)) { /* not a similarity: keep the mean radius */ }
      m_plane = new Plane(c, px - c, py - c);
      m_radius = 0.5 * (rx + ry);
      return true;
    }
    public bool Translate(Vector3d delta) { m_plane.Origin = m_plane.Origin + delta; return true; }
    public bool Rotate(double angle, Vector3d axis, Point3d point) => Transform(Geometry.Transform.Rotation(angle, axis, point));
    public void Reverse() { m_plane.YAxis = -m_plane.YAxis; m_plane.ZAxis = -m_plane.ZAxis; }
    public NurbsCurve ToNurbsCurve() => NurbsCurve.CreateFromCircle(this);
    public bool EpsilonEquals(Circle other, double epsilon) => m_plane.EpsilonEquals(other.m_plane, epsilon) && RhinoMath.EpsilonEquals(m_radius, other.m_radius, epsilon);
  }

  [Serializable]
  public struct Arc : IEquatable<Arc>
  {
    Plane m_plane; double m_radius; Interval m_angle;

    public Arc(Circle circle, double angleRadians) : this(circle, new Interval(0, angleRadians)) { }
    public Arc(Circle circle, Interval angleIntervalRadians) { m_plane = circle.Plane; m_radius = circle.Radius; m_angle = angleIntervalRadians; }
    public Arc(Plane plane, double radius, double angleRadians) { m_plane = plane; m_radius = radius; m_angle = new Interval(0, angleRadians); }
    public Arc(Point3d center, double radius, double angleRadians) : this(new Circle(center, radius), angleRadians) { }
    public Arc(Plane plane, Point3d center, double radius, double angleRadians) : this(new Circle(plane, center, radius), angleRadians) { }
    public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
    {
      m_plane = Plane.WorldXY; m_radius = 0; m_angle = new Interval(0, 0);
      if (GeometryKernel.CircleFrom3Points(startPoint, pointOnInterior, endPoint, out var c, out var r, out var n))
      {
        var x = startPoint - c;
        m_plane = new Plane(c, x, Vector3d.CrossProduct(n, x));
        m_radius = r;
        double a = AngleOf(endPoint);
        m_angle = new Interval(0, a > 0 ? a : 2 * Math.PI);
      }
    }
    public Arc(Point3d pointA, Vector3d tangentA, Point3d pointB)
    {
      m_plane = Plane.WorldXY; m_radius = 0; m_angle = new Interval(0, 0);
      var chord = pointB - pointA;
      var t = tangentA; t.Unitize();
      var n = Vector3d.CrossProduct(t, chord);
      if (!n.Unitize()) return;
      var toCenter = Vector3d.CrossProduct(n, t);
      double d = chord * toCenter;
      if (Math.Abs(d) < 1e-300) return;
      double r = chord.SquareLength / (2 * d);
      var c = pointA + toCenter * r;
      var x = pointA - c;
      m_plane = new Plane(c, x, Vector3d.CrossProduct(n, x));
      m_radius = Math.Abs(r);
      double a = AngleOf(pointB);
      m_angle = new Interval(0, a > 0 ? a : 2 * Math.PI);
    }

    double AngleOf(Point3d p)
    {
      m_plane.ClosestParameter(p, out double u, out double v);
      double a = Math.Atan2(v, u);
      if (a < 0) a += 2 * Math.PI;
      return a;
    }

    public static Arc Unset => new Arc { m_plane = Plane.Unset, m_radius = RhinoMath.UnsetValue, m_angle = Interval.Unset };
    public Plane Plane { get => m_plane; set => m_plane = value; }
    public Point3d Center { get => m_plane.Origin; set => m_plane.Origin = value; }
    public double Radius { get => m_radius; set => m_radius = value; }
    public double Diameter { get => 2 * m_radius; set => m_radius = 0.5 * value; }
    public double Circumference => 2 * Math.PI * m_radius;
    public double Length => Math.Abs(Angle * m_radius);
    public double Angle { get => m_angle.Length; set => m_angle = new Interval(m_angle.T0, m_angle.T0 + value); }
    public double AngleDegrees { get => RhinoMath.ToDegrees(Angle); set => Angle = RhinoMath.ToRadians(value); }
    public Interval AngleDomain { get => m_angle; set => m_angle = value; }
    public double StartAngle { get => m_angle.T0; set => m_angle = new Interval(value, m_angle.T1); }
    public double EndAngle { get => m_angle.T1; set => m_angle = new Interval(m_angle.T0, value); }
    public double StartAngleDegrees => RhinoMath.ToDegrees(m_angle.T0);
    public double EndAngleDegrees => RhinoMath.ToDegrees(m_angle.T1);
    public Point3d StartPoint => PointAt(m_angle.T0);
    public Point3d MidPoint => PointAt(m_angle.Mid);
    public Point3d EndPoint => PointAt(m_angle.T1);
    public bool IsCircle => Math.Abs(Math.Abs(Angle) - 2 * Math.PI) <= RhinoMath.ZeroTolerance;
    public bool IsValid => m_plane.IsValid && m_radius > 0 && RhinoMath.IsValidDouble(m_radius) && m_angle.IsValid && m_angle.Length > 0 && m_angle.Length <= 2 * Math.PI + RhinoMath.ZeroTolerance;
    public BoundingBox BoundingBox()
    {
      var pts = new List<Point3d>();
      for (int i = 0; i <= 64; i++) pts.Add(PointAt(m_angle.ParameterAt(i / 64.0)));
      return new BoundingBox(pts);
    }

    /// <summary>Point at an angle parameter (radians).</summary>
    public Point3d PointAt(double t) => m_plane.Origin + m_radius * Math.Cos(t) * m_plane.XAxis + m_radius * Math.Sin(t) * m_plane.YAxis;
    public Vector3d TangentAt(double t) { var v = -Math.Sin(t) * m_plane.XAxis + Math.Cos(t) * m_plane.YAxis; v.Unitize(); return v; }
    public double ClosestParameter(Point3d testPoint)
    {
      m_plane.ClosestParameter(testPoint, out double u, out double v);
      double a = Math.Atan2(v, u);
      double t0 = m_angle.T0, t1 = m_angle.T1;
      while (a < t0) a += 2 * Math.PI;
      while (a > t0 + 2 * Math.PI) a -= 2 * Math.PI;
      if (a <= t1) return a;
      // outside the arc: the nearer end
      return PointAt(t0).DistanceTo(testPoint) <= PointAt(t1).DistanceTo(testPoint) ? t0 : t1;
    }
    public Point3d ClosestPoint(Point3d testPoint) => PointAt(ClosestParameter(testPoint));
    public bool Transform(Transform xform)
    {
      var c = new Circle(m_plane, m_radius);
      if (!c.Transform(xform)) return false;
      var sp = StartPoint; sp.Transform(xform);
      var ep = EndPoint; ep.Transform(xform);
      var mp = MidPoint; mp.Transform(xform);
      var a = new Arc(sp, mp, ep);
      if (!a.IsValid) return false;
      this = a;
      return true;
    }
    public void Reverse()
    {
      var t0 = m_angle.T0; var t1 = m_angle.T1;
      m_plane.YAxis = -m_plane.YAxis; m_plane.ZAxis = -m_plane.ZAxis;
      m_angle = new Interval(-t1, -t0);
    }
    public bool Trim(Interval domain) { if (domain.Length <= 0) return false; m_angle = domain; return true; }
    public NurbsCurve ToNurbsCurve() => NurbsCurve.CreateFromArc(this);
    public bool EpsilonEquals(Arc other, double epsilon) => m_plane.EpsilonEquals(other.m_plane, epsilon) && RhinoMath.EpsilonEquals(m_radius, other.m_radius, epsilon) && m_angle.EpsilonEquals(other.m_angle, epsilon);
    public bool Equals(Arc other) => m_plane == other.m_plane && m_radius == other.m_radius && m_angle == other.m_angle;
    public override bool Equals(object obj) => obj is Arc a && Equals(a);
    public override int GetHashCode() => m_plane.GetHashCode() ^ m_radius.GetHashCode() ^ m_angle.GetHashCode();
    public static bool operator ==(Arc a, Arc b) => a.Equals(b);
    public static bool operator !=(Arc a, Arc b) => !a.Equals(b);
  }

  [Serializable]
  public struct Rectangle3d
  {
    Plane m_plane; Interval m_x, m_y;
    public Rectangle3d(Plane plane, double width, double height) { m_plane = plane; m_x = new Interval(0, width); m_y = new Interval(0, height); }
    public Rectangle3d(Plane plane, Interval width, Interval height) { m_plane = plane; m_x = width; m_y = height; }
    public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
    {
      m_plane = plane;
      plane.ClosestParameter(cornerA, out double s0, out double t0);
      plane.ClosestParameter(cornerB, out double s1, out double t1);
      m_x = new Interval(s0, s1); m_y = new Interval(t0, t1);
      MakeIncreasing();
    }
    public static Rectangle3d Unset => new Rectangle3d(Plane.Unset, Interval.Unset, Interval.Unset);
    public Plane Plane { get => m_plane; set => m_plane = value; }
    public Interval X { get => m_x; set => m_x = value; }
    public Interval Y { get => m_y; set => m_y = value; }
    public double Width => Math.Abs(m_x.Length);
    public double Height => Math.Abs(m_y.Length);
    public double Area => Width * Height;
    public double Circumference => 2 * (Width + Height);
    public Point3d Center => m_plane.PointAt(m_x.Mid, m_y.Mid);
    public bool IsValid => m_plane.IsValid && m_x.IsValid && m_y.IsValid;
    public BoundingBox BoundingBox => new BoundingBox(new[] { Corner(0), Corner(1), Corner(2), Corner(3) });
    public void MakeIncreasing() { m_x.MakeIncreasing(); m_y.MakeIncreasing(); }
    public Point3d Corner(int index)
    {
      switch (index)
      {
        case 0: return m_plane.PointAt(m_x.T0, m_y.T0);
        case 1: return m_plane.PointAt(m_x.T1, m_y.T0);
        case 2: return m_plane.PointAt(m_x.T1, m_y.T1);
        case 3: return m_plane.PointAt(m_x.T0, m_y.T1);
        default: throw new IndexOutOfRangeException();
      }
    }
    public Point3d PointAt(double x, double y) => m_plane.PointAt(m_x.ParameterAt(x), m_y.ParameterAt(y));
    /// <summary>
    /// This stub returns a bool and tests only the point's X and Y, with Z dropped, unlike
    /// RhinoCommon, where Contains returns a PointContainment value and maps the whole point onto
    /// the rectangle's plane.
    /// </summary>
    public bool Contains(Point3d pt) => Contains(pt.X, pt.Y);
    /// <summary>
    /// Here x and y are read as world coordinates and then mapped into the plane, unlike
    /// RhinoCommon, which takes them as parameters already on the rectangle's plane.
    /// </summary>
    public bool Contains(double x, double y)
    {
      var p = new Point3d(x, y, 0);
      m_plane.ClosestParameter(p, out double s, out double t);
      return m_x.IncludesParameter(s) && m_y.IncludesParameter(t);
    }
    public bool Transform(Transform xform)
    {
      var c0 = Corner(0); var c2 = Corner(2);
      if (!m_plane.Transform(xform)) return false;
      c0.Transform(xform); c2.Transform(xform);
      this = new Rectangle3d(m_plane, c0, c2);
      return true;
    }
    public Polyline ToPolyline() => new Polyline(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });
    public NurbsCurve ToNurbsCurve() => new PolylineCurve(ToPolyline()).ToNurbsCurve();
    public bool EpsilonEquals(Rectangle3d other, double epsilon) => m_plane.EpsilonEquals(other.m_plane, epsilon) && m_x.EpsilonEquals(other.m_x, epsilon) && m_y.EpsilonEquals(other.m_y, epsilon);
  }

  [Serializable]
  public struct Sphere
  {
    Plane m_plane; double m_radius;
    public Sphere(Point3d center, double radius) { m_plane = Plane.WorldXY; m_plane.Origin = center; m_radius = radius; }
    public Sphere(Plane equatorialPlane, double radius) { m_plane = equatorialPlane; m_radius = radius; }
    public static Sphere Unset => new Sphere(Point3d.Unset, RhinoMath.UnsetValue);
    public Point3d Center { get => m_plane.Origin; set => m_plane.Origin = value; }
    public double Radius { get => m_radius; set => m_radius = value; }
    public double Diameter { get => 2 * m_radius; set => m_radius = value * 0.5; }
    public Plane EquatorialPlane { get => m_plane; set => m_plane = value; }
    public bool IsValid => m_plane.IsValid && m_radius > 0;
    public BoundingBox BoundingBox
    {
      get { var c = Center; var r = m_radius; return new BoundingBox(c.X - r, c.Y - r, c.Z - r, c.X + r, c.Y + r, c.Z + r); }
    }
    public Point3d ClosestPoint(Point3d testPoint)
    {
      var v = testPoint - Center;
      if (!v.Unitize()) return Center + m_plane.XAxis * m_radius;
      return Center + v * m_radius;
    }
    public bool EpsilonEquals(Sphere other, double epsilon) => m_plane.EpsilonEquals(other.m_plane, epsilon) && RhinoMath.EpsilonEquals(m_radius, other.m_radius, epsilon);
  }
}
