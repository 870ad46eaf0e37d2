// Stand-in of the CAD host's library (RhinoCommon): Rhino.Display. The host draws nothing here
// (it is the renderer); conduit and pipeline state and the viewport camera are kept and computed.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
  public enum PointStyle
  {
    None = 0,
    Simple = 1,
    ControlPoint = 2,
    ActivePoint = 3,
    X = 4,
    RoundSimple = 5,
    RoundControlPoint = 6,
    RoundActivePoint = 7,
    Square = 8,
    Circle = 9,
    Triangle = 10,
    Heart = 11,
    Chevron = 12,
    Clover = 13,
    Tag = 14,
    Asterisk = 15,
    Pin = 16,
    ArrowTail = 17,
    ArrowTip = 18,
    Diamond = 19,
    Cross = 20,
    Hexagon = 21,
    SimpleArrowX = 22,
    Variable = 23,
  }

  public enum ViewportType
  {
    StandardModelingViewport = 0,
    PageViewMainViewport = 1,
    DetailViewport = 2,
  }

  /// <summary>Display conduit: the host calls its overridables while it draws; enabled conduits are kept.</summary>
  public class DisplayConduit
  {
    static readonly List<DisplayConduit> s_enabled = new List<DisplayConduit>();
    bool m_enabled;

    protected DisplayConduit() { }

    public bool Enabled
    {
      get { return m_enabled; }
      set
      {
        if (m_enabled == value) return;
        m_enabled = value;
        lock (s_enabled)
        {
          if (value) s_enabled.Add(this);
          else s_enabled.Remove(this);
        }
      }
    }

    /// <summary>The conduits enabled now, in the order they were enabled.</summary>
    internal static DisplayConduit[] EnabledConduits
    {
      get { lock (s_enabled) return s_enabled.ToArray(); }
    }

    protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
    protected virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { CalculateBoundingBox(e); }
    protected virtual void PreDrawObjects(DrawEventArgs e) { }
    protected virtual void PostDrawObjects(DrawEventArgs e) { }
    protected virtual void DrawForeground(DrawEventArgs e) { }
    protected virtual void DrawOverlay(DrawEventArgs e) { }

    /// <summary>The bounding box the enabled conduits add to the scene of a viewport.</summary>
    internal static BoundingBox ConduitsBoundingBox(RhinoViewport viewport, bool zoomExtents)
    {
      var args = new CalculateBoundingBoxEventArgs(viewport);
      foreach (var c in EnabledConduits)
      {
        if (zoomExtents) c.CalculateBoundingBoxZoomExtents(args);
        else c.CalculateBoundingBox(args);
      }
      return args.BoundingBox;
    }
  }

  public class DrawEventArgs : EventArgs
  {
    readonly RhinoViewport m_viewport;
    readonly RhinoDoc m_doc;
    DisplayPipeline m_display;

    internal DrawEventArgs(RhinoViewport viewport, RhinoDoc doc)
    {
      m_viewport = viewport;
      m_doc = doc;
    }

    internal DrawEventArgs(DisplayPipeline display, RhinoDoc doc)
    {
      m_display = display;
      m_viewport = display?.Viewport;
      m_doc = doc;
    }

    public RhinoViewport Viewport => m_viewport;
    public RhinoDoc RhinoDoc => m_doc;
    public DisplayPipeline Display => m_display ?? (m_display = new DisplayPipeline(m_viewport));
  }

  public class CalculateBoundingBoxEventArgs : DrawEventArgs
  {
    BoundingBox m_bbox = BoundingBox.Empty;

    internal CalculateBoundingBoxEventArgs(RhinoViewport viewport) : base(viewport, viewport?.ParentView?.Document) { }

    public BoundingBox BoundingBox => m_bbox;

    public void IncludeBoundingBox(BoundingBox box)
    {
      if (!box.IsValid) return;
      if (m_bbox.IsValid) m_bbox.Union(box);
      else m_bbox = box;
    }
  }

  /// <summary>
  /// The drawing pipeline of a viewport. The stand-in has no screen: draw calls draw nothing;
  /// the model transform stack and the state the code reads back are kept.
  /// </summary>
  public class DisplayPipeline
  {
    readonly RhinoViewport m_viewport;
    readonly Stack<Transform> m_modelTransforms = new Stack<Transform>();

    internal DisplayPipeline(RhinoViewport viewport)
    {
      m_viewport = viewport;
      ModelTransform = Transform.Identity;
    }

    public RhinoViewport Viewport => m_viewport;

    /// <summary>True while the host redraws during a dynamic operation (a Get with dynamic drawing).</summary>
    public bool IsDynamicDisplay { get; internal set; }

    public Transform ModelTransform { get; private set; }

    public void PushModelTransform(Transform xform)
    {
      m_modelTransforms.Push(ModelTransform);
      ModelTransform = ModelTransform * xform;
    }

    public void PopModelTransform()
    {
      if (m_modelTransforms.Count > 0)
        ModelTransform = m_modelTransforms.Pop();
    }

    // Points
    public void DrawPoint(Point3d point) { }
    public void DrawPoint(Point3d point, Color color) { }
    public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
    public void DrawPoint(Point3d point, PointStyle style, float radius, Color color) { }
    public void DrawPoint(Point3d point, PointStyle style, Color strokeColor, Color fillColor, float radius, float strokeWidth,
      float secondarySize, float rotationRadians, bool diameterIsInPixels, bool autoScaleForDpi) { }
    public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, int radius, Color color) { }
    public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, float radius, Color color) { }
    public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, Color strokeColor, Color fillColor, float radius,
      float strokeWidth, float secondarySize, float rotationRadians, bool diameterIsInPixels, bool autoScaleForDpi) { }

    // Lines and curves
    public void DrawLine(Line line, Color color) { }
    public void DrawLine(Line line, Color color, int thickness) { }
    public void DrawLine(Point3d from, Point3d to, Color color) { }
    public void DrawLine(Point3d from, Point3d to, Color color, int thickness) { }
    public void DrawDottedLine(Line line, Color color) { }
    public void DrawDottedLine(Point3d from, Point3d to, Color color) { }
    public void DrawDottedPolyline(IEnumerable<Point3d> points, Color color, bool close) { }
    public void DrawPolyline(IEnumerable<Point3d> polyline, Color color) { }
    public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) { }
    public void DrawCurve(Curve curve, Color color) { }
    public void DrawCurve(Curve curve, Color color, int thickness) { }
    public void DrawCurve(Curve curve, DisplayPen pen) { }
    public void DrawCircle(Circle circle, Color color) { }
    public void DrawCircle(Circle circle, Color color, int thickness) { }
    public void DrawArc(Arc arc, Color color) { }
    public void DrawArc(Arc arc, Color color, int thickness) { }
    public void DrawBox(BoundingBox box, Color color) { }
    public void DrawBox(BoundingBox box, Color color, int thickness) { }

    // Arrows
    public void DrawArrow(Line line, Color color) { }
    public void DrawArrow(Line line, Color color, double screenSize, double relativeSize) { }
    public void DrawArrowHead(Point3d tip, Vector3d direction, Color color, double screenSize, double worldSize) { }
    public void DrawDirectionArrow(Point3d location, Vector3d direction, Color color) { }

    // Text
    public void DrawDot(Point3d worldPosition, string text) { }
    public void DrawDot(Point3d worldPosition, string text, Color dotColor, Color textColor) { }
    public void DrawDot(TextDot dot, Color fillColor, Color textColor, Color borderColor) { }
    public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified) { }
    public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height) { }
    public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height, string fontface) { }
    public void Draw2dText(string text, Color color, Point3d worldCoordinate, bool middleJustified) { }
    public void Draw2dText(string text, Color color, Point3d worldCoordinate, bool middleJustified, int height) { }
    public void Draw2dText(string text, Color color, Point3d worldCoordinate, bool middleJustified, int height, string fontface) { }
    public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface) { }
    public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface, bool bold, bool italic) { }
    public void Draw3dText(Text3d text, Color color) { }
    public void Draw3dText(Text3d text, Color color, Plane textPlane) { }
    public void Draw3dText(Text3d text, Color color, Point3d textPlaneOrigin) { }
    public void DrawText(TextEntity text, Color color) { }
    public void DrawText(TextEntity text, Color color, double scale) { }
    public void DrawText(TextEntity text, Color color, Transform xform) { }
    public void DrawAnnotation(AnnotationBase annotation, Color color) { }

    // Meshes
    public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { }
    public void DrawMeshWires(Mesh mesh, Color color) { }
  }

  /// <summary>Pen of the display: colour, width and the dash pattern of a linetype.</summary>
  public class DisplayPen
  {
    public Color Color { get; set; }
    public float Thickness { get; set; } = 1f;
    public float PatternLengthInWorldUnits { get; set; }
    public bool PatternBySegment { get; set; }
    readonly List<float> m_pattern = new List<float>();

    public float[] PatternAsArray() => m_pattern.ToArray();
    public void SetPattern(IEnumerable<float> dashesAndGaps)
    {
      m_pattern.Clear();
      if (dashesAndGaps != null) m_pattern.AddRange(dashesAndGaps);
    }

    /// <summary>A pen drawing with the dashes and gaps of a linetype, scaled by patternScale.</summary>
    public static DisplayPen FromLinetype(Linetype linetype, Color color, double patternScale)
    {
      var pen = new DisplayPen { Color = color };
      if (linetype != null)
      {
        var pattern = new List<float>();
        for (int i = 0; i < linetype.SegmentCount; i++)
        {
          linetype.GetSegment(i, out double length, out bool isSolid);
          pattern.Add((float)(Math.Abs(length) * patternScale));
        }
        pen.SetPattern(pattern);
      }
      return pen;
    }
  }

  /// <summary>Material of shaded display: diffuse colour, transparency and bitmap texture.</summary>
  public class DisplayMaterial
  {
    string m_frontTexture;
    string m_backTexture;

    public DisplayMaterial() { Diffuse = Color.White; }
    public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
    public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }

    public Color Diffuse { get; set; }
    public double Transparency { get; set; }
    public bool IsTwoSided { get; set; }

    /// <summary>Sets the bitmap texture of the front (or back) face; false when the file does not exist.</summary>
    public bool SetBitmapTexture(string filename, bool front)
    {
      if (string.IsNullOrEmpty(filename) || !System.IO.File.Exists(filename))
        return false;
      if (front) m_frontTexture = filename;
      else m_backTexture = filename;
      return true;
    }

    internal string GetBitmapTextureFile(bool front) => front ? m_frontTexture : m_backTexture;
  }

  /// <summary>A display mode of the host (Wireframe, Shaded, Rendered...).</summary>
  public class DisplayModeDescription
  {
    static readonly DisplayModeDescription[] s_modes =
    {
      new DisplayModeDescription("Wireframe", new Guid("1E2F0D0A-5E76-4C04-8F12-2F1E6A0B0001")),
      new DisplayModeDescription("Shaded", new Guid("1E2F0D0A-5E76-4C04-8F12-2F1E6A0B0002")),
      new DisplayModeDescription("Rendered", new Guid("1E2F0D0A-5E76-4C04-8F12-2F1E6A0B0003")),
      new DisplayModeDescription("Ghosted", new Guid("1E2F0D0A-5E76-4C04-8F12-2F1E6A0B0004")),
      new DisplayModeDescription("X-Ray", new Guid("1E2F0D0A-5E76-4C04-8F12-2F1E6A0B0005")),
      new DisplayModeDescription("Technical", new Guid("1E2F0D0A-5E76-4C04-8F12-2F1E6A0B0006")),
      new DisplayModeDescription("Artistic", new Guid("1E2F0D0A-5E76-4C04-8F12-2F1E6A0B0007")),
      new DisplayModeDescription("Pen", new Guid("1E2F0D0A-5E76-4C04-8F12-2F1E6A0B0008")),
    };

    DisplayModeDescription(string name, Guid id) { EnglishName = name; Id = id; }

    public string EnglishName { get; }
    public string LocalName => EnglishName;
    public Guid Id { get; }

    public static DisplayModeDescription[] GetDisplayModes() => (DisplayModeDescription[])s_modes.Clone();

    public static DisplayModeDescription GetDisplayMode(Guid id)
    {
      foreach (var m in s_modes)
        if (m.Id == id) return m;
      return null;
    }

    /// <summary>The display mode with that English name (case-insensitive, as the host compares), or null.</summary>
    public static DisplayModeDescription FindByName(string englishName)
    {
      if (string.IsNullOrEmpty(englishName)) return null;
      foreach (var m in s_modes)
        if (string.Equals(m.EnglishName, englishName, StringComparison.OrdinalIgnoreCase))
          return m;
      return null;
    }

    public override string ToString() => EnglishName;
  }

  /// <summary>3D text as the display (and 3dm files) take it.</summary>
  public class Text3d : IDisposable
  {
    public Text3d(string text) : this(text, Plane.WorldXY, 1.0) { }
    public Text3d(string text, Plane plane, double height)
    {
      Text = text;
      TextPlane = plane;
      Height = height;
      FontFace = "Arial";
    }

    public string Text { get; set; }
    public Plane TextPlane { get; set; }
    public double Height { get; set; }
    public string FontFace { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public TextHorizontalAlignment HorizontalAlignment { get; set; }
    public TextVerticalAlignment VerticalAlignment { get; set; }

    public void Dispose() { }
  }

  /// <summary>
  /// A view of the document. The stand-in has one parallel "Top" view of a fixed client size;
  /// its camera (target, scale) is kept and used by the viewport's coordinate conversions.
  /// </summary>
  public class RhinoView
  {
    readonly RhinoViewport m_viewport;

    internal RhinoView(RhinoDoc document, string name)
      : this(document, name, new Rectangle(0, 0, 1200, 800)) { }

    internal RhinoView(RhinoDoc document, string name, Rectangle screenRectangle)
    {
      Document = document;
      ScreenRectangle = screenRectangle;
      m_viewport = new RhinoViewport(this, name);
      RuntimeSerialNumber = ++s_nextSerial;
    }

    static uint s_nextSerial;

    public RhinoDoc Document { get; }
    public uint RuntimeSerialNumber { get; }
    public RhinoViewport MainViewport => m_viewport;
    public RhinoViewport ActiveViewport => m_viewport;
    public bool Maximized { get; set; }
    public Rectangle ScreenRectangle { get; internal set; }
    public Rectangle ClientRectangle => new Rectangle(0, 0, ScreenRectangle.Width, ScreenRectangle.Height);

    /// <summary>Number of redraws asked of this view.</summary>
    internal int RedrawCount { get; private set; }

    /// <summary>Redraws the view: the stand-in has no screen, so it only counts the request.</summary>
    public void Redraw() { RedrawCount++; }

    public override string ToString() => m_viewport.Name;
  }

  /// <summary>
  /// Viewport of a view: a parallel projection looking down the world Z axis onto the XY plane
  /// (the "Top" view). World point p shows at client pixel
  /// x = (p.X - target.X) * scale + width / 2, y = height / 2 - (p.Y - target.Y) * scale.
  /// </summary>
  public class RhinoViewport
  {
    readonly RhinoView m_parent;
    Point3d m_target = Point3d.Origin;
    double m_pixelsPerUnit = 10.0;
    const double FrustumDepth = 1000.0;

    internal RhinoViewport(RhinoView parent, string name)
    {
      m_parent = parent;
      Name = name;
      ViewportType = ViewportType.StandardModelingViewport;
      ConstructionPlane = Plane.WorldXY;
    }

    public RhinoView ParentView => m_parent;
    public string Name { get; set; }
    public ViewportType ViewportType { get; internal set; }
    public Plane ConstructionPlane { get; set; }
    public bool IsParallelProjection => true;
    public Point3d CameraTarget => m_target;
    public Point3d CameraLocation => new Point3d(m_target.X, m_target.Y, m_target.Z + FrustumDepth);
    public Vector3d CameraDirection => new Vector3d(0, 0, -1);
    public Vector3d CameraUp => new Vector3d(0, 1, 0);

    int Width => m_parent != null ? m_parent.ScreenRectangle.Width : 1200;
    int Height => m_parent != null ? m_parent.ScreenRectangle.Height : 800;

    public Rectangle Bounds => new Rectangle(0, 0, Width, Height);
    public Size Size => new Size(Width, Height);

    public void SetCameraTarget(Point3d targetLocation, bool updateCameraLocation) { m_target = targetLocation; }

    public Point2d WorldToClient(Point3d worldPoint)
    {
      return new Point2d((worldPoint.X - m_target.X) * m_pixelsPerUnit + Width / 2.0,
                         Height / 2.0 - (worldPoint.Y - m_target.Y) * m_pixelsPerUnit);
    }

    /// <summary>The world line (from the near to the far side of the view) under a client pixel.</summary>
    public Line ClientToWorld(Point2d clientPoint)
    {
      double x = m_target.X + (clientPoint.X - Width / 2.0) / m_pixelsPerUnit;
      double y = m_target.Y + (Height / 2.0 - clientPoint.Y) / m_pixelsPerUnit;
      return new Line(new Point3d(x, y, m_target.Z + FrustumDepth), new Point3d(x, y, m_target.Z - FrustumDepth));
    }

    public Line ClientToWorld(System.Drawing.Point clientPoint) => ClientToWorld(new Point2d(clientPoint.X, clientPoint.Y));

    public System.Drawing.Point ScreenToClient(System.Drawing.Point screenPoint)
    {
      var r = m_parent != null ? m_parent.ScreenRectangle : Rectangle.Empty;
      return new System.Drawing.Point(screenPoint.X - r.X, screenPoint.Y - r.Y);
    }

    public System.Drawing.Point ClientToScreen(System.Drawing.Point clientPoint)
    {
      var r = m_parent != null ? m_parent.ScreenRectangle : Rectangle.Empty;
      return new System.Drawing.Point(clientPoint.X + r.X, clientPoint.Y + r.Y);
    }

    public Point2d ClientToScreen(Point2d clientPoint)
    {
      var r = m_parent != null ? m_parent.ScreenRectangle : Rectangle.Empty;
      return new Point2d(clientPoint.X + r.X, clientPoint.Y + r.Y);
    }

    /// <summary>Pixels per world unit at a point (the same everywhere in a parallel view).</summary>
    public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit)
    {
      pixelsPerUnit = m_pixelsPerUnit;
      return pixelsPerUnit > 0;
    }

    /// <summary>The box of world space the view shows, from the near to the far side.</summary>
    public BoundingBox GetFrustumBoundingBox()
    {
      double hw = Width / 2.0 / m_pixelsPerUnit, hh = Height / 2.0 / m_pixelsPerUnit;
      return new BoundingBox(new Point3d(m_target.X - hw, m_target.Y - hh, m_target.Z - FrustumDepth),
                             new Point3d(m_target.X + hw, m_target.Y + hh, m_target.Z + FrustumDepth));
    }

    /// <summary>Transform between world, camera, clip and screen coordinates of this view.</summary>
    public Transform GetTransform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem)
    {
      Transform toWorld = ToWorld(sourceSystem);
      Transform fromWorld = ToWorld(destinationSystem);
      if (!fromWorld.TryGetInverse(out Transform inv))
        return Transform.Unset;
      return inv * toWorld;
    }

    // Maps coordinates of a system to world coordinates.
    Transform ToWorld(CoordinateSystem system)
    {
      var xf = Transform.Identity;
      double s = m_pixelsPerUnit;
      switch (system)
      {
        case CoordinateSystem.Screen:
          // world = target + ((sx - w/2) / s, (h/2 - sy) / s, z)
          xf.M00 = 1.0 / s; xf.M03 = m_target.X - Width / 2.0 / s;
          xf.M11 = -1.0 / s; xf.M13 = m_target.Y + Height / 2.0 / s;
          xf.M22 = 1.0; xf.M23 = m_target.Z;
          break;
        case CoordinateSystem.Clip:
          // clip -1..1 spans the view
          xf.M00 = Width / 2.0 / s; xf.M03 = m_target.X;
          xf.M11 = Height / 2.0 / s; xf.M13 = m_target.Y;
          xf.M22 = FrustumDepth; xf.M23 = m_target.Z;
          break;
        case CoordinateSystem.Camera:
          xf.M03 = m_target.X; xf.M13 = m_target.Y; xf.M23 = m_target.Z + FrustumDepth;
          break;
      }
      return xf;
    }

    /// <summary>Centres the view on the box and scales it so the box fills the view (with a small margin).</summary>
    public bool ZoomBoundingBox(BoundingBox box)
    {
      if (!box.IsValid) return false;
      m_target = box.Center;
      double dx = box.Max.X - box.Min.X, dy = box.Max.Y - box.Min.Y;
      double sx = dx > RhinoMath.ZeroTolerance ? Width / dx : double.MaxValue;
      double sy = dy > RhinoMath.ZeroTolerance ? Height / dy : double.MaxValue;
      double s = Math.Min(sx, sy);
      if (s == double.MaxValue) return true; // a point: keep the scale, centre on it
      m_pixelsPerUnit = s * 0.9;
      return true;
    }

    /// <summary>Zooms to the visible objects of the document and what the enabled conduits show.</summary>
    public bool ZoomExtents()
    {
      BoundingBox box = BoundingBox.Empty;
      var doc = m_parent?.Document;
      if (doc != null)
      {
        var objectsBox = doc.Objects.BoundingBox;
        if (objectsBox.IsValid) box = objectsBox;
      }
      var conduitBox = DisplayConduit.ConduitsBoundingBox(this, true);
      if (conduitBox.IsValid)
      {
        if (box.IsValid) box.Union(conduitBox);
        else box = conduitBox;
      }
      return ZoomBoundingBox(box);
    }

    public override string ToString() => Name;
  }
}
