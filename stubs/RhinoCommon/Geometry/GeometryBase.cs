// Stand-in of the CAD host's library (RhinoCommon): GeometryBase and the geometry enums.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
  public enum CurveEvaluationSide { Default = 0, Below = 1, Above = 2 }
  public enum CurveExtensionStyle { Line = 0, Arc = 1, Smooth = 2 }
  public enum CurveKnotStyle { Uniform = 0, Chord = 1, ChordSquareRoot = 2, UniformPeriodic = 3, ChordPeriodic = 4, ChordSquareRootPeriodic = 5 }
  public enum CurveOffsetCornerStyle { None = 0, Sharp = 1, Round = 2, Smooth = 3, Chamfer = 4 }
  public enum CurveOffsetEndStyle { None = 0, Flat = 1, Round = 2 }
  public enum CurveOrientation { Undefined = 0, Clockwise = -1, CounterClockwise = 1 }
  public enum BlendContinuity { Position = 0, Tangency = 1, Curvature = 2 }
  public enum PointContainment { Unset = 0, Inside = 1, Outside = 2, Coincident = 3 }
  public enum RegionContainment { Disjoint = 0, MutualIntersection = 1, AInsideB = 2, BInsideA = 3 }
  public enum Continuity
  {
    None = 0, C0_continuous = 1, C1_continuous = 2, C2_continuous = 3, G1_continuous = 4, G2_continuous = 5,
    C0_locus_continuous = 6, C1_locus_continuous = 7, C2_locus_continuous = 8, G1_locus_continuous = 9, G2_locus_continuous = 10,
    Cinfinity_continuous = 11, Gsmooth_continuous = 12
  }

  /// <summary>Base of every geometry object.</summary>
  [Serializable]
  public abstract class GeometryBase : Rhino.Runtime.CommonObject
  {
    protected GeometryBase() { }

    public virtual bool IsDocumentControlled => false;
    public virtual bool IsDeformable => true;
    /// <summary>
    /// No conversion happens here; the result is just IsDeformable, whereas RhinoCommon's
    /// MakeDeformable converts the object to a deformable form where it can.
    /// </summary>
    public bool MakeDeformable() => IsDeformable;
    /// <summary>
    /// False here for all geometry, while in RhinoCommon surfaces, extrusions and breps report
    /// true.
    /// </summary>
    public bool HasBrepForm => false;

    /// <summary>Bounding box in world coordinates.</summary>
    public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(BoxPoints());
    public BoundingBox GetBoundingBox(Transform xform) => new BoundingBox(BoxPoints(), xform);
    /// <summary>Bounding box in the coordinates of the plane.</summary>
    public BoundingBox GetBoundingBox(Plane plane)
    {
      var toPlane = Geometry.Transform.ChangeBasis(Plane.WorldXY, plane);
      return new BoundingBox(BoxPoints(), toPlane);
    }
    public BoundingBox GetBoundingBox(Plane plane, out Box worldBox)
    {
      var bb = GetBoundingBox(plane);
      worldBox = new Box(plane, bb);
      return bb;
    }

    /// <summary>Points whose box is the geometry's box.</summary>
    internal abstract IEnumerable<Point3d> BoxPoints();

    public abstract bool Transform(Transform xform);
    /// <summary>The document object holding this geometry. A change in place goes to this geometry alone, as
    /// with the host's const geometry: the object keeps a copy of the shape before it.</summary>
    [NonSerialized] internal Rhino.DocObjects.RhinoObject DocOwner;
    internal void BeforeChange()
    {
      var owner = DocOwner;
      DocOwner = null;
      if (owner != null && owner.Geometry == this) owner.KeepBeforeEdit(this);
    }
    public bool Translate(Vector3d translationVector) => Transform(Geometry.Transform.Translation(translationVector));
    public bool Translate(double x, double y, double z) => Transform(Geometry.Transform.Translation(x, y, z));
    public bool Scale(double scaleFactor) => Transform(Geometry.Transform.Scale(Point3d.Origin, scaleFactor));
    public bool Rotate(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) =>
      Transform(Geometry.Transform.Rotation(angleRadians, rotationAxis, rotationCenter));

    public abstract GeometryBase Duplicate();
    /// <summary>
    /// A full copy here; RhinoCommon's shallow duplicate shares the source's data until one of them
    /// changes.
    /// </summary>
    public virtual GeometryBase DuplicateShallow() => Duplicate();

    /// <summary>Compares the kind and the shape of two geometries.</summary>
    public static bool GeometryEquals(GeometryBase first, GeometryBase second)
    {
      if (ReferenceEquals(first, second)) return true;
      if (first == null || second == null) return false;
      if (first.GetType() != second.GetType()) return false;
      return first.ShapeEquals(second);
    }

    internal virtual bool ShapeEquals(GeometryBase other)
    {
      var a = BoxPoints().ToList(); var b = other.BoxPoints().ToList();
      if (a.Count != b.Count) return false;
      for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
      return true;
    }

    public string GetUserString(string key) => m_userStrings.TryGetValue(key ?? "", out var v) ? v : null;
    public bool SetUserString(string key, string value)
    {
      if (key == null) return false;
      if (value == null) m_userStrings.Remove(key); else m_userStrings[key] = value;
      return true;
    }
    public int UserStringCount => m_userStrings.Count;
    readonly Dictionary<string, string> m_userStrings = new Dictionary<string, string>();

    internal void CopyUserStrings(GeometryBase from)
    {
      foreach (var kv in from.m_userStrings) m_userStrings[kv.Key] = kv.Value;
    }
  }

  /// <summary>An oriented box: a plane and intervals along its axes.</summary>
  [Serializable]
  public struct Box
  {
    public Box(Plane basePlane, BoundingBox box) { Plane = basePlane; X = new Interval(box.Min.X, box.Max.X); Y = new Interval(box.Min.Y, box.Max.Y); Z = new Interval(box.Min.Z, box.Max.Z); }
    public Box(BoundingBox box) : this(Plane.WorldXY, box) { }
    public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { Plane = basePlane; X = xSize; Y = ySize; Z = zSize; }
    public Plane Plane { get; set; }
    public Interval X { get; set; }
    public Interval Y { get; set; }
    public Interval Z { get; set; }
    public Point3d Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);
    public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid;
    public Point3d[] GetCorners()
    {
      var p = Plane;
      return new[]
      {
        p.PointAt(X.T0, Y.T0, Z.T0), p.PointAt(X.T1, Y.T0, Z.T0), p.PointAt(X.T1, Y.T1, Z.T0), p.PointAt(X.T0, Y.T1, Z.T0),
        p.PointAt(X.T0, Y.T0, Z.T1), p.PointAt(X.T1, Y.T0, Z.T1), p.PointAt(X.T1, Y.T1, Z.T1), p.PointAt(X.T0, Y.T1, Z.T1),
      };
    }
    public BoundingBox BoundingBox => new BoundingBox(GetCorners());
  }
}
