// Stand-in of the CAD host's library (RhinoCommon): the geometry kernel behind the curve operations.
// Everything works on polyline samples of the curves; planar offsets and booleans go through Clipper2.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
  internal static class GeometryKernel
  {
    // ---- small geometry -------------------------------------------------------------------------------
    internal static bool CircleFrom3Points(Point3d a, Point3d b, Point3d c, out Point3d center, out double radius, out Vector3d normal)
    {
      var ab = b - a; var ac = c - a;
      normal = Vector3d.CrossProduct(ab, ac);
      double n2 = normal.SquareLength;
      center = Point3d.Unset; radius = 0;
      if (n2 <= 1e-24 * Math.Max(1, ab.SquareLength * ac.SquareLength)) return false;
      var toC = (Vector3d.CrossProduct(normal, ab) * ac.SquareLength + Vector3d.CrossProduct(ac, normal) * ab.SquareLength) / (2 * n2);
      center = a + toC;
      radius = toC.Length;
      normal.Unitize();
      return true;
    }

    internal static bool TryFitPlane(IList<Point3d> pts, double tolerance, out Plane plane, out double deviation)
    {
      plane = Plane.Unset; deviation = double.MaxValue;
      var valid = pts.Where(p => p.IsValid).ToList();
      if (valid.Count < 2) return false;
      double cx = valid.Average(p => p.X), cy = valid.Average(p => p.Y), cz = valid.Average(p => p.Z);
      var c = new Point3d(cx, cy, cz);
      // the normal from the largest cross product of spreads (Newell's method on the point chain)
      var n = Vector3d.Zero;
      for (int i = 0; i < valid.Count; i++)
      {
        var p = valid[i] - c; var q = valid[(i + 1) % valid.Count] - c;
        n += Vector3d.CrossProduct(p, q);
      }
      if (!n.Unitize())
      {
        // collinear points: any plane through the line; prefer one containing world Z's normal
        var d = valid[valid.Count - 1] - valid[0];
        if (!d.Unitize()) { plane = new Plane(c, Vector3d.ZAxis); deviation = 0; return true; }
        var nn = Vector3d.CrossProduct(d, Vector3d.CrossProduct(Vector3d.ZAxis, d));
        if (!nn.Unitize()) nn = Vector3d.CrossProduct(d, Vector3d.XAxis);
        if (!nn.Unitize()) nn = Vector3d.ZAxis;
        var lp = new Plane(c, nn);
        plane = lp;
        deviation = valid.Max(p => Math.Abs(lp.DistanceTo(p)));
        return true;
      }
      if (n * Vector3d.ZAxis < -1e-12 || (Math.Abs(n * Vector3d.ZAxis) <= 1e-12 && n.CompareTo(Vector3d.Zero) < 0)) n = -n;
      plane = new Plane(c, n);
      var pl = plane;
      deviation = valid.Max(p => Math.Abs(pl.DistanceTo(p)));
      return true;
    }

    /// <summary>Signed area in XY (counterclockwise positive) of a closed chain of points.</summary>
    internal static double SignedArea(IList<Point3d> pts)
    {
      double a = 0;
      int n = pts.Count;
      for (int i = 0; i < n; i++) { var p = pts[i]; var q = pts[(i + 1) % n]; a += p.X * q.Y - q.X * p.Y; }
      return 0.5 * a;
    }

    /// <summary>Signed area (counterclockwise positive) enclosed by a closed curve, in the plane's coordinates;
    /// the polygon of the sample plus the parabolic caps between its chords and the curve.</summary>
    internal static double CurveArea(Curve c, Plane plane)
    {
      var s = c.Sample;
      var uv = ToPlane(s.P, plane);
      double a = SignedArea(uv);
      if (s.M != null)
      {
        var mv = ToPlane(s.M, plane);
        for (int i = 0; i + 1 < uv.Count; i++)
        {
          double cx = uv[i + 1].X - uv[i].X, cy = uv[i + 1].Y - uv[i].Y;
          double mx = mv[i].X - uv[i].X, my = mv[i].Y - uv[i].Y;
          a -= (2.0 / 3.0) * (cx * my - cy * mx);
        }
      }
      return a;
    }

    internal static double BoxDistance(BoundingBox a, BoundingBox b)
    {
      double dx = Math.Max(0, Math.Max(a.Min.X - b.Max.X, b.Min.X - a.Max.X));
      double dy = Math.Max(0, Math.Max(a.Min.Y - b.Max.Y, b.Min.Y - a.Max.Y));
      double dz = Math.Max(0, Math.Max(a.Min.Z - b.Max.Z, b.Min.Z - a.Max.Z));
      return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    internal static void SegmentClosest(Point3d a, Point3d b, Point3d p, out double u, out double d2)
    {
      var d = b - a; double l2 = d.SquareLength;
      u = l2 > 0 ? RhinoMath.Clamp(((p - a) * d) / l2, 0, 1) : 0;
      d2 = (a + d * u).DistanceToSquared(p);
    }

    internal static void SegmentSegmentClosest(Point3d p0, Point3d p1, Point3d q0, Point3d q1, out double s, out double t)
    {
      var d1 = p1 - p0; var d2 = q1 - q0; var r = p0 - q0;
      double a = d1 * d1, e = d2 * d2, f = d2 * r;
      if (a <= 1e-30 && e <= 1e-30) { s = t = 0; return; }
      if (a <= 1e-30) { s = 0; t = RhinoMath.Clamp(f / e, 0, 1); return; }
      double c = d1 * r;
      if (e <= 1e-30) { t = 0; s = RhinoMath.Clamp(-c / a, 0, 1); return; }
      double b = d1 * d2, den = a * e - b * b;
      s = den > 1e-30 * a * e ? RhinoMath.Clamp((b * f - c * e) / den, 0, 1) : 0;
      t = (b * s + f) / e;
      if (t < 0) { t = 0; s = RhinoMath.Clamp(-c / a, 0, 1); }
      else if (t > 1) { t = 1; s = RhinoMath.Clamp((b - c) / a, 0, 1); }
    }

    /// <summary>Coordinates of the points in the plane's frame (z is the height over the plane).</summary>
    internal static List<Point3d> ToPlane(IEnumerable<Point3d> pts, Plane plane)
    {
      var res = new List<Point3d>();
      foreach (var p in pts) { plane.RemapToPlaneSpace(p, out var q); res.Add(q); }
      return res;
    }

    internal static PointContainment PointInPolygon(IList<Point3d> poly, Point3d q, double tol)
    {
      int n = poly.Count;
      for (int i = 0; i + 1 < n; i++)
      {
        SegmentClosest(new Point3d(poly[i].X, poly[i].Y, 0), new Point3d(poly[i + 1].X, poly[i + 1].Y, 0), new Point3d(q.X, q.Y, 0), out _, out double d2);
        if (d2 <= tol * tol) return PointContainment.Coincident;
      }
      bool inside = false;
      for (int i = 0, j = n - 1; i < n; j = i++)
      {
        var pi = poly[i]; var pj = poly[j];
        if ((pi.Y > q.Y) != (pj.Y > q.Y))
        {
          double x = pj.X + (q.Y - pj.Y) * (pi.X - pj.X) / (pi.Y - pj.Y);
          if (q.X < x) inside = !inside;
        }
      }
      return inside ? PointContainment.Inside : PointContainment.Outside;
    }

    /// <summary>Index pairs (i, j) of segments [i, i+1] of a and [j, j+1] of b whose boxes (grown by tol) meet;
    /// the segments are grouped in blocks so long samples are not compared pair by pair.</summary>
    internal static List<(int i, int j)> CandidatePairs(IList<Point3d> a, IList<Point3d> b, double tol)
    {
      const int block = 32;
      var res = new List<(int, int)>();
      int na = a.Count - 1, nb = b.Count - 1;
      if (na < 1 || nb < 1) return res;
      BoundingBox[] Blocks(IList<Point3d> p, int n)
      {
        var r = new BoundingBox[(n + block - 1) / block];
        for (int k = 0; k < r.Length; k++)
        {
          var bb = BoundingBox.Empty;
          for (int i = k * block; i <= Math.Min(n, (k + 1) * block); i++) bb.Union(p[i]);
          bb.Inflate(tol);
          r[k] = bb;
        }
        return r;
      }
      var ba = Blocks(a, na); var bbk = Blocks(b, nb);
      for (int x = 0; x < ba.Length; x++)
        for (int y = 0; y < bbk.Length; y++)
        {
          if (!BoundingBox.Intersection(ba[x], bbk[y]).IsValid) continue;
          for (int i = x * block; i < Math.Min(na, (x + 1) * block); i++)
          {
            var sa = new BoundingBox(a[i], a[i]); sa.Union(a[i + 1]); sa.Inflate(tol);
            if (!BoundingBox.Intersection(sa, bbk[y]).IsValid) continue;
            for (int j = y * block; j < Math.Min(nb, (y + 1) * block); j++)
            {
              var sb = new BoundingBox(b[j], b[j]); sb.Union(b[j + 1]);
              if (BoundingBox.Intersection(sa, sb).IsValid) res.Add((i, j));
            }
          }
        }
      return res;
    }

    /// <summary>True when two polylines (plane coordinates) come within the tolerance of each other.</summary>
    internal static bool PolylinesTouch(IList<Point3d> a, IList<Point3d> b, double tol)
    {
      var fa = a.Select(Flat).ToList(); var fb = b.Select(Flat).ToList();
      foreach (var (i, j) in CandidatePairs(fa, fb, Math.Max(tol, 1e-12)))
      {
        SegmentSegmentClosest(fa[i], fa[i + 1], fb[j], fb[j + 1], out double s, out double t);
        if ((fa[i] + (fa[i + 1] - fa[i]) * s).DistanceTo(fb[j] + (fb[j + 1] - fb[j]) * t) <= Math.Max(tol, 1e-12)) return true;
      }
      return false;
    }
    static Point3d Flat(Point3d p) => new Point3d(p.X, p.Y, 0);

    internal static double SideOf(Curve curve, Plane plane, Point3d point)
    {
      // + when the point is on the right of the curve direction (seen from the plane normal);
      // for a closed curve: + when the point is on the outer side of a counterclockwise curve
      if (curve.IsClosed)
      {
        var c = curve.Contains(point, plane, 0);
        if (c == PointContainment.Inside || c == PointContainment.Outside)
        {
          bool ccw = curve.ClosedCurveOrientation(plane.ZAxis) == CurveOrientation.CounterClockwise;
          return (c == PointContainment.Outside) == ccw ? 1 : -1;
        }
      }
      curve.ClosestPoint(point, out double t);
      var T = curve.TangentAt(t);
      var right = Vector3d.CrossProduct(T, plane.ZAxis);
      return (point - curve.PointAt(t)) * right;
    }

    // ---- linear algebra and B-spline basis -----------------------------------------------------------
    /// <summary>The p+1 basis functions that are not zero at t; the first is the function of control point 'first'.</summary>
    internal static double[] BasisNonZero(double[] U, int p, int n, double t, out int first)
    {
      int k;
      if (t >= U[n]) { k = n - 1; while (k > p && U[k] >= U[n]) k--; }
      else if (t <= U[p]) { k = p; while (k < n - 1 && U[k + 1] <= U[p]) k++; }
      else
      {
        int lo = p, hi = n;
        while (hi - lo > 1) { int mid = (lo + hi) / 2; if (U[mid] <= t) lo = mid; else hi = mid; }
        k = lo;
      }
      var N = new double[p + 1]; var left = new double[p + 1]; var right = new double[p + 1];
      N[0] = 1.0;
      for (int j = 1; j <= p; j++)
      {
        left[j] = t - U[k + 1 - j]; right[j] = U[k + j] - t;
        double saved = 0.0;
        for (int r = 0; r < j; r++)
        {
          double den = right[r + 1] + left[j - r];
          double tmp = den != 0 ? N[r] / den : 0;
          N[r] = saved + right[r + 1] * tmp;
          saved = left[j - r] * tmp;
        }
        N[j] = saved;
      }
      first = k - p;
      return N;
    }

    /// <summary>Solves A X = B (B with 3 columns) by Gaussian elimination with partial pivoting.</summary>
    internal static bool Solve(double[,] A, double[,] B)
    {
      int n = A.GetLength(0), m = B.GetLength(1);
      for (int c = 0; c < n; c++)
      {
        int piv = c; double best = Math.Abs(A[c, c]);
        for (int r = c + 1; r < n; r++) if (Math.Abs(A[r, c]) > best) { best = Math.Abs(A[r, c]); piv = r; }
        if (best < 1e-300) return false;
        if (piv != c)
        {
          for (int k = 0; k < n; k++) { var t = A[c, k]; A[c, k] = A[piv, k]; A[piv, k] = t; }
          for (int k = 0; k < m; k++) { var t = B[c, k]; B[c, k] = B[piv, k]; B[piv, k] = t; }
        }
        for (int r = c + 1; r < n; r++)
        {
          double f = A[r, c] / A[c, c];
          if (f == 0) continue;
          for (int k = c; k < n; k++) A[r, k] -= f * A[c, k];
          for (int k = 0; k < m; k++) B[r, k] -= f * B[c, k];
        }
      }
      for (int r = n - 1; r >= 0; r--)
      {
        for (int k = 0; k < m; k++)
        {
          double s = B[r, k];
          for (int c = r + 1; c < n; c++) s -= A[r, c] * B[c, k];
          B[r, k] = s / A[r, r];
        }
      }
      return true;
    }

    /// <summary>A banded matrix (|row - column| &lt;= bw) solved without pivoting (B-spline collocation and normal
    /// matrices are totally positive or positive definite).</summary>
    internal sealed class Band
    {
      readonly double[,] m_a; public readonly int N, W;
      public Band(int n, int bw) { N = n; W = bw; m_a = new double[n, 2 * bw + 1]; }
      public double this[int r, int c]
      {
        get { int k = c - r + W; return k >= 0 && k <= 2 * W ? m_a[r, k] : 0.0; }
        set { int k = c - r + W; if (k >= 0 && k <= 2 * W) m_a[r, k] = value; else if (value != 0) throw new ArgumentOutOfRangeException(nameof(c)); }
      }
      public void Add(int r, int c, double v) { int k = c - r + W; if (k >= 0 && k <= 2 * W) m_a[r, k] += v; }
      public bool Solve(double[,] B)
      {
        int m = B.GetLength(1);
        for (int c = 0; c < N; c++)
        {
          double piv = this[c, c];
          if (Math.Abs(piv) < 1e-300) return false;
          for (int r = c + 1; r <= Math.Min(N - 1, c + W); r++)
          {
            double f = this[r, c] / piv;
            if (f == 0) continue;
            for (int k = c; k <= Math.Min(N - 1, c + W); k++) Add(r, k, -f * this[c, k]);
            for (int k = 0; k < m; k++) B[r, k] -= f * B[c, k];
          }
        }
        for (int r = N - 1; r >= 0; r--)
          for (int k = 0; k < m; k++)
          {
            double sum = B[r, k];
            for (int c = r + 1; c <= Math.Min(N - 1, r + W); c++) sum -= this[r, c] * B[c, k];
            B[r, k] = sum / this[r, r];
          }
        return true;
      }
    }

    static double[] FullKnots(List<double> hostKnots)
    {
      var u = new double[hostKnots.Count + 2];
      u[0] = hostKnots[0];
      for (int i = 0; i < hostKnots.Count; i++) u[i + 1] = hostKnots[i];
      u[u.Length - 1] = hostKnots[hostKnots.Count - 1];
      return u;
    }

    /// <summary>Control points of the curve of the given knots that passes through the points at the parameters.</summary>
    internal static List<Point3d> InterpolateWithKnots(IList<Point3d> pts, IList<double> prms, List<double> hostKnots, int p)
    {
      int n = pts.Count;
      var U = FullKnots(hostKnots);
      var rows = new double[n][]; var firsts = new int[n];
      int bw = 1;
      for (int i = 0; i < n; i++)
      {
        rows[i] = BasisNonZero(U, p, n, prms[i], out firsts[i]);
        for (int j = 0; j <= p; j++) if (rows[i][j] != 0) bw = Math.Max(bw, Math.Abs(firsts[i] + j - i));
      }
      var B = new double[n, 3];
      for (int i = 0; i < n; i++) { B[i, 0] = pts[i].X; B[i, 1] = pts[i].Y; B[i, 2] = pts[i].Z; }
      bool ok;
      if (bw <= p + 1 || n > 400)
      {
        var A = new Band(n, bw);
        for (int i = 0; i < n; i++) for (int j = 0; j <= p; j++) { int c = firsts[i] + j; if (c >= 0 && c < n && Math.Abs(c - i) <= bw) A[i, c] = rows[i][j]; }
        ok = A.Solve(B);
      }
      else
      {
        var A = new double[n, n];
        for (int i = 0; i < n; i++) for (int j = 0; j <= p; j++) { int c = firsts[i] + j; if (c >= 0 && c < n) A[i, c] = rows[i][j]; }
        ok = Solve(A, B);
      }
      if (!ok) return null;
      var res = new List<Point3d>();
      for (int i = 0; i < n; i++) res.Add(new Point3d(B[i, 0], B[i, 1], B[i, 2]));
      return res;
    }

    /// <summary>Least squares control points of a clamped uniform curve through the samples; the first and last control points
    /// given in fixedStart/fixedEnd (at least the end points) are kept.</summary>
    internal static NurbsCurve LeastSquares(IList<Point3d> pts, IList<double> prms, int cvCount, int p, Interval domain, IList<Point3d> fixedStart = null, IList<Point3d> fixedEnd = null)
    {
      int m = pts.Count;
      cvCount = Math.Max(p + 1, cvCount);
      var c = new NurbsCurve(p, cvCount);
      c.Knots.CreateUniformKnots(1.0);
      var d = c.Domain;
      for (int i = 0; i < c.m_knots.Count; i++) c.m_knots[i] = domain.ParameterAt((c.m_knots[i] - d.T0) / d.Length);
      var U = FullKnots(c.m_knots);
      var fs = fixedStart ?? new[] { pts[0] }; var fe = fixedEnd ?? new[] { pts[m - 1] };
      int ns = Math.Min(fs.Count, cvCount / 2), ne = Math.Min(fe.Count, cvCount - ns);
      for (int i = 0; i < ns; i++) c.m_cv[i] = fs[i];
      for (int i = 0; i < ne; i++) c.m_cv[cvCount - 1 - i] = fe[i];
      int first = ns, last = cvCount - 1 - ne;   // unknowns first..last
      int unk = last - first + 1;
      if (unk > 0)
      {
        var A = new Band(unk, p); var B = new double[unk, 3];
        for (int k = 0; k < m; k++)
        {
          var nz = BasisNonZero(U, p, cvCount, prms[k], out int f0);
          var rv = new Vector3d(pts[k]);
          for (int a = 0; a <= p; a++) { int i = f0 + a; if (i >= 0 && i < cvCount && (i < first || i > last) && nz[a] != 0) rv -= new Vector3d(c.m_cv[i]) * nz[a]; }
          for (int a = 0; a <= p; a++)
          {
            int i = f0 + a;
            if (i < first || i > last) continue;
            double ni = nz[a];
            if (ni == 0) continue;
            for (int b = 0; b <= p; b++) { int j = f0 + b; if (j >= first && j <= last) A.Add(i - first, j - first, ni * nz[b]); }
            B[i - first, 0] += ni * rv.X; B[i - first, 1] += ni * rv.Y; B[i - first, 2] += ni * rv.Z;
          }
        }
        for (int i = 0; i < unk; i++) A.Add(i, i, 1e-12);
        if (!A.Solve(B)) return null;
        for (int i = first; i <= last; i++) c.m_cv[i] = new Point3d(B[i - first, 0], B[i - first, 1], B[i - first, 2]);
      }
      c.Changed();
      return c;
    }

    internal static bool RemoveKnots(NurbsCurve nc, int index0, int index1)
    {
      int remove = index1 - index0;
      int p = nc.Degree, n = nc.m_cv.Count;
      if (n - remove < nc.Order) return false;
      var knots = new List<double>(nc.m_knots);
      knots.RemoveRange(index0, remove);
      var tmp = new NurbsCurve(nc.Order, Enumerable.Repeat(Point3d.Origin, n - remove).ToList(), null, knots);
      var gp = tmp.GrevilleParameters();
      var pts = gp.Select(nc.PointAt).ToList();
      var cv = InterpolateWithKnots(pts, gp, knots, p);
      if (cv == null) return false;
      nc.m_cv = cv; nc.m_w = cv.Select(_ => 1.0).ToList(); nc.m_knots = knots; nc.Changed();
      return true;
    }

    // ---- constructions ------------------------------------------------------------------------------------
    internal static Curve Interpolate(IEnumerable<Point3d> points, int degree, CurveKnotStyle style, Vector3d startTangent, Vector3d endTangent)
    {
      // startTangent and endTangent are never read here, so the end directions come only from the
      // points; RhinoCommon's interpolation with given end tangents makes the curve start and end
      // along them.
      var pts = new List<Point3d>();
      foreach (var p in points ?? Enumerable.Empty<Point3d>())
        if (p.IsValid && (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > RhinoMath.ZeroTolerance)) pts.Add(p);
      if (pts.Count < 2) return null;
      // A periodic knot style only closes the point list by repeating the first point; the result
      // is still a clamped, non-periodic curve that can have a corner at the seam, whereas
      // RhinoCommon's periodic interpolation gives a smooth periodic curve.
      bool periodic = style == CurveKnotStyle.UniformPeriodic || style == CurveKnotStyle.ChordPeriodic || style == CurveKnotStyle.ChordSquareRootPeriodic;
      if (periodic && pts[0].DistanceTo(pts[pts.Count - 1]) > RhinoMath.ZeroTolerance) pts.Add(pts[0]);
      int n = pts.Count;
      int deg = Math.Max(1, Math.Min(degree, n - 1));
      var u = new double[n];
      for (int i = 1; i < n; i++)
      {
        double d = pts[i].DistanceTo(pts[i - 1]);
        switch (style)
        {
          case CurveKnotStyle.Chord: case CurveKnotStyle.ChordPeriodic: u[i] = u[i - 1] + d; break;
          case CurveKnotStyle.ChordSquareRoot: case CurveKnotStyle.ChordSquareRootPeriodic: u[i] = u[i - 1] + Math.Sqrt(d); break;
          default: u[i] = i; break;
        }
      }
      // host convention knots: deg copies of the ends, averaged interior knots
      var knots = new List<double>();
      for (int i = 0; i < deg; i++) knots.Add(u[0]);
      for (int j = 1; j <= n - deg - 1; j++) { double s = 0; for (int i = j; i < j + deg; i++) s += u[i]; knots.Add(s / deg); }
      for (int i = 0; i < deg; i++) knots.Add(u[n - 1]);
      var cv = InterpolateWithKnots(pts, u, knots, deg);
      if (cv == null) return null;
      return new NurbsCurve(deg + 1, cv, null, knots);
    }

    internal static NurbsCurve Rebuild(Curve curve, int pointCount, int degree, bool preserveTangents)
    {
      if (curve == null) return null;
      int p = Math.Max(1, degree);
      pointCount = Math.Max(p + 1, pointCount);
      var dom = curve.Domain;
      int m = Math.Max(pointCount * 8, 80);
      var s = curve.Sample;
      var pts = new List<Point3d>(); var prms = new List<double>();
      for (int i = 0; i <= m; i++)
      {
        double t = dom.ParameterAt((double)i / m);
        pts.Add(curve.PointAt(t)); prms.Add(t);
      }
      NurbsCurve c = null;
      List<Point3d> fs = null, fe = null;
      for (int pass = 0; pass < 3; pass++)
      {
        var r = LeastSquares(pts, prms, pointCount, p, dom, fs, fe);
        if (r == null) break;
        c = r;
        // parameter correction: each sample takes the parameter of its closest point on the fit
        for (int i = 1; i < m; i++) prms[i] = c.RefineClosest(pts[i], prms[i], prms[i - 1], prms[i + 1]);
        for (int i = 1; i < m; i++) if (prms[i] <= prms[i - 1]) prms[i] = prms[i - 1] + 1e-12;
        if (preserveTangents && pointCount >= 4 && p >= 2)
        {
          var t0 = curve.TangentAtStart; var t1 = curve.TangentAtEnd;
          double a0 = Math.Max((c.m_cv[1] - c.m_cv[0]) * t0, 1e-6), a1 = Math.Max((c.m_cv[pointCount - 1] - c.m_cv[pointCount - 2]) * t1, 1e-6);
          fs = new List<Point3d> { pts[0], pts[0] + t0 * a0 };
          fe = new List<Point3d> { pts[m], pts[m] - t1 * a1 };
        }
      }
      if (c == null) return null;
      if (preserveTangents && fs != null) c = LeastSquares(pts, prms, pointCount, p, dom, fs, fe) ?? c;
      c.CopyUserStrings(curve);
      return c;
    }

    internal static Curve Fit(Curve curve, int degree, double tol, double angleTol)
    {
      if (curve == null) return null;
      if (!(tol > 0)) tol = 0.01;
      var pieces = new List<Curve>();
      var kinks = curve.KinkParameters().Where(k => { var a = curve.DerivativeAt(k, 1, CurveEvaluationSide.Below)[1]; var b = curve.DerivativeAt(k, 1, CurveEvaluationSide.Above)[1]; return Vector3d.VectorAngle(a, b) > Math.Max(angleTol, 1e-6); }).ToList();
      if (kinks.Count > 0) pieces.AddRange(curve.Split(kinks)); else pieces.Add(curve);
      var fitted = new List<NurbsCurve>();
      int p = Math.Max(1, degree);
      foreach (var piece in pieces)
      {
        if (piece.IsLinear(tol)) { var l = new LineCurve(piece.PointAtStart, piece.PointAtEnd).ToNurbsCurve(); if (p > 1) l.IncreaseDegree(p); l.Domain = piece.Domain; fitted.Add(l); continue; }
        NurbsCurve best = null;
        for (int count = p + 1; count <= 400; count = (int)(count * 1.5) + 1)
        {
          var c = Rebuild(piece, count, p, false);
          if (c == null) break;
          best = c;
          double dev = 0;
          var s = piece.Sample;
          for (int i = 0; i < s.P.Length; i += Math.Max(1, s.P.Length / 60))
          {
            c.ClosestPoint(s.P[i], out double t);
            dev = Math.Max(dev, c.PointAt(t).DistanceTo(s.P[i]));
          }
          if (dev <= tol) break;
        }
        if (best == null) return null;
        fitted.Add(best);
      }
      var res = fitted.Count == 1 ? fitted[0] : NurbsCurve.JoinClamped(fitted);
      if (res != null) res.Domain = curve.Domain;
      return res;
    }

    internal static PolylineCurve ToPolyline(Curve curve, double tolerance, double angleTolerance, double minimumLength, double maximumLength, int mainSegmentCount = 0)
    {
      if (curve == null) return null;
      var s = curve.Sample;
      var pts = new List<Point3d> { s.P[0] }; var ts = new List<double> { s.T[0] };
      if (curve is PolylineCurve || curve is LineCurve || curve.Degree == 1)
      {
        for (int i = 1; i < s.P.Length; i++) { pts.Add(s.P[i]); ts.Add(s.T[i]); }
      }
      else
      {
        double tol = tolerance > 0 ? tolerance : 0.01;
        // keep a sample point when dropping it would move the chord further than the tolerance or turn more than the angle
        int last = 0;
        for (int i = 1; i < s.P.Length; i++)
        {
          bool keep = i == s.P.Length - 1;
          if (!keep)
          {
            var chord = new Line(s.P[last], s.P[i + 1]);
            for (int k = last + 1; k <= i && !keep; k++) if (chord.DistanceTo(s.P[k], true) > tol) keep = true;
            if (!keep && angleTolerance > 0)
            {
              var a = s.P[i] - s.P[last]; var b = s.P[i + 1] - s.P[i];
              if (a.Length > 0 && b.Length > 0 && Vector3d.VectorAngle(a, b) > angleTolerance) keep = true;
            }
            if (!keep && maximumLength > 0 && s.P[last].DistanceTo(s.P[i + 1]) > maximumLength) keep = true;
          }
          if (keep && (minimumLength <= 0 || s.P[last].DistanceTo(s.P[i]) >= minimumLength || i == s.P.Length - 1))
          {
            pts.Add(s.P[i]); ts.Add(s.T[i]); last = i;
          }
        }
      }
      // split long edges when a maximum length is asked
      if (maximumLength > 0)
      {
        var p2 = new List<Point3d> { pts[0] }; var t2 = new List<double> { ts[0] };
        for (int i = 1; i < pts.Count; i++)
        {
          int k = (int)Math.Ceiling(pts[i - 1].DistanceTo(pts[i]) / maximumLength);
          for (int j = 1; j < k; j++) { double t = ts[i - 1] + (ts[i] - ts[i - 1]) * j / k; p2.Add(curve.PointAt(t)); t2.Add(t); }
          p2.Add(pts[i]); t2.Add(ts[i]);
        }
        pts = p2; ts = t2;
      }
      if (mainSegmentCount > 0 && pts.Count - 1 < mainSegmentCount)
      {
        var dom = curve.Domain;
        pts.Clear(); ts.Clear();
        for (int i = 0; i <= mainSegmentCount; i++) { double t = dom.ParameterAt((double)i / mainSegmentCount); pts.Add(curve.PointAt(t)); ts.Add(t); }
      }
      return new PolylineCurve(pts, ts);
    }

    internal static bool IsPolylineLike(Curve c)
    {
      if (c is LineCurve || c is PolylineCurve) return true;
      if (c is NurbsCurve n) return n.Degree == 1;
      if (c is PolyCurve pc) return pc.m_segs.All(IsPolylineLike);
      return false;
    }

    // ---- join ---------------------------------------------------------------------------------------------
    internal static Curve[] Join(IEnumerable<Curve> input, double tolerance, bool preserveDirection)
    {
      var curves = input?.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList() ?? new List<Curve>();
      if (curves.Count == 0) return new Curve[0];
      double tol = tolerance > 0 ? tolerance : 0.001;
      var used = new bool[curves.Count];
      var result = new List<Curve>();
      for (int s = 0; s < curves.Count; s++)
      {
        if (used[s]) continue;
        used[s] = true;
        var chain = new LinkedList<Curve>();
        chain.AddLast(curves[s]);
        if (!curves[s].IsClosed)
        {
          bool grew = true;
          while (grew)
          {
            grew = false;
            var end = chain.Last.Value.PointAtEnd; var start = chain.First.Value.PointAtStart;
            if (end.DistanceTo(start) <= tol && chain.Count > 1) break;
            int bestI = -1; bool bestRev = false; bool bestAtEnd = true; double bestD = double.MaxValue;
            for (int i = 0; i < curves.Count; i++)
            {
              if (used[i] || curves[i].IsClosed) continue;
              var c = curves[i];
              double d;
              d = c.PointAtStart.DistanceTo(end); if (d <= tol && d < bestD) { bestD = d; bestI = i; bestRev = false; bestAtEnd = true; }
              d = c.PointAtEnd.DistanceTo(start); if (d <= tol && d < bestD) { bestD = d; bestI = i; bestRev = false; bestAtEnd = false; }
              if (!preserveDirection)
              {
                d = c.PointAtEnd.DistanceTo(end); if (d <= tol && d < bestD) { bestD = d; bestI = i; bestRev = true; bestAtEnd = true; }
                d = c.PointAtStart.DistanceTo(start); if (d <= tol && d < bestD) { bestD = d; bestI = i; bestRev = true; bestAtEnd = false; }
              }
            }
            if (bestI >= 0)
            {
              used[bestI] = true; grew = true;
              var c = curves[bestI];
              if (bestRev) c.Reverse();
              if (bestAtEnd) chain.AddLast(c); else chain.AddFirst(c);
            }
          }
        }
        result.Add(MakeJoined(chain.ToList(), tol));
      }
      return result.ToArray();
    }

    internal static Curve MakeJoined(List<Curve> parts, double tol)
    {
      if (parts.Count == 1) return parts[0];
      bool closes = parts[parts.Count - 1].PointAtEnd.DistanceTo(parts[0].PointAtStart) <= tol;
      if (parts.All(IsPolylineLike))
      {
        var pts = new List<Point3d>();
        foreach (var c in parts)
        {
          var s = c.Sample;
          for (int i = (pts.Count == 0 ? 0 : 1); i < s.P.Length; i++) pts.Add(s.P[i]);
        }
        if (closes) pts[pts.Count - 1] = pts[0];
        return new PolylineCurve(pts);
      }
      var pc = new PolyCurve();
      foreach (var c in parts)
      {
        if (c is PolyCurve inner) { foreach (var seg in inner.m_segs) pc.Append(seg); }
        else pc.Append(c);
      }
      if (closes) pc.SetEndPoint(pc.PointAtStart);
      return pc;
    }

    // ---- extension --------------------------------------------------------------------------------------
    internal static Curve ExtendEnd(Curve curve, bool atStart, double length, CurveExtensionStyle style)
    {
      var dom = curve.Domain;
      var p = atStart ? curve.PointAtStart : curve.PointAtEnd;
      var T = atStart ? -curve.DerivativeAt(dom.T0, 1, CurveEvaluationSide.Above)[1] : curve.DerivativeAt(dom.T1, 1, CurveEvaluationSide.Below)[1];
      double speed = T.Length;
      if (!T.Unitize()) return null;
      if (curve is LineCurve lc)
      {
        var line = lc.Line;
        double dl = speed > 0 ? length / speed : length;
        if (atStart) return new LineCurve(new Line(line.From + T * length, line.To), dom.T0 - dl, dom.T1);
        return new LineCurve(new Line(line.From, line.To + T * length), dom.T0, dom.T1 + dl);
      }
      if (curve is ArcCurve ac && style != CurveExtensionStyle.Line)
      {
        var arc = ac.Arc;
        double da = length / arc.Radius;
        double total = arc.Angle + da;
        if (total > 2 * Math.PI) da = 2 * Math.PI - arc.Angle;
        var iv = arc.AngleDomain;
        arc.AngleDomain = atStart ? new Interval(iv.T0 - da, iv.T1) : new Interval(iv.T0, iv.T1 + da);
        double f = dom.Length / iv.Length;
        return new ArcCurve(arc, atStart ? dom.T0 - da * f : dom.T0, atStart ? dom.T1 : dom.T1 + da * f);
      }
      // CurveExtensionStyle.Smooth gets the same straight extension as Line here; in RhinoCommon a
      // smooth extension continues the curve's bend rather than adding a straight segment.
      Curve ext;
      var q = p + T * length;
      if (style == CurveExtensionStyle.Arc)
      {
        var k = atStart ? curve.CurvatureAt(dom.T0) : curve.CurvatureAt(dom.T1);
        double kl = k.Length;
        if (kl > 1e-9)
        {
          double r = 1 / kl;
          var center = p + k / (kl * kl);
          var x = p - center;
          var n = Vector3d.CrossProduct(x, T); n.Unitize();
          var arc = new Arc(new Circle(new Plane(center, x, Vector3d.CrossProduct(n, x)), r), Math.Min(length / r, 2 * Math.PI - 1e-6));
          ext = new ArcCurve(arc);
        }
        else ext = new LineCurve(p, q);
      }
      else ext = new LineCurve(p, q);
      if (atStart) ext.Reverse();
      return AttachExtension(curve, ext, atStart, speed);
    }

    static Curve AttachExtension(Curve curve, Curve ext, bool atStart, double speed)
    {
      var dom = curve.Domain;
      double el = ext.GetLength();
      double dt = speed > 0 ? el / speed : el;
      ext.Domain = atStart ? new Interval(dom.T0 - dt, dom.T0) : new Interval(dom.T1, dom.T1 + dt);
      if (curve is PolylineCurve pl && ext is LineCurve)
      {
        var pts = new List<Point3d>(); var ts = new List<double>();
        var s = curve.Sample;
        if (atStart) { pts.Add(ext.PointAtStart); ts.Add(ext.Domain.T0); }
        pts.AddRange(s.P); ts.AddRange(s.T);
        if (!atStart) { pts.Add(ext.PointAtEnd); ts.Add(ext.Domain.T1); }
        return new PolylineCurve(pts, ts);
      }
      if (curve is NurbsCurve nc)
      {
        var en = ext.ToNurbsCurve();
        var parts = atStart ? new List<NurbsCurve> { en, nc } : new List<NurbsCurve> { nc, en };
        var j = NurbsCurve.JoinClamped(parts);
        if (j != null) { j.Domain = new Interval(atStart ? ext.Domain.T0 : dom.T0, atStart ? dom.T1 : ext.Domain.T1); j.CopyUserStrings(curve); }
        return j;
      }
      var pc = new PolyCurve();
      if (atStart) { pc.AppendSegment(ext); AppendFlat(pc, curve); }
      else { AppendFlat(pc, curve); pc.AppendSegment(ext); }
      pc.CopyUserStrings(curve);
      return pc;
    }

    static void AppendFlat(PolyCurve pc, Curve c)
    {
      if (c is PolyCurve inner) { for (int i = 0; i < inner.SegmentCount; i++) { var s = inner.m_segs[i].DuplicateCurve(); s.Domain = inner.SegmentDomain(i); pc.AppendSegment(s); } }
      else pc.AppendSegment(c);
    }

    internal static Curve ExtendToPoint(Curve curve, bool atStart, Point3d point, CurveExtensionStyle style)
    {
      var dom = curve.Domain;
      var p = atStart ? curve.PointAtStart : curve.PointAtEnd;
      if (p.DistanceTo(point) <= RhinoMath.ZeroTolerance) return curve.DuplicateCurve();
      var T = atStart ? -curve.DerivativeAt(dom.T0, 1, CurveEvaluationSide.Above)[1] : curve.DerivativeAt(dom.T1, 1, CurveEvaluationSide.Below)[1];
      double speed = T.Length;
      T.Unitize();
      Curve ext;
      if (style == CurveExtensionStyle.Line) ext = new LineCurve(p, point);
      else if (style == CurveExtensionStyle.Arc)
      {
        var arc = new Arc(p, T, point);
        ext = arc.IsValid ? (Curve)new ArcCurve(arc) : new LineCurve(p, point);
      }
      else
      {
        double d = p.DistanceTo(point);
        ext = NurbsCurve.Create(false, 2, new[] { p, p + T * (d * 0.5), point });
      }
      if (atStart) ext.Reverse();
      if (curve is LineCurve && ext is LineCurve && Vector3d.VectorAngle(T, point - p) < 1e-9)
      {
        var l = ((LineCurve)curve).Line;
        return atStart ? new LineCurve(point, l.To) : new LineCurve(l.From, point);
      }
      return AttachExtension(curve, ext, atStart, speed);
    }

    internal static Curve ExtendToGeometry(Curve curve, CurveEnd side, CurveExtensionStyle style, IEnumerable<GeometryBase> geometry)
    {
      if (curve == null || side == CurveEnd.None || curve.IsClosed) return null;
      var geos = geometry?.Where(g => g != null).ToList() ?? new List<GeometryBase>();
      if (geos.Count == 0) return null;
      var box = curve.GetBoundingBox(true);
      foreach (var g in geos) box.Union(g.GetBoundingBox(true));
      double reach = box.Diagonal.Length * 2 + 1;
      Curve result = curve;
      bool any = false;
      foreach (bool atStart in new[] { true, false })
      {
        if (atStart && side == CurveEnd.End) continue;
        if (!atStart && side == CurveEnd.Start) continue;
        var dom = result.Domain;
        var p = atStart ? result.PointAtStart : result.PointAtEnd;
        var T = atStart ? -result.DerivativeAt(dom.T0, 1, CurveEvaluationSide.Above)[1] : result.DerivativeAt(dom.T1, 1, CurveEvaluationSide.Below)[1];
        if (!T.Unitize()) continue;
        var ray = new Line(p, p + T * reach);
        double best = double.MaxValue; Point3d hit = Point3d.Unset;
        // Only Curve and Point targets are tested; surfaces, breps and any other geometry in the
        // list are passed over, whereas RhinoCommon's Curve.Extend also stops where the extension
        // meets surfaces and breps.
        foreach (var g in geos)
        {
          if (g is Curve gc)
          {
            var ev = Intersect.Intersection.CurveLine(gc, ray, 1e-6, 1e-6);
            if (ev == null) continue;
            foreach (var e in ev)
            {
              if (e.ParameterB <= 1e-12) continue;
              double d = e.PointB.DistanceTo(p);
              if (d > 1e-9 && d < best) { best = d; hit = e.PointB; }
            }
          }
          else if (g is Point pt)
          {
            double u = ray.ClosestParameter(pt.Location);
            if (u > 0 && ray.PointAt(u).DistanceTo(pt.Location) <= 1e-6) { double d = u * reach; if (d < best) { best = d; hit = pt.Location; } }
          }
        }
        if (!hit.IsValid) continue;
        // Smooth is mapped to a straight line extension here, unlike RhinoCommon, where it gives a
        // smooth continuation.
        var r = ExtendToPoint(result, atStart, hit, style == CurveExtensionStyle.Line ? CurveExtensionStyle.Line : (style == CurveExtensionStyle.Arc ? CurveExtensionStyle.Arc : CurveExtensionStyle.Line));
        if (r != null) { result = r; any = true; }
      }
      return any ? result : null;
    }

    // ---- offset -----------------------------------------------------------------------------------------
    const int ClipperPrecision = 6;

    static PathD ToPath(IList<Point3d> pts)
    {
      var path = new PathD(pts.Count);
      foreach (var p in pts) path.Add(new PointD(p.X, p.Y));
      if (path.Count > 1 && path[0].x == path[path.Count - 1].x && path[0].y == path[path.Count - 1].y) path.RemoveAt(path.Count - 1);
      return path;
    }

    static double PathArea(PathD path)
    {
      double a = 0;
      for (int i = 0; i < path.Count; i++) { var p = path[i]; var q = path[(i + 1) % path.Count]; a += p.x * q.y - q.x * p.y; }
      return 0.5 * a;
    }

    static PolylineCurve FromPath(PathD path, Plane plane, double z)
    {
      var pts = path.Select(p => plane.PointAt(p.x, p.y, z)).ToList();
      if (pts.Count > 0) pts.Add(pts[0]);
      return new PolylineCurve(pts);
    }

    internal static Curve[] Offset(Curve curve, Plane plane, double distance, double tolerance, CurveOffsetCornerStyle corner)
    {
      if (curve == null || !RhinoMath.IsValidDouble(distance)) return null;
      if (distance == 0) return new[] { curve.DuplicateCurve() };
      var N = plane.ZAxis; N.Unitize();
      if (curve is LineCurve lc)
      {
        var right = Vector3d.CrossProduct(lc.Line.Direction, N);
        if (!right.Unitize()) return null;
        var l = lc.Line; l.Transform(Transform.Translation(right * distance));
        return new Curve[] { new LineCurve(l, lc.Domain.T0, lc.Domain.T1) };
      }
      if (curve is ArcCurve ac && Math.Abs(ac.Arc.Plane.ZAxis * N) > 1 - 1e-9)
      {
        var arc = ac.Arc;
        double s = arc.Plane.ZAxis * N > 0 ? 1 : -1;
        double r = arc.Radius + s * distance;
        if (r <= RhinoMath.ZeroTolerance) return null;
        arc.Radius = r;
        return new Curve[] { new ArcCurve(arc, ac.Domain.T0, ac.Domain.T1) };
      }
      var frame = new Plane(plane.Origin, N);
      var uv = ToPlane(curve.Sample.P, frame);
      double z = uv.Count > 0 ? uv.Average(p => p.Z) : 0;
      var res = new List<Curve>();
      if (curve.IsClosed)
      {
        var path = ToPath(uv);
        if (path.Count < 3) return null;
        double area = PathArea(path);
        bool ccw = area > 0;
        if (!ccw) path.Reverse();
        double delta = ccw ? distance : -distance;
        JoinType jt = corner == CurveOffsetCornerStyle.Round || corner == CurveOffsetCornerStyle.Smooth ? JoinType.Round
          : corner == CurveOffsetCornerStyle.Chamfer ? JoinType.Square : JoinType.Miter;
        double arcTol = Math.Max(Math.Min(tolerance > 0 ? tolerance : 0.01, Math.Abs(distance) * 0.05), 1e-4) * 0.25;
        var outPaths = Clipper.InflatePaths(new PathsD { path }, delta, jt, EndType.Polygon, 1000.0, ClipperPrecision, arcTol);
        if (outPaths == null || outPaths.Count == 0) return null;
        // the offset of the start point, to start the result near it
        var startOff = OffsetPointAt(curve, curve.Domain.T0, N, distance);
        frame.RemapToPlaneSpace(startOff, out var so);
        foreach (var op in outPaths.OrderByDescending(pp => Math.Abs(PathArea(pp))))
        {
          var pts = op.ToList();
          if (!ccw) pts.Reverse();
          int best = 0; double bd = double.MaxValue;
          for (int i = 0; i < pts.Count; i++) { double d = (pts[i].x - so.X) * (pts[i].x - so.X) + (pts[i].y - so.Y) * (pts[i].y - so.Y); if (d < bd) { bd = d; best = i; } }
          var rot = pts.Skip(best).Concat(pts.Take(best)).ToList();
          Curve pc = FromPath(new PathD(rot), frame, z);
          if (!IsPolylineLike(curve)) pc = SmoothPolyline(((PolylineCurve)pc).ToPolyline(), tolerance);
          pc.Domain = curve.Domain;
          res.Add(pc);
        }
        return res.ToArray();
      }
      // open curve: offset each sample segment to the right and join the neighbours
      var pl = new List<Point3d>();
      foreach (var p in uv) if (pl.Count == 0 || pl[pl.Count - 1].DistanceTo(p) > RhinoMath.ZeroTolerance) pl.Add(new Point3d(p.X, p.Y, 0));
      if (pl.Count < 2) return null;
      var kinks = new HashSet<int>();
      for (int i = 1; i + 1 < pl.Count; i++)
      {
        var a = pl[i] - pl[i - 1]; var b = pl[i + 1] - pl[i];
        if (Vector3d.VectorAngle(a, b) > RhinoMath.ToRadians(3)) kinks.Add(i);
      }
      var outPts = OffsetOpenPolyline(pl, distance, corner, kinks, tolerance);
      outPts = RemoveLoops(outPts);
      if (outPts.Count < 2) return null;
      Curve result = new PolylineCurve(outPts.Select(p => frame.PointAt(p.X, p.Y, z)));
      if (!IsPolylineLike(curve)) result = SmoothPolyline(((PolylineCurve)result).ToPolyline(), tolerance);
      result.Domain = curve.Domain;
      return new Curve[] { result };
    }

    /// <summary>A dense polyline (the offset of a smooth curve) as a cubic curve: the runs between corners are
    /// interpolated; a run whose interpolation strays from the polyline further than the tolerance stays straight.</summary>
    internal static Curve SmoothPolyline(Polyline pl, double tolerance)
    {
      var pts = new List<Point3d>();
      foreach (var p in pl) if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > RhinoMath.ZeroTolerance) pts.Add(p);
      if (pts.Count < 4) return new PolylineCurve(pts);
      double tol = Math.Max(tolerance > 0 ? tolerance : 0.01, 1e-4);
      bool closed = pts[0].DistanceTo(pts[pts.Count - 1]) <= RhinoMath.ZeroTolerance;
      int n = pts.Count;
      bool Corner(int i)
      {
        if (i <= 0 || i >= n - 1) return closed && (i == 0 || i == n - 1) ? Vector3d.VectorAngle(pts[1] - pts[0], pts[n - 1] - pts[n - 2]) > RhinoMath.ToRadians(20) : true;
        return Vector3d.VectorAngle(pts[i] - pts[i - 1], pts[i + 1] - pts[i]) > RhinoMath.ToRadians(20);
      }
      // start a closed loop at a corner when it has one
      if (closed)
      {
        int c = -1;
        for (int i = 1; i < n - 1; i++) if (Corner(i)) { c = i; break; }
        if (c > 0) { var loop = pts.Skip(c).Concat(pts.Skip(1).Take(c)).ToList(); pts = loop; n = pts.Count; }
      }
      var parts = new List<NurbsCurve>();
      int start = 0;
      for (int i = 1; i < n; i++)
      {
        if (i < n - 1 && !Corner(i)) continue;
        var run = pts.GetRange(start, i - start + 1);
        parts.Add(RunCurve(run, tol));
        start = i;
      }
      var j = NurbsCurve.JoinClamped(parts);
      if (j == null) return new PolylineCurve(pts);
      if (closed) j.SetEndPoint(j.PointAtStart);
      return j;
    }

    static NurbsCurve RunCurve(List<Point3d> run, double tol)
    {
      if (run.Count >= 4)
      {
        var c = Interpolate(run, 3, CurveKnotStyle.Chord, Vector3d.Unset, Vector3d.Unset) as NurbsCurve;
        if (c != null)
        {
          var d = c.Domain;
          // the knots sit at the chord parameters of the points: compare the mid points of the chords
          double s = 0; var u = new List<double> { 0 };
          for (int i = 1; i < run.Count; i++) { s += Math.Sqrt(run[i].DistanceToSquared(run[i - 1])); u.Add(s); }
          bool ok = true;
          for (int i = 0; i + 1 < run.Count && ok; i++)
          {
            var mid = c.PointAt(0.5 * (u[i] + u[i + 1]));
            ok = new Line(run[i], run[i + 1]).DistanceTo(mid, true) <= tol;
          }
          if (ok) return c;
        }
      }
      return new PolylineCurve(run).ToNurbsCurve();
    }

    static Point3d OffsetPointAt(Curve c, double t, Vector3d N, double d)
    {
      var T = c.TangentAt(t);
      var r = Vector3d.CrossProduct(T, N); r.Unitize();
      return c.PointAt(t) + r * d;
    }

    static List<Point3d> OffsetOpenPolyline(List<Point3d> pl, double d, CurveOffsetCornerStyle corner, HashSet<int> kinks, double tol)
    {
      int n = pl.Count;
      var segs = new List<(Point3d a, Point3d b, Vector3d dir)>();
      for (int i = 0; i + 1 < n; i++)
      {
        var dir = pl[i + 1] - pl[i]; dir.Unitize();
        var right = new Vector3d(dir.Y, -dir.X, 0);
        segs.Add((pl[i] + right * d, pl[i + 1] + right * d, dir));
      }
      var res = new List<Point3d> { segs[0].a };
      for (int i = 0; i + 1 < segs.Count; i++)
      {
        var s0 = segs[i]; var s1 = segs[i + 1];
        double cross = s0.dir.X * s1.dir.Y - s0.dir.Y * s1.dir.X;
        bool convex = cross * d > 0; // turning left while offsetting right opens a gap
        if (Math.Abs(cross) < 1e-12) { res.Add(s0.b); continue; }
        if (convex && kinks.Contains(i + 1) && (corner == CurveOffsetCornerStyle.Round || corner == CurveOffsetCornerStyle.Smooth))
        {
          var c = pl[i + 1];
          double a0 = Math.Atan2(s0.b.Y - c.Y, s0.b.X - c.X), a1 = Math.Atan2(s1.a.Y - c.Y, s1.a.X - c.X);
          double sweep = a1 - a0;
          while (sweep > Math.PI) sweep -= 2 * Math.PI;
          while (sweep < -Math.PI) sweep += 2 * Math.PI;
          int k = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / RhinoMath.ToRadians(5)));
          for (int j = 0; j <= k; j++) { double a = a0 + sweep * j / k; res.Add(new Point3d(c.X + Math.Abs(d) * Math.Cos(a), c.Y + Math.Abs(d) * Math.Sin(a), 0)); }
          continue;
        }
        if (convex && kinks.Contains(i + 1) && (corner == CurveOffsetCornerStyle.Chamfer || corner == CurveOffsetCornerStyle.None))
        {
          res.Add(s0.b); res.Add(s1.a); continue;
        }
        // lines meet: the corner point
        var p = LineLine2d(s0.a, s0.dir, s1.a, s1.dir);
        res.Add(p ?? s0.b);
      }
      res.Add(segs[segs.Count - 1].b);
      return res;
    }

    static Point3d? LineLine2d(Point3d p, Vector3d u, Point3d q, Vector3d v)
    {
      double den = u.X * v.Y - u.Y * v.X;
      if (Math.Abs(den) < 1e-15) return null;
      double s = ((q.X - p.X) * v.Y - (q.Y - p.Y) * v.X) / den;
      return new Point3d(p.X + u.X * s, p.Y + u.Y * s, 0);
    }

    /// <summary>Removes the small loops a polyline makes where it crosses itself (a loop shorter than half the polyline).</summary>
    static List<Point3d> RemoveLoops(List<Point3d> pts)
    {
      var list = new List<Point3d>(pts);
      for (int pass = 0; pass < 4; pass++)
      {
        var cum = new double[list.Count];
        for (int k = 1; k < list.Count; k++) cum[k] = cum[k - 1] + list[k - 1].DistanceTo(list[k]);
        double total = cum[list.Count - 1];
        var cross = new List<(int i, int j, Point3d x)>();
        foreach (var (i, j) in CandidatePairs(list, list, 0))
        {
          if (j <= i + 1) continue;
          if (SegSegIntersect2d(list[i], list[i + 1], list[j], list[j + 1], out double s, out double t) && s > 1e-9 && t < 1 - 1e-9)
          {
            if (cum[j] - cum[i + 1] > total * 0.5) continue;
            cross.Add((i, j, list[i] + (list[i + 1] - list[i]) * s));
          }
        }
        if (cross.Count == 0) break;
        // the outermost loops first: the smallest i, then the largest j
        cross.Sort((a, b) => a.i != b.i ? a.i.CompareTo(b.i) : b.j.CompareTo(a.j));
        var res = new List<Point3d>();
        int next = 0;
        foreach (var c in cross)
        {
          if (c.i < next) continue;
          for (int k = next; k <= c.i; k++) res.Add(list[k]);
          res.Add(c.x);
          next = c.j + 1;
        }
        for (int k = next; k < list.Count; k++) res.Add(list[k]);
        list = res;
      }
      return list;
    }

    internal static bool SegSegIntersect2d(Point3d p0, Point3d p1, Point3d q0, Point3d q1, out double s, out double t)
    {
      double ux = p1.X - p0.X, uy = p1.Y - p0.Y, vx = q1.X - q0.X, vy = q1.Y - q0.Y;
      double den = ux * vy - uy * vx;
      s = t = 0;
      if (Math.Abs(den) < 1e-18) return false;
      double wx = q0.X - p0.X, wy = q0.Y - p0.Y;
      s = (wx * vy - wy * vx) / den;
      t = (wx * uy - wy * ux) / den;
      return s >= 0 && s <= 1 && t >= 0 && t <= 1;
    }

    // ---- booleans ---------------------------------------------------------------------------------------
    /// <summary>op 0 = union of a, 1 = intersection of a and b, 2 = a minus b; planar closed curves in the XY plane.</summary>
    internal static Curve[] Boolean(IEnumerable<Curve> a, IEnumerable<Curve> b, int op, double tolerance)
    {
      var la = a?.Where(c => c != null && c.IsClosed).ToList() ?? new List<Curve>();
      var lb = b?.Where(c => c != null && c.IsClosed).ToList() ?? new List<Curve>();
      if (la.Count == 0) return new Curve[0];
      var plane = Plane.WorldXY;
      if (la[0].TryGetPlane(out var own, Math.Max(tolerance, 1e-6)) && Math.Abs(own.ZAxis * Vector3d.ZAxis) < 1 - 1e-9) plane = new Plane(own.Origin, own.ZAxis);
      double z = 0;
      PathsD ToPaths(List<Curve> cs)
      {
        var ps = new PathsD();
        foreach (var c in cs)
        {
          var uv = ToPlane(c.Sample.P, plane);
          z = uv.Average(p => p.Z);
          var path = ToPath(uv);
          if (path.Count < 3) continue;
          if (PathArea(path) < 0) path.Reverse();
          ps.Add(path);
        }
        return ps;
      }
      var pa = ToPaths(la); var pb = ToPaths(lb);
      PathsD res;
      switch (op)
      {
        case 0: res = Clipper.Union(pa, new PathsD(), FillRule.NonZero, ClipperPrecision); break;
        case 1: res = Clipper.Intersect(pa, pb, FillRule.NonZero, ClipperPrecision); break;
        default: res = Clipper.Difference(pa, pb, FillRule.NonZero, ClipperPrecision); break;
      }
      if (res == null) return new Curve[0];
      return res.Where(p => p.Count >= 3 && Math.Abs(PathArea(p)) > Math.Max(tolerance * tolerance, 1e-12))
        .OrderByDescending(p => Math.Abs(PathArea(p)))
        .Select(p => (Curve)FromPath(p, plane, z)).ToArray();
    }

    // ---- tween, blend, fillet ----------------------------------------------------------------------------
    internal static Curve[] Tween(Curve c0, Curve c1, int count, int samples = 0)
    {
      if (c0 == null || c1 == null || count < 1) return new Curve[0];
      var res = new List<Curve>();
      if (c0 is NurbsCurve n0 && c1 is NurbsCurve n1 && n0.Order == n1.Order && n0.m_cv.Count == n1.m_cv.Count)
      {
        var d0 = n0.Domain; var d1 = n1.Domain;
        bool sameKnots = n0.m_knots.Select(k => d0.NormalizedParameterAt(k)).Zip(n1.m_knots.Select(k => d1.NormalizedParameterAt(k)), (x, y) => Math.Abs(x - y) < 1e-9).All(x => x);
        if (sameKnots)
        {
          for (int i = 1; i <= count; i++)
          {
            double f = (double)i / (count + 1);
            var c = new NurbsCurve(n0);
            for (int k = 0; k < c.m_cv.Count; k++) { c.m_cv[k] = Point3d.Interpolate(n0.m_cv[k], n1.m_cv[k], f); c.m_w[k] = n0.m_w[k] + f * (n1.m_w[k] - n0.m_w[k]); }
            c.Changed();
            res.Add(c);
          }
          return res.ToArray();
        }
      }
      if (c0 is PolylineCurve p0 && c1 is PolylineCurve p1 && p0.PointCount == p1.PointCount)
      {
        for (int i = 1; i <= count; i++)
        {
          double f = (double)i / (count + 1);
          res.Add(new PolylineCurve(Enumerable.Range(0, p0.PointCount).Select(k => Point3d.Interpolate(p0.Point(k), p1.Point(k), f))));
        }
        return res.ToArray();
      }
      int m = samples > 1 ? samples : Math.Max(32, Math.Min(200, Math.Max(c0.Sample.P.Length, c1.Sample.P.Length)));
      var a = new Point3d[m + 1]; var b = new Point3d[m + 1];
      for (int k = 0; k <= m; k++) { a[k] = c0.PointAtNormalizedLength((double)k / m); b[k] = c1.PointAtNormalizedLength((double)k / m); }
      bool linear = IsPolylineLike(c0) && IsPolylineLike(c1);
      for (int i = 1; i <= count; i++)
      {
        double f = (double)i / (count + 1);
        var pts = Enumerable.Range(0, m + 1).Select(k => Point3d.Interpolate(a[k], b[k], f)).ToList();
        res.Add(linear ? (Curve)new PolylineCurve(pts) : Interpolate(pts, 3, CurveKnotStyle.Chord, Vector3d.Unset, Vector3d.Unset));
      }
      return res.ToArray();
    }

    internal static Curve Blend(Curve a, Curve b, BlendContinuity continuity)
    {
      if (a == null || b == null) return null;
      var p0 = a.PointAtEnd; var p3 = b.PointAtStart;
      double d = p0.DistanceTo(p3);
      if (d <= RhinoMath.ZeroTolerance) return null;
      if (continuity == BlendContinuity.Position) return new LineCurve(p0, p3);
      var t0 = a.TangentAtEnd; var t1 = b.TangentAtStart;
      if (continuity == BlendContinuity.Tangency)
        return NurbsCurve.Create(false, 3, new[] { p0, p0 + t0 * (d / 3), p3 - t1 * (d / 3), p3 });
      // curvature: a quintic whose end control points also match the curvature
      var k0 = a.CurvatureAt(a.Domain.T1); var k1 = b.CurvatureAt(b.Domain.T0);
      double h = d / 5;
      var q1 = p0 + t0 * h; var q4 = p3 - t1 * h;
      // second derivative of a degree 5 Bezier at the end: 20 (P2 - 2P1 + P0) = k |P'|^2 with |P'| = 5h
      var q2 = q1 + (q1 - p0) + k0 * (25 * h * h) / 20;
      var q3 = q4 + (q4 - p3) + k1 * (25 * h * h) / 20;
      return NurbsCurve.Create(false, 5, new[] { p0, q1, q2, q3, q4, p3 });
    }

    internal static bool Fillet(Curve c0, Curve c1, double radius, double t0b, double t1b, out double t0, out double t1, out Point3d center, out Plane plane)
    {
      t0 = t0b; t1 = t1b; center = Point3d.Unset; plane = Plane.Unset;
      if (c0 == null || c1 == null || !(radius > 0)) return false;
      var N = Vector3d.ZAxis;
      if (c0.TryGetPlane(out var pl0, 1e-6) && !(c0 is LineCurve)) N = pl0.ZAxis;
      else if (c1.TryGetPlane(out var pl1, 1e-6) && !(c1 is LineCurve)) N = pl1.ZAxis;
      if (!N.Unitize()) N = Vector3d.ZAxis;
      var P0b = c0.PointAt(t0b);
      var T0 = c0.TangentAt(t0b); var T1 = c1.TangentAt(t1b);
      var fr = new Plane(P0b, N);
      var n0 = Vector3d.CrossProduct(N, T0); n0.Unitize();
      var n1 = Vector3d.CrossProduct(N, T1); n1.Unitize();
      // As the host: of the fillets on either side of either curve, the one nearest the base points
      // (the sum of the arc lengths from them along the two curves).
      double best = double.MaxValue, bt0 = t0b, bt1 = t1b;
      foreach (double s0 in new[] { 1.0, -1.0 })
      foreach (double s1 in new[] { 1.0, -1.0 })
      {
        t0 = t0b; t1 = t1b;
        Point3d c = Point3d.Unset;
        for (int it = 0; it < 60; it++)
        {
          var P0 = c0.PointAt(t0); var P1 = c1.PointAt(t1);
          var A0 = c0.TangentAt(t0); var A1 = c1.TangentAt(t1);
          var m0 = Vector3d.CrossProduct(N, A0); m0.Unitize(); if (m0 * n0 < 0) m0 = -m0;
          var m1 = Vector3d.CrossProduct(N, A1); m1.Unitize(); if (m1 * n1 < 0) m1 = -m1;
          if (!IntersectLines(fr, P0 + m0 * (s0 * radius), A0, P1 + m1 * (s1 * radius), A1, out var cn)) { c = Point3d.Unset; break; }
          double nt0 = LocalClosest(c0, cn, t0), nt1 = LocalClosest(c1, cn, t1);
          bool done = c.IsValid && cn.DistanceTo(c) < 1e-10 * Math.Max(1, radius);
          c = cn; t0 = nt0; t1 = nt1;
          if (done) break;
        }
        if (!c.IsValid) continue;
        var p0 = c0.PointAt(t0); var p1 = c1.PointAt(t1);
        if (Math.Abs(p0.DistanceTo(c) - radius) > Math.Max(1e-3, radius * 0.01) || Math.Abs(p1.DistanceTo(c) - radius) > Math.Max(1e-3, radius * 0.01)) continue;
        double d = c0.GetLength(new Interval(t0b, t0)) + c1.GetLength(new Interval(t1b, t1));
        if (d >= best) continue;
        best = d; bt0 = t0; bt1 = t1; center = c;
        plane = new Plane(c, p0 - c, p1 - c);
      }
      t0 = bt0; t1 = bt1;
      return best < double.MaxValue;
    }

    /// <summary>As the host: the closest point reached from the hint, walking the sample's spans while the distance falls.</summary>
    static double LocalClosest(Curve c, Point3d p, double hint)
    {
      var s = c.Sample;
      int n = s.P.Length - 1, i = 0;
      while (i + 1 < n && s.T[i + 1] <= hint) i++;
      double D(int k) { SegmentClosest(s.P[k], s.P[k + 1], p, out _, out double d2); return d2; }
      while (true)
        if (i > 0 && D(i - 1) < D(i)) i--;
        else if (i + 1 < n && D(i + 1) < D(i)) i++;
        else break;
      SegmentClosest(s.P[i], s.P[i + 1], p, out double u, out _);
      double t = s.T[i] + u * (s.T[i + 1] - s.T[i]), r = c.RefineClosest(p, t, s.T[i], s.T[i + 1]);
      return r >= s.T[i] && r <= s.T[i + 1] ? r : t;
    }

    static bool IntersectLines(Plane fr, Point3d p, Vector3d u, Point3d q, Vector3d v, out Point3d x)
    {
      fr.RemapToPlaneSpace(p, out var p2); fr.RemapToPlaneSpace(q, out var q2);
      var u2 = new Vector3d(u * fr.XAxis, u * fr.YAxis, 0); var v2 = new Vector3d(v * fr.XAxis, v * fr.YAxis, 0);
      var r = LineLine2d(new Point3d(p2.X, p2.Y, 0), u2, new Point3d(q2.X, q2.Y, 0), v2);
      x = r.HasValue ? fr.PointAt(r.Value.X, r.Value.Y) : Point3d.Unset;
      return r.HasValue;
    }

    internal static Arc FilletArc(Point3d p0, Point3d p1, Point3d center, double radius)
    {
      var a = p0 - center; var b = p1 - center;
      var m = a + b;
      if (!m.Unitize())
      {
        var n = Vector3d.CrossProduct(Vector3d.ZAxis, a); if (!n.Unitize()) return Arc.Unset;
        m = n;
      }
      return new Arc(p0, center + m * radius, p1);
    }

    internal static Curve[] FilletCurves(Curve c0, Point3d point0, Curve c1, Point3d point1, double radius, bool join, bool trim, double tolerance)
    {
      if (c0 == null || c1 == null) return new Curve[0];
      c0.ClosestPoint(point0, out double t0b); c1.ClosestPoint(point1, out double t1b);
      if (!Fillet(c0, c1, radius, t0b, t1b, out double t0, out double t1, out var center, out _)) return new Curve[0];
      var arc = FilletArc(c0.PointAt(t0), c1.PointAt(t1), center, radius);
      if (!arc.IsValid) return new Curve[0];
      if (!trim && !join) return new Curve[] { new ArcCurve(arc) };
      Curve a = c0.DuplicateCurve(), b = c1.DuplicateCurve();
      if (trim)
      {
        var d0 = c0.Domain; var d1 = c1.Domain;
        a = (t0b > t0 ? c0.Trim(t0, d0.Max) : c0.Trim(d0.Min, t0)) ?? a;
        b = (t1b > t1 ? c1.Trim(t1, d1.Max) : c1.Trim(d1.Min, t1)) ?? b;
      }
      var parts = new List<Curve> { a, new ArcCurve(arc), b };
      if (!join) return parts.ToArray();
      return Join(parts, Math.Max(tolerance, 1e-6), false);
    }

    // ---- beziers --------------------------------------------------------------------------------------------
    internal static List<BezierCurve> CubicBeziers(Curve curve, double tol)
    {
      var res = new List<BezierCurve>();
      if (curve is PolyCurve pc) { foreach (var s in pc.m_segs) res.AddRange(CubicBeziers(s, tol)); return res; }
      if (curve is LineCurve || curve is PolylineCurve)
      {
        var s = curve.Sample;
        for (int i = 0; i + 1 < s.P.Length; i++)
        {
          var a = s.P[i]; var b = s.P[i + 1];
          if (a.DistanceTo(b) <= 0) continue;
          res.Add(new BezierCurve(new[] { a, a + (b - a) / 3, a + (b - a) * (2.0 / 3), b }));
        }
        return res;
      }
      if (curve is ArcCurve ac)
      {
        var arc = ac.Arc;
        int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(arc.Angle) / (Math.PI / 2) - 1e-9));
        double da = arc.Angle / n;
        double k = 4.0 / 3.0 * Math.Tan(da / 4) * arc.Radius;
        for (int i = 0; i < n; i++)
        {
          double a0 = arc.StartAngle + i * da, a1 = a0 + da;
          var p0 = arc.PointAt(a0); var p3 = arc.PointAt(a1);
          res.Add(new BezierCurve(new[] { p0, p0 + arc.TangentAt(a0) * k, p3 - arc.TangentAt(a1) * k, p3 }));
        }
        return res;
      }
      if (curve is NurbsCurve nc && !nc.IsRational && nc.Degree <= 3)
      {
        var c = new NurbsCurve(nc);
        if (c.Degree < 3) c.IncreaseDegree(3);
        c.MakePiecewiseBezier(true);
        int spans = (c.m_cv.Count - 1) / 3;
        for (int i = 0; i < spans; i++) res.Add(new BezierCurve(c.m_cv.GetRange(i * 3, 4)));
        return res;
      }
      // other curves: cubic Hermite pieces, halved until within the tolerance
      var dom = curve.Domain;
      var cuts = new List<double> { dom.T0 };
      cuts.AddRange(curve.KinkParameters().Where(curve.IsKinkAt));
      cuts.Add(dom.T1);
      for (int i = 0; i + 1 < cuts.Count; i++) Hermite(curve, cuts[i], cuts[i + 1], tol, 0, res);
      return res;
    }

    static void Hermite(Curve c, double a, double b, double tol, int depth, List<BezierCurve> res)
    {
      var p0 = c.PointAt(a); var p3 = c.PointAt(b);
      var d0 = c.DerivativeAt(a, 1, CurveEvaluationSide.Above)[1]; var d1 = c.DerivativeAt(b, 1, CurveEvaluationSide.Below)[1];
      double h = (b - a) / 3;
      var bz = new BezierCurve(new[] { p0, p0 + d0 * h, p3 - d1 * h, p3 });
      double err = 0;
      for (int i = 1; i < 8; i++) { double u = i / 8.0; err = Math.Max(err, bz.PointAt(u).DistanceTo(c.PointAt(a + (b - a) * u))); }
      if (err <= tol || depth >= 12) { res.Add(bz); return; }
      double m = 0.5 * (a + b);
      Hermite(c, a, m, tol, depth + 1, res); Hermite(c, m, b, tol, depth + 1, res);
    }

    // ---- text, hatch, tessellation ------------------------------------------------------------------------
    internal static Curve[] TextOutlines(string text, string family, double height, Plane plane, string valign, string halign)
    {
      var res = new List<Curve>();
      if (string.IsNullOrEmpty(text) || !(height > 0)) return res.ToArray();
      try
      {
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
          System.Drawing.FontFamily ff;
          try { ff = new System.Drawing.FontFamily(string.IsNullOrEmpty(family) ? "Arial" : family); }
          catch { ff = System.Drawing.FontFamily.GenericSansSerif; }
          float em = 100f;
          path.AddString(text.Replace("\r\n", "\n"), ff, (int)System.Drawing.FontStyle.Regular, em, new System.Drawing.PointF(0, 0), System.Drawing.StringFormat.GenericTypographic);
          path.Flatten(new System.Drawing.Drawing2D.Matrix(), 0.25f);
          var pts = path.PathPoints; var types = path.PathTypes;
          if (pts.Length == 0) throw new InvalidOperationException("no glyph outlines");
          // cap height of the font at this em size
          double ascent = em * ff.GetCellAscent(System.Drawing.FontStyle.Regular) / ff.GetEmHeight(System.Drawing.FontStyle.Regular);
          double scale = height / (em * 0.72);
          var loops = new List<List<Point3d>>();
          List<Point3d> cur = null;
          for (int i = 0; i < pts.Length; i++)
          {
            int kind = types[i] & 0x07;
            if (kind == 0) { cur = new List<Point3d>(); loops.Add(cur); }
            cur?.Add(new Point3d(pts[i].X * scale, (ascent - pts[i].Y) * scale, 0));
            if ((types[i] & 0x80) != 0 && cur != null && cur.Count > 0) cur.Add(cur[0]);
          }
          var all = loops.SelectMany(l => l).ToList();
          var box = new BoundingBox(all);
          double dx = 0, dy = 0;
          if (halign == "Center") dx = -0.5 * (box.Min.X + box.Max.X);
          else if (halign == "Right") dx = -box.Max.X;
          if (valign == "Middle" || valign == "Center") dy = -0.5 * (box.Min.Y + box.Max.Y);
          else if (valign == "Top") dy = -box.Max.Y;
          else dy = -box.Min.Y;
          foreach (var l in loops.Where(l => l.Count >= 3))
            res.Add(new PolylineCurve(l.Select(p => plane.PointAt(p.X + dx, p.Y + dy))));
        }
      }
      catch
      {
        // no font engine: one box per character, as wide as an average glyph
        double x = 0;
        foreach (char ch in text)
        {
          double w = height * 0.6;
          if (!char.IsWhiteSpace(ch))
            res.Add(new PolylineCurve(new[] { plane.PointAt(x, 0), plane.PointAt(x + w * 0.8, 0), plane.PointAt(x + w * 0.8, height), plane.PointAt(x, height), plane.PointAt(x, 0) }));
          x += w;
        }
      }
      return res.ToArray();
    }

    internal static IEnumerable<Line> HatchLines(IList<Curve> loops, double angle, double spacing)
    {
      var res = new List<Line>();
      if (loops.Count == 0) return res;
      if (!loops[0].TryGetPlane(out var plane, 1e-3)) plane = Plane.WorldXY;
      plane = new Plane(plane.Origin, plane.ZAxis);
      plane.Rotate(angle, plane.ZAxis);
      var polys = loops.Select(c => ToPlane(c.Sample.P, plane)).ToList();
      var box = new BoundingBox(polys.SelectMany(p => p));
      if (!box.IsValid) return res;
      double h = box.Max.Y - box.Min.Y;
      while (h / spacing > 5000) spacing *= 2;
      double z = polys.SelectMany(p => p).Average(p => p.Z);
      for (double y = Math.Floor(box.Min.Y / spacing) * spacing + spacing * 0.5; y < box.Max.Y; y += spacing)
      {
        var xs = new List<double>();
        foreach (var poly in polys)
          for (int i = 0; i + 1 < poly.Count; i++)
          {
            var a = poly[i]; var b = poly[i + 1];
            if ((a.Y > y) != (b.Y > y)) xs.Add(a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y));
          }
        xs.Sort();
        for (int i = 0; i + 1 < xs.Count; i += 2)
          res.Add(new Line(plane.PointAt(xs[i], y, z), plane.PointAt(xs[i + 1], y, z)));
      }
      return res;
    }

    internal static IEnumerable<int[]> EarClip(List<Point3d> uv)
    {
      var idx = Enumerable.Range(0, uv.Count).ToList();
      if (SignedArea(uv) < 0) idx.Reverse();
      var tris = new List<int[]>();
      int guard = 0;
      while (idx.Count > 3 && guard++ < 10000)
      {
        bool clipped = false;
        for (int i = 0; i < idx.Count; i++)
        {
          int a = idx[(i + idx.Count - 1) % idx.Count], b = idx[i], c = idx[(i + 1) % idx.Count];
          var pa = uv[a]; var pb = uv[b]; var pc = uv[c];
          double cross = (pb.X - pa.X) * (pc.Y - pa.Y) - (pb.Y - pa.Y) * (pc.X - pa.X);
          if (cross <= 1e-14) continue;
          bool inside = false;
          foreach (int k in idx)
          {
            if (k == a || k == b || k == c) continue;
            if (InTriangle(uv[k], pa, pb, pc)) { inside = true; break; }
          }
          if (inside) continue;
          tris.Add(new[] { a, b, c });
          idx.RemoveAt(i);
          clipped = true;
          break;
        }
        if (!clipped) break;
      }
      if (idx.Count == 3) tris.Add(new[] { idx[0], idx[1], idx[2] });
      return tris;
    }

    static bool InTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
    {
      double d1 = (p.X - b.X) * (a.Y - b.Y) - (a.X - b.X) * (p.Y - b.Y);
      double d2 = (p.X - c.X) * (b.Y - c.Y) - (b.X - c.X) * (p.Y - c.Y);
      double d3 = (p.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (p.Y - a.Y);
      bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
      return !(neg && pos);
    }
  }
}
