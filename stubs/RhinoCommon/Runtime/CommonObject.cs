// Stand-in of the CAD host's library (RhinoCommon): Rhino.Runtime.CommonObject and the runtime exceptions.
using System;
using Rhino.DocObjects.Custom;

namespace Rhino.Runtime
{
  /// <summary>Base of the host's objects that carry user data (geometry, attributes).</summary>
  [Serializable]
  public abstract class CommonObject : IDisposable
  {
    [NonSerialized] UserDataList m_userData;

    protected CommonObject() { }

    /// <summary>True when the object is usable.</summary>
    public virtual bool IsValid => true;

    public bool IsValidWithLog(out string log)
    {
      bool ok = IsValid;
      log = ok ? string.Empty : GetType().Name + " is not valid.";
      return ok;
    }

    /// <summary>The user data attached to this object.</summary>
    public UserDataList UserData => m_userData ?? (m_userData = new UserDataList(this));

    internal bool HasUserData => m_userData != null && m_userData.Count > 0;

    /// <summary>Copies the user data of another object onto this one (each item through its OnDuplicate).</summary>
    internal void CopyUserDataFrom(CommonObject source)
    {
      if (source == null || !source.HasUserData) return;
      foreach (var item in source.m_userData.Items)
      {
        var copy = Rhino.DocObjects.Custom.UserData.DuplicateItem(item);
        if (copy != null) UserData.Add(copy);
      }
    }

    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    protected virtual void Dispose(bool disposing) { }
  }

  /// <summary>Thrown when a document that no longer exists is used.</summary>
  public class DocumentCollectedException : Exception
  {
    public DocumentCollectedException() : base("This document is no longer valid.") { }
    public DocumentCollectedException(string message) : base(message) { }
  }

  /// <summary>Thrown when the host is not licensed for the call.</summary>
  public class NotLicensedException : Exception
  {
    public NotLicensedException() : base("The host is not licensed.") { }
    public NotLicensedException(string message) : base(message) { }
  }
}

