// Stand-in of the CAD host's library (RhinoCommon): the document's object table, in memory (add, replace,
// delete, undelete, purge, find, select, hide/lock, attributes), raising the document's object events and
// recording undo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.DocObjects.Custom;

namespace Rhino.DocObjects.Tables
{
  public sealed class ObjectTable : IEnumerable<RhinoObject>
  {
    readonly List<RhinoObject> m_all = new List<RhinoObject>();
    readonly Dictionary<Guid, RhinoObject> m_live = new Dictionary<Guid, RhinoObject>();

    internal ObjectTable(RhinoDoc doc) { Document = doc; }

    public RhinoDoc Document { get; }

    /// <summary>Every object ever in the table, deleted ones included.</summary>
    internal IEnumerable<RhinoObject> AllObjects => m_all;
    IEnumerable<RhinoObject> Live => m_all.Where(o => !o.IsDeleted);
    /// <summary>Every live object, hidden ones included.</summary>
    internal IEnumerable<RhinoObject> LiveObjects => Live.ToList();

    public int Count => m_live.Count;

    public BoundingBox BoundingBox
    {
      get
      {
        var pts = new List<Point3d>();
        foreach (var o in Live.Where(o => o.Visible && o.Geometry != null))
        {
          var bb = o.Geometry.GetBoundingBox(true);
          if (bb.IsValid) { pts.Add(bb.Min); pts.Add(bb.Max); }
        }
        return pts.Count == 0 ? BoundingBox.Empty : new BoundingBox(pts);
      }
    }

    #region adding
    public Guid Add(GeometryBase geometry) => Add(geometry, null);
    public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
    {
      var obj = AddObject(geometry?.Duplicate(), attributes);
      return obj?.Id ?? Guid.Empty;
    }

    /// <summary>Puts a new object in the table (the geometry is kept as given).</summary>
    internal RhinoObject AddObject(GeometryBase geometry, ObjectAttributes attributes, Guid? keepId = null, bool takeAttributes = false)
    {
      if (geometry == null || !geometry.IsValid) return null;
      var attrs = attributes == null ? Document.CreateDefaultAttributes() : takeAttributes ? attributes : attributes.Duplicate();
      if (keepId.HasValue) attrs.ObjectId = keepId.Value;
      if (attrs.ObjectId == Guid.Empty || m_live.ContainsKey(attrs.ObjectId)) attrs.ObjectId = Guid.NewGuid();
      var layer = Document.Layers[attrs.LayerIndex];
      if (layer == null || layer.IsDeleted) attrs.LayerIndex = Document.Layers.CurrentLayerIndex;
      var obj = RhinoObject.Create(geometry);
      obj.Setup(Document, geometry, attrs);
      m_all.Add(obj);
      m_live[obj.Id] = obj;
      Document.Modified = true;
      Document.UndoLog.Record(new UndoAction.ObjectAdded(obj));
      RhinoDoc.RaiseAddRhinoObject(new RhinoObjectEventArgs(obj));
      return obj;
    }

