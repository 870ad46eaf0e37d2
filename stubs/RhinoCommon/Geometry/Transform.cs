// Stand-in of the CAD host's library (RhinoCommon): Transform (4x4 matrix), Matrix.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  public enum TransformSimilarityType
  {
    NotSimilarity = 0,
    OrientationPreserving = 1,
    OrientationReversing = -1
  }

  public enum TransformRigidType
  {
    NotRigid = 0,
    Rigid = 1,
    RigidReversing = -1
  }

  [Serializable]
  public struct Transform : IEquatable<Transform>, IComparable<Transform>
  {
    public double M00, M01, M02, M03;
    public double M10, M11, M12, M13;
    public double M20, M21, M22, M23;
    public double M30, M31, M32, M33;

    public Transform(double diagonalValue)
    {
      M00 = M11 = M22 = diagonalValue; M33 = 1.0;
      M01 = M02 = M03 = M10 = M12 = M13 = M20 = M21 = M23 = M30 = M31 = M32 = 0;
    }

    public Transform(Transform value) { this = value; }

    public static Transform Identity => new Transform(1.0);
    public static Transform ZeroTransformation { get { var t = new Transform(0.0); t.M33 = 0; return t; } }
    public static Transform Unset
    {
      get
      {
        var t = new Transform(0.0);
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) t[i, j] = RhinoMath.UnsetValue;
        return t;
      }
    }

    public double this[int row, int column]
    {
      get
      {
        switch (row * 4 + column)
        {
          case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
          case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
          case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
          case 12: return M30; case 13: return M31; case 14: return M32; case 15: return M33;
        }
        throw new IndexOutOfRangeException();
      }
      set
      {
        switch (row * 4 + column)
        {
          case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
          case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
          case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
          case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
          default: throw new IndexOutOfRangeException();
        }
      }
    }

    public bool IsValid
    {
      get
      {
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (!RhinoMath.IsValidDouble(this[i, j])) return false;
        return true;
      }
    }

    public bool IsIdentity => this == Identity;
    public bool IsZero { get { for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (this[i, j] != 0) return false; return true; } }

    public double Determinant
    {
      get
      {
        var m = ToArray();
        return Det4(m);
      }
    }

    double[,] ToArray()
    {
      var m = new double[4, 4];
      for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) m[i, j] = this[i, j];
      return m;
    }

    static double Det4(double[,] m)
    {
      var a = (double[,])m.Clone();
      double det = 1;
      for (int c = 0; c < 4; c++)
      {
        int p = c;
        for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
        if (a[p, c] == 0) return 0;
        if (p != c) { for (int k = 0; k < 4; k++) { var t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t; } det = -det; }
        det *= a[c, c];
        for (int r = c + 1; r < 4; r++)
        {
          double f = a[r, c] / a[c, c];
          for (int k = c; k < 4; k++) a[r, k] -= f * a[c, k];
        }
      }
      return det;
    }

    public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);
    public static Transform Translation(double dx, double dy, double dz)
    {
      var t = Identity; t.M03 = dx; t.M13 = dy; t.M23 = dz; return t;
    }

    public static Transform Scale(Point3d anchor, double scaleFactor) => Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), scaleFactor, scaleFactor, scaleFactor);
    public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
    {
      var s = Identity; s.M00 = xScaleFactor; s.M11 = yScaleFactor; s.M22 = zScaleFactor;
      var toWorld = ChangeBasis(plane, Plane.WorldXY);
      var toPlane = ChangeBasis(Plane.WorldXY, plane);
      return toWorld * s * toPlane;
    }

    public static Transform Rotation(double angleRadians, Point3d rotationCenter) => Rotation(angleRadians, Vector3d.ZAxis, rotationCenter);
    public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) =>
      Rotation(Math.Sin(angleRadians), Math.Cos(angleRadians), rotationAxis, rotationCenter);
    public static Transform Rotation(double sinAngle, double cosAngle, Vector3d rotationAxis, Point3d rotationCenter)
    {
      var a = rotationAxis;
      if (!a.Unitize()) return Identity;
      double s = sinAngle, c = cosAngle, one_c = 1.0 - c;
      double x = a.X, y = a.Y, z = a.Z;
      var r = Identity;
      r.M00 = c + x * x * one_c; r.M01 = x * y * one_c - z * s; r.M02 = x * z * one_c + y * s;
      r.M10 = y * x * one_c + z * s; r.M11 = c + y * y * one_c; r.M12 = y * z * one_c - x * s;
      r.M20 = z * x * one_c - y * s; r.M21 = z * y * one_c + x * s; r.M22 = c + z * z * one_c;
      var p = rotationCenter;
      r.M03 = p.X - (r.M00 * p.X + r.M01 * p.Y + r.M02 * p.Z);
      r.M13 = p.Y - (r.M10 * p.X + r.M11 * p.Y + r.M12 * p.Z);
      r.M23 = p.Z - (r.M20 * p.X + r.M21 * p.Y + r.M22 * p.Z);
      return r;
    }
    public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
    {
      var a = startDirection; var b = endDirection;
      if (!a.Unitize() || !b.Unitize()) return Identity;
      var axis = Vector3d.CrossProduct(a, b);
      double s = axis.Length, c = a * b;
      if (s < 1e-12)
      {
        if (c > 0) return Identity;
        var perp = new Vector3d(); perp.PerpendicularTo(a);
        return Rotation(0.0, -1.0, perp, rotationCenter);
      }
      return Rotation(s, c, axis, rotationCenter);
    }

    public static Transform Mirror(Point3d pointOnMirrorPlane, Vector3d normalToMirrorPlane)
    {
      var n = normalToMirrorPlane;
      if (!n.Unitize()) return Identity;
      var p = pointOnMirrorPlane;
      double d = n.X * p.X + n.Y * p.Y + n.Z * p.Z;
      var t = Identity;
      t.M00 = 1 - 2 * n.X * n.X; t.M01 = -2 * n.X * n.Y; t.M02 = -2 * n.X * n.Z; t.M03 = 2 * d * n.X;
      t.M10 = -2 * n.Y * n.X; t.M11 = 1 - 2 * n.Y * n.Y; t.M12 = -2 * n.Y * n.Z; t.M13 = 2 * d * n.Y;
      t.M20 = -2 * n.Z * n.X; t.M21 = -2 * n.Z * n.Y; t.M22 = 1 - 2 * n.Z * n.Z; t.M23 = 2 * d * n.Z;
      return t;
    }
    public static Transform Mirror(Plane mirrorPlane) => Mirror(mirrorPlane.Origin, mirrorPlane.ZAxis);

    /// <summary>Maps coordinates relative to plane0 into coordinates relative to plane1.</summary>
    public static Transform ChangeBasis(Plane plane0, Plane plane1)
    {
      // world point of plane0-coordinates (a,b,c): O0 + a X0 + b Y0 + c Z0; then express in plane1.
      var f0 = Identity;
      f0.M00 = plane0.XAxis.X; f0.M01 = plane0.YAxis.X; f0.M02 = plane0.ZAxis.X; f0.M03 = plane0.Origin.X;
      f0.M10 = plane0.XAxis.Y; f0.M11 = plane0.YAxis.Y; f0.M12 = plane0.ZAxis.Y; f0.M13 = plane0.Origin.Y;
      f0.M20 = plane0.XAxis.Z; f0.M21 = plane0.YAxis.Z; f0.M22 = plane0.ZAxis.Z; f0.M23 = plane0.Origin.Z;
      var f1 = Identity;
      f1.M00 = plane1.XAxis.X; f1.M01 = plane1.YAxis.X; f1.M02 = plane1.ZAxis.X; f1.M03 = plane1.Origin.X;
      f1.M10 = plane1.XAxis.Y; f1.M11 = plane1.YAxis.Y; f1.M12 = plane1.ZAxis.Y; f1.M13 = plane1.Origin.Y;
      f1.M20 = plane1.XAxis.Z; f1.M21 = plane1.YAxis.Z; f1.M22 = plane1.ZAxis.Z; f1.M23 = plane1.Origin.Z;
      if (!f1.TryGetInverse(out var inv1)) return Identity;
      return inv1 * f0;
    }

    /// <summary>Maps plane0 onto plane1 (object moved from one plane to the other).</summary>
    public static Transform PlaneToPlane(Plane plane0, Plane plane1) => ChangeBasis(plane1, Plane.WorldXY) * ChangeBasis(Plane.WorldXY, plane0);

    public static Transform PlanarProjection(Plane plane)
    {
      var n = plane.ZAxis; n.Unitize();
      var o = plane.Origin;
      var t = Identity;
      double d = n.X * o.X + n.Y * o.Y + n.Z * o.Z;
      t.M00 = 1 - n.X * n.X; t.M01 = -n.X * n.Y; t.M02 = -n.X * n.Z; t.M03 = d * n.X;
      t.M10 = -n.Y * n.X; t.M11 = 1 - n.Y * n.Y; t.M12 = -n.Y * n.Z; t.M13 = d * n.Y;
      t.M20 = -n.Z * n.X; t.M21 = -n.Z * n.Y; t.M22 = 1 - n.Z * n.Z; t.M23 = d * n.Z;
      return t;
    }

    public bool TryGetInverse(out Transform inverseTransform)
    {
      var a = ToArray();
      var inv = new double[4, 4];
      for (int i = 0; i < 4; i++) inv[i, i] = 1;
      // a singular matrix gives false and, as the host does, a pseudo-inverse (the rows of the lost
      // axes are zero)
      var lost = new bool[4];
      for (int c = 0; c < 4; c++)
      {
        int p = c;
        for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
        if (Math.Abs(a[p, c]) < 1e-300) { lost[c] = true; continue; }
        if (p != c)
          for (int k = 0; k < 4; k++)
          {
            var t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t;
            t = inv[c, k]; inv[c, k] = inv[p, k]; inv[p, k] = t;
          }
        double piv = a[c, c];
        for (int k = 0; k < 4; k++) { a[c, k] /= piv; inv[c, k] /= piv; }
        for (int r = 0; r < 4; r++)
        {
          if (r == c) continue;
          double f = a[r, c];
          if (f == 0) continue;
          for (int k = 0; k < 4; k++) { a[r, k] -= f * a[c, k]; inv[r, k] -= f * inv[c, k]; }
        }
      }
      var res = new Transform(0.0);
      for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) res[i, j] = lost[i] ? 0 : inv[i, j];
      inverseTransform = res;
      return !lost.Contains(true);
    }

    /// <summary>Splits a similarity into translation, uniform scale and rotation (xform = T * R * S).</summary>
    public TransformSimilarityType DecomposeSimilarity(out Vector3d translation, out double dilation, out Transform rotation, double tolerance)
    {
      translation = new Vector3d(M03, M13, M23);
      var c0 = new Vector3d(M00, M10, M20); var c1 = new Vector3d(M01, M11, M21); var c2 = new Vector3d(M02, M12, M22);
      double det = c0 * Vector3d.CrossProduct(c1, c2);
      double s = Math.Pow(Math.Abs(det), 1.0 / 3.0);
      rotation = Identity;
      dilation = 0;
      if (s <= 0 || M30 != 0 || M31 != 0 || M32 != 0 || Math.Abs(M33 - 1.0) > tolerance) return TransformSimilarityType.NotSimilarity;
      if (Math.Abs(c0.Length - s) > tolerance || Math.Abs(c1.Length - s) > tolerance || Math.Abs(c2.Length - s) > tolerance) return TransformSimilarityType.NotSimilarity;
      if (Math.Abs(c0 * c1) > tolerance * s || Math.Abs(c1 * c2) > tolerance * s || Math.Abs(c0 * c2) > tolerance * s) return TransformSimilarityType.NotSimilarity;
      dilation = det < 0 ? -s : s;
      for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) rotation[i, j] = this[i, j] / dilation;
      return det < 0 ? TransformSimilarityType.OrientationReversing : TransformSimilarityType.OrientationPreserving;
    }

    public TransformSimilarityType IsSimilarity(double tolerance) => DecomposeSimilarity(out _, out _, out _, tolerance);

    public Point3d[] TransformList(IEnumerable<Point3d> points)
    {
      var list = new List<Point3d>();
      if (points == null) return list.ToArray();
      foreach (var p in points) { var q = p; q.Transform(this); list.Add(q); }
      return list.ToArray();
    }

    public Transform Transpose()
    {
      var t = new Transform(0.0);
      for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) t[i, j] = this[j, i];
      return t;
    }

    public static Transform Multiply(Transform a, Transform b) => a * b;

    public static Transform operator *(Transform a, Transform b)
    {
      var r = new Transform(0.0);
      for (int i = 0; i < 4; i++)
        for (int j = 0; j < 4; j++)
        {
          double s = 0;
          for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
          r[i, j] = s;
        }
      return r;
    }
    public static Point3d operator *(Transform m, Point3d p) { p.Transform(m); return p; }
    public static Vector3d operator *(Transform m, Vector3d v) { v.Transform(m); return v; }

    public static bool operator ==(Transform a, Transform b)
    {
      for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (a[i, j] != b[i, j]) return false;
      return true;
    }
    public static bool operator !=(Transform a, Transform b) => !(a == b);
    public bool Equals(Transform other) => this == other;
    public override bool Equals(object obj) => obj is Transform t && this == t;
    public override int GetHashCode() { int h = 0; for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) h = h * 31 + this[i, j].GetHashCode(); return h; }
    public int CompareTo(Transform other)
    {
      for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { int c = this[i, j].CompareTo(other[i, j]); if (c != 0) return c; }
      return 0;
    }
    public bool EpsilonEquals(Transform other, double epsilon)
    {
      for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (!RhinoMath.EpsilonEquals(this[i, j], other[i, j], epsilon)) return false;
      return true;
    }
    public override string ToString()
    {
      var rows = new string[4];
      var me = this;
      for (int i = 0; i < 4; i++) { int r = i; rows[i] = string.Join(",", Enumerable.Range(0, 4).Select(j => me[r, j].ToString(System.Globalization.CultureInfo.InvariantCulture))); }
      return "R0=(" + rows[0] + "), R1=(" + rows[1] + "), R2=(" + rows[2] + "), R3=(" + rows[3] + ")";
    }
  }

  /// <summary>A dense matrix of doubles.</summary>
  public class Matrix
  {
    readonly double[,] m_values;
    public Matrix(int rowCount, int columnCount) { m_values = new double[rowCount, columnCount]; }
    public Matrix(Transform xform)
    {
      m_values = new double[4, 4];
      for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) m_values[i, j] = xform[i, j];
    }
    public int RowCount => m_values.GetLength(0);
    public int ColumnCount => m_values.GetLength(1);
    public bool IsSquare => RowCount == ColumnCount;
    public double this[int row, int column] { get => m_values[row, column]; set => m_values[row, column] = value; }
    public void Zero() { Array.Clear(m_values, 0, m_values.Length); }
    public void SetDiagonal(double d) { Zero(); for (int i = 0; i < Math.Min(RowCount, ColumnCount); i++) m_values[i, i] = d; }
    public Matrix Duplicate()
    {
      var r = new Matrix(RowCount, ColumnCount);
      Array.Copy(m_values, r.m_values, m_values.Length);
      return r;
    }
    public static Matrix operator *(Matrix a, Matrix b)
    {
      var r = new Matrix(a.RowCount, b.ColumnCount);
      for (int i = 0; i < a.RowCount; i++)
        for (int j = 0; j < b.ColumnCount; j++)
        {
          double s = 0;
          for (int k = 0; k < a.ColumnCount; k++) s += a[i, k] * b[k, j];
          r[i, j] = s;
        }
      return r;
    }
  }
}
