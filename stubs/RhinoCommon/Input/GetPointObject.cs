// Stand-in of the CAD host's library (RhinoCommon): Rhino.Input.Custom.GetPoint and GetObject, answered from
// the stand-in host's command line ("x,y,z" / "x,y" / "@dx,dy" points; object ids, "id@x,y,z" with a pick
// point, "All" for every acceptable object).
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
  /// <summary>
  /// Imitates the host library's point and object getters, answering each prompt from command-line
  /// tokens instead of the mouse: GetPoint reads a typed point, pulls it to a nearby snap point and
  /// then onto any constraint, raises its mouse hooks and, with an active view, its draw hooks;
  /// GetObject takes acceptable preselected objects or reads ids, "All" and SelID tokens until its
  /// limits are met, then selects what it picked.
  /// </summary>
  public class GetPointDrawEventArgs : DrawEventArgs
  {
    internal GetPointDrawEventArgs(GetPoint source, RhinoViewport viewport, RhinoDoc doc, Point3d point) : base(viewport, doc)
    { Source = source; CurrentPoint = point; }
    public GetPoint Source { get; }
    public Point3d CurrentPoint { get; }
  }

  public class GetPointMouseEventArgs : EventArgs
  {
    internal GetPointMouseEventArgs(GetPoint source, RhinoViewport viewport, Point3d point) { Source = source; Viewport = viewport; Point = point; }
    public GetPoint Source { get; }
    public RhinoViewport Viewport { get; }
    public Point3d Point { get; }
    /// <summary>
    /// Key and button state are fixed values in this stub (no Shift, no Ctrl, left button down),
    /// unlike Rhino, where they report the real mouse and keyboard state of the event.
    /// </summary>
    public bool ShiftKeyDown => false;
    public bool ControlKeyDown => false;
    public bool LeftButtonDown => true;
    public bool Cancel { get; set; }
  }

  public class GetPoint : GetBaseClass
  {
    readonly List<Point3d> m_snapPoints = new List<Point3d>();
    readonly List<Point3d> m_constructionPoints = new List<Point3d>();
    Point3d m_basePoint = Point3d.Unset;
    Curve m_constraintCurve;
    Line? m_constraintLine;
    Plane? m_constraintPlane;

    public GetPoint() { m_acceptPoint = true; }

    public GetResult Get() => Get(false);
    public GetResult Get(bool onMouseUp) => Get(onMouseUp, false);
    /// <summary>
    /// Both arguments are ignored in this stub; in Rhino, onMouseUp chooses whether the point is
    /// taken when the button goes up or down, and get2DPoint asks for a 2D point.
    /// </summary>
    public GetResult Get(bool onMouseUp, bool get2DPoint)
    {
      var r = Read();
      if (r == GetResult.Point)
      {
        var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
        var mouse = new GetPointMouseEventArgs(this, view?.ActiveViewport, m_point);
        OnMouseMove(mouse);
        MouseMove?.Invoke(this, mouse);
        if (view != null) UI.MouseCallback.RaiseClick(view, m_point, true);
        OnMouseDown(mouse);
        MouseDown?.Invoke(this, mouse);
        if (view != null)
        {
          // Drawing is the renderer's part: a preview that fails to draw does not stop the prompt.
          var draw = new GetPointDrawEventArgs(this, view.ActiveViewport, RhinoDoc.ActiveDoc, m_point);
          try
          {
            OnDynamicDraw(draw);
            DynamicDraw?.Invoke(this, draw);
            OnPostDrawObjects(draw);
            PostDrawObjects?.Invoke(this, draw);
          }
          catch (Exception ex) { Console.Error.WriteLine("GetPoint preview: " + ex.GetType().Name + ": " + ex.Message); }
          UI.MouseCallback.RaiseClick(view, m_point, false);
        }
      }
      return r;
    }

    internal override Point3d BasePoint => m_basePoint;

    internal override GetResult TryToken(string token)
    {
      if (!m_acceptPoint || !TryPoint(token, m_basePoint, out Point3d p)) return GetResult.NoResult;
      m_point = Constrained(p);
      return GetResult.Point;
    }

    Point3d Constrained(Point3d p)
    {
      // A typed point next to a snap point (within the model tolerance) takes the snap point, as an object snap would.
      double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
      foreach (var s in m_snapPoints.Concat(m_constructionPoints))
        if (s.IsValid && s.DistanceTo(p) <= tol) { p = s; break; }
      if (m_constraintCurve != null && m_constraintCurve.ClosestPoint(p, out double t)) return m_constraintCurve.PointAt(t);
      if (m_constraintLine.HasValue) return m_constraintLine.Value.ClosestPoint(p, false);
      if (m_constraintPlane.HasValue) return m_constraintPlane.Value.ClosestPoint(p);
      return p;
    }

    /// <summary>
    /// showDistanceInStatusBar is ignored here and only the base point is kept; Rhino also shows
    /// the distance in the status bar.
    /// </summary>
    public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { m_basePoint = basePoint; }
    public bool TryGetBasePoint(out Point3d basePoint) { basePoint = m_basePoint; return m_basePoint.IsValid; }
    public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) { m_basePoint = startPoint; }
    public void EnableDrawLineFromPoint(bool enable) { }
    /// <summary>
    /// These Permit methods and the Enable ones around them have empty bodies in this stub, so they
    /// change nothing, unlike Rhino, where they turn interactive aids such as object snap, ortho,
    /// elevator and tab mode on or off.
    /// </summary>
    public void PermitObjectSnap(bool permit) { }
    public void PermitOrthoSnap(bool permit) { }
    public void PermitElevatorMode(int permitMode) { }
    public void PermitConstraintOptions(bool permit) { }
    public void PermitFromOption(bool permit) { }
    public void PermitTabMode(bool permit) { }
    public void EnableSnapToCurves(bool enable) { }
    public void EnableCurveSnapArrow(bool drawDirectionArrowAtSnapPoint, bool reverseArrow) { }
    public void EnableCurveSnapPerpBar(bool drawPerpBarAtSnapPoint, bool drawEndPoints) { }
    public void EnableObjectSnapCursors(bool enable) { }
    public void EnableNoRedrawOnExit(bool noRedraw) { }
    public bool OsnapEventType => false;

    public void AddSnapPoint(Point3d point) => m_snapPoints.Add(point);
    public void AddSnapPoints(Point3d[] points) { if (points != null) m_snapPoints.AddRange(points); }
    public Point3d[] GetSnapPoints() => m_snapPoints.ToArray();
    public void ClearSnapPoints() => m_snapPoints.Clear();
    public void AddConstructionPoint(Point3d point) => m_constructionPoints.Add(point);
    public void AddConstructionPoints(Point3d[] points) { if (points != null) m_constructionPoints.AddRange(points); }
    public Point3d[] GetConstructionPoints() => m_constructionPoints.ToArray();
    public void ClearConstructionPoints() => m_constructionPoints.Clear();

    public bool Constrain(Curve curve) => Constrain(curve, true);
    public bool Constrain(Curve curve, bool allowPickPoint)
    {
      if (curve == null) return false;
      ClearConstraints();
      m_constraintCurve = curve;
      return true;
    }
    public bool Constrain(Circle circle) => Constrain(new ArcCurve(circle), true);
    public bool Constrain(Arc arc) => Constrain(new ArcCurve(arc), true);
    public bool Constrain(Line line) { ClearConstraints(); m_constraintLine = line; return true; }
    public bool Constrain(Point3d from, Point3d to) => Constrain(new Line(from, to));
    public bool Constrain(Plane plane, bool allowElevator) { ClearConstraints(); m_constraintPlane = plane; return true; }
    public void ClearConstraints() { m_constraintCurve = null; m_constraintLine = null; m_constraintPlane = null; }

    protected virtual void OnDynamicDraw(GetPointDrawEventArgs e) { }
    protected virtual void OnPostDrawObjects(DrawEventArgs e) { }
    protected virtual void OnMouseMove(GetPointMouseEventArgs e) { }
    protected virtual void OnMouseDown(GetPointMouseEventArgs e) { }

    public event EventHandler<GetPointDrawEventArgs> DynamicDraw;
    public event EventHandler<DrawEventArgs> PostDrawObjects;
    public event EventHandler<GetPointMouseEventArgs> MouseMove;
    public event EventHandler<GetPointMouseEventArgs> MouseDown;
  }

  public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

  public class GetObject : GetBaseClass
  {
    readonly List<ObjRef> m_picked = new List<ObjRef>();
    GetObjectGeometryFilter m_customFilter;
    bool m_preSelect = true, m_ignoreUnacceptablePreselected = true;
    bool m_clearOnEntry = true, m_unselectOnExit = true;

    public GetObject() { }

    public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
    public GeometryAttributeFilter GeometryAttributeFilter { get; set; }
    public bool SubObjectSelect { get; set; } = true;
    public bool GroupSelect { get; set; }
    public bool OneByOnePostSelect { get; set; }
    public bool DeselectAllBeforePostSelect { get; set; } = true;
    public bool AlreadySelectedObjectSelect { get; set; }
    public bool ReferenceObjectSelect { get; set; } = true;
    public bool BottomObjectPreference { get; set; }
    public bool ChooseOneQuestion { get; set; }
    public bool InactiveDetailPickEnabled { get; set; }
    public bool ProcessGeometryFilterOnSubObjects { get; set; } = true;
    public bool ObjectsWerePreselected { get; private set; }
    public int ObjectCount => m_picked.Count;

    public void DisablePreSelect() { m_preSelect = false; }
    public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { m_preSelect = enable; m_ignoreUnacceptablePreselected = ignoreUnacceptablePreselectedObjects; }
    public void EnableClearObjectsOnEntry(bool enable) { m_clearOnEntry = enable; }
    public void EnableUnselectObjectsOnExit(bool enable) { m_unselectOnExit = enable; }
    /// <summary>
    /// These setters have empty bodies in this stub, so highlighting, previous selection, grip
    /// handling and the Enter-when-done prompt are unaffected, unlike Rhino, where each changes how
    /// the selection prompt behaves.
    /// </summary>
    public void EnableHighlight(bool enable) { }
    public void EnableSelPrevious(bool enable) { }
    public void EnableIgnoreGrips(bool enable) { }
    public void EnablePressEnterWhenDonePrompt(bool enable) { }
    public void SetPressEnterWhenDonePrompt(string prompt) { }
    public void ClearObjects() { m_picked.Clear(); }
    public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) { m_customFilter = filter; }

    public virtual bool CustomGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex) =>
      m_customFilter == null || m_customFilter(rhObject, geometry, componentIndex);

    public ObjRef Object(int index) => index >= 0 && index < m_picked.Count ? m_picked[index] : null;
    public ObjRef[] Objects() => m_picked.ToArray();

    public GetResult Get() => GetMultiple(1, 1);

    /// <summary>Picks objects: the preselected ones if allowed and as many as the limits take, else ids from the command line until Enter or maximumNumber.</summary>
    public GetResult GetMultiple(int minimumNumber, int maximumNumber)
    {
      if (m_clearOnEntry) m_picked.Clear();
      ObjectsWerePreselected = false;
      var doc = RhinoDoc.ActiveDoc;
      if (doc == null) { SetResult(GetResult.Cancel); return GetResult.Cancel; }
      if (m_preSelect)
      {
        var pre = doc.Objects.GetSelectedObjects(false, GeometryFilter.HasFlag(ObjectType.Grip)).ToList();
        var ok = pre.Where(Accepts).ToList();
        if (ok.Count > 0 && (m_ignoreUnacceptablePreselected || ok.Count == pre.Count))
        {
          if (ok.Count >= Math.Max(1, minimumNumber) && (maximumNumber <= 0 || ok.Count <= maximumNumber))
          {
            m_picked.AddRange(ok.Select(o => new ObjRef(o, Point3d.Unset, SelectionMethod.Other)));
            ObjectsWerePreselected = true;
            SetResult(GetResult.Object);
            return GetResult.Object;
          }
        }
      }
      if (DeselectAllBeforePostSelect) doc.Objects.UnselectAll();
      ScriptRunner.Prompt(m_prompt);
      while (true)
      {
        if (maximumNumber > 0 && m_picked.Count >= maximumNumber) return Done(doc);
        if (!ScriptRunner.PeekToken(out string token))
          return m_picked.Count >= Math.Max(1, minimumNumber) && maximumNumber != 1 ? Done(doc) : Finish(GetResult.Cancel);
        // SelID run transparently: the object with the id that follows answers the prompt; Enter then ends the selection.
        if (string.Equals(ScriptRunner.StripPrefix(token), "SelID", StringComparison.OrdinalIgnoreCase))
        {
          ScriptRunner.NextToken(out _);
          if (ScriptRunner.NextToken(out string selId) && TryPick(doc, selId) && ScriptRunner.PeekToken(out token) && IsEnter(token))
          {
            ScriptRunner.NextToken(out _);
            return m_picked.Count >= Math.Max(1, minimumNumber) ? Done(doc) : Finish(GetResult.Cancel);
          }
          continue;
        }
        // A prompt that accepts strings takes a typed id as text, as the host does; "id@x,y,z" stays a click.
        if (!(m_acceptString && Guid.TryParse(token, out _)) && TryPick(doc, token)) { ScriptRunner.NextToken(out _); continue; }
        if (IsEnter(token) && m_picked.Count > 0)
        {
          ScriptRunner.NextToken(out _);
          return m_picked.Count >= Math.Max(1, minimumNumber) ? Done(doc) : Finish(GetResult.Cancel);
        }
        if (m_picked.Count > 0 && maximumNumber != 1)
          return m_picked.Count >= Math.Max(1, minimumNumber) ? Done(doc) : Finish(GetResult.Cancel);
        ScriptRunner.NextToken(out token);
        var r = ReadOne(token);
        if (r != GetResult.NoResult) return r;
      }
    }

    GetResult Finish(GetResult r) { SetResult(r); return r; }

    GetResult Done(RhinoDoc doc)
    {
      foreach (var o in m_picked) o.Object()?.Select(true, true, false, false, false, false);
      if (m_unselectOnExit) s_pendingUnselect.AddRange(m_picked.Select(o => o.Object()).Where(o => o != null));
      return Finish(GetResult.Object);
    }

    static readonly List<RhinoObject> s_pendingUnselect = new List<RhinoObject>();

    /// <summary>At the end of a command: post-selected objects are unselected (unless the getter asked to keep them or the command selected them itself).</summary>
    internal static void UnselectPostSelected()
    {
      foreach (var o in s_pendingUnselect.ToList()) if (!o.IsDeleted && o.SelectionState == 1) o.Select(false);
      s_pendingUnselect.Clear();
    }

    internal override GetResult TryToken(string token) => GetResult.NoResult;

    bool TryPick(RhinoDoc doc, string token)
    {
      string idText = token, pickText = null;
      int at = token.IndexOf('@');
      if (at > 0) { idText = token.Substring(0, at); pickText = token.Substring(at + 1); }
      if (string.Equals(ScriptRunner.StripPrefix(token), "All", StringComparison.OrdinalIgnoreCase))
      {
        var all = doc.Objects.GetObjectList(new ObjectEnumeratorSettings { IncludeGrips = GeometryFilter.HasFlag(ObjectType.Grip) }).Where(Accepts).ToList();
        if (all.Count == 0) return false;
        foreach (var o in all) Add(o, Point3d.Unset, SelectionMethod.WindowBox);
        return true;
      }
      if (!Guid.TryParse(idText, out Guid id)) return false;
      var obj = doc.Objects.FindIdOrGrip(id);
      if (obj == null || !Accepts(obj)) { RhinoApp.WriteLine("Object not accepted: " + idText); return false; }
      var pick = Point3d.Unset;
      if (pickText != null && TryPoint(pickText, Point3d.Unset, out Point3d p)) pick = p;
      Add(obj, pick, pick.IsValid ? SelectionMethod.MousePick : SelectionMethod.Other);
      if (GroupSelect)
        foreach (var g in obj.GetGroupList() ?? new int[0])
          foreach (var member in doc.Groups.GroupMembers(g) ?? new RhinoObject[0])
            if (Accepts(member)) Add(member, Point3d.Unset, SelectionMethod.Other);
      return true;
    }

    void Add(RhinoObject obj, Point3d pick, SelectionMethod method)
    {
      if (m_picked.Any(r => r.ObjectId == obj.Id)) return;
      m_picked.Add(new ObjRef(obj, pick, method));
    }

    bool Accepts(RhinoObject obj)
    {
      if (obj == null || obj.IsDeleted) return false;
      if (!(obj is GripObject) && !obj.IsSelectable()) return false;
      if (GeometryFilter != ObjectType.AnyObject && GeometryFilter != ObjectType.None && (obj.ObjectType & GeometryFilter) == 0) return false;
      if (GeometryAttributeFilter != 0 && obj.Geometry is Curve c)
      {
        if (GeometryAttributeFilter.HasFlag(GeometryAttributeFilter.ClosedCurve) && !c.IsClosed) return false;
        if (GeometryAttributeFilter.HasFlag(GeometryAttributeFilter.OpenCurve) && c.IsClosed) return false;
      }
      return CustomGeometryFilter(obj, obj.Geometry, ComponentIndex.Unset);
    }

    protected override void Dispose(bool disposing)
    {
      if (m_unselectOnExit && !ObjectsWerePreselected)
        foreach (var o in m_picked.Select(r => r.Object()).Where(o => o != null && !o.IsDeleted && o.SelectionState == 1)) o.Select(false);
      base.Dispose(disposing);
    }
  }

  [Flags]
  public enum GeometryAttributeFilter
  {
    WireCurve = 1, EdgeCurve = 2, ClosedCurve = 4, OpenCurve = 8, SeamEdge = 16, ManifoldEdge = 32, NonManifoldEdge = 64,
    MatedEdge = 112, SurfaceBoundaryEdge = 128, TrimmingBoundaryEdge = 256, BoundaryEdge = 384, ClosedSurface = 512,
    OpenSurface = 1024, ClosedPolysrf = 2048, OpenPolysrf = 4096, ClosedMesh = 8192, OpenMesh = 16384,
    BoundaryInnerLoop = 32768, MatedInnerLoop = 65536, InnerLoop = 98304, BoundaryOuterLoop = 131072,
    MatedOuterLoop = 262144, OuterLoop = 393216, SlitLoop = 524288, AcceptAllAttributes = -1
  }
}
