/*
 * Records an object's saved state in memory and replays it, reusing the same Write and Read code
 * that persists nodes and grade centers to a file. Create runs a PatternNode's or GradeCenter's
 * Write against the snapshot, which puts each value into a queue for its type. Restore later calls
 * Read on that same object so it pulls the values back out in order. The nested OutSerialization
 * and InSerialization adapters forward the same calls to a Rhino binary archive instead, so one
 * Write and Read implementation serves both in-memory snapshots and file storage.
 */
using Rhino;
using IxdeTo.Grade;
using Rhino.FileIO;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace IxdeTo
{

  /// <summary>
  /// Used for recording the values in any saveable class or type.
  /// </summary>
  public class Snapshot : IxdeTo.IOutputArchive, IInputArchive
  {
    /// <summary>
    /// Wraps a Rhino archive writer so the interface's Write calls go straight to the archive
    /// instead of to in-memory queues.
    /// </summary>
    public static IOutputArchive CreateSerialization(BinaryArchiveWriter archive)
    {
      return new OutSerialization(archive);
    }
    /// <summary>
    /// Reader counterpart of the method above, for loading what an OutSerialization wrote.
    /// </summary>
    public static IInputArchive CreateSerialization(BinaryArchiveReader archive)
    {
      return new InSerialization(archive);
    }

    /// <summary>
    /// Captures the node's current state by running its own Write with the current persistency
    /// version; the node is kept so Restore writes back into that same instance.
    /// </summary>
    public static Snapshot Create(PatternNode node)
    {
      Snapshot snap = new Snapshot();
      snap.m_node = node;
      node.Write(snap, Persistency.CurrentVersion);
      return snap;
    }
    /// <summary>
    /// Same as the node overload, but a grade center's Write also needs the document's
    /// GradeProcessor and takes the version as an int.
    /// </summary>
    public static Snapshot Create(RhinoDoc doc, GradeCenter center)
    {
      Snapshot snap = new Snapshot();
      snap.m_gradeCenter = center;
      GradeProcessor processor = GradeProcessor.FromDoc(doc);
      center.Write(snap, (int)Persistency.CurrentVersion, processor);
      return snap;
    }

    /// <summary>
    /// Replays the recorded values into the captured object; a node takes precedence, and with
    /// neither set nothing happens. Restore drains the queues, so on a second call any Read that
    /// dequeues finds its queue empty and throws InvalidOperationException.
    /// </summary>
    public void Restore()
    {
      if (m_node != null)
      {
        m_node.Read(this, Persistency.CurrentVersion);
        return;
      }
      if (m_gradeCenter != null)
      {
        m_gradeCenter.Read(this, (int)Persistency.CurrentVersion);
        return;
      }
    }

    /// <summary>
    /// Restores, then captures the restored state into a new snapshot because this one is emptied
    /// by Restore, so the result can be restored again. Throws when neither a node nor a grade
    /// center is held, e.g. a snapshot built with new Snapshot() rather than Create.
    /// </summary>
    public Snapshot RestoreAndRecreate(RhinoDoc doc)
    {
      Restore();
      if (m_node != null)
      {
        return Create(m_node);
      }
      if (m_gradeCenter != null)
      {
        return Create(doc, m_gradeCenter);
      }
      throw (new Exception("Try to restore an invalid snapshot"));
    }

    public PatternNode Node { get => m_node; }
    public GradeCenter GradeCenter { get => m_gradeCenter; }

    /// <summary>
    /// Object whose Write filled the queues and whose Read will empty them; Create sets only one of
    /// these two fields.
    /// </summary>
    private PatternNode m_node;
    private GradeCenter m_gradeCenter;

    #region write/read efficiency
    /// <summary>
    /// One FIFO queue per value type, so values must be read back in write order only within each
    /// type; order across types does not matter. Example: WriteInt(3), WriteDouble(1.5),
    /// WriteInt(7), then ReadDouble gives 1.5 and two ReadInt calls give 3 then 7. Reading a type
    /// more times than it was written throws on the empty queue.
    /// </summary>
    private Queue<Guid> m_guids = new Queue<Guid>();
    private Queue<Guid[]> m_guidArrays = new Queue<Guid[]>();
    private Queue<double> m_doubles = new Queue<double>();
    private Queue<double[]> m_doubleArrays = new Queue<double[]>();
    private Queue<bool> m_bools = new Queue<bool>();
    private Queue<bool[]> m_boolArrays = new Queue<bool[]>();
    private Queue<string> m_strings = new Queue<string>();
    private Queue<string[]> m_stringArrays = new Queue<string[]>();
    private Queue<int> m_ints = new Queue<int>();
    private Queue<int[]> m_intArrays = new Queue<int[]>();
    private Queue<Point3d> m_points = new Queue<Point3d>();
    private Queue<Point2d> m_points2d = new Queue<Point2d>();
    private Queue<Vector3d> m_vectors3d = new Queue<Vector3d>();
    private Queue<Vector2d> m_vectors2d = new Queue<Vector2d>();
    private Queue<Color> m_colors = new Queue<Color>();
    private Queue<Curve> m_curves = new Queue<Curve>();
    private Queue<GeometryBase> m_geometries = new Queue<GeometryBase>();
    private Queue<uint> m_uints = new Queue<uint>();
    #endregion

    #region Write methods
    public void WriteGuid(Guid guid)
    {
      m_guids.Enqueue(guid);
    }
    /// <summary>
    /// Array writes copy the sequence with ToArray, so the enumerable is evaluated once here and
    /// later changes to a source list do not reach the snapshot.
    /// </summary>
    public void WriteGuidArray(IEnumerable<Guid> guids)
    {
      m_guidArrays.Enqueue(guids.ToArray());
    }
    public void WriteBool(bool val)
    {
      m_bools.Enqueue(val);
    }
    public void WriteBoolArray(IEnumerable<bool> bools)
    {
      m_boolArrays.Enqueue(bools.ToArray());
    }
    public void WriteDouble(double val)
    {
      m_doubles.Enqueue(val);
    }
    public void WriteDoubleArray(IEnumerable<double> doubles)
    {
      m_doubleArrays.Enqueue(doubles.ToArray());
    }
    public void WriteString(string val)
    {
      m_strings.Enqueue(val);
    }
    public void WriteStringArray(IEnumerable<string> strings)
    {
      m_stringArrays.Enqueue(strings.ToArray());
    }
    public void WriteInt(int val)
    {
      m_ints.Enqueue(val);
    }
    public void WriteIntArray(IEnumerable<int> integers)
    {
      m_intArrays.Enqueue(integers.ToArray());
    }
    public void WritePoint3d(Point3d point)
    {
      m_points.Enqueue(point);
    }
    public void WritePoint2d(Point2d point)
    {
      m_points2d.Enqueue(point);
    }
    public void WriteVector3d(Vector3d vector)
    {
      m_vectors3d.Enqueue(vector);
    }
    public void WriteVector2d(Vector2d vector)
    {
      m_vectors2d.Enqueue(vector);
    }
    public void WriteColor(Color color)
    {
      m_colors.Enqueue(color);
    }
    public void WriteGeometry(Curve curve)
    {
      // Curves are copied when written, so later changes to the source curve do not alter the snapshot.
      m_curves.Enqueue(curve?.DuplicateCurve());
    }
    /// <summary>
    /// Enqueues the same GeometryBase instance that was passed in, without duplicating it as
    /// WriteGeometry does for curves.
    /// </summary>
    public void WriteGeometryBase(GeometryBase geo)
    {
      m_geometries.Enqueue(geo);
    }
    #endregion
    #region Read Methods
    /// <summary>
    /// Each read returns the oldest not-yet-read value of its own type.
    /// </summary>
    public Guid ReadGuid()
    {
      return m_guids.Dequeue();
    }
    public Guid[] ReadGuidArray()
    {
      return m_guidArrays.Dequeue();
    }
    public bool ReadBool()
    {
      return m_bools.Dequeue();
    }
    public bool[] ReadBoolArray()
    {
      return m_boolArrays.Dequeue();
    }
    public double ReadDouble()
    {
      return m_doubles.Dequeue();
    }
    public double[] ReadDoubleArray()
    {
      return m_doubleArrays.Dequeue();
    }
    public string ReadString()
    {
      return m_strings.Dequeue();
    }
    public string[] ReadStringArray()
    {
      return m_stringArrays.Dequeue();
    }
    public int ReadInt()
    {
      return m_ints.Dequeue();
    }
    public int[] ReadIntArray()
    {
      return m_intArrays.Dequeue();
    }
    public Point3d ReadPoint3d()
    {
      return m_points.Dequeue();
    }
    public Point2d ReadPoint2d()
    {
      return m_points2d.Dequeue();
    }
    public Vector3d ReadVector3d()
    {
      return m_vectors3d.Dequeue();
    }
    public Vector2d ReadVector2d()
    {
      return m_vectors2d.Dequeue();
    }
    public Color ReadColor()
    {
      return m_colors.Dequeue();
    }
    /// <summary>
    /// Returns the duplicate made by WriteGeometry, or null when null was written.
    /// </summary>
    public Curve ReadGeometry()
    {
      return m_curves.Dequeue();
    }
    public GeometryBase ReadGeometryBase()
    {
      return m_geometries.Dequeue();
    }
    #endregion
    #region unsigned ints
    public void WriteUInt(uint val)
    {
      m_uints.Enqueue(val);
    }
    public uint ReadUInt()
    {
      return m_uints.Dequeue();
    }
    #endregion

    /// <summary>
    /// Forwards every write to the Rhino archive in call order; the archive is a single sequential
    /// stream, so a reader must request the same types in exactly the same overall order.
    /// </summary>
    class OutSerialization : IxdeTo.IOutputArchive
    {
      private BinaryArchiveWriter m_archive;
      public OutSerialization(BinaryArchiveWriter archive)
      {
        m_archive = archive;
      }
      public void WriteBool(bool val)
      {
        m_archive.WriteBool(val);
      }
      public void WriteBoolArray(IEnumerable<bool> bools)
      {
        m_archive.WriteBoolArray(bools);
      }
      public void WriteDouble(double val)
      {
        m_archive.WriteDouble(val);
      }
      public void WriteDoubleArray(IEnumerable<double> doubles)
      {
        m_archive.WriteDoubleArray(doubles);
      }
      public void WriteGuid(Guid guid)
      {
        m_archive.WriteGuid(guid);
      }
      public void WriteGuidArray(IEnumerable<Guid> guids)
      {
        m_archive.WriteGuidArray(guids);
      }
      public void WriteInt(int val)
      {
        m_archive.WriteInt(val);
      }
      public void WriteIntArray(IEnumerable<int> integers)
      {
        m_archive.WriteIntArray(integers);
      }
      public void WriteString(string val)
      {
        m_archive.WriteString(val);
      }
      public void WriteStringArray(IEnumerable<string> strings)
      {
        m_archive.WriteStringArray(strings);
      }
      public void WritePoint3d(Point3d point)
      {
        m_archive.WritePoint3d(point);
      }
      public void WritePoint2d(Point2d point)
      {
        m_archive.WritePoint2d(point);
      }
      public void WriteVector3d(Vector3d vector)
      {
        m_archive.WriteVector3d(vector);
      }
      public void WriteVector2d(Vector2d vector)
      {
        m_archive.WriteVector2d(vector);
      }
      public void WriteColor(Color color)
      {
        m_archive.WriteColor(color);
      }
      public void WriteGeometry(Curve geo)
      {
        m_archive.WriteGeometry(geo);
      }
      /// <summary>
      /// Curves and general geometry both go through the archive's one WriteGeometry call.
      /// </summary>
      public void WriteGeometryBase(GeometryBase geo)
      {
        m_archive.WriteGeometry(geo);
      }
      public void WriteUInt(uint val)
      {
        m_archive.WriteUInt(val);
      }
    }
    /// <summary>
    /// Reads values back from a Rhino archive in the order OutSerialization wrote them.
    /// </summary>
    class InSerialization : IInputArchive
    {
      private BinaryArchiveReader m_archive;
      public InSerialization(BinaryArchiveReader archive)
      {
        m_archive = archive;
      }
      public bool ReadBool()
      {
        return m_archive.ReadBool();
      }
      public bool[] ReadBoolArray()
      {
        return m_archive.ReadBoolArray();
      }
      public double ReadDouble()
      {
        return m_archive.ReadDouble();
      }
      public double[] ReadDoubleArray()
      {
        return m_archive.ReadDoubleArray();
      }
      public Guid ReadGuid()
      {
        return m_archive.ReadGuid();
      }
      public Guid[] ReadGuidArray()
      {
        return m_archive.ReadGuidArray();
      }
      public int ReadInt()
      {
        return m_archive.ReadInt();
      }
      public int[] ReadIntArray()
      {
        return m_archive.ReadIntArray();
      }
      public string ReadString()
      {
        // A null string from the archive is turned into an empty string, so callers never receive
        // null from this method.
        string str = m_archive.ReadString();
        if (str == null) return "";
        return str;
      }
      public string[] ReadStringArray()
      {
        return m_archive.ReadStringArray();
      }
      public Point3d ReadPoint3d()
      {
        return m_archive.ReadPoint3d();
      }
      public Point2d ReadPoint2d()
      {
        return m_archive.ReadPoint2d();
      }
      public Vector3d ReadVector3d()
      {
        return m_archive.ReadVector3d();
      }
      public Vector2d ReadVector2d()
      {
        return m_archive.ReadVector2d();
      }
      public Color ReadColor()
      {
        return m_archive.ReadColor();
      }
      public Curve ReadGeometry()
      {
        // The as cast yields null instead of throwing when the stored geometry is not a Curve.
        return m_archive.ReadGeometry() as Curve;
      }
      public GeometryBase ReadGeometryBase()
      {
        return m_archive.ReadGeometry() as GeometryBase;
      }
      public uint ReadUInt()
      {
        return m_archive.ReadUInt();
      }
    }
  }
}
