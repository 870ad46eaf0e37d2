// Stand-in of the CAD host's library (RhinoCommon): LineCurve, PolylineCurve, ArcCurve, PolyCurve, Polyline.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;

namespace Rhino.Geometry
{
  [Serializable]
  public class LineCurve : Curve
  {
    Line m_line; Interval m_t;
    public LineCurve() : this(new Line(Point3d.Origin, new Point3d(1, 0, 0))) { }
    public LineCurve(Line line) { m_line = line; double l = line.Length; m_t = new Interval(0, l > RhinoMath.ZeroTolerance ? l : 1.0); }
    public LineCurve(Line line, double t0, double t1) { m_line = line; m_t = new Interval(t0, t1); }
    public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
    public LineCurve(Point2d from, Point2d to) : this(new Line(new Point3d(from), new Point3d(to))) { }
    public LineCurve(LineCurve other) { m_line = other.m_line; m_t = other.m_t; CopyUserStrings(other); }

    public Line Line { get => m_line; set { m_line = value; Changed(); } }
    public override Interval Domain { get => m_t; set { m_t = value; Changed(); } }
    public override int Degree => 1;
    public override bool IsClosed => false;
    public override bool IsValid => m_line.IsValid && m_t.T1 > m_t.T0;
    public override Point3d PointAt(double t) => m_line.PointAt((t - m_t.T0) / m_t.Length);
    public override Vector3d TangentAt(double t) => m_line.UnitTangent;
    public override Vector3d CurvatureAt(double t) => Vector3d.Zero;
    public override Vector3d[] DerivativeAt(double t, int derivativeCount, CurveEvaluationSide side)
    {
      var r = new Vector3d[Math.Max(0, derivativeCount) + 1];
      r[0] = new Vector3d(PointAt(t));
      if (derivativeCount >= 1) r[1] = m_line.Direction / m_t.Length;
      for (int i = 2; i <= derivativeCount; i++) r[i] = Vector3d.Zero;
      return r;
    }
    internal override void AddSamples(List<Point3d> points, List<double> parameters)
    {
      points.Add(m_line.From); parameters.Add(m_t.T0);
      points.Add(m_line.To); parameters.Add(m_t.T1);
    }
    internal override double ClosestParameterOf(Point3d p) => m_t.ParameterAt(RhinoMath.Clamp(m_line.ClosestParameter(p), 0, 1));
    internal override Curve SubCurve(double t0, double t1) => new LineCurve(new Line(PointAt(t0), PointAt(t1)), t0, t1);
    internal override bool ChangeSeamCore(double t) => false;
    public override bool Reverse() { BeforeChange(); m_line.Flip(); m_t = new Interval(-m_t.T1, -m_t.T0); Changed(); return true; }
    public override bool Transform(Transform xform) { BeforeChange(); m_line.Transform(xform); Changed(); return true; }
    public override Curve DuplicateCurve() => new LineCurve(this);
    public override NurbsCurve ToNurbsCurve() => new NurbsCurve(2, new[] { m_line.From, m_line.To }, null, new[] { m_t.T0, m_t.T1 });
    public override bool SetStartPoint(Point3d point) { m_line.From = point; Changed(); return true; }
    public override bool SetEndPoint(Point3d point) { m_line.To = point; Changed(); return true; }
    public override bool IsLinear(double tolerance) => m_line.IsValid;
    public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(new[] { m_line.From, m_line.To }); return true; }
    public override bool TryGetArc(out Arc arc, double tolerance) { arc = Arc.Unset; return false; }
    public override bool TryGetPlane(out Plane plane, double tolerance)
    {
      var d = m_line.Direction;
      if (!d.Unitize()) { plane = Plane.Unset; return false; }
      var y = Vector3d.CrossProduct(Vector3d.ZAxis, d);
      if (!y.Unitize()) y = Vector3d.YAxis;
      plane = new Plane(m_line.From, d, y);
      return true;
    }
    internal override bool ShapeEquals(GeometryBase other) { var o = (LineCurve)other; return m_line == o.m_line && m_t == o.m_t; }
  }

  [Serializable]
  public class PolylineCurve : Curve
  {
    List<Point3d> m_pts = new List<Point3d>();
    List<double> m_t = new List<double>();

    public PolylineCurve() { }
    public PolylineCurve(IEnumerable<Point3d> points)
    {
      if (points != null) m_pts.AddRange(points);
      for (int i = 0; i < m_pts.Count; i++) m_t.Add(i);
    }
    public PolylineCurve(IEnumerable<Point3d> points, IEnumerable<double> parameters)
    {
      if (points != null) m_pts.AddRange(points);
      m_t = parameters?.ToList() ?? new List<double>();
      if (m_t.Count != m_pts.Count) { m_t.Clear(); for (int i = 0; i < m_pts.Count; i++) m_t.Add(i); }
    }
    public PolylineCurve(PolylineCurve other) { m_pts = new List<Point3d>(other.m_pts); m_t = new List<double>(other.m_t); CopyUserStrings(other); }

    public int PointCount => m_pts.Count;
    public Point3d Point(int index) => m_pts[index];
    public void SetPoint(int index, Point3d point) { m_pts[index] = point; Changed(); }
    public double Parameter(int index) => m_t[index];
    public void SetParameter(int index, double parameter) { m_t[index] = parameter; Changed(); }
    public Polyline ToPolyline() => new Polyline(m_pts);

    public override Interval Domain
    {
      get => m_t.Count >= 2 ? new Interval(m_t[0], m_t[m_t.Count - 1]) : new Interval(0, 0);
      set
      {
        var d = Domain;
        if (!(d.Length > 0) || !(value.T1 > value.T0)) return;
        for (int i = 0; i < m_t.Count; i++) m_t[i] = value.T0 + (m_t[i] - d.T0) * value.Length / d.Length;
        Changed();
      }
    }
    public override int Degree => 1;
    public override int SpanCount => Math.Max(0, m_pts.Count - 1);
    public override Interval SpanDomain(int spanIndex) => new Interval(m_t[spanIndex], m_t[spanIndex + 1]);
    public override bool IsClosed => m_pts.Count >= 4 && m_pts[0].DistanceTo(m_pts[m_pts.Count - 1]) <= RhinoMath.ZeroTolerance;
    public override bool IsValid => m_pts.Count >= 2 && m_pts.All(p => p.IsValid) && Domain.T1 > Domain.T0;

    public override Point3d PointAt(double t)
    {
      if (m_pts.Count == 0) return Point3d.Unset;
      if (m_pts.Count == 1) return m_pts[0];
      int i = SegmentIndex(t);
      double dt = m_t[i + 1] - m_t[i];
      double u = dt != 0 ? (t - m_t[i]) / dt : 0;
      return m_pts[i] + (m_pts[i + 1] - m_pts[i]) * u;
    }
    int SegmentIndex(double t)
    {
      int n = m_t.Count;
      if (t <= m_t[0]) return 0;
      if (t >= m_t[n - 1]) return n - 2;
      int lo = 0, hi = n - 1;
      while (hi - lo > 1) { int mid = (lo + hi) / 2; if (m_t[mid] <= t) lo = mid; else hi = mid; }
      return lo;
    }
    public override Vector3d[] DerivativeAt(double t, int derivativeCount, CurveEvaluationSide side)
    {
      var r = new Vector3d[Math.Max(0, derivativeCount) + 1];
      r[0] = new Vector3d(PointAt(t));
      if (derivativeCount >= 1 && m_pts.Count >= 2)
      {
        int i = SegmentIndex(t);
        // at a vertex: the segment below for Below, above otherwise
        if (side == CurveEvaluationSide.Below && i > 0 && t == m_t[i]) i--;
        double dt = m_t[i + 1] - m_t[i];
        r[1] = dt != 0 ? (m_pts[i + 1] - m_pts[i]) / dt : Vector3d.Zero;
      }
      for (int k = 2; k <= derivativeCount; k++) r[k] = Vector3d.Zero;
      return r;
    }
    public override Vector3d CurvatureAt(double t) => Vector3d.Zero;
    internal override void AddSamples(List<Point3d> points, List<double> parameters) { points.AddRange(m_pts); parameters.AddRange(m_t); }
    internal override IEnumerable<double> KinkParameters() => m_t.Skip(1).Take(Math.Max(0, m_t.Count - 2));
    internal override Curve SubCurve(double t0, double t1)
    {
      var pts = new List<Point3d> { PointAt(t0) }; var ts = new List<double> { t0 };
      for (int i = 0; i < m_pts.Count; i++) if (m_t[i] > t0 && m_t[i] < t1) { pts.Add(m_pts[i]); ts.Add(m_t[i]); }
      pts.Add(PointAt(t1)); ts.Add(t1);
      return new PolylineCurve(pts, ts);
    }
    internal override bool ChangeSeamCore(double t)
    {
      var d = Domain; double len = d.Length;
      var pts = new List<Point3d> { PointAt(t) }; var ts = new List<double> { t };
      for (int i = 0; i < m_pts.Count; i++) if (m_t[i] > t) { pts.Add(m_pts[i]); ts.Add(m_t[i]); }
      for (int i = 1; i < m_pts.Count; i++) if (m_t[i] < t) { pts.Add(m_pts[i]); ts.Add(m_t[i] + len); }
      pts.Add(PointAt(t)); ts.Add(t + len);
      // drop a vertex repeated at the seam
      for (int i = pts.Count - 2; i >= 1; i--) if (pts[i].DistanceTo(pts[i - 1]) <= RhinoMath.ZeroTolerance) { pts.RemoveAt(i); ts.RemoveAt(i); }
      m_pts = pts; m_t = ts; Changed();
      return true;
    }
    public override bool Reverse()
    {
      BeforeChange();
      m_pts.Reverse();
      var t = m_t.Select(x => -x).ToList(); t.Reverse(); m_t = t;
      Changed(); return true;
    }
    public override bool Transform(Transform xform)
    {
      BeforeChange();
      for (int i = 0; i < m_pts.Count; i++) { var p = m_pts[i]; p.Transform(xform); m_pts[i] = p; }
      Changed(); return true;
    }
    public override Curve DuplicateCurve() => new PolylineCurve(this);
    public override NurbsCurve ToNurbsCurve() => m_pts.Count >= 2 ? new NurbsCurve(2, m_pts, null, m_t) : null;
    public override bool SetStartPoint(Point3d point) { if (m_pts.Count == 0) return false; m_pts[0] = point; Changed(); return true; }
    public override bool SetEndPoint(Point3d point) { if (m_pts.Count == 0) return false; m_pts[m_pts.Count - 1] = point; Changed(); return true; }
    public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline(m_pts); return m_pts.Count >= 2; }
    internal override bool ShapeEquals(GeometryBase other) { var o = (PolylineCurve)other; return m_pts.SequenceEqual(o.m_pts) && m_t.SequenceEqual(o.m_t); }
  }

  [Serializable]
  public class ArcCurve : Curve
  {
    Arc m_arc; Interval m_t;
    public ArcCurve() : this(new Arc(new Circle(1.0), 2 * Math.PI)) { }
    /// <summary>The arc parameterized by its length: [0, length].</summary>
    public ArcCurve(Arc arc) { m_arc = arc; double l = arc.Length; m_t = new Interval(0, l > 0 ? l : 1.0); }
    public ArcCurve(Arc arc, double t0, double t1) { m_arc = arc; m_t = new Interval(t0, t1); }
    /// <summary>The circle parameterized by its length: [0, circumference].</summary>
    public ArcCurve(Circle circle) : this(new Arc(circle, 2 * Math.PI)) { }
    public ArcCurve(Circle circle, double t0, double t1) : this(new Arc(circle, 2 * Math.PI), t0, t1) { }
    public ArcCurve(ArcCurve other) { m_arc = other.m_arc; m_t = other.m_t; CopyUserStrings(other); }

    public Arc Arc => m_arc;
    public double Radius => m_arc.Radius;
    public double AngleRadians => m_arc.Angle;
    public double AngleDegrees => m_arc.AngleDegrees;
    public bool IsCompleteCircle => m_arc.IsCircle;
    public override bool IsDeformable => false;
    public override Interval Domain { get => m_t; set { m_t = value; Changed(); } }
    public override int Degree => 2;
    public override bool IsClosed => m_arc.IsCircle;
    public override bool IsValid => m_arc.IsValid && m_t.T1 > m_t.T0;

    double AngleAt(double t) => m_arc.AngleDomain.ParameterAt(m_t.NormalizedParameterAt(t));
    double ParamAtAngle(double a) => m_t.ParameterAt(m_arc.AngleDomain.NormalizedParameterAt(a));

    public override Point3d PointAt(double t) => m_arc.PointAt(AngleAt(t));
    public override Vector3d TangentAt(double t) => m_arc.TangentAt(AngleAt(t));
    public override Vector3d CurvatureAt(double t)
    {
      var v = m_arc.Center - PointAt(t);
      if (!v.Unitize()) return Vector3d.Zero;
      return v / m_arc.Radius;
    }
    public override Vector3d[] DerivativeAt(double t, int derivativeCount, CurveEvaluationSide side)
    {
      var r = new Vector3d[Math.Max(0, derivativeCount) + 1];
      double a = AngleAt(t);
      double f = m_arc.Angle / m_t.Length;
      var circle = new Circle(m_arc.Plane, m_arc.Radius);
      r[0] = new Vector3d(PointAt(t));
      for (int i = 1; i <= derivativeCount; i++) r[i] = circle.DerivativeAt(i, a) * Math.Pow(f, i);
      return r;
    }
    internal override void AddSamples(List<Point3d> points, List<double> parameters)
    {
      double r = Math.Max(m_arc.Radius, 1e-12);
      double tol = Math.Min(1e-3, r * 1e-4);
      double step = 2 * Math.Acos(Math.Max(-1, 1 - tol / r));
      int n = (int)Math.Ceiling(Math.Abs(m_arc.Angle) / Math.Max(step, 1e-9));
      n = Math.Max(8, Math.Min(n, 4096));
      for (int i = 0; i <= n; i++)
      {
        double t = m_t.ParameterAt((double)i / n);
        points.Add(PointAt(t)); parameters.Add(t);
      }
    }
    internal override double ClosestParameterOf(Point3d p)
    {
      double a = m_arc.ClosestParameter(p);
      return RhinoMath.Clamp(ParamAtAngle(a), m_t.T0, m_t.T1);
    }
    internal override Curve SubCurve(double t0, double t1)
    {
      var a = m_arc;
      a.AngleDomain = new Interval(AngleAt(t0), AngleAt(t1));
      return new ArcCurve(a, t0, t1);
    }
    internal override bool ChangeSeamCore(double t)
    {
      if (!m_arc.IsCircle) return false;
      double a = AngleAt(t);
      var pl = m_arc.Plane;
      pl.Rotate(a - m_arc.StartAngle, pl.ZAxis);
      var arc = new Arc(new Circle(pl, m_arc.Radius), new Interval(m_arc.StartAngle, m_arc.EndAngle));
      m_arc = arc;
      m_t = new Interval(t, t + m_t.Length);
      Changed();
      return true;
    }
    /// <summary>As the host: the arc through the new end that keeps the other end and its tangent (none for a circle).</summary>
    public override bool SetStartPoint(Point3d point) { var a = new Arc(PointAtEnd, -TangentAt(m_t.T1), point); if (IsClosed || !a.IsValid) return false; BeforeChange(); a.Reverse(); m_arc = a; Changed(); return true; }
    public override bool SetEndPoint(Point3d point) { var a = new Arc(PointAtStart, TangentAt(m_t.T0), point); if (IsClosed || !a.IsValid) return false; BeforeChange(); m_arc = a; Changed(); return true; }
    public override bool Reverse() { BeforeChange(); m_arc.Reverse(); m_t = new Interval(-m_t.T1, -m_t.T0); Changed(); return true; }
    public override bool Transform(Transform xform) { BeforeChange(); bool ok = m_arc.Transform(xform); Changed(); return ok; }
    public override Curve DuplicateCurve() => new ArcCurve(this);
    public override NurbsCurve ToNurbsCurve() => NurbsCurve.CreateFromArc(m_arc, m_t);
    public override bool TryGetArc(out Arc arc, double tolerance) { arc = m_arc; return true; }
    public override bool TryGetCircle(out Circle circle, double tolerance)
    {
      circle = new Circle(m_arc.Plane, m_arc.Radius);
      return m_arc.IsCircle;
    }
    public override bool TryGetPlane(out Plane plane, double tolerance) { plane = m_arc.Plane; return true; }
    public override bool IsLinear(double tolerance) => false;
    internal override bool ShapeEquals(GeometryBase other) { var o = (ArcCurve)other; return m_arc == o.m_arc && m_t == o.m_t; }
  }

  [Serializable]
  public class PolyCurve : Curve
  {
    internal List<Curve> m_segs = new List<Curve>();
    internal List<double> m_t = new List<double>();   // segment i runs over [m_t[i], m_t[i+1]]

    public PolyCurve() { }
    public PolyCurve(PolyCurve other)
    {
      m_segs = other.m_segs.Select(s => s.DuplicateCurve()).ToList(); m_t = new List<double>(other.m_t); CopyUserStrings(other);
    }

    public int SegmentCount => m_segs.Count;
    public Curve SegmentCurve(int index) => index >= 0 && index < m_segs.Count ? m_segs[index] : null;
    public Interval SegmentDomain(int segmentIndex) => new Interval(m_t[segmentIndex], m_t[segmentIndex + 1]);
    public int SegmentIndex(double polycurveParameter)
    {
      if (m_segs.Count == 0) return -1;
      if (polycurveParameter <= m_t[0]) return 0;
      for (int i = 0; i < m_segs.Count; i++) if (polycurveParameter < m_t[i + 1]) return i;
      return m_segs.Count - 1;
    }
    public double SegmentCurveParameter(double polycurveParameter)
    {
      int i = SegmentIndex(polycurveParameter);
      if (i < 0) return RhinoMath.UnsetValue;
      return m_segs[i].Domain.ParameterAt(SegmentDomain(i).NormalizedParameterAt(polycurveParameter));
    }
    public double PolyCurveParameter(int segmentIndex, double segmentCurveParameter) =>
      SegmentDomain(segmentIndex).ParameterAt(m_segs[segmentIndex].Domain.NormalizedParameterAt(segmentCurveParameter));

    public bool IsNested => m_segs.Any(s => s is PolyCurve);
    public bool HasGap
    {
      get
      {
        for (int i = 0; i + 1 < m_segs.Count; i++) if (m_segs[i].PointAtEnd.DistanceTo(m_segs[i + 1].PointAtStart) > RhinoMath.ZeroTolerance * 1000) return true;
        return false;
      }
    }

    public bool Append(Line line) => Append(new LineCurve(line));
    public bool Append(Arc arc) => Append(new ArcCurve(arc));
    /// <summary>Appends a copy of the curve; its start is moved onto the end of the polycurve.</summary>
    public bool Append(Curve curve)
    {
      if (curve == null) return false;
      var c = curve.DuplicateCurve();
      if (m_segs.Count > 0)
      {
        var end = PointAtEnd;
        if (c.PointAtStart.DistanceTo(end) > 0) c.SetStartPoint(end);
      }
      return AppendSegmentCore(c);
    }
    public bool AppendSegment(Curve curve) => curve != null && AppendSegmentCore(curve.DuplicateCurve());

    bool AppendSegmentCore(Curve c)
    {
      if (m_segs.Count > 0 && IsClosed) return false;
      var d = c.Domain;
      if (m_t.Count == 0) m_t.Add(d.T0);
      m_t.Add(m_t[m_t.Count - 1] + d.Length);
      m_segs.Add(c);
      Changed();
      return true;
    }

    public Curve[] Explode() => m_segs.Select(s => s.DuplicateCurve()).ToArray();

    public bool RemoveNesting()
    {
      if (!IsNested) return false;
      var segs = new List<Curve>(); var ts = new List<double> { m_t.Count > 0 ? m_t[0] : 0 };
      for (int i = 0; i < m_segs.Count; i++)
      {
        if (m_segs[i] is PolyCurve pc)
        {
          pc.RemoveNesting();
          var dom = SegmentDomain(i); var pd = pc.Domain;
          for (int k = 0; k < pc.m_segs.Count; k++) { segs.Add(pc.m_segs[k]); ts.Add(dom.ParameterAt(pd.NormalizedParameterAt(pc.m_t[k + 1]))); }
        }
        else { segs.Add(m_segs[i]); ts.Add(m_t[i + 1]); }
      }
      m_segs = segs; m_t = ts; Changed();
      return true;
    }

    /// <summary>Without nesting; a single segment comes back as that segment.</summary>
    public Curve CleanUp()
    {
      var c = new PolyCurve(this);
      c.RemoveNesting();
      if (c.m_segs.Count == 1) { var s = c.m_segs[0].DuplicateCurve(); s.Domain = c.Domain; return s; }
      return c;
    }

    public override Interval Domain
    {
      get => m_t.Count >= 2 ? new Interval(m_t[0], m_t[m_t.Count - 1]) : new Interval(0, 0);
      set
      {
        var d = Domain;
        if (!(d.Length > 0) || !(value.T1 > value.T0)) return;
        for (int i = 0; i < m_t.Count; i++) m_t[i] = value.T0 + (m_t[i] - d.T0) * value.Length / d.Length;
        Changed();
      }
    }
    public override int Degree => m_segs.Count == 0 ? 1 : m_segs.Max(s => s.Degree);
    public override int SpanCount => m_segs.Sum(s => s.SpanCount);
    public override bool IsValid => m_segs.Count > 0 && m_segs.All(s => s.IsValid) && !HasGap;
    public override bool IsClosed => m_segs.Count > 0 && (m_segs.Count > 1 || m_segs[0].IsClosed) && PointAtStart.DistanceTo(PointAtEnd) <= RhinoMath.ZeroTolerance * 1000 && base.IsClosed;

    public override Point3d PointAt(double t)
    {
      int i = SegmentIndex(t);
      if (i < 0) return Point3d.Unset;
      return m_segs[i].PointAt(SegParam(i, t));
    }
    double SegParam(int i, double t) => m_segs[i].Domain.ParameterAt(SegmentDomain(i).NormalizedParameterAt(t));

    public override Vector3d[] DerivativeAt(double t, int derivativeCount, CurveEvaluationSide side)
    {
      int i = SegmentIndex(t);
      if (i < 0) return new Vector3d[derivativeCount + 1];
      if (side == CurveEvaluationSide.Below && i > 0 && t <= m_t[i]) i--;
      var sd = SegmentDomain(i);
      double f = m_segs[i].Domain.Length / sd.Length;
      var r = m_segs[i].DerivativeAt(SegParam(i, t), derivativeCount, side);
      for (int k = 1; k < r.Length; k++) r[k] = r[k] * Math.Pow(f, k);
      return r;
    }
    public override Vector3d TangentAt(double t) { int i = SegmentIndex(t); return i < 0 ? Vector3d.Zero : m_segs[i].TangentAt(SegParam(i, t)); }
    public override Vector3d CurvatureAt(double t) { int i = SegmentIndex(t); return i < 0 ? Vector3d.Zero : m_segs[i].CurvatureAt(SegParam(i, t)); }

    internal override void AddSamples(List<Point3d> points, List<double> parameters)
    {
      for (int i = 0; i < m_segs.Count; i++)
      {
        var s = m_segs[i].Sample;
        var sd = SegmentDomain(i); var cd = m_segs[i].Domain;
        for (int k = (i == 0 ? 0 : 1); k < s.P.Length; k++)
        {
          points.Add(s.P[k]);
          parameters.Add(sd.ParameterAt(cd.NormalizedParameterAt(s.T[k])));
        }
      }
    }
    internal override IEnumerable<double> KinkParameters()
    {
      var res = new List<double>();
      for (int i = 0; i < m_segs.Count; i++)
      {
        if (i > 0) res.Add(m_t[i]);
        var sd = SegmentDomain(i); var cd = m_segs[i].Domain;
        foreach (var k in m_segs[i].KinkParameters()) res.Add(sd.ParameterAt(cd.NormalizedParameterAt(k)));
      }
      return res;
    }
    internal override Curve SubCurve(double t0, double t1)
    {
      var pc = new PolyCurve();
      double eps = RhinoMath.SqrtEpsilon * Math.Max(1, Math.Abs(Domain.Length));
      for (int i = 0; i < m_segs.Count; i++)
      {
        double a = Math.Max(t0, m_t[i]), b = Math.Min(t1, m_t[i + 1]);
        if (b - a <= eps) continue;
        var seg = m_segs[i].SubCurve(SegParam(i, a), SegParam(i, b));
        if (seg == null) continue;
        if (pc.m_t.Count == 0) pc.m_t.Add(a);
        pc.m_segs.Add(seg); pc.m_t.Add(b);
      }
      if (pc.m_segs.Count == 0) return null;
      pc.CopyUserStrings(this);
      return pc;
    }
    internal override bool ChangeSeamCore(double t)
    {
      var d = Domain;
      var a = SubCurve(t, d.Max) as PolyCurve; var b = SubCurve(d.Min, t) as PolyCurve;
      if (a == null || b == null) return false;
      var segs = new List<Curve>(); var ts = new List<double> { t };
      double offs = t;
      foreach (var part in new[] { a, b })
        for (int i = 0; i < part.m_segs.Count; i++)
        {
          segs.Add(part.m_segs[i]);
          offs += part.m_t[i + 1] - part.m_t[i];
          ts.Add(offs);
        }
      m_segs = segs; m_t = ts; Changed();
      return true;
    }
    public override bool Reverse()
    {
      BeforeChange();
      m_segs.Reverse();
      foreach (var s in m_segs) s.Reverse();
      var t = m_t.Select(x => -x).ToList(); t.Reverse(); m_t = t;
      Changed(); return true;
    }
    public override bool Transform(Transform xform)
    {
      BeforeChange();
      bool ok = true;
      foreach (var s in m_segs) ok &= s.Transform(xform);
      Changed(); return ok;
    }
    public override Curve DuplicateCurve() => new PolyCurve(this);
    public override NurbsCurve ToNurbsCurve()
    {
      if (m_segs.Count == 0) return null;
      var parts = new List<NurbsCurve>();
      for (int i = 0; i < m_segs.Count; i++)
      {
        var n = m_segs[i].ToNurbsCurve();
        if (n == null) continue;
        n.Domain = SegmentDomain(i);
        parts.Add(n);
      }
      var j = NurbsCurve.JoinClamped(parts);
      if (j != null) j.Domain = Domain;
      return j;
    }
    public override bool SetStartPoint(Point3d point) { if (m_segs.Count == 0) return false; bool ok = m_segs[0].SetStartPoint(point); Changed(); return ok; }
    public override bool SetEndPoint(Point3d point) { if (m_segs.Count == 0) return false; bool ok = m_segs[m_segs.Count - 1].SetEndPoint(point); Changed(); return ok; }
    public override bool TryGetPolyline(out Polyline polyline)
    {
      polyline = null;
      var pts = new List<Point3d>();
      foreach (var s in m_segs)
      {
        if (!s.TryGetPolyline(out var pl)) return false;
        if (pts.Count > 0) pts.AddRange(pl.Skip(1)); else pts.AddRange(pl);
      }
      polyline = new Polyline(pts);
      return pts.Count >= 2;
    }
    internal override bool ShapeEquals(GeometryBase other)
    {
      var o = (PolyCurve)other;
      if (o.m_segs.Count != m_segs.Count || !m_t.SequenceEqual(o.m_t)) return false;
      for (int i = 0; i < m_segs.Count; i++) if (!GeometryEquals(m_segs[i], o.m_segs[i])) return false;
      return true;
    }
  }

  /// <summary>An ordered list of points.</summary>
  [Serializable]
  public class Polyline : Point3dList
  {
    public Polyline() { }
    public Polyline(int initialCapacity) : base(initialCapacity) { }
    public Polyline(IEnumerable<Point3d> collection) : base(collection) { }

    /// <summary>
    /// A polyline with a repeated point, and so a zero-length segment, passes this check in this
    /// stub, unlike RhinoCommon, whose Polyline.IsValid also requires that no segment have zero
    /// length.
    /// </summary>
    public bool IsValid => Count >= 2 && this.All(p => p.IsValid);
    public bool IsClosed => Count >= 4 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
    public bool IsClosedWithinTolerance(double tolerance) => Count >= 4 && this[0].DistanceTo(this[Count - 1]) <= tolerance;
    public int SegmentCount => Math.Max(0, Count - 1);
    public double Length { get { double l = 0; for (int i = 0; i + 1 < Count; i++) l += this[i].DistanceTo(this[i + 1]); return l; } }
    public Line SegmentAt(int index) => index >= 0 && index < SegmentCount ? new Line(this[index], this[index + 1]) : Line.Unset;
    public Line[] GetSegments() { var r = new Line[SegmentCount]; for (int i = 0; i < r.Length; i++) r[i] = SegmentAt(i); return r; }
    public Point3d PointAt(double t)
    {
      if (Count == 0) return Point3d.Unset;
      int i = (int)Math.Floor(t);
      if (i < 0) i = 0; if (i > Count - 2) i = Math.Max(0, Count - 2);
      if (Count == 1) return this[0];
      return new Line(this[i], this[i + 1]).PointAt(t - i);
    }
    public Point3d CenterPoint()
    {
      if (Count == 0) return Point3d.Unset;
      double x = 0, y = 0, z = 0; int n = IsClosed ? Count - 1 : Count;
      for (int i = 0; i < n; i++) { x += this[i].X; y += this[i].Y; z += this[i].Z; }
      return new Point3d(x / n, y / n, z / n);
    }
    public double ClosestParameter(Point3d testPoint)
    {
      double best = double.MaxValue, bt = 0;
      for (int i = 0; i + 1 < Count; i++)
      {
        GeometryKernel.SegmentClosest(this[i], this[i + 1], testPoint, out double u, out double d2);
        if (d2 < best) { best = d2; bt = i + u; }
      }
      return bt;
    }
    public Point3d ClosestPoint(Point3d testPoint) => PointAt(ClosestParameter(testPoint));
    public Line[] DuplicateSegments() => GetSegments();
    public int DeleteShortSegments(double tolerance)
    {
      int removed = 0;
      for (int i = Count - 1; i >= 1; i--) if (this[i].DistanceTo(this[i - 1]) <= tolerance && Count > 2) { RemoveAt(i == Count - 1 ? i - 1 : i); removed++; }
      return removed;
    }
    public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
    public NurbsCurve ToNurbsCurve() => new PolylineCurve(this).ToNurbsCurve();
    public new Polyline Duplicate() => new Polyline(this);
    public static Polyline CreateCircumscribedPolygon(Circle circle, int sideCount)
    {
      var pl = new Polyline();
      double r = circle.Radius / Math.Cos(Math.PI / sideCount);
      for (int i = 0; i <= sideCount; i++) pl.Add(new Circle(circle.Plane, r).PointAt(2 * Math.PI * i / sideCount));
      return pl;
    }
  }

  /// <summary>A point object.</summary>
  [Serializable]
  public class Point : GeometryBase
  {
    public Point(Point3d location) { Location = location; }
    public Point3d Location { get; set; }
    public override bool IsValid => Location.IsValid;
    internal override IEnumerable<Point3d> BoxPoints() { yield return Location; }
    public override bool Transform(Transform xform) { var p = Location; p.Transform(xform); Location = p; return true; }
    public override GeometryBase Duplicate() => new Point(Location);
  }
}
