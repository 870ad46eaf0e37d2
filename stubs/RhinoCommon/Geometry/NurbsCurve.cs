// Stand-in of the CAD host's library (RhinoCommon): NurbsCurve (control points, weights, knots; evaluation by de Boor), ControlPoint, BezierCurve.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
  [Serializable]
  public struct ControlPoint : IEquatable<ControlPoint>
  {
    Point3d m_location; double m_weight;
    public ControlPoint(Point3d pt) { m_location = pt; m_weight = 1.0; }
    public ControlPoint(Point3d pt, double weight) { m_location = pt; m_weight = weight; }
    public ControlPoint(double x, double y, double z) { m_location = new Point3d(x, y, z); m_weight = 1.0; }
    public ControlPoint(double x, double y, double z, double weight) { m_location = new Point3d(x, y, z); m_weight = weight; }
    public static ControlPoint Unset => new ControlPoint(Point3d.Unset, RhinoMath.UnsetValue);
    public Point3d Location { get => m_location; set => m_location = value; }
    public double X { get => m_location.X; set => m_location.X = value; }
    public double Y { get => m_location.Y; set => m_location.Y = value; }
    public double Z { get => m_location.Z; set => m_location.Z = value; }
    public double Weight { get => m_weight; set => m_weight = value; }
    public bool Equals(ControlPoint other) => m_location == other.m_location && m_weight == other.m_weight;
    public override bool Equals(object obj) => obj is ControlPoint c && Equals(c);
    public override int GetHashCode() => m_location.GetHashCode() ^ m_weight.GetHashCode();
    public override string ToString() => m_location + " w=" + m_weight;
  }

  [Serializable]
  public class NurbsCurve : Curve
  {
    internal int m_order;
    internal List<Point3d> m_cv = new List<Point3d>();
    internal List<double> m_w = new List<double>();
    internal List<double> m_knots = new List<double>();   // host convention: order + count - 2 knots
    [NonSerialized] NurbsCurvePointList m_points; [NonSerialized] NurbsCurveKnotList m_knotList;

    public NurbsCurve(int degree, int pointCount) : this(3, false, degree + 1, pointCount) { }
    /// <summary>
    /// The dimension and rational arguments are ignored here. Every curve is three-dimensional with
    /// all weights 1, whereas in RhinoCommon passing rational as true gives a rational curve.
    /// </summary>
    public NurbsCurve(int dimension, bool rational, int order, int pointCount)
    {
      m_order = Math.Max(2, order);
      for (int i = 0; i < pointCount; i++) { m_cv.Add(Point3d.Origin); m_w.Add(1.0); }
      int kc = m_order + pointCount - 2;
      for (int i = 0; i < kc; i++) m_knots.Add(0.0);
      // clamped uniform knots by default
      int p = m_order - 1;
      for (int i = 0; i < kc; i++) m_knots[i] = Math.Max(0, Math.Min(i - p + 1, pointCount - p));
    }
    public NurbsCurve(NurbsCurve other)
    {
      m_order = other.m_order; m_cv = new List<Point3d>(other.m_cv); m_w = new List<double>(other.m_w); m_knots = new List<double>(other.m_knots);
      CopyUserStrings(other);
    }
    internal NurbsCurve(int order, IList<Point3d> cv, IList<double> w, IList<double> knots)
    {
      m_order = order; m_cv = new List<Point3d>(cv); m_w = w != null ? new List<double>(w) : cv.Select(_ => 1.0).ToList(); m_knots = new List<double>(knots);
    }

    public int Order => m_order;
    public override int Degree => m_order - 1;
    /// <summary>
    /// Rationality is judged here from the weight values, so a curve whose weights are all 1 always
    /// reads as non-rational. In RhinoCommon this reflects the curve's own rational form, so it
    /// stays true after MakeRational.
    /// </summary>
    public bool IsRational => m_w.Any(w => Math.Abs(w - 1.0) > 1e-12);
    public NurbsCurvePointList Points => m_points ?? (m_points = new NurbsCurvePointList(this));
    public NurbsCurveKnotList Knots => m_knotList ?? (m_knotList = new NurbsCurveKnotList(this));
    /// <summary>
    /// Returns true without changing anything, so IsRational stays false while all weights are 1.
    /// RhinoCommon converts the curve to a rational form, after which IsRational is true.
    /// </summary>
    public bool MakeRational() => true;
    public bool MakeNonRational() { if (IsRational) return false; return true; }

    public override Interval Domain
    {
      get
      {
        int p = Degree, n = m_cv.Count;
        if (n < m_order || m_knots.Count < n + p - 1) return new Interval(0, 0);
        return new Interval(m_knots[p - 1], m_knots[n - 1]);
      }
      set
      {
        var d = Domain;
        if (!(value.T1 > value.T0) || !(d.Length > 0)) return;
        for (int i = 0; i < m_knots.Count; i++) m_knots[i] = value.T0 + (m_knots[i] - d.T0) * value.Length / d.Length;
        Changed();
      }
    }

    public override int SpanCount => DistinctSpans().Count;
    public override Interval SpanDomain(int spanIndex) { var s = DistinctSpans(); return s[RhinoMath.Clamp(spanIndex, 0, s.Count - 1)]; }
    List<Interval> DistinctSpans()
    {
      var d = Domain; var res = new List<Interval>();
      var ks = m_knots.Where(k => k >= d.T0 && k <= d.T1).Distinct().OrderBy(k => k).ToList();
      for (int i = 0; i + 1 < ks.Count; i++) res.Add(new Interval(ks[i], ks[i + 1]));
      if (res.Count == 0) res.Add(d);
      return res;
    }

    public override bool IsPeriodic
    {
      get
      {
        int p = Degree, n = m_cv.Count;
        if (p < 2 || n < 2 * p + 1) return false;
        if (m_knots[0] == m_knots[p - 1] || m_knots[m_knots.Count - 1] == m_knots[m_knots.Count - p]) return false;
        for (int i = 0; i < p; i++) if (m_cv[i].DistanceTo(m_cv[n - p + i]) > RhinoMath.ZeroTolerance) return false;
        return true;
      }
    }

    [NonSerialized] double[] m_full;
    internal override void ClearCaches() { m_full = null; }

    internal double[] FullKnots()
    {
      var c = m_full;
      if (c != null && c.Length == m_knots.Count + 2) return c;
      m_full = c = MakeFullKnots();
      return c;
    }

    double[] MakeFullKnots()
    {
      var u = new double[m_knots.Count + 2];
      u[0] = m_knots[0];
      for (int i = 0; i < m_knots.Count; i++) u[i + 1] = m_knots[i];
      u[u.Length - 1] = m_knots[m_knots.Count - 1];
      return u;
    }

    public override Point3d PointAt(double t)
    {
      int p = Degree, n = m_cv.Count;
      if (n == 0) return Point3d.Unset;
      if (n < m_order) return m_cv[0];
      var U = FullKnots();
      int k = FindSpan(U, p, n, t);
      var dx = new double[p + 1]; var dy = new double[p + 1]; var dz = new double[p + 1]; var dw = new double[p + 1];
      for (int j = 0; j <= p; j++)
      {
        int idx = j + k - p; double w = m_w[idx]; var c = m_cv[idx];
        dx[j] = c.X * w; dy[j] = c.Y * w; dz[j] = c.Z * w; dw[j] = w;
      }
      for (int r = 1; r <= p; r++)
        for (int j = p; j >= r; j--)
        {
          double den = U[j + 1 + k - r] - U[j + k - p];
          double a = den != 0 ? (t - U[j + k - p]) / den : 0;
          dx[j] = (1 - a) * dx[j - 1] + a * dx[j]; dy[j] = (1 - a) * dy[j - 1] + a * dy[j];
          dz[j] = (1 - a) * dz[j - 1] + a * dz[j]; dw[j] = (1 - a) * dw[j - 1] + a * dw[j];
        }
      double ww = dw[p] != 0 ? dw[p] : 1;
      return new Point3d(dx[p] / ww, dy[p] / ww, dz[p] / ww);
    }

    static int FindSpan(double[] U, int p, int n, double t)
    {
      // U has n + p + 1 values; the domain is [U[p], U[n]]
      if (t >= U[n])
      {
        int k = n - 1;
        while (k > p && U[k] >= U[n]) k--;
        return k;
      }
      if (t <= U[p])
      {
        int k = p;
        while (k < n - 1 && U[k + 1] <= U[p]) k++;
        return k;
      }
      int lo = p, hi = n;
      while (hi - lo > 1) { int mid = (lo + hi) / 2; if (U[mid] <= t) lo = mid; else hi = mid; }
      return lo;
    }

    internal override void AddSamples(List<Point3d> points, List<double> parameters)
    {
      var spans = DistinctSpans();
      int p = Degree;
      for (int s = 0; s < spans.Count; s++)
      {
        var sp = spans[s];
        int count;
        if (p == 1) count = 1;
        else
        {
          // control polygon length of the span decides the density
          // control polygon length and turning of the span decide the density
          double poly = 0, turn = 0;
          int i0 = Math.Max(0, m_knots.LastIndexOf(sp.T0) - p + 1);
          int i1 = Math.Min(m_cv.Count - 1, i0 + p);
          for (int i = i0; i < i1; i++)
          {
            var a = m_cv[i + 1] - m_cv[i];
            poly += a.Length;
            if (i + 1 < i1) { var b = m_cv[i + 2] - m_cv[i + 1]; if (a.Length > 0 && b.Length > 0) turn += Vector3d.VectorAngle(a, b); }
          }
          count = (int)Math.Ceiling(Math.Max(RhinoMath.ToDegrees(turn) * 1.5, poly / 2));
          count = Math.Max(8, Math.Min(1024, count));
        }
        for (int i = (s == 0 ? 0 : 1); i <= count; i++)
        {
          double t = sp.ParameterAt((double)i / count);
          points.Add(PointAt(t)); parameters.Add(t);
        }
      }
    }

    internal override IEnumerable<double> KinkParameters()
    {
      int p = Degree;
      var d = Domain;
      var ks = m_knots.Where(k => k > d.T0 && k < d.T1).ToList();
      foreach (var g in ks.GroupBy(k => k)) if (g.Count() >= p) yield return g.Key;
    }

    public override bool Reverse()
    {
      BeforeChange();
      m_cv.Reverse(); m_w.Reverse();
      var k = m_knots.Select(x => -x).ToList(); k.Reverse(); m_knots = k;
      Changed();
      return true;
    }

    public override bool Transform(Transform xform)
    {
      BeforeChange();
      for (int i = 0; i < m_cv.Count; i++) { var c = m_cv[i]; c.Transform(xform); m_cv[i] = c; }
      Changed();
      return true;
    }

    public override Curve DuplicateCurve() => new NurbsCurve(this);
    public override NurbsCurve ToNurbsCurve() => new NurbsCurve(this);

    public override bool SetStartPoint(Point3d point)
    {
      if (m_cv.Count == 0 || !IsClampedStart) return false;
      m_cv[0] = point; Changed(); return true;
    }
    public override bool SetEndPoint(Point3d point)
    {
      if (m_cv.Count == 0 || !IsClampedEnd) return false;
      m_cv[m_cv.Count - 1] = point; Changed(); return true;
    }
    bool IsClampedStart { get { int p = Degree; for (int i = 1; i < p; i++) if (m_knots[i] != m_knots[0]) return false; return true; } }
    bool IsClampedEnd { get { int p = Degree, c = m_knots.Count; for (int i = 1; i < p; i++) if (m_knots[c - 1 - i] != m_knots[c - 1]) return false; return true; } }

    public override bool TryGetPolyline(out Polyline polyline)
    {
      polyline = null;
      if (Degree != 1) return false;
      polyline = new Polyline(m_cv);
      return true;
    }

    internal override bool ShapeEquals(GeometryBase other)
    {
      var o = (NurbsCurve)other;
      return m_order == o.m_order && m_cv.SequenceEqual(o.m_cv) && m_w.SequenceEqual(o.m_w) && m_knots.SequenceEqual(o.m_knots);
    }

    // ---- knot insertion and pieces -----------------------------------------------------------------
    /// <summary>Inserts a knot (Boehm) until it has the given multiplicity.</summary>
    internal void InsertKnotTo(double t, int multiplicity)
    {
      int p = Degree;
      multiplicity = Math.Min(multiplicity, p);
      for (int guard = 0; guard < p + 1; guard++)
      {
        var U = FullKnots();
        int n = m_cv.Count;
        int s = U.Count(u => u == t);
        if (s >= multiplicity) return;
        int k = FindSpanForInsert(U, p, n, t);
        var Pw = new List<double[]>();
        for (int i = 0; i < n; i++) { var c = m_cv[i]; double w = m_w[i]; Pw.Add(new[] { c.X * w, c.Y * w, c.Z * w, w }); }
        var Q = new List<double[]>();
        for (int i = 0; i <= n; i++)
        {
          if (i <= k - p) Q.Add(Pw[i]);
          else if (i > k) Q.Add(Pw[i - 1]);
          else
          {
            double den = U[i + p] - U[i];
            double a = den != 0 ? (t - U[i]) / den : 0;
            var q = new double[4];
            for (int c = 0; c < 4; c++) q[c] = (1 - a) * Pw[i - 1][c] + a * Pw[i][c];
            Q.Add(q);
          }
        }
        m_cv = Q.Select(q => q[3] != 0 ? new Point3d(q[0] / q[3], q[1] / q[3], q[2] / q[3]) : new Point3d(q[0], q[1], q[2])).ToList();
        m_w = Q.Select(q => q[3]).ToList();
        // knots: insert t after index k in the full vector (index k-1 in host convention)
        m_knots.Insert(k, t);
        m_full = null;
      }
      Changed();
    }

    static int FindSpanForInsert(double[] U, int p, int n, double t)
    {
      int k = p;
      for (int i = p; i < n; i++) if (U[i] <= t) k = i;
      return k;
    }

    internal override Curve SubCurve(double t0, double t1)
    {
      var c = new NurbsCurve(this);
      int p = Degree;
      c.InsertKnotTo(t0, p);
      c.InsertKnotTo(t1, p);
      var U = c.FullKnots();
      int n = c.m_cv.Count;
      int k0 = -1; for (int i = 0; i < U.Length; i++) if (U[i] == t0) k0 = i;
      int j1 = -1; for (int i = 0; i < U.Length; i++) if (U[i] == t1) { j1 = i; break; }
      // the end of a clamped domain: last index of t0 must leave p knots before it
      if (k0 < 0 || j1 < 0) return null;
      int first = k0 - p, last = j1 - 1;
      if (first < 0) first = 0;
      if (last >= n) last = n - 1;
      if (last - first + 1 < m_order) return null;
      var cv = c.m_cv.GetRange(first, last - first + 1);
      var w = c.m_w.GetRange(first, last - first + 1);
      var knots = new List<double>();
      for (int i = first + 1; i <= last + p; i++) knots.Add(U[i]);
      var r = new NurbsCurve(m_order, cv, w, knots);
      r.CopyUserStrings(this);
      return r;
    }

    internal override bool ChangeSeamCore(double t)
    {
      var d = Domain;
      var a = SubCurve(t, d.Max) as NurbsCurve; var b = SubCurve(d.Min, t) as NurbsCurve;
      if (a == null || b == null) return false;
      var j = JoinClamped(new List<NurbsCurve> { a, b });
      if (j == null) return false;
      m_order = j.m_order; m_cv = j.m_cv; m_w = j.m_w; m_knots = j.m_knots;
      Domain = new Interval(t, t + d.Length);
      Changed();
      return true;
    }

    /// <summary>Joins clamped curves end to start into one curve (degrees raised to the highest).</summary>
    internal static NurbsCurve JoinClamped(List<NurbsCurve> parts)
    {
      if (parts == null || parts.Count == 0) return null;
      int deg = parts.Max(c => c.Degree);
      var list = parts.Select(c => { var x = new NurbsCurve(c); x.ClampEnds(); if (x.Degree < deg) x.IncreaseDegree(deg); return x; }).ToList();
      var res = new NurbsCurve(list[0]);
      for (int i = 1; i < list.Count; i++)
      {
        var c = list[i];
        var rd = res.Domain; var cd = c.Domain;
        c.Domain = new Interval(rd.T1, rd.T1 + Math.Max(cd.Length, 1e-9));
        double wEnd = res.m_w[res.m_w.Count - 1], wStart = c.m_w[0];
        double f = wStart != 0 ? wEnd / wStart : 1.0;
        for (int k = 1; k < c.m_cv.Count; k++) { res.m_cv.Add(c.m_cv[k]); res.m_w.Add(c.m_w[k] * f); }
        for (int k = deg; k < c.m_knots.Count; k++) res.m_knots.Add(c.m_knots[k]);
      }
      res.Changed();
      return res;
    }

    /// <summary>Makes the end knots full (clamped) without changing the shape.</summary>
    internal void ClampEnds()
    {
      int p = Degree;
      if (p <= 1 || (IsClampedStart && IsClampedEnd)) return;
      var d = Domain;
      var sub = SubCurve(d.T0, d.T1) as NurbsCurve;
      if (sub == null) return;
      m_cv = sub.m_cv; m_w = sub.m_w; m_knots = sub.m_knots; Changed();
    }

    public bool MakePiecewiseBezier(bool setEndWeightsToOne)
    {
      ClampEnds();
      int p = Degree;
      var d = Domain;
      foreach (var k in m_knots.Where(x => x > d.T0 && x < d.T1).Distinct().ToList()) InsertKnotTo(k, p);
      Changed();
      return true;
    }

    public bool HasBezierSpans
    {
      get
      {
        int p = Degree; var d = Domain;
        return m_knots.Where(x => x > d.T0 && x < d.T1).GroupBy(x => x).All(g => g.Count() >= p);
      }
    }

    /// <summary>Raises the degree without changing the shape (through Bezier spans).</summary>
    public bool IncreaseDegree(int desiredDegree)
    {
      int p = Degree;
      if (desiredDegree < p) return false;
      if (desiredDegree == p) return true;
      MakePiecewiseBezier(false);
      int spans = (m_cv.Count - 1) / p;
      var hw = new List<double[]>();
      for (int i = 0; i < m_cv.Count; i++) { var c = m_cv[i]; double w = m_w[i]; hw.Add(new[] { c.X * w, c.Y * w, c.Z * w, w }); }
      var outPts = new List<double[]>();
      var spanKnots = m_knots.Distinct().OrderBy(x => x).ToList();
      for (int s = 0; s < spans; s++)
      {
        var b = hw.GetRange(s * p, p + 1);
        for (int q = p; q < desiredDegree; q++)
        {
          var e = new List<double[]> { b[0] };
          for (int i = 1; i <= q; i++)
          {
            double a = (double)i / (q + 1);
            var v = new double[4];
            for (int c = 0; c < 4; c++) v[c] = a * b[i - 1][c] + (1 - a) * b[i][c];
            e.Add(v);
          }
          e.Add(b[q]);
          b = e;
        }
        for (int i = (s == 0 ? 0 : 1); i < b.Count; i++) outPts.Add(b[i]);
      }
      var knots = new List<double>();
      foreach (var k in spanKnots) for (int i = 0; i < desiredDegree; i++) knots.Add(k);
      m_order = desiredDegree + 1;
      m_cv = outPts.Select(q => q[3] != 0 ? new Point3d(q[0] / q[3], q[1] / q[3], q[2] / q[3]) : new Point3d(q[0], q[1], q[2])).ToList();
      m_w = outPts.Select(q => q[3]).ToList();
      m_knots = knots;
      Changed();
      return m_knots.Count == m_order + m_cv.Count - 2;
    }

    public double GrevilleParameter(int index)
    {
      int p = Degree; double s = 0;
      for (int i = 0; i < p; i++) s += m_knots[index + i];
      return s / p;
    }
    public double[] GrevilleParameters()
    {
      var r = new double[m_cv.Count];
      for (int i = 0; i < r.Length; i++) r[i] = GrevilleParameter(i);
      return r;
    }
    public Point3d GrevillePoint(int index) => PointAt(GrevilleParameter(index));
    public Point3dList GrevillePoints() => GrevillePoints(true);
    public Point3dList GrevillePoints(bool all)
    {
      var l = new Point3dList();
      int n = m_cv.Count;
      if (!all && IsPeriodic) n -= Degree;
      for (int i = 0; i < n; i++) l.Add(GrevillePoint(i));
      return l;
    }

    // ---- constructions ---------------------------------------------------------------------------------
    public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
    {
      var pts = points?.ToList();
      if (pts == null || pts.Count < 2) return null;
      if (periodic)
      {
        if (pts.Count > 2 && pts[0].DistanceTo(pts[pts.Count - 1]) <= RhinoMath.ZeroTolerance) pts.RemoveAt(pts.Count - 1);
        int p = Math.Max(1, Math.Min(degree, pts.Count - 1));
        if (pts.Count < p + 1) return null;
        var cv = new List<Point3d>(pts);
        for (int i = 0; i < p; i++) cv.Add(pts[i]);
        int n = cv.Count;
        var knots = new List<double>();
        for (int i = 0; i < n + p - 1; i++) knots.Add(i - (p - 1));
        return new NurbsCurve(p + 1, cv, null, knots);
      }
      else
      {
        int p = Math.Max(1, Math.Min(degree, pts.Count - 1));
        var c = new NurbsCurve(p, pts.Count);
        for (int i = 0; i < pts.Count; i++) c.m_cv[i] = pts[i];
        return c;
      }
    }

    public static NurbsCurve CreateFromLine(Line line)
    {
      var c = new NurbsCurve(2, new[] { line.From, line.To }, null, new[] { 0.0, line.Length > 0 ? line.Length : 1.0 });
      return c;
    }

    /// <summary>The arc as a rational quadratic curve over [0, arc length].</summary>
    public static NurbsCurve CreateFromArc(Arc arc) => CreateFromArc(arc, new Interval(0, arc.Length > 0 ? arc.Length : 1.0));

    internal static NurbsCurve CreateFromArc(Arc arc, Interval domain)
    {
      double angle = arc.Angle;
      int segs = Math.Max(1, (int)Math.Ceiling(Math.Abs(angle) / (Math.PI / 2) - 1e-9));
      double da = angle / segs;
      var cv = new List<Point3d>(); var w = new List<double>(); var knots = new List<double>();
      double wm = Math.Cos(da / 2);
      var pl = arc.Plane; double r = arc.Radius;
      for (int i = 0; i < segs; i++)
      {
        double a0 = arc.StartAngle + i * da, am = a0 + da / 2;
        if (i == 0) { cv.Add(arc.PointAt(a0)); w.Add(1.0); }
        var mid = pl.Origin + (r / wm) * (Math.Cos(am) * pl.XAxis + Math.Sin(am) * pl.YAxis);
        cv.Add(mid); w.Add(wm);
        cv.Add(arc.PointAt(a0 + da)); w.Add(1.0);
      }
      for (int i = 0; i <= segs; i++) { double k = domain.ParameterAt((double)i / segs); knots.Add(k); knots.Add(k); }
      return new NurbsCurve(3, cv, w, knots);
    }

    public static NurbsCurve CreateFromCircle(Circle circle)
    {
      if (!circle.IsValid) return null;
      return CreateFromArc(new Arc(circle, 2 * Math.PI), new Interval(0, circle.Circumference));
    }
  }

  /// <summary>A Bezier curve (polynomial, by its control vertices).</summary>
  [Serializable]
  public class BezierCurve
  {
    readonly List<Point3d> m_cv;
    public BezierCurve(IEnumerable<Point3d> controlPoints) { m_cv = controlPoints?.ToList() ?? new List<Point3d>(); }
    public BezierCurve(IEnumerable<Point2d> controlPoints) { m_cv = controlPoints?.Select(p => new Point3d(p.X, p.Y, 0)).ToList() ?? new List<Point3d>(); }
    public int ControlVertexCount => m_cv.Count;
    /// <summary>
    /// Fixed at 3 in this stub, even for a curve built from Point2d values, unlike RhinoCommon,
    /// which gives 2 for such a curve.
    /// </summary>
    public int Dimension => 3;
    public bool IsRational => false;
    public bool IsValid => m_cv.Count >= 2;
    public Point2d GetControlVertex2d(int index) => new Point2d(m_cv[index].X, m_cv[index].Y);
    public Point3d GetControlVertex3d(int index) => m_cv[index];
    public Point3d PointAt(double t)
    {
      var d = m_cv.ToArray();
      for (int r = 1; r < d.Length; r++) for (int j = 0; j < d.Length - r; j++) d[j] = d[j] + (d[j + 1] - d[j]) * t;
      return d[0];
    }
    public Vector3d TangentAt(double t)
    {
      int n = m_cv.Count - 1;
      if (n < 1) return Vector3d.Zero;
      var d = new Point3d[n];
      for (int i = 0; i < n; i++) d[i] = new Point3d(m_cv[i + 1] - m_cv[i]);
      for (int r = 1; r < n; r++) for (int j = 0; j < n - r; j++) d[j] = d[j] + (d[j + 1] - d[j]) * t;
      var v = new Vector3d(d[0]); v.Unitize(); return v;
    }
    /// <summary>
    /// The accurate flag is ignored: this always returns the box of the control points, which can
    /// be larger than the curve. RhinoCommon computes a tight box around the curve when the flag is
    /// true.
    /// </summary>
    public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(m_cv);
    public NurbsCurve ToNurbsCurve()
    {
      int p = m_cv.Count - 1;
      var c = new NurbsCurve(p, m_cv.Count);
      for (int i = 0; i < m_cv.Count; i++) c.Points.SetPoint(i, m_cv[i]);
      var knots = new List<double>();
      for (int i = 0; i < p; i++) knots.Add(0);
      for (int i = 0; i < p; i++) knots.Add(1);
      for (int i = 0; i < knots.Count; i++) c.Knots[i] = knots[i];
      return c;
    }

    /// <summary>Cubic Bezier pieces of a curve: exact for lines and polynomial curves up to degree 3, fitted within the tolerance otherwise.</summary>
    public static BezierCurve[] CreateCubicBeziers(Curve sourceCurve, double distanceTolerance, double kinkTolerance)
    {
      if (sourceCurve == null) return null;
      // kinkTolerance is never read in this stub, while RhinoCommon uses it to decide where the
      // curve is split at kinks.
      return GeometryKernel.CubicBeziers(sourceCurve, distanceTolerance > 0 ? distanceTolerance : 0.01).ToArray();
    }
    public static BezierCurve[] CreateBeziers(Curve sourceCurve) => CreateCubicBeziers(sourceCurve, 0.001, 0.001);
  }
}
