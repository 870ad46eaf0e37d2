// Stand-in of the CAD host's library (RhinoCommon): Rhino.DocObjects.Custom.UserData and UserDataList.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.DocObjects.Custom
{
  /// <summary>Plug-in data attached to an object; written and read with the object when ShouldWrite says so.</summary>
  public abstract class UserData : IDisposable
  {
    protected UserData() { }

    /// <summary>The object this data is attached to, null when detached.</summary>
    public CommonObject Parent { get; internal set; }

    public virtual string Description => GetType().Name;

    /// <summary>When true the data is saved with its object.</summary>
    public virtual bool ShouldWrite => false;

    /// <summary>Transform applied to the owner since the data was attached.</summary>
    public Transform Transform { get; protected set; } = Transform.Identity;

    protected virtual bool Write(BinaryArchiveWriter archive) => true;
    protected virtual bool Read(BinaryArchiveReader archive) => true;
    protected virtual void OnDuplicate(UserData source) { }
    protected virtual void OnTransform(Transform transform) { Transform = transform * Transform; }

    internal bool CallWrite(BinaryArchiveWriter archive) => Write(archive);
    internal bool CallRead(BinaryArchiveReader archive) => Read(archive);
    internal void CallOnTransform(Transform xform) => OnTransform(xform);

    /// <summary>Makes a copy the way the host does on duplication: a new instance of the same type, then OnDuplicate.</summary>
    internal static UserData DuplicateItem(UserData source)
    {
      UserData copy;
      try { copy = (UserData)Activator.CreateInstance(source.GetType(), true); }
      catch (MissingMethodException) { return null; }
      copy.Transform = source.Transform;
      copy.OnDuplicate(source);
      return copy;
    }

    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    protected virtual void Dispose(bool disposing) { }
  }

  /// <summary>The user data items of one object.</summary>
  public class UserDataList : IEnumerable<UserData>
  {
    readonly CommonObject m_parent;
    readonly List<UserData> m_items = new List<UserData>();

    internal UserDataList(CommonObject parent) { m_parent = parent; }

    internal IList<UserData> Items => m_items;

    public int Count => m_items.Count;

    /// <summary>Attaches the data; an item of the same type already there is replaced.</summary>
    public bool Add(UserData userdata)
    {
      if (userdata == null) return false;
      if (userdata.Parent != null && userdata.Parent != m_parent) return false;
      m_items.RemoveAll(u => u.GetType() == userdata.GetType() && u != userdata);
      if (!m_items.Contains(userdata)) m_items.Add(userdata);
      userdata.Parent = m_parent;
      return true;
    }

    public UserData Find(Type userdataType)
    {
      if (userdataType == null) return null;
      return m_items.FirstOrDefault(u => userdataType.IsInstanceOfType(u));
    }

    public bool Remove(UserData userdata)
    {
      if (userdata == null || !m_items.Remove(userdata)) return false;
      userdata.Parent = null;
      return true;
    }

    public void Purge()
    {
      foreach (var u in m_items) u.Parent = null;
      m_items.Clear();
    }

    public IEnumerator<UserData> GetEnumerator() => m_items.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Writes the items that ask to be saved: type name, then their own data in a chunk.</summary>
    internal void WriteTo(BinaryArchiveWriter archive)
    {
      var toWrite = m_items.Where(u => { try { return u.ShouldWrite; } catch { return false; } }).ToList();
      archive.WriteInt(toWrite.Count);
      foreach (var u in toWrite)
      {
        archive.WriteString(u.GetType().AssemblyQualifiedName);
        archive.WriteChunk(w => u.CallWrite(w));
      }
    }

    /// <summary>Reads items written by WriteTo; an item whose type cannot be made is skipped.</summary>
    internal void ReadFrom(BinaryArchiveReader archive)
    {
      int n = archive.ReadInt();
      for (int i = 0; i < n; i++)
      {
        string typeName = archive.ReadString();
        var type = BinaryArchiveReader.ResolveType(typeName);
        archive.ReadChunk(r =>
        {
          if (type == null) return;
          UserData u;
          try { u = (UserData)Activator.CreateInstance(type, true); }
          catch (Exception) { return; }
          bool ok;
          try { ok = u.CallRead(r); } catch (Exception) { ok = false; }
          if (ok) Add(u);
        });
      }
    }
  }
}
