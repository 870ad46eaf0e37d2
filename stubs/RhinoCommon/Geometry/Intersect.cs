// Stand-in of the CAD host's library (RhinoCommon): Rhino.Geometry.Intersect (curve/curve, curve/line, curve/self, line/line).
// Crossings are found on the polyline samples and refined on the curves themselves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
  /// <summary>
  /// Stands in for RhinoCommon's curve and line intersections by working on each curve's sampled
  /// polyline. Candidate segment pairs become crossing parameters, or overlap intervals when the
  /// segments are parallel and lie within the overlap tolerance. Back-to-back overlaps are merged,
  /// and overlaps shorter than that tolerance become points. Each crossing is then polished by
  /// clamped Newton steps on the curves and dropped if it falls inside an overlap or repeats an
  /// earlier point.
  /// </summary>
  public enum IntersectionEventType { Undefined = 0, Point = 1, Overlap = 2 }

  public class IntersectionEvent
  {
    internal IntersectionEventType m_type = IntersectionEventType.Point;
    internal Point3d m_pA, m_pA2, m_pB, m_pB2;
    internal double m_a0, m_a1, m_b0, m_b1;

    public bool IsPoint => m_type == IntersectionEventType.Point;
    public bool IsOverlap => m_type == IntersectionEventType.Overlap;
    public Point3d PointA => m_pA;
    public Point3d PointA2 => m_pA2;
    public Point3d PointB => m_pB;
    public Point3d PointB2 => m_pB2;
    public double ParameterA => m_a0;
    public double ParameterB => m_b0;
    public Interval OverlapA => new Interval(m_a0, m_a1);
    public Interval OverlapB => new Interval(m_b0, m_b1);

    public static bool CompareEquivalent(IntersectionEvent eventA, IntersectionEvent eventB, double relativePointTolerance) =>
      eventA != null && eventB != null && eventA.m_type == eventB.m_type && eventA.m_pA.DistanceTo(eventB.m_pA) <= relativePointTolerance && eventA.m_pB.DistanceTo(eventB.m_pB) <= relativePointTolerance;
  }

  public class CurveIntersections : IList<IntersectionEvent>, IDisposable
  {
    readonly List<IntersectionEvent> m_events;
    internal CurveIntersections(List<IntersectionEvent> events) { m_events = events; }
    public int Count => m_events.Count;
    public IntersectionEvent this[int index] { get => m_events[index]; set => throw new NotSupportedException(); }
    public IEnumerator<IntersectionEvent> GetEnumerator() => m_events.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => m_events.GetEnumerator();
    public int IndexOf(IntersectionEvent item) => m_events.IndexOf(item);
    public bool Contains(IntersectionEvent item) => m_events.Contains(item);
    public void CopyTo(IntersectionEvent[] array, int arrayIndex) => m_events.CopyTo(array, arrayIndex);
    public bool IsReadOnly => true;
    void IList<IntersectionEvent>.Insert(int index, IntersectionEvent item) => throw new NotSupportedException();
    void IList<IntersectionEvent>.RemoveAt(int index) => throw new NotSupportedException();
    void ICollection<IntersectionEvent>.Add(IntersectionEvent item) => throw new NotSupportedException();
    void ICollection<IntersectionEvent>.Clear() => throw new NotSupportedException();
    bool ICollection<IntersectionEvent>.Remove(IntersectionEvent item) => throw new NotSupportedException();
    /// <summary>
    /// Disposing does nothing in this stub, whereas RhinoCommon's CurveIntersections releases the
    /// native intersection data it wraps.
    /// </summary>
    public void Dispose() { }
  }

  public static class Intersection
  {
    /// <summary>Intersection of two infinite lines (closest points when they do not meet).</summary>
    public static bool LineLine(Line lineA, Line lineB, out double a, out double b)
    {
      a = b = 0;
      var u = lineA.Direction; var v = lineB.Direction; var w = lineA.From - lineB.From;
      double uu = u * u, uv = u * v, vv = v * v, uw = u * w, vw = v * w;
      double den = uu * vv - uv * uv;
      if (uu <= 0 || vv <= 0 || Math.Abs(den) <= 1e-14 * uu * vv) return false;
      a = (uv * vw - vv * uw) / den;
      b = (uu * vw - uv * uw) / den;
      return true;
    }

    public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
    {
      if (!LineLine(lineA, lineB, out a, out b)) return false;
      if (finiteSegments)
      {
        if (a < 0 || a > 1 || b < 0 || b > 1)
        {
          GeometryKernel.SegmentSegmentClosest(lineA.From, lineA.To, lineB.From, lineB.To, out a, out b);
        }
      }
      if (tolerance > 0 && lineA.PointAt(a).DistanceTo(lineB.PointAt(b)) > tolerance) return false;
      return true;
    }

    public static bool LinePlane(Line line, Plane plane, out double lineParameter)
    {
      lineParameter = 0;
      double d = line.Direction * plane.ZAxis;
      if (Math.Abs(d) < 1e-15) return false;
      lineParameter = ((plane.Origin - line.From) * plane.ZAxis) / d;
      return true;
    }

    /// <summary>Intersects a curve and the infinite line through the segment; ParameterB is the line parameter.</summary>
    public static CurveIntersections CurveLine(Curve curve, Line line, double tolerance, double overlapTolerance)
    {
      if (curve == null || !line.IsValid) return null;
      double lo = 0, hi = 1;
      var box = curve.GetBoundingBox(false);
      box.Inflate(Math.Max(tolerance, 1e-6) + 1e-9 * box.Diagonal.Length);
      foreach (var c in box.GetCorners() ?? new Point3d[0]) { double u = line.ClosestParameter(c); lo = Math.Min(lo, u); hi = Math.Max(hi, u); }
      var lc = new LineCurve(new Line(line.PointAt(lo), line.PointAt(hi)), lo, hi);
      return CurveCurve(curve, lc, tolerance, overlapTolerance);
    }

    public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
    {
      if (curveA == null || curveB == null) return null;
      double tol = tolerance > 0 ? tolerance : 0.001;
      double otol = overlapTolerance > 0 ? overlapTolerance : tol;
      return new CurveIntersections(Find(curveA, curveB, tol, otol, false));
    }

    public static CurveIntersections CurveSelf(Curve curve, double tolerance)
    {
      if (curve == null) return null;
      double tol = tolerance > 0 ? tolerance : 0.001;
      return new CurveIntersections(Find(curve, curve, tol, tol, true));
    }

    static List<IntersectionEvent> Find(Curve ca, Curve cb, double tol, double otol, bool self)
    {
      var A = ca.Sample; var B = cb.Sample;
      var raw = new List<(double ta, double tb)>();
      var overlaps = new List<(double a0, double a1, double b0, double b1)>();
      bool closedA = ca.IsClosed;
      foreach (var (i, j) in GeometryKernel.CandidatePairs(A.P, B.P, tol))
      {
        {
          if (self && j < i + 2) continue;
          if (self && closedA && i == 0 && j == B.P.Length - 2) continue;
          var a0 = A.P[i]; var a1 = A.P[i + 1];
          var b0 = B.P[j]; var b1 = B.P[j + 1];
          var da = a1 - a0; var db = b1 - b0;
          double la = da.Length, lb = db.Length;
          if (la <= 0 || lb <= 0) continue;
          double sin = Vector3d.CrossProduct(da, db).Length / (la * lb);
          if (sin < 1e-6)
          {
            // parallel: an overlap when they lie on each other
            var ln = new Line(a0, a1);
            if (ln.DistanceTo(b0, false) > otol) continue;
            double u0 = ln.ClosestParameter(b0), u1 = ln.ClosestParameter(b1);
            double lo = Math.Max(0, Math.Min(u0, u1)), hi = Math.Min(1, Math.Max(u0, u1));
            if (hi - lo <= 1e-12) { if (hi - lo > -1e-12) raw.Add((Lerp(A.T, i, lo), BParam(B, j, ln.PointAt(lo)))); continue; }
            var pLo = ln.PointAt(lo); var pHi = ln.PointAt(hi);
            overlaps.Add((Lerp(A.T, i, lo), Lerp(A.T, i, hi), BParam(B, j, pLo), BParam(B, j, pHi)));
            continue;
          }
          GeometryKernel.SegmentSegmentClosest(a0, a1, b0, b1, out double s, out double t);
          var pa = a0 + da * s; var pb = b0 + db * t;
          if (pa.DistanceTo(pb) > tol) continue;
          raw.Add((Lerp(A.T, i, s), Lerp(B.T, j, t)));
        }
      }
      var events = new List<IntersectionEvent>();
      // merge overlaps that follow each other
      overlaps.Sort((x, y) => x.a0.CompareTo(y.a0));
      var merged = new List<(double a0, double a1, double b0, double b1)>();
      foreach (var o in overlaps)
      {
        if (merged.Count > 0 && Math.Abs(merged[merged.Count - 1].a1 - o.a0) <= 1e-9 * Math.Max(1, Math.Abs(ca.Domain.Length)))
        {
          var m = merged[merged.Count - 1];
          merged[merged.Count - 1] = (m.a0, o.a1, m.b0, o.b1);
        }
        else merged.Add(o);
      }
      foreach (var o in merged)
      {
        var e = new IntersectionEvent { m_type = IntersectionEventType.Overlap, m_a0 = o.a0, m_a1 = o.a1 };
        double b0 = Math.Min(o.b0, o.b1), b1 = Math.Max(o.b0, o.b1);
        e.m_b0 = o.b0 <= o.b1 ? b0 : o.b0; e.m_b1 = o.b0 <= o.b1 ? b1 : o.b1;
        e.m_pA = ca.PointAt(o.a0); e.m_pA2 = ca.PointAt(o.a1); e.m_pB = cb.PointAt(o.b0); e.m_pB2 = cb.PointAt(o.b1);
        if (e.m_pA.DistanceTo(e.m_pA2) <= otol) { e.m_type = IntersectionEventType.Point; e.m_a1 = e.m_a0; e.m_b1 = e.m_b0; e.m_pA2 = e.m_pA; e.m_pB2 = e.m_pB; }
        events.Add(e);
      }
      // refine the crossings and drop duplicates and points inside overlaps
      foreach (var r in raw)
      {
        Refine(ca, cb, r.ta, r.tb, out double ta, out double tb);
        var pa = ca.PointAt(ta); var pb = cb.PointAt(tb);
        if (pa.DistanceTo(pb) > tol) { ta = r.ta; tb = r.tb; pa = ca.PointAt(ta); pb = cb.PointAt(tb); }
        if (self && Math.Abs(ta - tb) <= 1e-9 * Math.Max(1, ca.Domain.Length)) continue;
        if (merged.Any(o => ta >= o.a0 - 1e-9 && ta <= o.a1 + 1e-9)) continue;
        if (events.Any(e => e.IsPoint && e.m_pA.DistanceTo(pa) <= tol && (!self || Math.Abs(e.m_b0 - tb) <= 1e-6 * Math.Max(1, cb.Domain.Length) || Math.Abs(e.m_a0 - tb) <= 1e-6 * Math.Max(1, cb.Domain.Length)))) continue;
        if (self && events.Any(e => e.IsPoint && e.m_pA.DistanceTo(pa) <= tol)) continue;
        events.Add(new IntersectionEvent { m_a0 = ta, m_a1 = ta, m_b0 = tb, m_b1 = tb, m_pA = pa, m_pA2 = pa, m_pB = pb, m_pB2 = pb });
      }
      // a closed curve's seam seen twice counts once
      return events.OrderBy(e => e.m_a0).ToList();
    }

    static double Lerp(double[] T, int i, double u) => T[i] + (T[i + 1] - T[i]) * u;
    static double BParam(CurveSample B, int j, Point3d p)
    {
      var d = B.P[j + 1] - B.P[j]; double l2 = d.SquareLength;
      double u = l2 > 0 ? RhinoMath.Clamp(((p - B.P[j]) * d) / l2, 0, 1) : 0;
      return Lerp(B.T, j, u);
    }

    /// <summary>Newton steps on A(ta) - B(tb) = 0 (least squares), kept inside the domains.</summary>
    static void Refine(Curve ca, Curve cb, double ta0, double tb0, out double ta, out double tb)
    {
      ta = ta0; tb = tb0;
      var da = ca.Domain; var db = cb.Domain;
      double best = ca.PointAt(ta).DistanceTo(cb.PointAt(tb));
      double bta = ta, btb = tb;
      for (int it = 0; it < 30 && best > 1e-12; it++)
      {
        var A = ca.PointAt(ta); var Bp = cb.PointAt(tb);
        var Fa = ca.DerivativeAt(ta, 1)[1]; var Fb = cb.DerivativeAt(tb, 1)[1];
        var r = A - Bp;
        // J = [Fa, -Fb]; solve (J^T J) d = -J^T r
        double a11 = Fa * Fa, a12 = -(Fa * Fb), a22 = Fb * Fb;
        double g1 = -(Fa * r), g2 = Fb * r;
        double det = a11 * a22 - a12 * a12;
        if (Math.Abs(det) < 1e-300) break;
        double dta = (g1 * a22 - a12 * g2) / det, dtb = (a11 * g2 - a12 * g1) / det;
        ta = RhinoMath.Clamp(ta + dta, da.Min, da.Max); tb = RhinoMath.Clamp(tb + dtb, db.Min, db.Max);
        double d = ca.PointAt(ta).DistanceTo(cb.PointAt(tb));
        if (d < best) { best = d; bta = ta; btb = tb; }
        if (Math.Abs(dta) < 1e-15 && Math.Abs(dtb) < 1e-15) break;
      }
      ta = bta; tb = btb;
    }
  }
}
