// Stand-in of the CAD host's library (RhinoCommon): Rhino.FileIO.BinaryArchiveWriter/Reader over a real binary stream.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.FileIO
{
  /// <summary>Writes values to a binary stream; BinaryArchiveReader reads them back in the same order.</summary>
  public class BinaryArchiveWriter
  {
    readonly BinaryWriter m_writer;

    internal BinaryArchiveWriter(Stream stream) { m_writer = new BinaryWriter(stream, Encoding.UTF8, true); }

    internal Stream BaseStream => m_writer.BaseStream;

    /// <summary>True when a write failed.</summary>
    public bool WriteErrorOccured { get; private set; }

    public void Write3dmChunkVersion(int major, int minor) { m_writer.Write(major); m_writer.Write(minor); }
    public void WriteBool(bool value) => m_writer.Write(value);
    public void WriteByte(byte value) => m_writer.Write(value);
    public void WriteSByte(sbyte value) => m_writer.Write(value);
    public void WriteShort(short value) => m_writer.Write(value);
    public void WriteUShort(ushort value) => m_writer.Write(value);
    public void WriteInt(int value) => m_writer.Write(value);
    public void WriteUInt(uint value) => m_writer.Write(value);
    public void WriteInt64(long value) => m_writer.Write(value);
    public void WriteSingle(float value) => m_writer.Write(value);
    public void WriteDouble(double value) => m_writer.Write(value);
    public void WriteGuid(Guid value) => m_writer.Write(value.ToByteArray());
    public void WriteString(string value)
    {
      m_writer.Write(value != null);
      if (value != null) m_writer.Write(value);
    }
    public void WriteColor(Color value) => m_writer.Write(value.ToArgb());
    public void WritePoint2d(Point2d value) { m_writer.Write(value.X); m_writer.Write(value.Y); }
    public void WritePoint3d(Point3d value) { m_writer.Write(value.X); m_writer.Write(value.Y); m_writer.Write(value.Z); }
    public void WriteVector2d(Vector2d value) { m_writer.Write(value.X); m_writer.Write(value.Y); }
    public void WriteVector3d(Vector3d value) { m_writer.Write(value.X); m_writer.Write(value.Y); m_writer.Write(value.Z); }

    void WriteArray<T>(IEnumerable<T> values, Action<T> write)
    {
      var list = values == null ? new List<T>() : values.ToList();
      m_writer.Write(list.Count);
      foreach (var v in list) write(v);
    }
    public void WriteBoolArray(IEnumerable<bool> value) => WriteArray(value, WriteBool);
    public void WriteByteArray(IEnumerable<byte> value) => WriteArray(value, WriteByte);
    public void WriteIntArray(IEnumerable<int> value) => WriteArray(value, WriteInt);
    public void WriteDoubleArray(IEnumerable<double> value) => WriteArray(value, WriteDouble);
    public void WriteGuidArray(IEnumerable<Guid> value) => WriteArray(value, WriteGuid);
    public void WriteStringArray(IEnumerable<string> value) => WriteArray(value, WriteString);

    /// <summary>Writes a geometry object (its kind, its shape and its user data).</summary>
    public void WriteGeometry(GeometryBase value)
    {
      // Only this method ever sets WriteErrorOccured; a failure in any other Write call throws
      // from the BinaryWriter without setting the flag, unlike RhinoCommon, where the flag reports
      // any failed write. The geometry goes out as a reflection-built graph of .NET fields and
      // user data, not in the openNURBS object format RhinoCommon writes, so only this stub's
      // reader can read it back.
      try { new GraphWriter(this).WriteObject(value); }
      catch (Exception) { WriteErrorOccured = true; throw; }
    }

    /// <summary>Writes what the callback writes as one length-prefixed block, so a reader can skip what it does not read.</summary>
    internal void WriteChunk(Action<BinaryArchiveWriter> body)
    {
      using (var ms = new MemoryStream())
      {
        var inner = new BinaryArchiveWriter(ms);
        body(inner);
        inner.m_writer.Flush();
        var bytes = ms.ToArray();
        m_writer.Write(bytes.Length);
        m_writer.Write(bytes);
      }
    }

    internal void Flush() => m_writer.Flush();
  }

  /// <summary>Reads what a BinaryArchiveWriter wrote.</summary>
  public class BinaryArchiveReader
  {
    readonly BinaryReader m_reader;

    internal BinaryArchiveReader(Stream stream) { m_reader = new BinaryReader(stream, Encoding.UTF8, true); }

    internal Stream BaseStream => m_reader.BaseStream;

    /// <summary>True when a read went past the data or failed.</summary>
    public bool ReadErrorOccured { get; set; }

    T Guard<T>(Func<T> read)
    {
      try { return read(); }
      catch (EndOfStreamException) { ReadErrorOccured = true; throw new IOException("Read past the end of the archive."); }
    }

    public void Read3dmChunkVersion(out int major, out int minor)
    {
      major = Guard(m_reader.ReadInt32);
      minor = Guard(m_reader.ReadInt32);
    }
    public bool ReadBool() => Guard(m_reader.ReadBoolean);
    public byte ReadByte() => Guard(m_reader.ReadByte);
    public sbyte ReadSByte() => Guard(m_reader.ReadSByte);
    public short ReadShort() => Guard(m_reader.ReadInt16);
    public ushort ReadUShort() => Guard(m_reader.ReadUInt16);
    public int ReadInt() => Guard(m_reader.ReadInt32);
    public uint ReadUInt() => Guard(m_reader.ReadUInt32);
    public long ReadInt64() => Guard(m_reader.ReadInt64);
    public float ReadSingle() => Guard(m_reader.ReadSingle);
    public double ReadDouble() => Guard(m_reader.ReadDouble);
    public Guid ReadGuid() => Guard(() => new Guid(m_reader.ReadBytes(16) is var b && b.Length == 16 ? b : throw new EndOfStreamException()));
    public string ReadString() => Guard(() => m_reader.ReadBoolean() ? m_reader.ReadString() : null);
    public Color ReadColor() => Color.FromArgb(ReadInt());
    public Point2d ReadPoint2d() { double x = ReadDouble(), y = ReadDouble(); return new Point2d(x, y); }
    public Point3d ReadPoint3d() { double x = ReadDouble(), y = ReadDouble(), z = ReadDouble(); return new Point3d(x, y, z); }
    public Vector2d ReadVector2d() { double x = ReadDouble(), y = ReadDouble(); return new Vector2d(x, y); }
    public Vector3d ReadVector3d() { double x = ReadDouble(), y = ReadDouble(), z = ReadDouble(); return new Vector3d(x, y, z); }

    T[] ReadArray<T>(Func<T> read)
    {
      int n = ReadInt();
      if (n < 0) { ReadErrorOccured = true; throw new IOException("Bad array length in archive."); }
      var a = new T[n];
      for (int i = 0; i < n; i++) a[i] = read();
      return a;
    }
    public bool[] ReadBoolArray() => ReadArray(ReadBool);
    public byte[] ReadByteArray() => ReadArray(ReadByte);
    public int[] ReadIntArray() => ReadArray(ReadInt);
    public double[] ReadDoubleArray() => ReadArray(ReadDouble);
    public Guid[] ReadGuidArray() => ReadArray(ReadGuid);
    public string[] ReadStringArray() => ReadArray(ReadString);

    public GeometryBase ReadGeometry() => new GraphReader(this).ReadObject() as GeometryBase;

    /// <summary>Reads one block written by WriteChunk; the stream ends up after the block whatever the callback read.</summary>
    internal void ReadChunk(Action<BinaryArchiveReader> body)
    {
      int len = ReadInt();
      var bytes = Guard(() => m_reader.ReadBytes(len));
      if (bytes.Length != len) { ReadErrorOccured = true; throw new IOException("Truncated block in archive."); }
      using (var ms = new MemoryStream(bytes))
        body(new BinaryArchiveReader(ms));
    }

    internal static Type ResolveType(string name)
    {
      if (string.IsNullOrEmpty(name)) return null;
      var t = Type.GetType(name, false);
      if (t != null) return t;
      string shortName = name.Split(',')[0].Trim();
      foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
      {
        try { t = asm.GetType(shortName, false); } catch { t = null; }
        if (t != null) return t;
      }
      return null;
    }
  }

  /// <summary>
  /// Writes an object graph field by field (primitives, strings, structs, arrays, lists, dictionaries, nested
  /// objects, shared and cyclic references), so any geometry kind reads back as it was. User data goes through
  /// the items' own Write.
  /// </summary>
  internal sealed class GraphWriter
  {
    readonly BinaryArchiveWriter m_a;
    readonly Dictionary<object, int> m_seen = new Dictionary<object, int>(ReferenceComparer.Instance);
    internal GraphWriter(BinaryArchiveWriter archive) { m_a = archive; }

    internal const byte Null = 0, Prim = 1, Ref = 2, Arr = 3, Obj = 4, List = 5, Dict = 6, Skip = 7;

    internal void WriteObject(object value)
    {
      if (value == null || value is Delegate || value is IntPtr || value is Type || value is MemberInfo || value is Stream)
      { m_a.WriteByte(value == null ? Null : Skip); return; }
      var type = value.GetType();
      if (IsPrimitive(type)) { m_a.WriteByte(Prim); WritePrimitive(value); return; }
      if (!type.IsValueType)
      {
        if (m_seen.TryGetValue(value, out int id)) { m_a.WriteByte(Ref); m_a.WriteInt(id); return; }
        m_seen[value] = m_seen.Count;
      }
      if (type.IsArray)
      {
        var arr = (Array)value;
        m_a.WriteByte(Arr); m_a.WriteString(type.GetElementType().AssemblyQualifiedName); m_a.WriteInt(arr.Length);
        foreach (var item in arr) WriteObject(item);
        return;
      }
      if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(List<>) || type.GetGenericTypeDefinition() == typeof(HashSet<>)))
      {
        var items = ((IEnumerable)value).Cast<object>().ToList();
        m_a.WriteByte(List); m_a.WriteString(type.AssemblyQualifiedName); m_a.WriteInt(items.Count);
        foreach (var item in items) WriteObject(item);
        return;
      }
      if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) || type.GetGenericTypeDefinition() == typeof(SortedDictionary<,>)))
      {
        var dict = (IDictionary)value;
        m_a.WriteByte(Dict); m_a.WriteString(type.AssemblyQualifiedName); m_a.WriteInt(dict.Count);
        foreach (DictionaryEntry e in dict) { WriteObject(e.Key); WriteObject(e.Value); }
        return;
      }
      m_a.WriteByte(Obj); m_a.WriteString(type.AssemblyQualifiedName);
      foreach (var f in Fields(type)) WriteObject(f.GetValue(value));
      if (value is CommonObject co)
      {
        bool has = co.HasUserData;
        m_a.WriteBool(has);
        if (has) co.UserData.WriteTo(m_a);
      }
    }

    internal static IEnumerable<FieldInfo> Fields(Type type)
    {
      var result = new List<FieldInfo>();
      for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(CommonObject); t = t.BaseType)
        result.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
          .Where(f => !f.IsNotSerialized)
          .Where(f => !typeof(Delegate).IsAssignableFrom(f.FieldType))
          .OrderBy(f => f.Name, StringComparer.Ordinal));
      return result;
    }

    internal static bool IsPrimitive(Type t) =>
      t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(Guid) || t == typeof(DateTime) || t == typeof(Color);

    internal static readonly Type[] PrimitiveCodes =
    {
      null, typeof(bool), typeof(byte), typeof(sbyte), typeof(char), typeof(short), typeof(ushort), typeof(int), typeof(uint),
      typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal), typeof(string), typeof(Guid), typeof(DateTime), typeof(Color),
    };

    void WritePrimitive(object v)
    {
      var t = v.GetType();
      if (t.IsEnum)
      {
        m_a.WriteByte(0);
        m_a.WriteString(t.AssemblyQualifiedName);
        object u = Convert.ChangeType(v, Enum.GetUnderlyingType(t));
        long bits = u is ulong ul ? unchecked((long)ul) : (u is uint || u is ushort || u is byte) ? (long)Convert.ToUInt64(u) : Convert.ToInt64(u);
        m_a.WriteInt64(bits);
        return;
      }
      m_a.WriteByte((byte)Array.IndexOf(PrimitiveCodes, t));
      switch (v)
      {
        case bool b: m_a.WriteBool(b); break;
        case byte b: m_a.WriteByte(b); break;
        case sbyte b: m_a.WriteSByte(b); break;
        case char c: m_a.WriteInt(c); break;
        case short s: m_a.WriteShort(s); break;
        case ushort s: m_a.WriteUShort(s); break;
        case int i: m_a.WriteInt(i); break;
        case uint i: m_a.WriteUInt(i); break;
        case long l: m_a.WriteInt64(l); break;
        case ulong l: m_a.WriteInt64((long)l); break;
        case float f: m_a.WriteSingle(f); break;
        case double d: m_a.WriteDouble(d); break;
        case decimal m: m_a.WriteString(m.ToString(System.Globalization.CultureInfo.InvariantCulture)); break;
        case string s: m_a.WriteString(s); break;
        case Guid g: m_a.WriteGuid(g); break;
        case DateTime dt: m_a.WriteInt64(dt.ToBinary()); break;
        case Color c: m_a.WriteColor(c); break;
      }
    }
  }

  internal sealed class GraphReader
  {
    readonly BinaryArchiveReader m_a;
    readonly List<object> m_seen = new List<object>();
    internal GraphReader(BinaryArchiveReader archive) { m_a = archive; }

    Type Resolve(string name) => BinaryArchiveReader.ResolveType(name) ?? throw new IOException("Unknown type in archive: " + name);

    internal object ReadObject()
    {
      byte tag = m_a.ReadByte();
      switch (tag)
      {
        case GraphWriter.Null:
        case GraphWriter.Skip: return null;
        case GraphWriter.Prim: return ReadPrimitive();
        case GraphWriter.Ref: return m_seen[m_a.ReadInt()];
        case GraphWriter.Arr:
        {
          var et = Resolve(m_a.ReadString());
          var arr = Array.CreateInstance(et, m_a.ReadInt());
          m_seen.Add(arr);
          for (int i = 0; i < arr.Length; i++) arr.SetValue(ReadObject(), i);
          return arr;
        }
        case GraphWriter.List:
        {
          var t = Resolve(m_a.ReadString());
          var list = Activator.CreateInstance(t);
          m_seen.Add(list);
          int n = m_a.ReadInt();
          var add = t.GetMethod("Add");
          for (int i = 0; i < n; i++) add.Invoke(list, new[] { ReadObject() });
          return list;
        }
        case GraphWriter.Dict:
        {
          var t = Resolve(m_a.ReadString());
          var dict = (IDictionary)Activator.CreateInstance(t);
          m_seen.Add(dict);
          int n = m_a.ReadInt();
          for (int i = 0; i < n; i++) { var k = ReadObject(); var v = ReadObject(); dict[k] = v; }
          return dict;
        }
        case GraphWriter.Obj:
        {
          var t = Resolve(m_a.ReadString());
          object o = FormatterServices.GetUninitializedObject(t);
          if (!t.IsValueType) m_seen.Add(o);
          foreach (var f in GraphWriter.Fields(t)) f.SetValue(o, ReadObject());
          if (o is CommonObject co && m_a.ReadBool()) co.UserData.ReadFrom(m_a);
          return o;
        }
        default: throw new IOException("Bad tag in archive: " + tag);
      }
    }

    object ReadPrimitive()
    {
      byte code = m_a.ReadByte();
      if (code == 0)
      {
        var et = Resolve(m_a.ReadString());
        ulong raw = unchecked((ulong)m_a.ReadInt64());
        var under = Enum.GetUnderlyingType(et);
        object value = under == typeof(long) || under == typeof(int) || under == typeof(short) || under == typeof(sbyte)
          ? Convert.ChangeType(unchecked((long)raw), under)
          : Convert.ChangeType(raw, under);
        return Enum.ToObject(et, value);
      }
      if (code >= GraphWriter.PrimitiveCodes.Length) throw new IOException("Unknown primitive in archive: " + code);
      var t = GraphWriter.PrimitiveCodes[code];
      if (t == typeof(bool)) return m_a.ReadBool();
      if (t == typeof(byte)) return m_a.ReadByte();
      if (t == typeof(sbyte)) return m_a.ReadSByte();
      if (t == typeof(char)) return (char)m_a.ReadInt();
      if (t == typeof(short)) return m_a.ReadShort();
      if (t == typeof(ushort)) return m_a.ReadUShort();
      if (t == typeof(int)) return m_a.ReadInt();
      if (t == typeof(uint)) return m_a.ReadUInt();
      if (t == typeof(long)) return m_a.ReadInt64();
      if (t == typeof(ulong)) return (ulong)m_a.ReadInt64();
      if (t == typeof(float)) return m_a.ReadSingle();
      if (t == typeof(double)) return m_a.ReadDouble();
      if (t == typeof(decimal)) return decimal.Parse(m_a.ReadString(), System.Globalization.CultureInfo.InvariantCulture);
      if (t == typeof(string)) return m_a.ReadString();
      if (t == typeof(Guid)) return m_a.ReadGuid();
      if (t == typeof(DateTime)) return DateTime.FromBinary(m_a.ReadInt64());
      return m_a.ReadColor();
    }
  }

  internal sealed class ReferenceComparer : IEqualityComparer<object>
  {
    internal static readonly ReferenceComparer Instance = new ReferenceComparer();
    public new bool Equals(object x, object y) => ReferenceEquals(x, y);
    public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
  }
}
