// Stand-in of the CAD host's library (RhinoCommon): Rhino.Collections (RhinoList, Point3dList, CurveList) and Rhino.Geometry.Collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.Collections
{
  /// <summary>A growable list (the host's list class).</summary>
  [Serializable]
  public class RhinoList<T> : IList<T>, IList, ICloneable
  {
    internal readonly List<T> m_items;
    public RhinoList() { m_items = new List<T>(); }
    public RhinoList(int initialCapacity) { m_items = new List<T>(Math.Max(0, initialCapacity)); }
    public RhinoList(int amount, T defaultValue) { m_items = Enumerable.Repeat(defaultValue, Math.Max(0, amount)).ToList(); }
    public RhinoList(IEnumerable<T> collection) { m_items = collection != null ? new List<T>(collection) : new List<T>(); }
    public RhinoList(RhinoList<T> list) : this((IEnumerable<T>)list) { }

    public int Count => m_items.Count;
    public int Capacity { get => m_items.Capacity; set => m_items.Capacity = Math.Max(value, m_items.Count); }
    public virtual T this[int index] { get => m_items[index]; set => m_items[index] = value; }
    public T First => m_items.Count > 0 ? m_items[0] : default(T);
    public T Last => m_items.Count > 0 ? m_items[m_items.Count - 1] : default(T);

    public void Add(T item) => m_items.Add(item);
    public void AddRange(IEnumerable<T> collection) { if (collection != null) m_items.AddRange(collection.ToList()); }
    public void AddRange(IEnumerable collection) { if (collection != null) foreach (var o in collection) if (o is T t) m_items.Add(t); }
    public void Insert(int index, T item) => m_items.Insert(index, item);
    public void InsertRange(int index, IEnumerable<T> collection) => m_items.InsertRange(index, collection);
    public void RemoveAt(int index) => m_items.RemoveAt(index);
    public void RemoveRange(int index, int count) => m_items.RemoveRange(index, count);
    public bool Remove(T item) => m_items.Remove(item);
    public int RemoveAll(Predicate<T> match) => m_items.RemoveAll(match);
    public void Clear() => m_items.Clear();
    public bool Contains(T item) => m_items.Contains(item);
    public int IndexOf(T item) => m_items.IndexOf(item);
    public int FindIndex(Predicate<T> match) => m_items.FindIndex(match);
    public T Find(Predicate<T> match) => m_items.Find(match);
    public void Reverse() => m_items.Reverse();
    public void Sort() => m_items.Sort();
    public void Sort(Comparison<T> comparison) => m_items.Sort(comparison);
    public void Sort(IComparer<T> comparer) => m_items.Sort(comparer);
    public void Sort(double[] keys)
    {
      // A null keys array or one whose length differs from Count makes this stub return quietly
      // and leave the list unsorted, unlike RhinoCommon, which throws an exception for either
      // case.
      if (keys == null || keys.Length != m_items.Count) return;
      var arr = m_items.ToArray(); var k = (double[])keys.Clone();
      Array.Sort(k, arr);
      m_items.Clear(); m_items.AddRange(arr);
    }
    public T[] ToArray() => m_items.ToArray();
    public RhinoList<T> Duplicate() => new RhinoList<T>(m_items);
    public object Clone() => Duplicate();
    public void CopyTo(T[] array, int arrayIndex) => m_items.CopyTo(array, arrayIndex);
    public IEnumerator<T> GetEnumerator() => m_items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => m_items.GetEnumerator();
    public bool IsReadOnly => false;

    object IList.this[int index] { get => m_items[index]; set => m_items[index] = (T)value; }
    int IList.Add(object value) { m_items.Add((T)value); return m_items.Count - 1; }
    bool IList.Contains(object value) => value is T t && m_items.Contains(t);
    int IList.IndexOf(object value) => value is T t ? m_items.IndexOf(t) : -1;
    void IList.Insert(int index, object value) => m_items.Insert(index, (T)value);
    void IList.Remove(object value) { if (value is T t) m_items.Remove(t); }
    bool IList.IsFixedSize => false;
    void ICollection.CopyTo(Array array, int index) => ((ICollection)m_items).CopyTo(array, index);
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => this;
  }

  [Serializable]
  public class Point3dList : RhinoList<Point3d>
  {
    public Point3dList() { }
    public Point3dList(int initialCapacity) : base(initialCapacity) { }
    public Point3dList(IEnumerable<Point3d> collection) : base(collection) { }
    public Point3dList(params Point3d[] initialPoints) : base(initialPoints) { }

    public void Add(double x, double y, double z) => Add(new Point3d(x, y, z));
    public BoundingBox BoundingBox => new BoundingBox(this);
    public int ClosestIndex(Point3d testPoint)
    {
      int best = -1; double bd = double.MaxValue;
      for (int i = 0; i < Count; i++) { double d = this[i].DistanceToSquared(testPoint); if (d < bd) { bd = d; best = i; } }
      return best;
    }
    public static int ClosestIndexInList(IList<Point3d> list, Point3d testPoint) => new Point3dList(list).ClosestIndex(testPoint);
    public static Point3d ClosestPointInList(IList<Point3d> list, Point3d testPoint) { int i = ClosestIndexInList(list, testPoint); return i >= 0 ? list[i] : Point3d.Unset; }
    public void Transform(Transform xform) { for (int i = 0; i < Count; i++) { var p = this[i]; p.Transform(xform); this[i] = p; } }
    public void SetAllX(double x) { for (int i = 0; i < Count; i++) { var p = this[i]; p.X = x; this[i] = p; } }
    public void SetAllY(double y) { for (int i = 0; i < Count; i++) { var p = this[i]; p.Y = y; this[i] = p; } }
    public void SetAllZ(double z) { for (int i = 0; i < Count; i++) { var p = this[i]; p.Z = z; this[i] = p; } }
    public new Point3dList Duplicate() => new Point3dList(this);
  }

  [Serializable]
  public class CurveList : RhinoList<Curve>
  {
    public CurveList() { }
    public CurveList(int initialCapacity) : base(initialCapacity) { }
    public CurveList(IEnumerable<Curve> collection) : base(collection) { }
    public void Add(Line line) => Add(new LineCurve(line));
    public void Add(Circle circle) => Add(new ArcCurve(circle));
    public void Add(Arc arc) => Add(new ArcCurve(arc));
    public void Add(Polyline polyline) => Add(new PolylineCurve(polyline));
    public bool Transform(Transform xform) { bool ok = true; foreach (var c in this) if (c != null) ok &= c.Transform(xform); return ok; }
  }
}