    public Guid AddCurve(Curve curve) => Add(curve, null);
    public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
    public Guid AddLine(Point3d from, Point3d to) => AddObject(new LineCurve(from, to), null)?.Id ?? Guid.Empty;
    public Guid AddLine(Point3d from, Point3d to, ObjectAttributes attributes) => AddObject(new LineCurve(from, to), attributes)?.Id ?? Guid.Empty;
    public Guid AddLine(Line line) => AddLine(line.From, line.To);
    public Guid AddLine(Line line, ObjectAttributes attributes) => AddLine(line.From, line.To, attributes);
    public Guid AddCircle(Circle circle) => AddCircle(circle, null);
    public Guid AddCircle(Circle circle, ObjectAttributes attributes) => AddObject(new ArcCurve(circle), attributes)?.Id ?? Guid.Empty;
    public Guid AddArc(Arc arc) => AddObject(new ArcCurve(arc), null)?.Id ?? Guid.Empty;
    public Guid AddArc(Arc arc, ObjectAttributes attributes) => AddObject(new ArcCurve(arc), attributes)?.Id ?? Guid.Empty;
    public Guid AddPolyline(IEnumerable<Point3d> points) => AddPolyline(points, null);
    public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes) => AddObject(new PolylineCurve(points), attributes)?.Id ?? Guid.Empty;
    public Guid AddRectangle(Rectangle3d rectangle) => AddRectangle(rectangle, null);
    public Guid AddRectangle(Rectangle3d rectangle, ObjectAttributes attributes)
    {
      var pts = new[] { rectangle.Corner(0), rectangle.Corner(1), rectangle.Corner(2), rectangle.Corner(3), rectangle.Corner(0) };
      return AddObject(new PolylineCurve(pts), attributes)?.Id ?? Guid.Empty;
    }
    public Guid AddPoint(Point3d point) => AddPoint(point, null);
    public Guid AddPoint(Point3d point, ObjectAttributes attributes) => AddObject(new Rhino.Geometry.Point(point), attributes)?.Id ?? Guid.Empty;
    public Guid AddPoint(double x, double y, double z) => AddPoint(new Point3d(x, y, z));
    public Guid[] AddPoints(IEnumerable<Point3d> points) => AddPoints(points, null);
    public Guid[] AddPoints(IEnumerable<Point3d> points, ObjectAttributes attributes) =>
      (points ?? new Point3d[0]).Select(p => AddPoint(p, attributes)).Where(id => id != Guid.Empty).ToArray();
    public Guid AddMesh(Mesh mesh) => Add(mesh, null);
    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);
    public Guid AddHatch(Hatch hatch) => Add(hatch, null);
    public Guid AddHatch(Hatch hatch, ObjectAttributes attributes) => Add(hatch, attributes);
    public Guid AddText(TextEntity text) => Add(text, null);
    public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);
    public Guid AddText(string text, Plane plane, double height, string fontName, bool bold, bool italic) =>
      AddText(text, plane, height, fontName, bold, italic, null);
    public Guid AddText(string text, Plane plane, double height, string fontName, bool bold, bool italic, ObjectAttributes attributes)
    {
      var entity = MakeText(text, plane, height, fontName, bold, italic);
      return AddObject(entity, attributes)?.Id ?? Guid.Empty;
    }

    internal static TextEntity MakeText(string text, Plane plane, double height, string fontName, bool bold, bool italic)
    {
      var entity = new TextEntity();
      entity.PlainText = text ?? string.Empty;
      entity.Plane = plane;
      entity.TextHeight = height;
      entity.Font = new Font(fontName, bold ? Font.FontWeight.Bold : Font.FontWeight.Normal, italic ? Font.FontStyle.Italic : Font.FontStyle.Upright, false, false);
      return entity;
    }

    public Guid AddLeader(string text, Plane plane, IEnumerable<Point2d> points) => AddLeader(text, plane, points, null);
    public Guid AddLeader(string text, Plane plane, IEnumerable<Point2d> points, ObjectAttributes attributes)
    {
      var leader = MakeLeader(text, plane, points, Document.DimStyles.Current);
      return leader == null ? Guid.Empty : AddObject(leader, attributes)?.Id ?? Guid.Empty;
    }
    public Guid AddLeader(Plane plane, IEnumerable<Point2d> points) => AddLeader(null, plane, points, null);

    internal static Leader MakeLeader(string text, Plane plane, IEnumerable<Point2d> points, DimensionStyle style = null)
    {
      var pts = (points ?? new Point2d[0]).Select(p => plane.PointAt(p.X, p.Y)).ToArray();
      if (pts.Length < 2) return null;
      return Leader.Create(text ?? string.Empty, plane, style, pts);
    }
    #endregion

    #region finding
    public RhinoObject FindId(Guid id) => id != Guid.Empty && m_live.TryGetValue(id, out var o) ? o : null;
    public RhinoObject Find(Guid id) => FindId(id);
    /// <summary>Finds by runtime serial number, deleted objects included.</summary>
    public RhinoObject Find(uint runtimeSerialNumber) => m_all.LastOrDefault(o => o.RuntimeSerialNumber == runtimeSerialNumber) ?? FindGrip(runtimeSerialNumber);
    RhinoObject FindGrip(uint sn) => Live.Where(o => o.CustomGrips != null).SelectMany(o => o.CustomGrips.Grips).FirstOrDefault(g => g.RuntimeSerialNumber == sn);
    public GeometryBase FindGeometry(Guid id) => FindId(id)?.Geometry;

    /// <summary>A live object or a grip of a live object, by id.</summary>
    internal RhinoObject FindIdOrGrip(Guid id) =>
      FindId(id) ?? Live.Where(o => o.CustomGrips != null).SelectMany(o => o.CustomGrips.Grips).FirstOrDefault(g => g.Id == id);

    public RhinoObject[] FindByFilter(ObjectEnumeratorSettings filter) => GetObjectList(filter).ToArray();
    public RhinoObject[] FindByLayer(Layer layer) => layer == null ? new RhinoObject[0] : Live.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
    public RhinoObject[] FindByLayer(string layerName) => FindByLayer(Document.Layers.FindName(layerName));
    public RhinoObject[] FindByObjectType(ObjectType filter) => Live.Where(o => (o.ObjectType & filter) != 0).ToArray();
    public RhinoObject[] FindByUserString(string key, string value, bool caseSensitive) =>
      Live.Where(o => string.Equals(o.Attributes.GetUserString(key), value, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)).ToArray();

    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
    {
      var s = settings ?? new ObjectEnumeratorSettings();
      var source = s.DeletedObjects ? m_all : Live.ToList();
      var result = source.Where(s.Accepts).ToList();
      if (s.IncludeGrips)
        result.AddRange(Live.Where(o => o.CustomGrips != null).SelectMany(o => o.CustomGrips.Grips).Where(s.Accepts));
      return result;
    }
    public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) => GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = typeFilter });
    public IEnumerable<RhinoObject> GetObjectList(Type typeFilter) => GetObjectList(new ObjectEnumeratorSettings { ClassTypeFilter = typeFilter });

    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
    {
      var result = Live.Where(o => o.SelectionState > 0).ToList();
      if (includeGrips)
        result.AddRange(Live.Where(o => o.CustomGrips != null).SelectMany(o => o.CustomGrips.Grips).Where(g => g.SelectionState > 0));
      return result;
    }
    public IEnumerable<RhinoObject> GetSelectedObjects(ObjectType filter) => GetSelectedObjects(false, false).Where(o => (o.ObjectType & filter) != 0);

    /// <summary>The live objects that are not hidden (the host's default enumeration).</summary>
    public IEnumerator<RhinoObject> GetEnumerator() => GetObjectList(new ObjectEnumeratorSettings()).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    #endregion

    #region replacing
    public bool Replace(Guid objectId, GeometryBase geometry) => Replace(objectId, geometry, false);
    public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes) => ReplaceObject(FindId(objectId), geometry?.Duplicate(), ignoreModes) != null;
    public bool Replace(Guid objectId, Curve curve) => Replace(objectId, (GeometryBase)curve);
    public bool Replace(Guid objectId, Rhino.Geometry.Point point) => Replace(objectId, (GeometryBase)point);
    public bool Replace(Guid objectId, Point3d point) => ReplaceObject(FindId(objectId), new Rhino.Geometry.Point(point), false) != null;
    public bool Replace(Guid objectId, Line line) => ReplaceObject(FindId(objectId), new LineCurve(line.From, line.To), false) != null;
    public bool Replace(Guid objectId, Circle circle) => ReplaceObject(FindId(objectId), new ArcCurve(circle), false) != null;
    public bool Replace(Guid objectId, Arc arc) => ReplaceObject(FindId(objectId), new ArcCurve(arc), false) != null;
    public bool Replace(Guid objectId, Polyline polyline) => ReplaceObject(FindId(objectId), new PolylineCurve(polyline), false) != null;
    public bool Replace(Guid objectId, TextEntity text) => Replace(objectId, (GeometryBase)text);
    public bool Replace(Guid objectId, Leader leader) => Replace(objectId, (GeometryBase)leader);
    public bool Replace(Guid objectId, Hatch hatch) => Replace(objectId, (GeometryBase)hatch);
    public bool Replace(Guid objectId, Mesh mesh) => Replace(objectId, (GeometryBase)mesh);
    public bool Replace(ObjRef objref, GeometryBase geometry) => objref != null && Replace(objref.ObjectId, geometry);
    public bool Replace(ObjRef objref, Curve curve) => objref != null && Replace(objref.ObjectId, (GeometryBase)curve);
    public bool Replace(ObjRef objref, RhinoObject newObject) => objref != null && newObject?.Geometry != null && Replace(objref.ObjectId, newObject.Geometry);

    /// <summary>Swaps the object for a new one with the same id (the old one is kept, deleted, for undo).</summary>
    internal RhinoObject ReplaceObject(RhinoObject old, GeometryBase geometry, bool ignoreModes)
    {
      if (old == null || old.IsDeleted || geometry == null || !geometry.IsValid) return null;
      if (!ignoreModes && old.IsLocked) return null;
      var attrs = old.Attributes.Duplicate();
      var obj = RhinoObject.Create(geometry);
      obj.Setup(Document, geometry, attrs);
      obj.SelectionState = old.SelectionState;
      var grips = old.CustomGrips;
      RhinoDoc.RaiseReplaceRhinoObject(new RhinoReplaceObjectEventArgs(Document, old, obj));
      // Already replaced inside the event (a node re-evaluating): that one stays, no second object under the id.
      if (old.IsDeleted) return FindId(old.Id);
      SwapIn(old, obj);
      Document.UndoLog.Record(new UndoAction.ObjectReplaced(old, obj));
      RhinoDoc.RaiseDeleteRhinoObject(new RhinoObjectEventArgs(old));
      RhinoDoc.RaiseAddRhinoObject(new RhinoObjectEventArgs(obj));
      if (grips != null)
      {
        // Grips follow the object once it is in: the registered enabler makes new ones, or the same ones move over.
        old.EnableCustomGrips(null);
        if (!CustomObjectGrips.Reenable(obj, grips.GetType())) obj.EnableCustomGrips(grips);
      }
      return obj;
    }

    void SwapIn(RhinoObject old, RhinoObject obj)
    {
      old.IsDeleted = true;
      old.SelectionState = 0;
      if (!m_all.Contains(obj)) m_all.Add(obj);
      obj.IsDeleted = false;
      m_live[obj.Id] = obj;
      Document.Modified = true;
    }

    /// <summary>Undo/redo of a replace: puts back the given object in place of the current one.</summary>
    internal void Restore(RhinoObject current, RhinoObject back)
    {
      RhinoDoc.RaiseReplaceRhinoObject(new RhinoReplaceObjectEventArgs(Document, current, back));
      SwapIn(current, back);
      Document.UndoLog.Record(new UndoAction.ObjectReplaced(current, back));
      RhinoDoc.RaiseDeleteRhinoObject(new RhinoObjectEventArgs(current));
      RhinoDoc.RaiseAddRhinoObject(new RhinoObjectEventArgs(back));
    }

    /// <summary>Builds the new geometry from the moved grips and puts it in place of (or next to) the owner.</summary>
    public RhinoObject GripUpdate(RhinoObject obj, bool deleteOriginal)
    {
      var owner = obj is GripObject g ? (g.Owner ?? obj) : obj;
      var grips = owner?.CustomGrips;
      if (owner == null || owner.IsDeleted) return null;
      var geometry = grips?.CallNewGeometry();
      if (geometry == null) return null;
      RhinoObject result;
      if (deleteOriginal)
      {
        result = ReplaceObject(owner, geometry, true);
        if (result != null && result.CustomGrips == grips) grips.Settle();
      }
      else result = AddObject(geometry, owner.Attributes);
      if (grips != null) grips.NewLocation = false;
      return result;
    }

    public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal) => Transform(FindId(objectId), xform, deleteOriginal);
    public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
    {
      if (obj == null || obj.IsDeleted) return Guid.Empty;
      var geometry = obj.Geometry.Duplicate();
      if (!geometry.Transform(xform)) return Guid.Empty;
      foreach (var ud in obj.Attributes.UserData.ToList()) ud.CallOnTransform(xform);
      if (deleteOriginal) return ReplaceObject(obj, geometry, false)?.Id ?? Guid.Empty;
      return AddObject(geometry, obj.Attributes)?.Id ?? Guid.Empty;
    }
    public Guid Transform(ObjRef objref, Transform xform, bool deleteOriginal) => Transform(objref?.Object(), xform, deleteOriginal);

    public Guid Duplicate(Guid objectId) => Duplicate(FindId(objectId));
    public Guid Duplicate(RhinoObject obj)
    {
      if (obj == null || obj.IsDeleted) return Guid.Empty;
      var attrs = obj.Attributes.Duplicate();
      attrs.ObjectId = Guid.Empty;
      return AddObject(obj.Geometry.Duplicate(), attrs)?.Id ?? Guid.Empty;
    }
    #endregion

    #region deleting
    public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet);
    public bool Delete(Guid objectId) => Delete(FindId(objectId), true);
    public bool Delete(RhinoObject obj) => Delete(obj, true, false);
    public bool Delete(RhinoObject obj, bool quiet) => Delete(obj, quiet, false);
    /// <summary>
    /// The quiet argument is never read here, so nothing is ever shown to the user. In RhinoCommon,
    /// passing false makes a message box appear when an object cannot be deleted.
    /// </summary>
    public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
    {
      if (obj == null || obj.IsDeleted || obj.Document != Document) return false;
      if (!ignoreModes && obj.IsLocked) return false;
      if (obj is GripObject) return false;
      obj.SelectionState = 0;
      obj.IsDeleted = true;
      m_live.Remove(obj.Id);
      Document.Modified = true;
      Document.UndoLog.Record(new UndoAction.ObjectDeleted(obj));
      RhinoDoc.RaiseDeleteRhinoObject(new RhinoObjectEventArgs(obj));
      return true;
    }
    public bool Delete(ObjRef objref, bool quiet) => objref != null && Delete(objref.Object(), quiet);
    public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds?.Count(id => Delete(id, quiet)) ?? 0;

    public bool Undelete(uint runtimeSerialNumber) => Undelete(m_all.LastOrDefault(o => o.RuntimeSerialNumber == runtimeSerialNumber));
    public bool Undelete(RhinoObject obj)
    {
      if (obj == null || !obj.IsDeleted || !m_all.Contains(obj) || m_live.ContainsKey(obj.Id)) return false;
      obj.IsDeleted = false;
      m_live[obj.Id] = obj;
      Document.Modified = true;
      Document.UndoLog.Record(new UndoAction.ObjectAdded(obj));
      RhinoDoc.RaiseUndeleteRhinoObject(new RhinoObjectEventArgs(obj));
      return true;
    }

    /// <summary>Removes the object from the document for good (no undo).</summary>
    public bool Purge(RhinoObject obj) => PurgeObject(obj);
    public bool Purge(uint runtimeSerialNumber) => PurgeObject(Find(runtimeSerialNumber));
    internal bool PurgeObject(RhinoObject obj)
    {
      if (obj == null || !m_all.Contains(obj)) return false;
      if (!obj.IsDeleted) Delete(obj, true, true);
      m_all.Remove(obj);
      RhinoDoc.RaisePurgeRhinoObject(new RhinoObjectEventArgs(obj));
      return true;
    }
    #endregion

    #region selecting
    public bool Select(Guid objectId) => Select(objectId, true);
    public bool Select(Guid objectId, bool select) => Select(objectId, select, true);
    public bool Select(Guid objectId, bool select, bool syncHighlight) => Select(objectId, select, syncHighlight, true);
    /// <summary>
    /// The syncHighlight argument is never read in this stub, so highlighting does not follow
    /// selection. In RhinoCommon, passing true highlights the object when it is selected and
    /// unhighlights it when it is not.
    /// </summary>
    public bool Select(Guid objectId, bool select, bool syncHighlight, bool persistentSelect)
    {
      var obj = FindIdOrGrip(objectId);
      return obj != null && SetSelection(obj, select, persistentSelect);
    }
    public bool Select(ObjRef objref) => objref != null && Select(objref.ObjectId, true);
    public bool Select(ObjRef objref, bool select) => objref != null && Select(objref.ObjectId, select);
    public int Select(IEnumerable<Guid> objectIds) => objectIds?.Count(id => Select(id, true)) ?? 0;
    public int Select(IEnumerable<Guid> objectIds, bool select) => objectIds?.Count(id => Select(id, select)) ?? 0;

    internal bool SetSelection(RhinoObject obj, bool select, bool persistent)
    {
      if (obj.IsDeleted) return false;
      if (select)
      {
        if (!obj.IsSelectable()) return false;
        if (obj.SelectionState > 0) { if (persistent) obj.SelectionState = 2; return true; }
        obj.SelectionState = persistent ? 2 : 1;
        RhinoDoc.RaiseSelectObjects(new RhinoObjectSelectionEventArgs(Document, true, new[] { obj }));
      }
      else
      {
        if (obj.SelectionState == 0) return true;
        obj.SelectionState = 0;
        RhinoDoc.RaiseDeselectObjects(new RhinoObjectSelectionEventArgs(Document, false, new[] { obj }));
      }
      return true;
    }

    public int UnselectAll() => UnselectAll(false);
    public int UnselectAll(bool ignorePersistentSelections)
    {
      var selected = GetSelectedObjects(true, true).Where(o => !ignorePersistentSelections || o.SelectionState != 2).ToList();
      foreach (var o in selected) o.SelectionState = 0;
      if (selected.Count > 0) RhinoDoc.RaiseDeselectAllObjects(new RhinoDeselectAllObjectsEventArgs(Document, selected.Count));
      return selected.Count;
    }
    #endregion

    #region modes and attributes
    /// <summary>
    /// In this stub the ignoreLayerMode argument of Hide, Show, Lock and Unlock is never read, so
    /// only the object's own mode decides the result. In RhinoCommon, passing true lets the object
    /// be hidden, shown or locked even when its layer is off or locked.
    /// </summary>
    public bool Hide(Guid objectId, bool ignoreLayerMode) => Hide(FindId(objectId), ignoreLayerMode);
    public bool Hide(RhinoObject obj, bool ignoreLayerMode) => SetMode(obj, ObjectMode.Hidden, ObjectMode.Normal, ObjectMode.Locked);
    public bool Hide(ObjRef objref, bool ignoreLayerMode) => Hide(objref?.Object(), ignoreLayerMode);
    public bool Show(Guid objectId, bool ignoreLayerMode) => Show(FindId(objectId), ignoreLayerMode);
    public bool Show(RhinoObject obj, bool ignoreLayerMode)
    {
      if (obj == null || obj.IsDeleted) return false;
      var attrs = obj.Attributes.Duplicate();
      if (attrs.Mode == ObjectMode.Hidden) attrs.Mode = ObjectMode.Normal;
      attrs.Visible = true;
      return ModifyAttributes(obj, attrs, true);
    }
    public bool Show(ObjRef objref, bool ignoreLayerMode) => Show(objref?.Object(), ignoreLayerMode);
    public bool Lock(Guid objectId, bool ignoreLayerMode) => Lock(FindId(objectId), ignoreLayerMode);
    public bool Lock(RhinoObject obj, bool ignoreLayerMode) => SetMode(obj, ObjectMode.Locked, ObjectMode.Normal, ObjectMode.Normal);
    public bool Lock(ObjRef objref, bool ignoreLayerMode) => Lock(objref?.Object(), ignoreLayerMode);
    public bool Unlock(Guid objectId, bool ignoreLayerMode) => Unlock(FindId(objectId), ignoreLayerMode);
    public bool Unlock(RhinoObject obj, bool ignoreLayerMode) => obj != null && (obj.Attributes.Mode != ObjectMode.Locked || SetMode(obj, ObjectMode.Normal, ObjectMode.Locked, ObjectMode.Locked));
    public bool Unlock(ObjRef objref, bool ignoreLayerMode) => Unlock(objref?.Object(), ignoreLayerMode);

    bool SetMode(RhinoObject obj, ObjectMode mode, ObjectMode from1, ObjectMode from2)
    {
      if (obj == null || obj.IsDeleted) return false;
      if (obj.Attributes.Mode == mode) return true;
      if (obj.Attributes.Mode != from1 && obj.Attributes.Mode != from2) return false;
      var attrs = obj.Attributes.Duplicate();
      attrs.Mode = mode;
      if (mode != ObjectMode.Normal) obj.SelectionState = 0;
      return ModifyAttributes(obj, attrs, true);
    }

    /// <summary>
    /// The quiet argument of these overloads is never read in this stub, so no warning is ever
    /// shown. In RhinoCommon, passing true turns warning message boxes off.
    /// </summary>
    public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(FindId(objectId), newAttributes, quiet);
    public bool ModifyAttributes(ObjRef objref, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(objref?.Object(), newAttributes, quiet);
    /// <summary>Gives the object the attributes (its id stays) and raises ModifyObjectAttributes.</summary>
    public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
    {
      if (obj == null || obj.IsDeleted || newAttributes == null) return false;
      var old = obj.CommittedAttributes ?? obj.Attributes.Duplicate();
      var attrs = ReferenceEquals(newAttributes, obj.Attributes) ? newAttributes : newAttributes.Duplicate();
      attrs.ObjectId = obj.Id;
      if (Document.Layers[attrs.LayerIndex] == null) attrs.LayerIndex = old.LayerIndex;
      obj.Attributes = attrs;
      obj.CommittedAttributes = attrs.Duplicate();
      Document.Modified = true;
      Document.UndoLog.Record(new UndoAction.AttributesModified(obj, old));
      RhinoDoc.RaiseModifyObjectAttributes(new RhinoModifyObjectAttributesEventArgs(Document, obj, old, obj.CommittedAttributes));
      return true;
    }

    internal bool CommitAttributes(RhinoObject obj) => ModifyAttributes(obj, obj.Attributes, true);
    #endregion
  }
}
