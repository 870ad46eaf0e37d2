// Stand-in of the CAD host's library (RhinoCommon): document objects (RhinoObject and its kinds), their
// attributes, object references and the object event arguments.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.DocObjects
{
  /// <summary>The display and document settings of one object.</summary>
  [Serializable]
  public class ObjectAttributes : CommonObject
  {
    List<int> m_groups = new List<int>();
    Dictionary<string, string> m_userStrings = new Dictionary<string, string>();

    public ObjectAttributes() { }

    public Guid ObjectId { get; set; } = Guid.Empty;
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public int LayerIndex { get; set; }
    public int LinetypeIndex { get; set; } = -1;
    public ObjectLinetypeSource LinetypeSource { get; set; } = ObjectLinetypeSource.LinetypeFromLayer;
    public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
    public Color ObjectColor { get; set; } = Color.Black;
    public ObjectPlotColorSource PlotColorSource { get; set; } = ObjectPlotColorSource.PlotColorFromLayer;
    public Color PlotColor { get; set; } = Color.Black;
    public double PlotWeight { get; set; }
    public int MaterialIndex { get; set; } = -1;
    public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
    public ObjectMode Mode { get; set; } = ObjectMode.Normal;
    public bool Visible { get; set; } = true;
    public int DisplayOrder { get; set; }
    public int WireDensity { get; set; } = 1;
    public ObjectDecoration ObjectDecoration { get; set; } = ObjectDecoration.None;
    public bool IsInstanceDefinitionObject => Mode == ObjectMode.InstanceDefinitionObject;
    /// <summary>Id of the display mode the object is drawn with, empty for the viewport's own.</summary>
    public Guid DisplayModeOverride { get; private set; } = Guid.Empty;

    public int GroupCount => m_groups.Count;
    public int[] GetGroupList() => m_groups.Count == 0 ? null : m_groups.ToArray();
    public void AddToGroup(int groupIndex) { if (groupIndex >= 0 && !m_groups.Contains(groupIndex)) m_groups.Add(groupIndex); }
    public void RemoveFromGroup(int groupIndex) => m_groups.Remove(groupIndex);
    public void RemoveFromAllGroups() => m_groups.Clear();

    public bool SetUserString(string key, string value)
    {
      if (string.IsNullOrEmpty(key)) return false;
      if (value == null) m_userStrings.Remove(key); else m_userStrings[key] = value;
      return true;
    }
    public string GetUserString(string key) => key != null && m_userStrings.TryGetValue(key, out var v) ? v : null;
    public System.Collections.Specialized.NameValueCollection GetUserStrings()
    {
      var c = new System.Collections.Specialized.NameValueCollection();
      foreach (var kv in m_userStrings) c.Add(kv.Key, kv.Value);
      return c;
    }
    public int UserStringCount => m_userStrings.Count;
    public bool DeleteUserString(string key) => key != null && m_userStrings.Remove(key);
    public void DeleteAllUserStrings() => m_userStrings.Clear();

    public bool SetDisplayModeOverride(Rhino.Display.DisplayModeDescription mode)
    {
      if (mode == null) return false;
      DisplayModeOverride = mode.Id;
      return true;
    }
    /// <summary>
    /// The viewport id is ignored in this stub, so the override holds for every viewport; in
    /// RhinoCommon this overload sets the override for that one viewport only.
    /// </summary>
    public bool SetDisplayModeOverride(Rhino.Display.DisplayModeDescription mode, Guid rhinoViewportId) => SetDisplayModeOverride(mode);
    public void RemoveDisplayModeOverride() { DisplayModeOverride = Guid.Empty; }

    /// <summary>A copy with the same values and copies of the user data.</summary>
    public ObjectAttributes Duplicate()
    {
      var c = (ObjectAttributes)MemberwiseClone();
      c.m_groups = new List<int>(m_groups);
      c.m_userStrings = new Dictionary<string, string>(m_userStrings);
      c.ResetUserDataForCopy();
      c.CopyUserDataFrom(this);
      return c;
    }

    void ResetUserDataForCopy()
    {
      var f = typeof(CommonObject).GetField("m_userData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
      f?.SetValue(this, null);
    }
  }

  /// <summary>An object of a document: geometry plus attributes.</summary>
  public class RhinoObject : ModelComponent
  {
    static uint s_nextSerial = 1;
    GeometryBase m_geometry;
    ObjectAttributes m_attributes;
    internal ObjectAttributes CommittedAttributes;
    internal int SelectionState;
    CustomObjectGrips m_grips;

    internal RhinoObject() { RuntimeSerialNumber = s_nextSerial++; }

    internal void Setup(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
    {
      Document = doc;
      SetGeometry(geometry);
      m_attributes = attributes;
      CommittedAttributes = attributes.Duplicate();
      base.IdIsLocked = true;
    }

    /// <summary>The serial number the next object made in this session gets.</summary>
    public static uint NextRuntimeSerialNumber => s_nextSerial;

    public RhinoDoc Document { get; internal set; }
    public uint RuntimeSerialNumber { get; }
    public GeometryBase Geometry => m_geometry;
    internal void SetGeometry(GeometryBase g) { m_geometry = g; if (g != null) g.DocOwner = this; }
    /// <summary>The object's geometry changed in place (the host's const geometry): the document keeps the old
    /// shape until CommitChanges.</summary>
    GeometryBase m_edited;
    internal void KeepBeforeEdit(GeometryBase edited) { SetGeometry(edited.Duplicate()); m_edited = edited; }

    public ObjectAttributes Attributes
    {
      get => m_attributes;
      set { if (value != null) m_attributes = value; }
    }

    public override Guid Id { get => m_attributes?.ObjectId ?? Guid.Empty; set { } }
    public override string Name { get => m_attributes?.Name ?? string.Empty; set { if (m_attributes != null) m_attributes.Name = value; } }

    public virtual ObjectType ObjectType => ObjectTypeOf(m_geometry);

    internal static ObjectType ObjectTypeOf(GeometryBase g)
    {
      switch (g)
      {
        case Curve _: return ObjectType.Curve;
        case Rhino.Geometry.Point _: return ObjectType.Point;
        case AnnotationBase _: return ObjectType.Annotation;
        case Hatch _: return ObjectType.Hatch;
        case Mesh _: return ObjectType.Mesh;
        case TextDot _: return ObjectType.TextDot;
        case Brep _: return ObjectType.Brep;
        default: return ObjectType.None;
      }
    }

    /// <summary>Hidden by its own mode (a hidden layer does not make the object hidden, only invisible).</summary>
    public bool IsHidden => m_attributes.Mode == ObjectMode.Hidden || !m_attributes.Visible;
    public bool IsLocked => m_attributes.Mode == ObjectMode.Locked;
    bool IsLayerHidden { get { var l = LayerOf(); return l != null && !l.IsVisible; } }
    bool IsLayerLocked { get { var l = LayerOf(); return l != null && l.IsLocked; } }
    Layer LayerOf()
    {
      var layers = Document?.Layers;
      int i = m_attributes.LayerIndex;
      return layers != null && i >= 0 && i < layers.Count ? layers[i] : null;
    }
    public bool IsNormal => !IsHidden && !IsLocked;
    /// <summary>Drawn: not hidden and on a visible layer.</summary>
    public bool Visible => !IsHidden && !IsLayerHidden;
    public bool IsInstanceDefinitionGeometry => m_attributes.Mode == ObjectMode.InstanceDefinitionObject;
    public bool IsSelectable() => IsSelectable(false, false, false, false);
    public bool IsSelectable(bool ignoreSelectionState, bool ignoreGripsState, bool ignoreLayerLocking, bool ignoreLayerVisibility)
      => !IsDeleted && !IsHidden && !IsLocked && (ignoreLayerVisibility || !IsLayerHidden) && (ignoreLayerLocking || !IsLayerLocked);

    /// <summary>0 not selected, 1 selected, 2 selected persistently.</summary>
    public int IsSelected(bool checkSubObjects) => IsDeleted ? 0 : SelectionState;

    public int Select(bool on) => Select(on, true);
    public int Select(bool on, bool syncHighlight) => Select(on, syncHighlight, true, false, false, false);
    /// <summary>
    /// Only on and persistentSelect are used in this stub; RhinoCommon also honors syncHighlight
    /// and the ignore flags, which decide whether a hidden, locked or gripped object may be
    /// selected.
    /// </summary>
    public int Select(bool on, bool syncHighlight, bool persistentSelect, bool ignoreGripsState, bool ignoreLayerLocking, bool ignoreLayerVisibility)
    {
      if (Document == null || IsDeleted) return 0;
      return Document.Objects.SetSelection(this, on, persistentSelect) ? SelectionState : 0;
    }

    /// <summary>Gives the changed attributes (and geometry) of this object to its document.</summary>
    public bool CommitChanges()
    {
      if (this is GripObject grip) { grip.Owner?.CustomGrips?.MarkChanged(); return grip.Owner != null; }
      if (Document == null || IsDeleted) return false;
      bool ok = Document.Objects.CommitAttributes(this);
      if (m_edited != null) { var g = m_edited; m_edited = null; ok = Document.Objects.ReplaceObject(this, g.Duplicate(), true) != null; }
      return ok;
    }

    public GeometryBase DuplicateGeometry() => m_geometry?.Duplicate();

    public int GroupCount => m_attributes.GroupCount;
    public int[] GetGroupList() => m_attributes.GetGroupList();

    public Material GetMaterial(bool frontMaterial)
    {
      var doc = Document;
      if (doc == null) return Material.DefaultMaterial;
      int index = m_attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject ? m_attributes.MaterialIndex : LayerOf()?.RenderMaterialIndex ?? -1;
      return index >= 0 && index < doc.Materials.Count ? doc.Materials[index] : Material.DefaultMaterial;
    }
    /// <summary>
    /// Both arguments are ignored in this stub, which gives the object's front material; in
    /// RhinoCommon, the component index and plug-in id pick the material.
    /// </summary>
    public Material GetMaterial(ComponentIndex componentIndex, Guid plugInId) => GetMaterial(true);

    Rhino.Render.RenderMaterial m_renderMaterial;
    /// <summary>The object's render material; setting one gives the object a document material made from it, as the host does.</summary>
    public Rhino.Render.RenderMaterial RenderMaterial
    {
      get => m_renderMaterial;
      set
      {
        m_renderMaterial = value;
        if (value?.SimulatedMaterial != null && Document != null) m_attributes.MaterialIndex = Document.Materials.Add(value.SimulatedMaterial);
      }
    }

    public bool GripsOn
    {
      get => m_grips != null;
      // Setting true does nothing in this stub, so only EnableCustomGrips turns grips on; in
      // RhinoCommon, setting true turns on the object's default grips.
      set { if (!value) m_grips = null; }
    }
    public bool GripsSelected => m_grips != null && m_grips.Grips.Any(g => g.SelectionState > 0);

    /// <summary>Turns on custom grips; null turns grips off.</summary>
    public bool EnableCustomGrips(CustomObjectGrips customGrips)
    {
      if (customGrips == null) { m_grips = null; return true; }
      if (IsDeleted) return false;
      m_grips = customGrips;
      customGrips.Attach(this);
      return true;
    }
    internal CustomObjectGrips CustomGrips => m_grips;

    public GripObject[] GetGrips() => m_grips?.Grips.Cast<GripObject>().ToArray();

    public string ShortDescription(bool plural) => ObjectType.ToString().ToLowerInvariant() + (plural ? "s" : "");
    public override string ToString() => GetType().Name + " " + Id;

    /// <summary>Makes the object of the right kind for the geometry.</summary>
    internal static RhinoObject Create(GeometryBase geometry)
    {
      switch (geometry)
      {
        case Curve _: return new CurveObject();
        case Rhino.Geometry.Point _: return new PointObject();
        case TextEntity _: return new TextObject();
        case Leader _: return new LeaderObject();
        case AnnotationBase _: return new AnnotationObjectBase();
        case Hatch _: return new HatchObject();
        default: return new RhinoObject();
      }
    }
  }

  public class CurveObject : RhinoObject
  {
    internal CurveObject() { }
    public Curve CurveGeometry => Geometry as Curve;
  }

  public class PointObject : RhinoObject
  {
    internal PointObject() { }
    public Rhino.Geometry.Point PointGeometry => Geometry as Rhino.Geometry.Point;
  }

  public class AnnotationObjectBase : RhinoObject
  {
    internal AnnotationObjectBase() { }
    public AnnotationBase AnnotationGeometry => Geometry as AnnotationBase;
    public string DisplayText => (Geometry as AnnotationBase)?.PlainText;
  }

  public class TextObject : AnnotationObjectBase
  {
    internal TextObject() { }
    public TextEntity TextGeometry => Geometry as TextEntity;
  }

  public class LeaderObject : AnnotationObjectBase
  {
    internal LeaderObject() { }
    public Leader LeaderGeometry => Geometry as Leader;
  }

  public class HatchObject : RhinoObject
  {
    internal HatchObject() { }
    public Hatch HatchGeometry => Geometry as Hatch;
  }

  /// <summary>A grip: an editing point of an object with grips on.</summary>
  public class GripObject : RhinoObject
  {
    Point3d m_current;

    internal GripObject() { }

    public Guid OwnerId => Owner?.Id ?? Guid.Empty;
    internal RhinoObject Owner { get; set; }
    Point3d m_original;
    public Point3d OriginalLocation { get => m_original; set { m_original = value; if (!Moved) m_current = value; } }
    public Point3d CurrentLocation
    {
      get => m_current;
      set { m_current = value; Moved = !m_current.EpsilonEquals(OriginalLocation, 0.0); Owner?.CustomGrips?.MarkChanged(); }
    }
    public bool Moved { get; private set; }
    public override ObjectType ObjectType => ObjectType.Grip;

    public void Move(Transform xform) { var p = OriginalLocation; p.Transform(xform); CurrentLocation = p; }
    public void Move(Vector3d delta) => CurrentLocation = OriginalLocation + delta;
    public void Move(Point3d newLocation) => CurrentLocation = newLocation;
    public void UndoMove() => CurrentLocation = OriginalLocation;
  }

  /// <summary>Names the part of an object (a grip, a segment...) a selection refers to.</summary>
  public struct ComponentIndex
  {
    public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
    public ComponentIndexType ComponentIndexType { get; }
    public int Index { get; }
    public static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);
  }
  public enum ComponentIndexType { InvalidType = 0, PolycurveSegment = 11, NoType = 0xFFFFFFF }

  /// <summary>A reference to a document object, as a pick gives it.</summary>
  public class ObjRef : IDisposable
  {
    readonly RhinoDoc m_doc;
    RhinoObject m_object;
    readonly Point3d m_pickPoint = Point3d.Unset;

    public ObjRef(Guid id) : this(RhinoDoc.ActiveDoc, id) { }
    public ObjRef(RhinoDoc doc, Guid id) { m_doc = doc; ObjectId = id; }
    public ObjRef(RhinoObject rhinoObject) { m_object = rhinoObject; m_doc = rhinoObject?.Document; ObjectId = rhinoObject?.Id ?? Guid.Empty; }
    internal ObjRef(RhinoObject rhinoObject, Point3d pickPoint, DocObjects.SelectionMethod method) : this(rhinoObject)
    {
      m_pickPoint = pickPoint;
      m_method = method;
    }
    readonly DocObjects.SelectionMethod m_method = DocObjects.SelectionMethod.Other;

    public Guid ObjectId { get; }
    public uint RuntimeSerialNumber => Object()?.RuntimeSerialNumber ?? 0;
    public RhinoDoc Document => m_doc;

    public RhinoObject Object()
    {
      if (m_object != null && !m_object.IsDeleted) return m_object;
      var found = m_doc?.Objects.FindId(ObjectId);
      if (found != null) m_object = found;
      return found ?? m_object;
    }
    public GeometryBase Geometry() => Object()?.Geometry;
    public Curve Curve() => Geometry() as Curve;
    public Rhino.Geometry.Point Point() => Geometry() as Rhino.Geometry.Point;
    public TextEntity TextEntity() => Geometry() as TextEntity;
    public Mesh Mesh() => Geometry() as Mesh;
    public Hatch Hatch() => Geometry() as Hatch;
    public DocObjects.SelectionMethod SelectionMethod() => m_method;
    public Point3d SelectionPoint() => m_pickPoint;

    /// <summary>The curve and the parameter of the pick on it (the curve's start when there was no pick point).</summary>
    public Curve CurveParameter(out double parameter)
    {
      var c = Curve();
      parameter = 0;
      if (c == null) return null;
      if (m_pickPoint.IsValid && c.ClosestPoint(m_pickPoint, out double t)) parameter = t;
      else parameter = c.Domain.T0;
      return c;
    }

    /// <summary>
    /// The stub holds nothing to release, so this does nothing; in RhinoCommon, Dispose frees the
    /// native reference the ObjRef wraps.
    /// </summary>
    public void Dispose() { }
  }

  public class RhinoObjectEventArgs : EventArgs
  {
    internal RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; ObjectId = obj?.Id ?? Guid.Empty; }
    public Guid ObjectId { get; }
    public RhinoObject TheObject { get; }
  }

  public class RhinoObjectSelectionEventArgs : EventArgs
  {
    internal RhinoObjectSelectionEventArgs(RhinoDoc doc, bool selected, RhinoObject[] objects) { Document = doc; Selected = selected; RhinoObjects = objects; }
    public RhinoDoc Document { get; }
    public bool Selected { get; }
    public RhinoObject[] RhinoObjects { get; }
  }

  public class RhinoDeselectAllObjectsEventArgs : EventArgs
  {
    internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count) { Document = doc; ObjectCount = count; }
    public RhinoDoc Document { get; }
    public int ObjectCount { get; }
  }

  public class RhinoReplaceObjectEventArgs : EventArgs
  {
    internal RhinoReplaceObjectEventArgs(RhinoDoc doc, RhinoObject oldObject, RhinoObject newObject)
    { Document = doc; OldRhinoObject = oldObject; NewRhinoObject = newObject; ObjectId = oldObject?.Id ?? Guid.Empty; }
    public RhinoDoc Document { get; }
    public Guid ObjectId { get; }
    public RhinoObject OldRhinoObject { get; }
    public RhinoObject NewRhinoObject { get; }
  }

  public class RhinoModifyObjectAttributesEventArgs : EventArgs
  {
    internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
    { Document = doc; RhinoObject = obj; OldAttributes = oldAttributes; NewAttributes = newAttributes; }
    public RhinoDoc Document { get; }
    public RhinoObject RhinoObject { get; }
    public ObjectAttributes OldAttributes { get; }
    public ObjectAttributes NewAttributes { get; }
  }

  /// <summary>Which objects an enumeration of the object table gives.</summary>
  public class ObjectEnumeratorSettings
  {
    public ObjectEnumeratorSettings() { }
    public bool NormalObjects { get; set; } = true;
    public bool LockedObjects { get; set; } = true;
    public bool HiddenObjects { get; set; }
    public bool ActiveObjects { get; set; } = true;
    public bool ReferenceObjects { get; set; } = true;
    public bool IdefObjects { get; set; }
    public bool DeletedObjects { get; set; }
    public bool IncludeLights { get; set; }
    public bool IncludeGrips { get; set; }
    public bool IncludePhantoms { get; set; }
    public bool SelectedObjectsFilter { get; set; }
    public bool VisibleFilter { get; set; }
    public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
    public Type ClassTypeFilter { get; set; }
    public int LayerIndexFilter { get; set; } = -1;
    public string NameFilter { get; set; }

    /// <summary>
    /// ActiveObjects, ReferenceObjects, IncludeLights and IncludePhantoms are never read here, so
    /// they filter nothing in this stub; RhinoCommon's enumeration filters on them.
    /// </summary>
    internal bool Accepts(RhinoObject o)
    {
      if (o.IsDeleted && !DeletedObjects) return false;
      if (!o.IsDeleted || !DeletedObjects)
      {
        bool hidden = o.IsHidden, locked = o.IsLocked;
        if (hidden && !HiddenObjects) return false;
        if (!hidden && locked && !LockedObjects) return false;
        if (!hidden && !locked && !NormalObjects) return false;
      }
      if (o.IsInstanceDefinitionGeometry && !IdefObjects) return false;
      if (o is GripObject && !IncludeGrips) return false;
      if (SelectedObjectsFilter && o.IsSelected(false) == 0) return false;
      if (VisibleFilter && !o.Visible) return false;
      if (ObjectTypeFilter != ObjectType.AnyObject && (o.ObjectType & ObjectTypeFilter) == 0) return false;
      if (ClassTypeFilter != null && !ClassTypeFilter.IsInstanceOfType(o)) return false;
      if (LayerIndexFilter >= 0 && o.Attributes.LayerIndex != LayerIndexFilter) return false;
      if (!string.IsNullOrEmpty(NameFilter) && !WildcardMatch(o.Name ?? "", NameFilter)) return false;
      return true;
    }

    static bool WildcardMatch(string text, string pattern)
    {
      var rx = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
      return System.Text.RegularExpressions.Regex.IsMatch(text, rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
  }
}