namespace Rhino.Geometry.Collections
{
  /// <summary>The control points of a NURBS curve.</summary>
  public class NurbsCurvePointList : IEnumerable<ControlPoint>
  {
    readonly NurbsCurve m_curve;
    internal NurbsCurvePointList(NurbsCurve curve) { m_curve = curve; }
    public int Count => m_curve.m_cv.Count;
    public ControlPoint this[int index]
    {
      get => new ControlPoint(m_curve.m_cv[index], m_curve.m_w[index]);
      set { m_curve.m_cv[index] = value.Location; m_curve.m_w[index] = value.Weight; m_curve.Changed(); }
    }
    public bool SetPoint(int index, Point3d point) { m_curve.m_cv[index] = point; m_curve.Changed(); return true; }
    public bool SetPoint(int index, Point3d point, double weight) { m_curve.m_cv[index] = point; m_curve.m_w[index] = weight; m_curve.Changed(); return true; }
    public bool SetPoint(int index, double x, double y, double z) => SetPoint(index, new Point3d(x, y, z));
    public bool SetPoint(int index, double x, double y, double z, double weight) => SetPoint(index, new Point3d(x, y, z), weight);
    public bool GetPoint(int index, out Point3d point) { point = m_curve.m_cv[index]; return true; }
    public bool SetWeight(int index, double weight) { m_curve.m_w[index] = weight; m_curve.Changed(); return true; }
    public double GetWeight(int index) => m_curve.m_w[index];
    public Polyline ControlPolygon() => new Polyline(m_curve.m_cv);
    /// <summary>
    /// This stub reports success without changing the curve or its weights, unlike RhinoCommon,
    /// where the call turns the curve into a rational one.
    /// </summary>
    public bool MakeRational() => true;
    public bool MakeNonRational() { if (m_curve.IsRational) return false; return true; }
    public IEnumerator<ControlPoint> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  /// <summary>The knots of a NURBS curve (order + point count - 2 values).</summary>
  public class NurbsCurveKnotList : IEnumerable<double>
  {
    readonly NurbsCurve m_curve;
    internal NurbsCurveKnotList(NurbsCurve curve) { m_curve = curve; }
    public int Count => m_curve.m_knots.Count;
    public double this[int index] { get => m_curve.m_knots[index]; set { m_curve.m_knots[index] = value; m_curve.Changed(); } }
    public bool IsClamped(CurveEnd end)
    {
      int p = m_curve.Degree, c = Count;
      bool s = true, e = true;
      for (int i = 1; i < p; i++) { if (this[i] != this[0]) s = false; if (this[c - 1 - i] != this[c - 1]) e = false; }
      return end == CurveEnd.Start ? s : end == CurveEnd.End ? e : (s && e);
    }
    public int KnotMultiplicity(int index) { double k = this[index]; return m_curve.m_knots.Count(x => x == k); }
    public bool InsertKnot(double value) => InsertKnot(value, 1);
    public bool InsertKnot(double value, int multiplicity)
    {
      if (!m_curve.Domain.IncludesParameter(value)) return false;
      int have = m_curve.m_knots.Count(x => x == value);
      m_curve.InsertKnotTo(value, Math.Min(m_curve.Degree, have + multiplicity));
      return true;
    }
    public bool CreateUniformKnots(double knotSpacing)
    {
      int p = m_curve.Degree, n = m_curve.m_cv.Count;
      for (int i = 0; i < Count; i++) m_curve.m_knots[i] = knotSpacing * Math.Max(0, Math.Min(i - p + 1, n - p));
      m_curve.Changed(); return true;
    }
    public bool CreatePeriodicKnots(double knotSpacing)
    {
      int p = m_curve.Degree;
      for (int i = 0; i < Count; i++) m_curve.m_knots[i] = knotSpacing * (i - (p - 1));
      m_curve.Changed(); return true;
    }
    /// <summary>Removes the knots index0 .. index1-1; the control points are refitted through the old curve.</summary>
    public bool RemoveKnots(int index0, int index1)
    {
      if (index0 < 0 || index1 > Count || index1 <= index0) return index1 == index0;
      return GeometryKernel.RemoveKnots(m_curve, index0, index1);
    }
    /// <summary>
    /// This stub removes no knots and always returns 0, unlike RhinoCommon, which removes the knots
    /// whose multiplicity lies in the given range where the curve stays within tolerance and
    /// returns how many it removed.
    /// </summary>
    public int RemoveMultipleKnots(int minimumMultiplicity, int maximumMultiplicity, double tolerance) => 0;
    public bool EnsurePrivateCopy() => true;
    public IEnumerator<double> GetEnumerator() => m_curve.m_knots.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  /// <summary>The texture coordinates of a mesh.</summary>
  public class MeshTextureCoordinateList : IEnumerable<Point2f>
  {
    readonly Mesh m_mesh;
    internal MeshTextureCoordinateList(Mesh mesh) { m_mesh = mesh; }
    public int Count => m_mesh.m_tc.Count;
    public Point2f this[int index] { get => m_mesh.m_tc[index]; set => m_mesh.m_tc[index] = value; }
    public int Add(double s, double t) { m_mesh.m_tc.Add(new Point2f(s, t)); return m_mesh.m_tc.Count - 1; }
    public void Clear() => m_mesh.m_tc.Clear();
    /// <summary>Computes the coordinates from a texture mapping (a planar mapping: the plane coordinates over its size).</summary>
    public bool SetTextureCoordinates(Rhino.Render.TextureMapping mapping)
    {
      if (mapping == null) return false;
      m_mesh.m_tc.Clear();
      foreach (var v in m_mesh.Vertices)
      {
        var uv = Mesh.MapPoint(mapping, v);
        m_mesh.m_tc.Add(new Point2f(uv.X, uv.Y));
      }
      return true;
    }
    public bool SetTextureCoordinates(IEnumerable<Point2f> textureCoordinates)
    {
      m_mesh.m_tc.Clear(); if (textureCoordinates != null) m_mesh.m_tc.AddRange(textureCoordinates); return true;
    }
    public IEnumerator<Point2f> GetEnumerator() => m_mesh.m_tc.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
