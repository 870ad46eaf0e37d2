// Stand-in of the CAD host's library (RhinoCommon): custom grips (CustomObjectGrips, CustomGripObject).
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Custom
{
  public delegate void TurnOnGripsEventHandler(RhinoObject rhObj);

  /// <summary>A grip made by a plug-in.</summary>
  public class CustomGripObject : GripObject
  {
    public CustomGripObject()
    {
      Attributes = new ObjectAttributes { ObjectId = Guid.NewGuid() };
      CommittedAttributes = Attributes.Duplicate();
    }
  }

  /// <summary>The custom grips of one object; NewGeometry builds the object's geometry from the moved grips.</summary>
  public abstract class CustomObjectGrips : IDisposable
  {
    static readonly Dictionary<Type, TurnOnGripsEventHandler> s_enablers = new Dictionary<Type, TurnOnGripsEventHandler>();
    readonly List<CustomGripObject> m_grips = new List<CustomGripObject>();

    protected CustomObjectGrips() { }

    /// <summary>Registers the callback that turns these grips on for an object.</summary>
    public static void RegisterGripsEnabler(TurnOnGripsEventHandler enabler, Type customGripsType)
    {
      if (enabler == null || customGripsType == null) return;
      s_enablers[customGripsType] = enabler;
    }

    internal IEnumerable<CustomGripObject> Grips => m_grips;

    /// <summary>Turns grips of the given kind on again for an object (the registered enabler makes new ones).</summary>
    internal static bool Reenable(RhinoObject obj, Type gripsType)
    {
      if (obj == null || gripsType == null || !s_enablers.TryGetValue(gripsType, out var enabler)) return false;
      enabler(obj);
      return obj.CustomGrips != null;
    }

    /// <summary>After the owner took the grips' shape: the current locations become the original ones.</summary>
    internal void Settle()
    {
      foreach (var g in m_grips) g.OriginalLocation = g.CurrentLocation;
      NewLocation = false;
    }

    public RhinoObject OwnerObject { get; private set; }
    public int GripCount => m_grips.Count;
    public bool GripsMoved => m_grips.Any(g => g.Moved);
    public bool NewLocation { get; set; }
    public bool Dragging => false;

    public CustomGripObject Grip(int index) => index >= 0 && index < m_grips.Count ? m_grips[index] : null;

    public void AddGrip(CustomGripObject grip)
    {
      if (grip == null) return;
      grip.Owner = OwnerObject;
      grip.Document = OwnerObject?.Document;
      m_grips.Add(grip);
    }

    internal void Attach(RhinoObject owner)
    {
      OwnerObject = owner;
      foreach (var g in m_grips) { g.Owner = owner; g.Document = owner.Document; }
    }

    internal void MarkChanged() { NewLocation = true; }
    internal GeometryBase CallNewGeometry() => NewGeometry();

    protected virtual GeometryBase NewGeometry() => null;
    protected virtual void OnDraw(GripsDrawEventArgs args) { }
    protected virtual void OnReset() { foreach (var g in m_grips) g.UndoMove(); }
    protected virtual void OnResetMeshes() { }

    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    protected virtual void Dispose(bool disposing) { }
  }

  /// <summary>Arguments of CustomObjectGrips.OnDraw.</summary>
  public class GripsDrawEventArgs : DrawEventArgs
  {
    internal GripsDrawEventArgs(RhinoViewport viewport, RhinoDoc doc) : base(viewport, doc) { }
    public bool DrawStaticStuff { get; } = true;
    public bool DrawDynamicStuff { get; } = true;
    public System.Drawing.Color GripColor { get; set; } = System.Drawing.Color.Black;
    public System.Drawing.Color SelectedGripColor { get; set; } = System.Drawing.Color.Yellow;
    public int GripStatusCount => 0;
    public void DrawControlPolygonLine(Line line, int startStatus, int endStatus) { }
    public void DrawControlPolygonLine(Point3d start, Point3d end, int startStatus, int endStatus) { }
    public void RestoreViewportSettings() { }
  }
}
