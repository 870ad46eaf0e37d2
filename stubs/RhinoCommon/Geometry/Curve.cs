// Stand-in of the CAD host's library (RhinoCommon): Curve, the abstract base of curves.
// Evaluation is exact in each curve type; the kernel operations work on a dense polyline sample of the curve.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  [Serializable]
  public abstract class Curve : GeometryBase
  {
    protected Curve() { }

    // ---- what each curve type provides -------------------------------------------------------------
    public abstract Interval Domain { get; set; }
    public abstract Point3d PointAt(double t);
    public abstract int Degree { get; }
    public abstract bool Reverse();
    public abstract NurbsCurve ToNurbsCurve();
    /// <summary>Adds the sample points (with their parameters) of the whole curve, both ends included.</summary>
    internal abstract void AddSamples(List<Point3d> points, List<double> parameters);
    /// <summary>The part of the curve over [t0, t1] (t0 &lt; t1, inside the domain) as a new curve of the same kind.</summary>
    internal abstract Curve SubCurve(double t0, double t1);
    /// <summary>Parameters of the kinks/joins inside the domain (sorted, ends excluded).</summary>
    internal virtual IEnumerable<double> KinkParameters() => Enumerable.Empty<double>();

    public virtual int Dimension => 3;
    public virtual int SpanCount => 1;
    public virtual Interval SpanDomain(int spanIndex) => Domain;
    public virtual bool IsPeriodic => false;

    public override GeometryBase Duplicate() => DuplicateCurve();
    public abstract Curve DuplicateCurve();

    // ---- the polyline sample ---------------------------------------------------------------------
    [NonSerialized] CurveSample m_sample;
    internal void Changed() { m_sample = null; ClearCaches(); }
    internal virtual void ClearCaches() { }

    internal CurveSample Sample
    {
      get
      {
        var s = m_sample;
        if (s != null) return s;
        var pts = new List<Point3d>(); var ts = new List<double>();
        AddSamples(pts, ts);
        if (pts.Count == 1) { pts.Add(pts[0]); ts.Add(ts[0]); }
        Point3d[] mids = null;
        if (!GeometryKernel.IsPolylineLike(this))
        {
          // mid points of the sample segments: lengths and areas are then corrected for the curvature
          mids = new Point3d[pts.Count - 1];
          for (int i = 0; i + 1 < pts.Count; i++) mids[i] = PointAt(0.5 * (ts[i] + ts[i + 1]));
        }
        s = new CurveSample(pts.ToArray(), ts.ToArray(), mids);
        m_sample = s;
        return s;
      }
    }

    internal override IEnumerable<Point3d> BoxPoints() => Sample.P;

    // ---- evaluation ------------------------------------------------------------------------------
    public Point3d PointAtStart => PointAt(Domain.T0);
    public Point3d PointAtEnd => PointAt(Domain.T1);
    public Vector3d TangentAtStart => TangentAt(Domain.T0);
    public Vector3d TangentAtEnd => TangentAt(Domain.T1);

    public virtual Vector3d TangentAt(double t)
    {
      var d = DerivativeAt(t, 1);
      var v = d[1];
      if (v.Unitize()) return v;
      // degenerate derivative: the direction of the sample around t
      var s = Sample;
      int i = s.SegmentAt(t);
      v = s.P[i + 1] - s.P[i];
      v.Unitize();
      return v;
    }

    /// <summary>Point and derivatives at t (index 0 is the point).</summary>
    public Vector3d[] DerivativeAt(double t, int derivativeCount) => DerivativeAt(t, derivativeCount, CurveEvaluationSide.Default);
    /// <summary>
    /// Derivatives here come from one-sided finite differences of PointAt with a step of 1e-5 of
    /// the domain length, so they are only approximate, unlike RhinoCommon, which evaluates them
    /// exactly from the curve's definition.
    /// </summary>
    public virtual Vector3d[] DerivativeAt(double t, int derivativeCount, CurveEvaluationSide side)
    {
      // one-sided second order differences: from above (the host's default) unless asked or at the end
      var dom = Domain;
      double h = Math.Max(Math.Abs(dom.Length), 1e-12) * 1e-5;
      var res = new Vector3d[Math.Max(derivativeCount, 0) + 1];
      var p = PointAt(t);
      res[0] = new Vector3d(p);
      if (derivativeCount < 1) return res;
      bool below = side == CurveEvaluationSide.Below ? t - 2 * h >= dom.Min - 1e-15 : t + 2 * h > dom.Max;
      double sgn = below ? -1 : 1;
      var p1 = PointAt(t + sgn * h); var p2 = PointAt(t + sgn * 2 * h);
      res[1] = (-3 * new Vector3d(p) + 4 * new Vector3d(p1) - new Vector3d(p2)) / (2 * h * sgn);
      if (derivativeCount >= 2)
      {
        var p3 = PointAt(t + sgn * 3 * h);
        res[2] = (2 * new Vector3d(p) - 5 * new Vector3d(p1) + 4 * new Vector3d(p2) - new Vector3d(p3)) / (h * h);
      }
      // Every derivative above the second is returned as the zero vector in this stub, whatever
      // the curve, unlike RhinoCommon, which evaluates higher derivatives of the curve.
      for (int i = 3; i <= derivativeCount; i++) res[i] = Vector3d.Zero;
      return res;
    }

    /// <summary>Curvature vector at t (direction to the centre, length 1/radius).</summary>
    public virtual Vector3d CurvatureAt(double t)
    {
      var d = DerivativeAt(t, 2);
      var d1 = d[1]; var d2 = d[2];
      double l2 = d1.SquareLength;
      if (l2 <= 0) return Vector3d.Zero;
      var T = d1 / Math.Sqrt(l2);
      var k = (d2 - (d2 * T) * T) / l2;
      return k;
    }

    public virtual Plane FrameAt(double t, out bool ok)
    {
      var T = TangentAt(t); var K = CurvatureAt(t);
      ok = K.Unitize();
      if (!ok) { K = Vector3d.CrossProduct(Vector3d.ZAxis, T); ok = K.Unitize(); }
      return new Plane(PointAt(t), T, K);
    }
    public bool FrameAt(double t, out Plane plane) { plane = FrameAt(t, out bool ok); return ok; }

    // ---- shape queries ---------------------------------------------------------------------------
    public virtual bool IsClosed
    {
      get
      {
        var s = Sample;
        if (s.P.Length < 3) return false;
        if (s.P.Length == 3 && s.P[0].DistanceTo(s.P[2]) <= RhinoMath.ZeroTolerance) return false;
        return PointAtStart.DistanceTo(PointAtEnd) <= RhinoMath.ZeroTolerance * Math.Max(1.0, GetBoundingBox(false).Diagonal.Length) * 100;
      }
    }

    public override bool IsValid
    {
      get
      {
        var d = Domain;
        if (!d.IsValid || !(d.T1 > d.T0)) return false;
        foreach (var p in Sample.P) if (!p.IsValid) return false;
        return true;
      }
    }

    public bool IsClosable(double tolerance) => IsClosable(tolerance, 0.0, 10.0);
    public bool IsClosable(double tolerance, double minimumAbsoluteSize, double minimumRelativeSize)
    {
      if (IsClosed) return false;
      double gap = PointAtStart.DistanceTo(PointAtEnd);
      if (gap > tolerance) return false;
      double len = GetLength();
      if (minimumAbsoluteSize > 0 && len <= minimumAbsoluteSize) return false;
      if (minimumRelativeSize > 0 && gap > 0 && len < minimumRelativeSize * gap) return false;
      return Sample.P.Length >= 3 || this is NurbsCurve || this is PolyCurve;
    }

    public virtual bool MakeClosed(double tolerance)
    {
      if (IsClosed) return true;
      var gap = PointAtStart.DistanceTo(PointAtEnd);
      if (tolerance > 0 && gap > tolerance) return false;
      return SetEndPoint(PointAtStart);
    }

    public virtual bool SetStartPoint(Point3d point) => false;
    public virtual bool SetEndPoint(Point3d point) => false;

    public bool IsShort(double tolerance) => GetLength() <= tolerance;
    public bool IsShort(double tolerance, Interval subdomain) => GetLength(subdomain) <= tolerance;

    public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance * 1000);
    public virtual bool IsLinear(double tolerance)
    {
      var s = Sample;
      var a = s.P[0]; var b = s.P[s.P.Length - 1];
      if (a.DistanceTo(b) <= RhinoMath.ZeroTolerance) return false;
      var line = new Line(a, b);
      foreach (var p in s.P) if (line.DistanceTo(p, false) > tolerance) return false;
      // must run forward along the line
      double prev = -1e-9;
      foreach (var p in s.P) { double u = line.ClosestParameter(p); if (u < prev - 1e-9) return false; prev = u; }
      return true;
    }

    public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance * 1000);
    public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
    public bool IsInPlane(Plane testPlane) => IsInPlane(testPlane, RhinoMath.ZeroTolerance * 1000);
    public bool IsInPlane(Plane testPlane, double tolerance) => Sample.P.All(p => Math.Abs(testPlane.DistanceTo(p)) <= tolerance);

    public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance * 1000);
    public virtual bool TryGetPlane(out Plane plane, double tolerance)
    {
      var pts = Sample.P.ToList();
      if (!GeometryKernel.TryFitPlane(pts, tolerance, out plane, out double dev)) return false;
      if (dev > tolerance) return false;
      // orient as the curve turns (normal up for a counterclockwise curve seen from +Z)
      if (plane.ZAxis * Vector3d.ZAxis < 0) plane.Flip();
      return true;
    }

    public bool IsPolyline() => TryGetPolyline(out _);
    /// <summary>
    /// The base version gives false for every curve type that does not override it, whereas
    /// RhinoCommon also recognises other curves whose shape is a polyline, such as degree-1 NURBS
    /// curves.
    /// </summary>
    public virtual bool TryGetPolyline(out Polyline polyline)
    {
      polyline = null;
      return false;
    }
    public bool TryGetPolyline(out Polyline polyline, out double[] parameters)
    {
      parameters = null;
      if (!TryGetPolyline(out polyline)) return false;
      var ps = new List<double>();
      foreach (var p in polyline) { ClosestPoint(p, out double t); ps.Add(t); }
      parameters = ps.ToArray();
      return true;
    }

    public bool IsArc() => TryGetArc(out _);
    public bool IsArc(double tolerance) => TryGetArc(out _, tolerance);
    public bool TryGetArc(out Arc arc) => TryGetArc(out arc, RhinoMath.ZeroTolerance * 1000);
    public virtual bool TryGetArc(out Arc arc, double tolerance)
    {
      arc = Arc.Unset;
      var s = Sample;
      if (s.P.Length < 3 || IsLinear(tolerance)) return false;
      var a = PointAtStart; var m = PointAt(Domain.Mid); var e = PointAtEnd;
      Arc cand;
      if (a.DistanceTo(e) <= tolerance)
      {
        var q = PointAt(Domain.ParameterAt(0.25));
        var c = new Circle(a, q, m);
        if (!c.IsValid) return false;
        cand = new Arc(c, 2 * Math.PI);
        // start at the curve start, turning as the curve
        var pl = new Plane(c.Center, a - c.Center, q - c.Center);
        cand = new Arc(new Circle(pl, c.Radius), 2 * Math.PI);
      }
      else cand = new Arc(a, m, e);
      if (!cand.IsValid) return false;
      foreach (var p in s.P) if (Math.Abs(p.DistanceTo(cand.Center) - cand.Radius) > tolerance) return false;
      arc = cand;
      return true;
    }

    public bool IsCircle() => TryGetCircle(out _);
    public bool IsCircle(double tolerance) => TryGetCircle(out _, tolerance);
    public bool TryGetCircle(out Circle circle) => TryGetCircle(out circle, RhinoMath.ZeroTolerance * 1000);
    public virtual bool TryGetCircle(out Circle circle, double tolerance)
    {
      circle = Circle.Unset;
      if (!IsClosed) return false;
      if (!TryGetArc(out Arc arc, tolerance) || !arc.IsCircle) return false;
      circle = new Circle(arc.Plane, arc.Radius);
      return true;
    }

    /// <summary>
    /// Both IsEllipse overloads always give false in this stub, even for a curve that is an exact
    /// ellipse, unlike RhinoCommon, which tests the curve's shape.
    /// </summary>
    public bool IsEllipse() => false;
    public bool IsEllipse(double tolerance) => false;

    public CurveOrientation ClosedCurveOrientation() => ClosedCurveOrientation(Vector3d.ZAxis);
    public CurveOrientation ClosedCurveOrientation(Plane plane) => ClosedCurveOrientation(plane.ZAxis);
    public CurveOrientation ClosedCurveOrientation(Transform xform)
    {
      var pts = xform.TransformList(Sample.P);
      return Orientation2d(pts);
    }
    public CurveOrientation ClosedCurveOrientation(Vector3d upDirection)
    {
      if (!IsClosed) return CurveOrientation.Undefined;
      var pl = new Plane(Point3d.Origin, upDirection);
      var pts = Sample.P.Select(p => { pl.RemapToPlaneSpace(p, out var q); return q; }).ToArray();
      return Orientation2d(pts);
    }
    static CurveOrientation Orientation2d(IList<Point3d> pts)
    {
      double a = GeometryKernel.SignedArea(pts);
      if (a > 0) return CurveOrientation.CounterClockwise;
      if (a < 0) return CurveOrientation.Clockwise;
      return CurveOrientation.Undefined;
    }

    // ---- length -----------------------------------------------------------------------------------
    public double GetLength() => Sample.Length;
    /// <summary>
    /// The fractional tolerance is ignored here, and the length is read from the cached sample,
    /// unlike RhinoCommon, which integrates the length to the requested accuracy.
    /// </summary>
    public double GetLength(double fractionalTolerance) => GetLength();
    public double GetLength(Interval subdomain)
    {
      var s = Sample;
      double a = s.LengthAt(subdomain.Min), b = s.LengthAt(subdomain.Max);
      return Math.Abs(b - a);
    }
    /// <summary>
    /// As in the overload above, the tolerance is ignored and the sub-length comes from the sample.
    /// </summary>
    public double GetLength(double fractionalTolerance, Interval subdomain) => GetLength(subdomain);

    public bool LengthParameter(double segmentLength, out double t) => LengthParameter(segmentLength, out t, 1e-8);
    /// <summary>
    /// The fractional tolerance is ignored in this stub: the parameter is interpolated from the
    /// sample, so its accuracy depends only on the sample density.
    /// </summary>
    public bool LengthParameter(double segmentLength, out double t, double fractionalTolerance)
    {
      var s = Sample;
      t = RhinoMath.UnsetValue;
      double len = s.Length;
      if (!(len > 0) || double.IsNaN(segmentLength)) return false;
      if (segmentLength < -RhinoMath.SqrtEpsilon * len || segmentLength > len * (1 + RhinoMath.SqrtEpsilon) + RhinoMath.SqrtEpsilon) return false;
      t = s.ParameterAtLength(RhinoMath.Clamp(segmentLength, 0, len));
      return true;
    }
    public bool LengthParameter(double segmentLength, out double t, Interval subdomain)
    {
      double start = Sample.LengthAt(subdomain.Min);
      return LengthParameter(start + segmentLength, out t);
    }
    public bool NormalizedLengthParameter(double s, out double t) => NormalizedLengthParameter(s, out t, 1e-8);
    public bool NormalizedLengthParameter(double s, out double t, double fractionalTolerance)
    {
      t = RhinoMath.UnsetValue;
      if (double.IsNaN(s)) return false;
      var smp = Sample;
      if (!(smp.Length > 0)) return false;
      // values a hair outside [0,1] are accepted as the ends
      if (s < -RhinoMath.SqrtEpsilon || s > 1 + RhinoMath.SqrtEpsilon) return false;
      t = smp.ParameterAtLength(RhinoMath.Clamp(s, 0, 1) * smp.Length);
      return true;
    }
    /// <summary>
    /// The absolute tolerance is ignored in this stub, and a single value outside [0, 1] makes the
    /// whole result null.
    /// </summary>
    public double[] NormalizedLengthParameters(double[] s, double absoluteTolerance)
    {
      if (s == null) return null;
      var r = new double[s.Length];
      for (int i = 0; i < s.Length; i++) if (!NormalizedLengthParameter(s[i], out r[i])) return null;
      return r;
    }

    /// <summary>The point at a length from the start; Unset when the length is outside the curve.</summary>
    public Point3d PointAtLength(double length) => LengthParameter(length, out double t) ? PointAt(t) : Point3d.Unset;
    /// <summary>The point at a fraction (0..1) of the length; Unset outside.</summary>
    public Point3d PointAtNormalizedLength(double length) => NormalizedLengthParameter(length, out double t) ? PointAt(t) : Point3d.Unset;

    // ---- closest points and containment -----------------------------------------------------------
    public bool ClosestPoint(Point3d testPoint, out double t) => ClosestPoint(testPoint, out t, 0.0);
    public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
    {
      t = RhinoMath.UnsetValue;
      if (!testPoint.IsValid) return false;
      double tt = ClosestParameterOf(testPoint);
      if (maximumDistance > 0 && PointAt(tt).DistanceTo(testPoint) > maximumDistance) return false;
      t = tt;
      return true;
    }

    internal virtual double ClosestParameterOf(Point3d p)
    {
      var s = Sample;
      s.ClosestSegment(p, out int best, out double bestU);
      double t0 = s.T[best], t1 = s.T[best + 1];
      double t = t0 + bestU * (t1 - t0);
      return RefineClosest(p, t, t0, t1);
    }

    /// <summary>Refines a parameter by searching the bracket around it (golden section on the distance).</summary>
    internal double RefineClosest(Point3d p, double t, double lo, double hi)
    {
      if (!(hi > lo)) return t;
      var dom = Domain;
      double w = hi - lo;
      double a = Math.Max(dom.Min, lo - w * 0.5), b = Math.Min(dom.Max, hi + w * 0.5);
      const double g = 0.6180339887498949;
      double c = b - g * (b - a), d = a + g * (b - a);
      double fc = PointAt(c).DistanceToSquared(p), fd = PointAt(d).DistanceToSquared(p);
      for (int k = 0; k < 60 && (b - a) > 1e-13 * Math.Max(1, Math.Abs(b)); k++)
      {
        if (fc < fd) { b = d; d = c; fd = fc; c = b - g * (b - a); fc = PointAt(c).DistanceToSquared(p); }
        else { a = c; c = d; fc = fd; d = a + g * (b - a); fd = PointAt(d).DistanceToSquared(p); }
      }
      double r = 0.5 * (a + b);
      return PointAt(r).DistanceToSquared(p) <= PointAt(t).DistanceToSquared(p) ? r : t;
    }

    public bool ClosestPoints(Curve otherCurve, out Point3d pointOnThisCurve, out Point3d pointOnOtherCurve)
    {
      pointOnThisCurve = Point3d.Unset; pointOnOtherCurve = Point3d.Unset;
      if (otherCurve == null) return false;
      var a = Sample; var b = otherCurve.Sample;
      double best = double.MaxValue; Point3d pa = Point3d.Unset, pb = Point3d.Unset;
      var ba = a.Blocks(); var bb = b.Blocks();
      var pairs = new List<(double d, int x, int y)>();
      for (int x = 0; x < ba.Length; x++)
        for (int y = 0; y < bb.Length; y++) pairs.Add((GeometryKernel.BoxDistance(ba[x], bb[y]), x, y));
      pairs.Sort((u, v) => u.d.CompareTo(v.d));
      foreach (var (d0, x, y) in pairs)
      {
        if (d0 * d0 > best) break;
        for (int i = x * CurveSample.Block; i < Math.Min(a.P.Length - 1, (x + 1) * CurveSample.Block); i++)
          for (int j = y * CurveSample.Block; j < Math.Min(b.P.Length - 1, (y + 1) * CurveSample.Block); j++)
          {
            GeometryKernel.SegmentSegmentClosest(a.P[i], a.P[i + 1], b.P[j], b.P[j + 1], out double u, out double v);
            var qa = a.P[i] + (a.P[i + 1] - a.P[i]) * u; var qb = b.P[j] + (b.P[j + 1] - b.P[j]) * v;
            double d = qa.DistanceToSquared(qb);
            if (d < best) { best = d; pa = qa; pb = qb; }
          }
      }
      if (!pa.IsValid) return false;
      // polish by alternating projection
      for (int k = 0; k < 20; k++)
      {
        ClosestPoint(pb, out double ta); pa = PointAt(ta);
        otherCurve.ClosestPoint(pa, out double tb); pb = otherCurve.PointAt(tb);
      }
      pointOnThisCurve = pa; pointOnOtherCurve = pb;
      return true;
    }

    public PointContainment Contains(Point3d testPoint) => Contains(testPoint, Plane.WorldXY, 0.0);
    public PointContainment Contains(Point3d testPoint, Plane plane) => Contains(testPoint, plane, 0.0);
    public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
    {
      if (!IsClosed || !testPoint.IsValid) return PointContainment.Unset;
      var pts = GeometryKernel.ToPlane(Sample.P, plane);
      plane.RemapToPlaneSpace(testPoint, out var q);
      double tol = tolerance > 0 ? tolerance : RhinoMath.SqrtEpsilon;
      return GeometryKernel.PointInPolygon(pts, q, tol);
    }

    // ---- division ---------------------------------------------------------------------------------
    public double[] DivideByCount(int segmentCount, bool includeEnds) => DivideByCount(segmentCount, includeEnds, out _);
    public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
    {
      points = null;
      if (segmentCount < 1) return null;
      var s = Sample;
      double len = s.Length;
      if (!(len > 0)) return null;
      var ts = new List<double>();
      bool closed = IsClosed;
      for (int i = 0; i <= segmentCount; i++)
      {
        if (!includeEnds && (i == 0 || i == segmentCount)) continue;
        if (closed && i == segmentCount) continue;
        if (i == 0) ts.Add(Domain.T0);
        else if (i == segmentCount) ts.Add(Domain.T1);
        else ts.Add(s.ParameterAtLength(len * i / segmentCount));
      }
      points = ts.Select(PointAt).ToArray();
      return ts.ToArray();
    }

    public double[] DivideByLength(double segmentLength, bool includeEnds) => DivideByLength(segmentLength, includeEnds, false, out _);
    public double[] DivideByLength(double segmentLength, bool includeEnds, bool reverse) => DivideByLength(segmentLength, includeEnds, reverse, out _);
    public double[] DivideByLength(double segmentLength, bool includeEnds, out Point3d[] points) => DivideByLength(segmentLength, includeEnds, false, out points);
    public double[] DivideByLength(double segmentLength, bool includeEnds, bool reverse, out Point3d[] points)
    {
      points = null;
      if (!(segmentLength > 0)) return null;
      var s = Sample;
      double len = s.Length;
      if (!(len > 0) || segmentLength > len + RhinoMath.SqrtEpsilon) return null;
      var ts = new List<double>();
      int n = (int)Math.Floor(len / segmentLength + 1e-9);
      for (int i = 0; i <= n; i++)
      {
        double l = i * segmentLength;
        if (reverse) l = len - l;
        if (!includeEnds && i == 0) continue;
        ts.Add(s.ParameterAtLength(RhinoMath.Clamp(l, 0, len)));
      }
      if (reverse) ts.Reverse();
      points = ts.Select(PointAt).ToArray();
      return ts.ToArray();
    }

    public Point3d[] DivideEquidistant(double distance)
    {
      var ts = DivideByLength(distance, true);
      return ts?.Select(PointAt).ToArray();
    }

    // ---- continuity ------------------------------------------------------------------------------
    public bool IsContinuous(Continuity continuityType, double t)
    {
      var dom = Domain;
      if (t <= dom.Min || t >= dom.Max) return true;
      if (continuityType == Continuity.C0_continuous || continuityType == Continuity.C0_locus_continuous || continuityType == Continuity.None) return true;
      foreach (var k in KinkParameters())
        if (Math.Abs(k - t) <= RhinoMath.SqrtEpsilon * Math.Max(1, Math.Abs(dom.Length)))
          return !IsKinkAt(k);
      return true;
    }

    internal bool IsKinkAt(double t)
    {
      var below = DerivativeAt(t, 1, CurveEvaluationSide.Below)[1];
      var above = DerivativeAt(t, 1, CurveEvaluationSide.Above)[1];
      if (!below.Unitize() || !above.Unitize()) return true;
      return below * above < Math.Cos(RhinoMath.ToRadians(1.0));
    }

    /// <summary>
    /// As in IsContinuous, a discontinuity is reported only where the tangent turns. A curvature
    /// jump is never reported here for C2 or G2.
    /// </summary>
    public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
    {
      t = RhinoMath.UnsetValue;
      double lo = Math.Min(t0, t1), hi = Math.Max(t0, t1);
      double eps = RhinoMath.SqrtEpsilon * Math.Max(1, Math.Abs(Domain.Length));
      if (continuityType == Continuity.C0_continuous || continuityType == Continuity.C0_locus_continuous || continuityType == Continuity.None) return false;
      var ks = KinkParameters().Where(k => k > lo + eps && k < hi - eps && IsKinkAt(k));
      var list = t0 <= t1 ? ks.OrderBy(k => k) : ks.OrderByDescending(k => k);
      foreach (var k in list) { t = k; return true; }
      // locus continuity: the seam of a closed curve counts
      bool locus = continuityType >= Continuity.C0_locus_continuous && continuityType <= Continuity.G2_locus_continuous;
      if (locus && IsClosed)
      {
        double end = t0 <= t1 ? Domain.Max : Domain.Min;
        if (Math.Abs(end - (t0 <= t1 ? hi : lo)) <= eps && Math.Abs(end - (t0 <= t1 ? lo : hi)) > eps)
        {
          var ts = TangentAtStart; var te = TangentAtEnd;
          if (ts * te < Math.Cos(RhinoMath.ToRadians(1.0))) { t = end; return true; }
        }
      }
      return false;
    }

    public Point3d[] MaxCurvaturePoints()
    {
      var s = Sample;
      var res = new List<Point3d>();
      int n = Math.Max(16, Math.Min(512, s.P.Length * 2));
      var dom = Domain;
      double prev2 = double.NaN, prev = double.NaN; double prevT = dom.T0;
      for (int i = 0; i <= n; i++)
      {
        double t = dom.ParameterAt((double)i / n);
        double k = CurvatureAt(t).Length;
        if (!double.IsNaN(prev2) && prev > prev2 && prev >= k && prev > 1e-12) res.Add(PointAt(prevT));
        prev2 = prev; prev = k; prevT = t;
      }
      // none found (a polyline has no curvature): the host reports it as no result
      return res.Count > 0 ? res.ToArray() : null;
    }

    // ---- pieces ----------------------------------------------------------------------------------
    public Curve Trim(Interval domain) => Trim(domain.T0, domain.T1);
    public Curve Trim(double t0, double t1)
    {
      var dom = Domain;
      if (!RhinoMath.IsValidDouble(t0) || !RhinoMath.IsValidDouble(t1)) return null;
      double eps = RhinoMath.SqrtEpsilon * Math.Max(1, Math.Abs(dom.Length));
      t0 = SnapToDomain(t0, eps); t1 = SnapToDomain(t1, eps);
      if (Math.Abs(t1 - t0) <= eps) return null;
      if (t0 < t1)
      {
        if (t0 < dom.Min - eps || t1 > dom.Max + eps) return null;
        return SubCurve(Math.Max(t0, dom.Min), Math.Min(t1, dom.Max));
      }
      // t0 > t1: across the seam of a closed curve
      if (!IsClosed) return null;
      var a = t0 < dom.Max - eps ? SubCurve(t0, dom.Max) : null;
      var b = t1 > dom.Min + eps ? SubCurve(dom.Min, t1) : null;
      if (a == null) return b; if (b == null) return a;
      var pc = new PolyCurve();
      pc.Append(a); pc.Append(b);
      return pc.CleanUp() ?? pc;
    }

    double SnapToDomain(double t, double eps)
    {
      var dom = Domain;
      if (Math.Abs(t - dom.Min) <= eps) return dom.Min;
      if (Math.Abs(t - dom.Max) <= eps) return dom.Max;
      return t;
    }

    public Curve Trim(CurveEnd side, double length)
    {
      if (!(length > 0)) return DuplicateCurve();
      double len = GetLength();
      double a = 0, b = len;
      if (side == CurveEnd.Start || side == CurveEnd.Both) a = length;
      if (side == CurveEnd.End || side == CurveEnd.Both) b = len - length;
      if (b <= a) return null;
      var s = Sample;
      return Trim(s.ParameterAtLength(a), s.ParameterAtLength(b));
    }

    public Curve[] Split(double t) => Split(new[] { t });
    public Curve[] Split(IEnumerable<double> t)
    {
      if (t == null) return null;
      var dom = Domain;
      double eps = RhinoMath.SqrtEpsilon * Math.Max(1, Math.Abs(dom.Length));
      var ts = t.Where(x => RhinoMath.IsValidDouble(x) && x > dom.Min + eps && x < dom.Max - eps).OrderBy(x => x).ToList();
      var uniq = new List<double>();
      foreach (var x in ts) if (uniq.Count == 0 || x - uniq[uniq.Count - 1] > eps) uniq.Add(x);
      if (uniq.Count == 0) return null;
      var res = new List<Curve>();
      double prev = dom.Min;
      foreach (var x in uniq) { res.Add(SubCurve(prev, x)); prev = x; }
      res.Add(SubCurve(prev, dom.Max));
      return res.Where(c => c != null).ToArray();
    }

    public Curve[] DuplicateSegments()
    {
      if (this is PolyCurve pc)
      {
        var list = new List<Curve>();
        foreach (var seg in pc.Explode()) list.AddRange(seg.DuplicateSegments());
        return list.ToArray();
      }
      if (this is PolylineCurve pl)
      {
        var list = new List<Curve>();
        for (int i = 0; i + 1 < pl.PointCount; i++)
          if (pl.Point(i).DistanceTo(pl.Point(i + 1)) > 0) list.Add(new LineCurve(pl.Point(i), pl.Point(i + 1)));
        return list.ToArray();
      }
      if (this is NurbsCurve nc && nc.Degree == 1)
      {
        var list = new List<Curve>();
        var pts = nc.GrevillePoints();
        for (int i = 0; i + 1 < pts.Count; i++) if (pts[i].DistanceTo(pts[i + 1]) > 0) list.Add(new LineCurve(pts[i], pts[i + 1]));
        return list.ToArray();
      }
      var kinks = KinkParameters().Where(IsKinkAt).ToList();
      if (kinks.Count > 0) return Split(kinks);
      return new[] { DuplicateCurve() };
    }

    public bool ChangeClosedCurveSeam(double t)
    {
      if (!IsClosed) return false;
      var dom = Domain;
      if (!dom.IncludesParameter(t)) return false;
      double eps = RhinoMath.SqrtEpsilon * Math.Max(1, Math.Abs(dom.Length));
      if (Math.Abs(t - dom.Min) <= eps || Math.Abs(t - dom.Max) <= eps) return true;
      BeforeChange();
      return ChangeSeamCore(t);
    }
    internal abstract bool ChangeSeamCore(double t);

    // ---- extend, offset, rebuild ------------------------------------------------------------------
    public Curve Extend(Interval domain) => Extend(domain.T0, domain.T1);
    public Curve Extend(double t0, double t1)
    {
      var dom = Domain;
      if (t0 >= dom.Min && t1 <= dom.Max) return Trim(t0, t1);
      double l0 = 0, l1 = 0;
      var d0 = DerivativeAt(dom.Min, 1, CurveEvaluationSide.Above)[1].Length;
      var d1 = DerivativeAt(dom.Max, 1, CurveEvaluationSide.Below)[1].Length;
      if (t0 < dom.Min) l0 = (dom.Min - t0) * d0;
      if (t1 > dom.Max) l1 = (t1 - dom.Max) * d1;
      var c = this;
      Curve r = c;
      if (l0 > 0) r = r.Extend(CurveEnd.Start, l0, CurveExtensionStyle.Smooth) ?? r;
      if (l1 > 0) r = r.Extend(CurveEnd.End, l1, CurveExtensionStyle.Smooth) ?? r;
      return ReferenceEquals(r, this) ? DuplicateCurve() : r;
    }

    public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
    {
      if (side == CurveEnd.None || !(length > 0) || IsClosed) return side == CurveEnd.None || length == 0 ? DuplicateCurve() : null;
      Curve r = this;
      if (side == CurveEnd.Start || side == CurveEnd.Both)
        r = GeometryKernel.ExtendEnd(r, true, length, style);
      if (r != null && (side == CurveEnd.End || side == CurveEnd.Both))
        r = GeometryKernel.ExtendEnd(r, false, length, style);
      return r;
    }

    public Curve Extend(CurveEnd side, CurveExtensionStyle style, Point3d endPoint)
    {
      if (side == CurveEnd.None || IsClosed || !endPoint.IsValid) return null;
      Curve r = this;
      if (side == CurveEnd.Start || side == CurveEnd.Both) r = GeometryKernel.ExtendToPoint(r, true, endPoint, style);
      if (r != null && (side == CurveEnd.End || side == CurveEnd.Both)) r = GeometryKernel.ExtendToPoint(r, false, endPoint, style);
      return r;
    }

    public Curve Extend(CurveEnd side, CurveExtensionStyle style, IEnumerable<GeometryBase> geometry) => GeometryKernel.ExtendToGeometry(this, side, style, geometry);
    public Curve ExtendByLine(CurveEnd side, IEnumerable<GeometryBase> geometry) => GeometryKernel.ExtendToGeometry(this, side, CurveExtensionStyle.Line, geometry);
    public Curve ExtendByArc(CurveEnd side, IEnumerable<GeometryBase> geometry) => GeometryKernel.ExtendToGeometry(this, side, CurveExtensionStyle.Arc, geometry);

    /// <summary>Offset in the plane; a positive distance goes to the right of the curve direction (outwards for a counterclockwise closed curve).</summary>
    public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle) =>
      GeometryKernel.Offset(this, plane, distance, tolerance, cornerStyle);

    public Curve[] Offset(Point3d directionPoint, Vector3d normal, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
    {
      var plane = new Plane(PointAtStart, normal);
      double side = GeometryKernel.SideOf(this, plane, directionPoint);
      return GeometryKernel.Offset(this, plane, side >= 0 ? distance : -distance, tolerance, cornerStyle);
    }

    /// <summary>
    /// The angle tolerance, loose flag and end style are ignored in this stub, unlike RhinoCommon,
    /// which uses them in the offset.
    /// </summary>
    public Curve[] Offset(Point3d directionPoint, Vector3d normal, double distance, double tolerance, double angleTolerance, bool loose, CurveOffsetCornerStyle cornerStyle, CurveOffsetEndStyle endStyle) =>
      Offset(directionPoint, normal, distance, tolerance, cornerStyle);

    public NurbsCurve Rebuild(int pointCount, int degree, bool preserveTangents) => GeometryKernel.Rebuild(this, pointCount, degree, preserveTangents);
    public Curve Fit(int degree, double fitTolerance, double angleTolerance) => GeometryKernel.Fit(this, degree, fitTolerance, angleTolerance);

    public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) =>
      GeometryKernel.ToPolyline(this, tolerance, angleTolerance, minimumLength, maximumLength);
    /// <summary>
    /// The sub-segment count, chord-length ratio, aspect ratio and keepStartPoint arguments are
    /// ignored in this stub, unlike RhinoCommon's meshing-style polyline conversion.
    /// </summary>
    public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio, double maxAspectRatio,
      double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint) =>
      GeometryKernel.ToPolyline(this, tolerance, maxAngleRadians, minEdgeLength, maxEdgeLength, mainSegmentCount);
    public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio, double maxAspectRatio,
      double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint, Interval curveDomain)
    {
      var sub = Trim(curveDomain) ?? this;
      return GeometryKernel.ToPolyline(sub, tolerance, maxAngleRadians, minEdgeLength, maxEdgeLength, mainSegmentCount);
    }

    public NurbsCurve ToNurbsCurve(Interval subdomain) => Trim(subdomain)?.ToNurbsCurve();

    public bool SetDomain(Interval domain) { if (!(domain.T1 > domain.T0)) return false; Domain = domain; return true; }

    // ---- static constructions --------------------------------------------------------------------
    public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, 0.0, false);
    public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);
    public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection) =>
      GeometryKernel.Join(inputCurves, joinTolerance, preserveDirection);

    public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves) => CreateBooleanUnion(curves, 0.001);
    public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance) => GeometryKernel.Boolean(curves, null, 0, tolerance);
    public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB) => CreateBooleanIntersection(curveA, curveB, 0.001);
    public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance) => GeometryKernel.Boolean(new[] { curveA }, new[] { curveB }, 1, tolerance);
    public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB) => CreateBooleanDifference(curveA, new[] { curveB }, 0.001);
    public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance) => CreateBooleanDifference(curveA, new[] { curveB }, tolerance);
    public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors) => CreateBooleanDifference(curveA, subtractors, 0.001);
    public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance) =>
      GeometryKernel.Boolean(new[] { curveA }, subtractors, 2, tolerance);

    public static Curve CreateControlPointCurve(IEnumerable<Point3d> points) => CreateControlPointCurve(points, 3);
    public static Curve CreateControlPointCurve(IEnumerable<Point3d> points, int degree)
    {
      var pts = points?.Where(p => p.IsValid).ToList();
      if (pts == null || pts.Count < 2) return null;
      if (pts.Count == 2) return new LineCurve(pts[0], pts[1]);
      int d = Math.Max(1, Math.Min(degree, pts.Count - 1));
      if (d == 1) return new PolylineCurve(pts);
      return NurbsCurve.Create(false, d, pts);
    }

    public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) => CreateInterpolatedCurve(points, degree, CurveKnotStyle.Uniform);
    public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots) =>
      GeometryKernel.Interpolate(points, degree, knots, Vector3d.Unset, Vector3d.Unset);
    public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots, Vector3d startTangent, Vector3d endTangent) =>
      GeometryKernel.Interpolate(points, degree, knots, startTangent, endTangent);

    public static Curve[] CreateTweenCurves(Curve curve0, Curve curve1, int numCurves) => CreateTweenCurves(curve0, curve1, numCurves, 0.01);
    /// <summary>
    /// The tolerance is ignored in this stub, and the call goes to the same tween routine as the
    /// default overload.
    /// </summary>
    public static Curve[] CreateTweenCurves(Curve curve0, Curve curve1, int numCurves, double tolerance) => GeometryKernel.Tween(curve0, curve1, numCurves);
    /// <summary>
    /// The tolerance is ignored here, and only the sample count is passed on.
    /// </summary>
    public static Curve[] CreateTweenCurvesWithSampling(Curve curve0, Curve curve1, int numCurves, int numSamples, double tolerance) => GeometryKernel.Tween(curve0, curve1, numCurves, numSamples);

    public static Curve CreateBlendCurve(Curve curveA, Curve curveB, BlendContinuity continuity) => GeometryKernel.Blend(curveA, curveB, continuity);

    public static bool DoDirectionsMatch(Curve curveA, Curve curveB)
    {
      if (curveA == null || curveB == null) return false;
      // compare the directions at matching points along both curves
      double score = 0;
      for (int i = 0; i <= 8; i++)
      {
        double s = i / 8.0;
        var pa = curveA.PointAtNormalizedLength(s);
        curveB.ClosestPoint(pa, out double tb);
        curveA.NormalizedLengthParameter(s, out double ta);
        score += curveA.TangentAt(ta) * curveB.TangentAt(tb);
      }
      if (Math.Abs(score) > 1e-9) return score > 0;
      var a = curveA.PointAtEnd - curveA.PointAtStart; var b = curveB.PointAtEnd - curveB.PointAtStart;
      return a * b >= 0;
    }

    public static Curve ProjectToPlane(Curve curve, Plane plane)
    {
      if (curve == null) return null;
      var c = curve.DuplicateCurve();
      return c.Transform(Geometry.Transform.PlanarProjection(plane)) ? c : null;
    }

    public static bool PlanarCurveCollision(Curve curveA, Curve curveB, Plane plane, double tolerance)
    {
      if (curveA == null || curveB == null) return false;
      var a = GeometryKernel.ToPlane(curveA.Sample.P, plane); var b = GeometryKernel.ToPlane(curveB.Sample.P, plane);
      if (GeometryKernel.PolylinesTouch(a, b, tolerance)) return true;
      // one inside the other counts as a collision
      if (curveA.IsClosed && GeometryKernel.PointInPolygon(a, b[0], tolerance) != PointContainment.Outside) return true;
      if (curveB.IsClosed && GeometryKernel.PointInPolygon(b, a[0], tolerance) != PointContainment.Outside) return true;
      return false;
    }

    public static RegionContainment PlanarClosedCurveRelationship(Curve curveA, Curve curveB, Plane testPlane, double tolerance)
    {
      var a = GeometryKernel.ToPlane(curveA.Sample.P, testPlane); var b = GeometryKernel.ToPlane(curveB.Sample.P, testPlane);
      if (GeometryKernel.PolylinesTouch(a, b, tolerance)) return RegionContainment.MutualIntersection;
      if (GeometryKernel.PointInPolygon(b, a[0], tolerance) == PointContainment.Inside) return RegionContainment.AInsideB;
      if (GeometryKernel.PointInPolygon(a, b[0], tolerance) == PointContainment.Inside) return RegionContainment.BInsideA;
      return RegionContainment.Disjoint;
    }

    public static Arc CreateFillet(Curve curve0, Curve curve1, double radius, double t0Base, double t1Base)
    {
      if (!GeometryKernel.Fillet(curve0, curve1, radius, t0Base, t1Base, out double t0, out double t1, out Point3d center, out Plane plane)) return Arc.Unset;
      return GeometryKernel.FilletArc(curve0.PointAt(t0), curve1.PointAt(t1), center, radius);
    }

    public static bool GetFilletPoints(Curve curve0, Curve curve1, double radius, double t0Base, double t1Base, out double t0, out double t1, out Plane filletPlane)
    {
      bool ok = GeometryKernel.Fillet(curve0, curve1, radius, t0Base, t1Base, out t0, out t1, out Point3d center, out filletPlane);
      return ok;
    }

    /// <summary>
    /// The arcExtension flag and the angle tolerance are ignored in this stub, unlike RhinoCommon.
    /// </summary>
    public static Curve[] CreateFilletCurves(Curve curve0, Point3d point0, Curve curve1, Point3d point1, double radius, bool join, bool trim, bool arcExtension, double tolerance, double angleTolerance) =>
      GeometryKernel.FilletCurves(curve0, point0, curve1, point1, radius, join, trim, tolerance);

    public static Curve CreateMeanCurve(Curve curveA, Curve curveB)
    {
      var tw = GeometryKernel.Tween(curveA, curveB, 1);
      return tw != null && tw.Length > 0 ? tw[0] : null;
    }
  }

  /// <summary>A polyline sample of a curve with its parameters and running lengths.</summary>
  internal sealed class CurveSample
  {
    public readonly Point3d[] P; public readonly double[] T; public readonly double[] L; public readonly Point3d[] M;
    public CurveSample(Point3d[] p, double[] t, Point3d[] mids = null)
    {
      P = p; T = t; L = new double[p.Length]; M = mids;
      for (int i = 1; i < p.Length; i++)
      {
        double chord = p[i - 1].DistanceTo(p[i]);
        if (mids != null)
        {
          // Richardson extrapolation of the chord lengths (exact up to fourth order)
          double half = p[i - 1].DistanceTo(mids[i - 1]) + mids[i - 1].DistanceTo(p[i]);
          chord = Math.Max(half, (4 * half - chord) / 3);
        }
        L[i] = L[i - 1] + chord;
      }
    }

    public double Length => L[L.Length - 1];

    internal const int Block = 32;
    BoundingBox[] m_blocks;

    /// <summary>Boxes of the sample segments taken 32 at a time.</summary>
    public BoundingBox[] Blocks()
    {
      var blocks = m_blocks;
      if (blocks != null) return blocks;
      int n = P.Length - 1;
      blocks = new BoundingBox[Math.Max(1, (n + Block - 1) / Block)];
      for (int k = 0; k < blocks.Length; k++)
      {
        var bb = new BoundingBox(P[Math.Min(k * Block, P.Length - 1)], P[Math.Min(k * Block, P.Length - 1)]);
        for (int i = k * Block + 1; i <= Math.Min(n, (k + 1) * Block); i++) bb.Union(P[i]);
        blocks[k] = bb;
      }
      m_blocks = blocks;
      return blocks;
    }

    /// <summary>The sample segment nearest to p (blocks of segments whose box is further than the best so far are skipped).</summary>
    public void ClosestSegment(Point3d p, out int best, out double bestU)
    {
      int n = P.Length - 1;
      best = 0; bestU = 0;
      if (n < 1) return;
      var blocks = Blocks();
      var order = new double[blocks.Length]; var idx = new int[blocks.Length];
      for (int k = 0; k < blocks.Length; k++) { order[k] = blocks[k].ClosestPoint(p).DistanceToSquared(p); idx[k] = k; }
      Array.Sort(order, idx);
      double bestD = double.MaxValue;
      for (int q = 0; q < idx.Length; q++)
      {
        if (order[q] > bestD) break;
        int k = idx[q];
        for (int i = k * Block; i < Math.Min(n, (k + 1) * Block); i++)
        {
          GeometryKernel.SegmentClosest(P[i], P[i + 1], p, out double u, out double d2);
          if (d2 < bestD) { bestD = d2; best = i; bestU = u; }
        }
      }
    }

    public int SegmentAt(double t)
    {
      int lo = 0, hi = T.Length - 1;
      if (t <= T[0]) return 0;
      if (t >= T[hi]) return Math.Max(0, hi - 1);
      while (hi - lo > 1) { int mid = (lo + hi) / 2; if (T[mid] <= t) lo = mid; else hi = mid; }
      return lo;
    }

    public double LengthAt(double t)
    {
      if (t <= T[0]) return 0;
      if (t >= T[T.Length - 1]) return Length;
      int i = SegmentAt(t);
      double dt = T[i + 1] - T[i];
      double u = dt > 0 ? (t - T[i]) / dt : 0;
      return L[i] + u * (L[i + 1] - L[i]);
    }

    public double ParameterAtLength(double s)
    {
      if (s <= 0) return T[0];
      if (s >= Length) return T[T.Length - 1];
      int lo = 0, hi = L.Length - 1;
      while (hi - lo > 1) { int mid = (lo + hi) / 2; if (L[mid] <= s) lo = mid; else hi = mid; }
      double dl = L[lo + 1] - L[lo];
      double u = dl > 0 ? (s - L[lo]) / dl : 0;
      return T[lo] + u * (T[lo + 1] - T[lo]);
    }
  }
}
