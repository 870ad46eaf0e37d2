// Stand-in of the CAD host's library (RhinoCommon): annotations (text, leaders, dimensions, text dots), hatches, meshes, breps, area properties, RTree.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
  /// <summary>Base of text, leaders and dimensions: a plane, a text and a style.</summary>
  [Serializable]
  public abstract class AnnotationBase : GeometryBase
  {
    Plane m_plane = Plane.WorldXY;
    [NonSerialized] Rhino.DocObjects.Font m_font;
    string m_fontFamily;
    string m_text = string.Empty;

    public Plane Plane { get => m_plane; set => m_plane = value; }
    public Guid DimensionStyleId { get; set; }
    public double TextHeight { get; set; } = 1.0;
    public double TextRotationRadians { get; set; }
    public double TextRotationDegrees { get => RhinoMath.ToDegrees(TextRotationRadians); set => TextRotationRadians = RhinoMath.ToRadians(value); }
    public Rhino.DocObjects.Font Font
    {
      get => m_font ?? (m_font = new Rhino.DocObjects.Font(string.IsNullOrEmpty(m_fontFamily) ? "Arial" : m_fontFamily));
      set { m_font = value; try { m_fontFamily = value?.FamilyName; } catch { m_fontFamily = null; } }
    }
    public string PlainText { get => m_text; set => m_text = value ?? string.Empty; }
    public string Text { get => m_text; set => m_text = value ?? string.Empty; }
    public string PlainTextWithFields => m_text;
    /// <summary>The text as rich text (RTF) built from the plain text.</summary>
    public string RichText
    {
      get
      {
        var sb = new System.Text.StringBuilder();
        sb.Append(@"{\rtf1\deff0{\fonttbl{\f0 ").Append(Font?.FamilyName ?? "Arial").Append(";}}");
        foreach (var line in m_text.Replace("\r\n", "\n").Split('\n'))
        {
          sb.Append(@"{\f0 ");
          foreach (char ch in line)
          {
            if (ch == '\\' || ch == '{' || ch == '}') sb.Append('\\').Append(ch);
            else if (ch > 127) sb.Append(@"\u").Append((int)ch).Append('?');
            else sb.Append(ch);
          }
          sb.Append(@"\par}");
        }
        sb.Append('}');
        return sb.ToString();
      }
      set { m_text = PlainFromRtf(value); }
    }

    internal static string PlainFromRtf(string rtf)
    {
      if (string.IsNullOrEmpty(rtf) || !rtf.TrimStart().StartsWith("{\\rtf")) return rtf ?? string.Empty;
      var sb = new System.Text.StringBuilder();
      int depth = 0; int skipDepth = -1;
      for (int i = 0; i < rtf.Length; i++)
      {
        char c = rtf[i];
        if (c == '{') { depth++; continue; }
        if (c == '}') { if (depth == skipDepth) skipDepth = -1; depth--; continue; }
        if (c == '\\')
        {
          int j = i + 1;
          if (j < rtf.Length && !char.IsLetter(rtf[j])) { if (skipDepth < 0) sb.Append(rtf[j]); i = j; continue; }
          while (j < rtf.Length && char.IsLetter(rtf[j])) j++;
          string word = rtf.Substring(i + 1, j - i - 1);
          int k = j; while (k < rtf.Length && (char.IsDigit(rtf[k]) || rtf[k] == '-')) k++;
          string num = rtf.Substring(j, k - j);
          if (k < rtf.Length && rtf[k] == ' ') k++;
          if (word == "fonttbl" || word == "colortbl" || word == "stylesheet") skipDepth = depth;
          else if (skipDepth < 0 && word == "par") sb.Append('\n');
          else if (skipDepth < 0 && word == "u" && int.TryParse(num, out int code)) { sb.Append((char)code); if (k < rtf.Length && rtf[k] == '?') k++; }
          i = k - 1;
          continue;
        }
        if (skipDepth < 0 && c != '\r' && c != '\n') sb.Append(c);
      }
      return sb.ToString().TrimEnd('\n');
    }

    internal override IEnumerable<Point3d> BoxPoints()
    {
      var lines = m_text.Split('\n');
      double w = Math.Max(1, lines.Max(l => l.Length)) * TextHeight * 0.6;
      double h = lines.Length * TextHeight * 1.6;
      yield return m_plane.Origin;
      yield return m_plane.PointAt(w, 0);
      yield return m_plane.PointAt(w, h);
      yield return m_plane.PointAt(0, h);
    }

    public override bool Transform(Transform xform)
    {
      var p = m_plane;
      bool ok = p.Transform(xform);
      var v = m_plane.XAxis * TextHeight; v.Transform(xform);
      if (v.Length > 0) TextHeight = v.Length;
      m_plane = p;
      return ok;
    }

    internal void CopyAnnotationFrom(AnnotationBase o)
    {
      m_plane = o.m_plane; DimensionStyleId = o.DimensionStyleId; TextHeight = o.TextHeight; TextRotationRadians = o.TextRotationRadians;
      m_font = o.m_font; m_fontFamily = o.m_fontFamily; m_text = o.m_text; CopyUserStrings(o);
    }
  }

  [Serializable]
  public class TextEntity : AnnotationBase
  {
    public TextEntity() { }
    public Rhino.DocObjects.TextHorizontalAlignment TextHorizontalAlignment { get; set; }
    public Rhino.DocObjects.TextVerticalAlignment TextVerticalAlignment { get; set; }
    public bool TextIsWrapped { get; set; }
    public double FormatWidth { get; set; }

    public static TextEntity Create(string text, Plane plane, Rhino.DocObjects.DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
    {
      var t = new TextEntity { PlainText = text, Plane = plane, TextIsWrapped = wrapped, FormatWidth = rectWidth, TextRotationRadians = rotationRadians };
      if (style != null)
      {
        t.TextHeight = style.TextHeight;
        t.DimensionStyleId = style.Id;
        t.Font = style.Font;
      }
      if (rotationRadians != 0)
      {
        var p = t.Plane; p.Rotate(rotationRadians, p.ZAxis); t.Plane = p;
      }
      return t;
    }

    /// <summary>The outlines of the glyphs, in the text's plane.</summary>
    public Curve[] CreateCurves(Rhino.DocObjects.DimensionStyle dimStyle, bool allowOpen) => CreateCurves(dimStyle, allowOpen, 1.0, 0.0);
    public Curve[] CreateCurves(Rhino.DocObjects.DimensionStyle dimStyle, bool allowOpen, double smallCapsScale, double spacing)
    {
      string family = null;
      try { family = Font?.FamilyName; } catch { }
      return GeometryKernel.TextOutlines(PlainText, family, TextHeight, Plane, TextVerticalAlignment.ToString(), TextHorizontalAlignment.ToString());
    }

    public Curve[] Explode() => CreateCurves(null, true);

    public override GeometryBase Duplicate()
    {
      var t = new TextEntity(); t.CopyAnnotationFrom(this);
      t.TextHorizontalAlignment = TextHorizontalAlignment; t.TextVerticalAlignment = TextVerticalAlignment;
      t.TextIsWrapped = TextIsWrapped; t.FormatWidth = FormatWidth;
      return t;
    }
  }

  [Serializable]
  public class Leader : AnnotationBase
  {
    Point2d[] m_points = new Point2d[0];
    public Leader() { }
    public double LeaderArrowSize { get; set; } = 1.0;
    public Rhino.DocObjects.DimensionStyle.LeaderCurveStyle LeaderCurveStyle { get; set; }
    public Point2d[] Points2D { get => (Point2d[])m_points.Clone(); set => m_points = value != null ? (Point2d[])value.Clone() : new Point2d[0]; }
    public Point3d[] Points3D
    {
      get => m_points.Select(p => Plane.PointAt(p.X, p.Y)).ToArray();
      set
      {
        m_points = (value ?? new Point3d[0]).Select(p => { Plane.ClosestParameter(p, out double s, out double t); return new Point2d(s, t); }).ToArray();
      }
    }
    public Curve Curve
    {
      get { var pts = Points3D; return pts.Length >= 2 ? (Curve)new PolylineCurve(pts) : null; }
    }
    public static Leader Create(string text, Plane plane, Rhino.DocObjects.DimensionStyle dimStyle, Point3d[] points)
    {
      var l = new Leader { PlainText = text, Plane = plane };
      l.Points3D = points;
      if (dimStyle != null) { l.TextHeight = dimStyle.TextHeight; l.DimensionStyleId = dimStyle.Id; l.LeaderArrowSize = dimStyle.LeaderArrowLength; }
      return l;
    }
    internal override IEnumerable<Point3d> BoxPoints() => Points3D.Concat(base.BoxPoints());
    public override GeometryBase Duplicate()
    {
      var l = new Leader(); l.CopyAnnotationFrom(this);
      l.m_points = (Point2d[])m_points.Clone(); l.LeaderArrowSize = LeaderArrowSize; l.LeaderCurveStyle = LeaderCurveStyle;
      return l;
    }
  }

  /// <summary>Base of dimensions: points kept in 2d plane coordinates.</summary>
  [Serializable]
  public abstract class Dimension : AnnotationBase
  {
    public double ArrowSize { get; set; } = 1.0;
    public double CentermarkSize { get; set; } = 1.0;
    public Point2d TextPosition { get; set; }
    public double NumericValue { get; protected set; }
    internal Point3d P3(Point2d p) => Plane.PointAt(p.X, p.Y);
    internal void CopyDimensionFrom(Dimension o) { CopyAnnotationFrom(o); ArrowSize = o.ArrowSize; CentermarkSize = o.CentermarkSize; TextPosition = o.TextPosition; NumericValue = o.NumericValue; }
  }

  [Serializable]
  public class LinearDimension : Dimension
  {
    public LinearDimension() { }
    public LinearDimension(Plane dimensionPlane, Point2d extensionLine1End, Point2d extensionLine2End, Point2d pointOnDimensionLine)
    {
      Plane = dimensionPlane; ExtensionLine1End = extensionLine1End; ExtensionLine2End = extensionLine2End; DimensionLinePoint = pointOnDimensionLine; Aligned = true;
    }
    public bool Aligned { get; set; }
    public Point2d ExtensionLine1End { get; set; }
    public Point2d ExtensionLine2End { get; set; }
    public Point2d DimensionLinePoint { get; set; }
    public double Distance => Aligned ? ExtensionLine1End.DistanceTo(ExtensionLine2End) : Math.Abs(ExtensionLine2End.X - ExtensionLine1End.X);
    Vector2d Offset()
    {
      var a = ExtensionLine1End; var b = ExtensionLine2End; var d = DimensionLinePoint;
      if (!Aligned) return new Vector2d(0, d.Y - a.Y);
      var dir = b - a; double l = dir.Length;
      if (l <= 0) return new Vector2d(0, 0);
      var n = new Vector2d(-dir.Y / l, dir.X / l);
      double h = (d - a) * n;
      return n * h;
    }
    public Point2d Arrowhead1End => ExtensionLine1End + Offset();
    public Point2d Arrowhead2End => Aligned ? ExtensionLine2End + Offset() : new Point2d(ExtensionLine2End.X, ExtensionLine1End.Y + Offset().Y);
    public bool Get3dPoints(out Point3d extensionLine1End, out Point3d extensionLine2End, out Point3d arrowhead1End, out Point3d arrowhead2End, out Point3d dimlinepoint, out Point3d textpoint)
    {
      extensionLine1End = P3(ExtensionLine1End); extensionLine2End = P3(ExtensionLine2End);
      arrowhead1End = P3(Arrowhead1End); arrowhead2End = P3(Arrowhead2End);
      dimlinepoint = P3(DimensionLinePoint);
      var mid = new Point2d(0.5 * (Arrowhead1End.X + Arrowhead2End.X), 0.5 * (Arrowhead1End.Y + Arrowhead2End.Y));
      textpoint = P3(mid);
      return true;
    }
    internal override IEnumerable<Point3d> BoxPoints() { Get3dPoints(out var a, out var b, out var c, out var d, out var e, out var f); return new[] { a, b, c, d, e, f }; }
    public override GeometryBase Duplicate()
    {
      var r = new LinearDimension(); r.CopyDimensionFrom(this);
      r.Aligned = Aligned; r.ExtensionLine1End = ExtensionLine1End; r.ExtensionLine2End = ExtensionLine2End; r.DimensionLinePoint = DimensionLinePoint;
      return r;
    }
  }

  [Serializable]
  public class AngularDimension : Dimension
  {
    public AngularDimension() { }
    public Point2d CenterPoint { get; set; }
    public Point2d DefPoint1 { get; set; }
    public Point2d DefPoint2 { get; set; }
    public Point2d DimlinePoint { get; set; }
    double Radius => CenterPoint.DistanceTo(DimlinePoint) > 0 ? CenterPoint.DistanceTo(DimlinePoint) : Math.Max(CenterPoint.DistanceTo(DefPoint1), 1e-9);
    Point2d OnArc(Point2d toward)
    {
      var v = toward - CenterPoint; double l = v.Length;
      if (l <= 0) return CenterPoint;
      return CenterPoint + v * (Radius / l);
    }
    public Point2d ArrowPoint1 => OnArc(DefPoint1);
    public Point2d ArrowPoint2 => OnArc(DefPoint2);
    public double AngleRadians
    {
      get
      {
        var a = DefPoint1 - CenterPoint; var b = DefPoint2 - CenterPoint;
        double ang = Math.Atan2(b.Y, b.X) - Math.Atan2(a.Y, a.X);
        while (ang < 0) ang += 2 * Math.PI;
        return ang;
      }
    }
    public bool Get3dPoints(out Point3d center, out Point3d defpt1, out Point3d defpt2, out Point3d arrowpt1, out Point3d arrowpt2, out Point3d dimlinept, out Point3d textpt)
    {
      center = P3(CenterPoint); defpt1 = P3(DefPoint1); defpt2 = P3(DefPoint2);
      arrowpt1 = P3(ArrowPoint1); arrowpt2 = P3(ArrowPoint2); dimlinept = P3(DimlinePoint);
      var a1 = ArrowPoint1 - CenterPoint; double mid = Math.Atan2(a1.Y, a1.X) + AngleRadians / 2;
      textpt = P3(CenterPoint + new Vector2d(Math.Cos(mid), Math.Sin(mid)) * Radius);
      return true;
    }
    internal override IEnumerable<Point3d> BoxPoints() { Get3dPoints(out var a, out var b, out var c, out var d, out var e, out var f, out var g); return new[] { a, b, c, d, e, f, g }; }
    public override GeometryBase Duplicate()
    {
      var r = new AngularDimension(); r.CopyDimensionFrom(this);
      r.CenterPoint = CenterPoint; r.DefPoint1 = DefPoint1; r.DefPoint2 = DefPoint2; r.DimlinePoint = DimlinePoint;
      return r;
    }
  }

  [Serializable]
  public class RadialDimension : Dimension
  {
    public RadialDimension() { }
    public Point2d CenterPoint { get; set; }
    public Point2d RadiusPoint { get; set; }
    public Point2d DimlinePoint { get; set; }
    public bool IsDiameterDimension { get; set; }
    public double Radius => CenterPoint.DistanceTo(RadiusPoint);
    public bool Get3dPoints(out Point3d center, out Point3d radiuspt, out Point3d dimlinept, out Point3d textpt)
    {
      center = P3(CenterPoint); radiuspt = P3(RadiusPoint); dimlinept = P3(DimlinePoint); textpt = P3(DimlinePoint);
      return true;
    }
    internal override IEnumerable<Point3d> BoxPoints() { Get3dPoints(out var a, out var b, out var c, out var d); return new[] { a, b, c, d }; }
    public override GeometryBase Duplicate()
    {
      var r = new RadialDimension(); r.CopyDimensionFrom(this);
      r.CenterPoint = CenterPoint; r.RadiusPoint = RadiusPoint; r.DimlinePoint = DimlinePoint; r.IsDiameterDimension = IsDiameterDimension;
      return r;
    }
  }

  [Serializable]
  public class OrdinateDimension : Dimension
  {
    public OrdinateDimension() { }
    public Point2d DefPoint { get; set; }
    public Point2d LeaderPoint { get; set; }
    public Point2d KinkPoint1 { get; set; }
    public Point2d KinkPoint2 { get; set; }
    public Point2d BasePoint { get; set; }
    public bool Get3dPoints(out Point3d basept, out Point3d defpt, out Point3d leaderpt, out Point3d kinkpt1, out Point3d kinkpt2)
    {
      basept = P3(BasePoint); defpt = P3(DefPoint); leaderpt = P3(LeaderPoint); kinkpt1 = P3(KinkPoint1); kinkpt2 = P3(KinkPoint2);
      return true;
    }
    internal override IEnumerable<Point3d> BoxPoints() { Get3dPoints(out var a, out var b, out var c, out var d, out var e); return new[] { a, b, c, d, e }; }
    public override GeometryBase Duplicate()
    {
      var r = new OrdinateDimension(); r.CopyDimensionFrom(this);
      r.DefPoint = DefPoint; r.LeaderPoint = LeaderPoint; r.KinkPoint1 = KinkPoint1; r.KinkPoint2 = KinkPoint2; r.BasePoint = BasePoint;
      return r;
    }
  }

  [Serializable]
  public class TextDot : GeometryBase
  {
    public TextDot(string text, Point3d location) { Text = text; Point = location; }
    public string Text { get; set; }
    public Point3d Point { get; set; }
    public string SecondaryText { get; set; }
    public int FontHeight { get; set; } = 14;
    public string FontFace { get; set; } = "Arial";
    internal override IEnumerable<Point3d> BoxPoints() { yield return Point; }
    public override bool Transform(Transform xform) { var p = Point; p.Transform(xform); Point = p; return true; }
    public override GeometryBase Duplicate() => new TextDot(Text, Point) { SecondaryText = SecondaryText, FontHeight = FontHeight, FontFace = FontFace };
  }

  /// <summary>A hatch: closed outer loops with inner loops, a pattern index, rotation and scale.</summary>
  [Serializable]
  public class Hatch : GeometryBase
  {
    internal List<Curve> m_outer = new List<Curve>();
    internal List<Curve> m_inner = new List<Curve>();
    public int PatternIndex { get; set; }
    public double PatternRotation { get; set; }
    public double PatternScale { get; set; } = 1.0;
    public Point3d BasePoint { get; set; }
    public Plane Plane { get; set; } = Plane.WorldXY;

    public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale) =>
      Create(new[] { curve }, hatchPatternIndex, rotationRadians, scale, 0.001);
    public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance) =>
      Create(new[] { curve }, hatchPatternIndex, rotationRadians, scale, tolerance);
    public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale) =>
      Create(curves, hatchPatternIndex, rotationRadians, scale, 0.001);
    /// <summary>Nests the closed planar curves: each outer loop with the loops directly inside it makes one hatch.</summary>
    public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
    {
      var loops = curves?.Where(c => c != null && c.IsClosed).Select(c => c.DuplicateCurve()).ToList() ?? new List<Curve>();
      if (loops.Count == 0) return new Hatch[0];
      int n = loops.Count;
      var depth = new int[n];
      var parent = new int[n];
      for (int i = 0; i < n; i++)
      {
        parent[i] = -1; double best = double.MaxValue;
        for (int j = 0; j < n; j++)
        {
          if (i == j) continue;
          if (Curve.PlanarClosedCurveRelationship(loops[i], loops[j], Plane.WorldXY, tolerance) == RegionContainment.AInsideB)
          {
            depth[i]++;
            double a = Math.Abs(GeometryKernel.CurveArea(loops[j], Plane.WorldXY));
            if (a < best) { best = a; parent[i] = j; }
          }
        }
      }
      var res = new List<Hatch>();
      for (int i = 0; i < n; i++)
      {
        if (depth[i] % 2 != 0) continue;
        var h = new Hatch { PatternIndex = hatchPatternIndex, PatternRotation = rotationRadians, PatternScale = scale };
        var o = loops[i];
        if (o.ClosedCurveOrientation() == CurveOrientation.Clockwise) o.Reverse();
        h.m_outer.Add(o);
        for (int j = 0; j < n; j++)
          if (parent[j] == i && depth[j] == depth[i] + 1)
          {
            var c = loops[j];
            if (c.ClosedCurveOrientation() == CurveOrientation.CounterClockwise) c.Reverse();
            h.m_inner.Add(c);
          }
        res.Add(h);
      }
      return res.ToArray();
    }

    public Curve[] Get3dCurves(bool outer) => (outer ? m_outer : m_inner).Select(c => c.DuplicateCurve()).ToArray();

    /// <summary>The boundary loops, the pattern lines clipped to the region (solid patterns give a filled region instead).</summary>
    public void CreateDisplayGeometry(Rhino.DocObjects.HatchPattern pattern, double patternScale, out Curve[] bounds, out Line[] lines, out Brep solidBrep)
    {
      bounds = m_outer.Concat(m_inner).Select(c => c.DuplicateCurve()).ToArray();
      solidBrep = null;
      bool solid = false;
      if (pattern != null)
      {
        var ft = pattern.GetType().GetProperty("FillType");
        var v = ft?.GetValue(pattern, null)?.ToString();
        solid = v == "Solid";
        if (v == null)
        {
          var nm = pattern.GetType().GetProperty("Name")?.GetValue(pattern, null) as string;
          solid = nm != null && nm.IndexOf("Solid", StringComparison.OrdinalIgnoreCase) >= 0;
        }
      }
      if (solid)
      {
        lines = new Line[0];
        solidBrep = Brep.CreatePlanarRegion(bounds);
        return;
      }
      double spacing = Math.Max(1e-6, Math.Abs(PatternScale * (patternScale > 0 ? patternScale : 1.0)));
      lines = GeometryKernel.HatchLines(bounds, PatternRotation + Math.PI / 4, spacing).ToArray();
    }

    internal override IEnumerable<Point3d> BoxPoints() => m_outer.SelectMany(c => c.Sample.P);
    public override bool Transform(Transform xform)
    {
      foreach (var c in m_outer.Concat(m_inner)) c.Transform(xform);
      var p = Plane; p.Transform(xform); Plane = p;
      var b = BasePoint; b.Transform(xform); BasePoint = b;
      return true;
    }
    public override GeometryBase Duplicate() => new Hatch
    {
      m_outer = m_outer.Select(c => c.DuplicateCurve()).ToList(), m_inner = m_inner.Select(c => c.DuplicateCurve()).ToList(),
      PatternIndex = PatternIndex, PatternRotation = PatternRotation, PatternScale = PatternScale, BasePoint = BasePoint, Plane = Plane
    };
  }

  /// <summary>A boundary representation; here only planar regions bounded by curves.</summary>
  [Serializable]
  public class Brep : GeometryBase
  {
    internal List<Curve> m_loops = new List<Curve>();
    public Brep() { }
    public static Brep CreatePlanarRegion(IEnumerable<Curve> loops)
    {
      var b = new Brep(); b.m_loops.AddRange(loops.Where(c => c != null).Select(c => c.DuplicateCurve()));
      return b;
    }
    public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance) =>
      Hatch.Create(inputLoops, 0, 0, 1, tolerance).Select(h => CreatePlanarRegion(h.m_outer.Concat(h.m_inner))).ToArray();
    public Curve[] DuplicateEdgeCurves() => m_loops.Select(c => c.DuplicateCurve()).ToArray();
    public double GetArea()
    {
      double a = 0;
      foreach (var c in m_loops) { double s = GeometryKernel.CurveArea(c, Plane.WorldXY); a += s; }
      return Math.Abs(a);
    }
    internal override IEnumerable<Point3d> BoxPoints() => m_loops.SelectMany(c => c.Sample.P);
    public override bool Transform(Transform xform) { foreach (var c in m_loops) c.Transform(xform); return true; }
    public override GeometryBase Duplicate() => CreatePlanarRegion(m_loops);
  }

  /// <summary>A polygon mesh: vertices, faces (triangles or quads) and texture coordinates.</summary>
  [Serializable]
  public class Mesh : GeometryBase
  {
    internal List<Point3d> m_v = new List<Point3d>();
    internal List<int[]> m_f = new List<int[]>();
    internal List<Point2f> m_tc = new List<Point2f>();
    [NonSerialized] Rhino.Geometry.Collections.MeshTextureCoordinateList m_tcList;

    public Mesh() { }
    internal IEnumerable<Point3d> Vertices => m_v;
    public Rhino.Geometry.Collections.MeshTextureCoordinateList TextureCoordinates => m_tcList ?? (m_tcList = new Rhino.Geometry.Collections.MeshTextureCoordinateList(this));
    public void ClearTextureData() { m_tc.Clear(); }
    public override bool IsValid => m_v.Count >= 3 && m_f.Count > 0;

    public static Mesh CreateFromPlane(Plane plane, Interval xInterval, Interval yInterval, int xCount, int yCount)
    {
      xCount = Math.Max(1, xCount); yCount = Math.Max(1, yCount);
      var m = new Mesh();
      for (int j = 0; j <= yCount; j++)
        for (int i = 0; i <= xCount; i++)
        {
          m.m_v.Add(plane.PointAt(xInterval.ParameterAt((double)i / xCount), yInterval.ParameterAt((double)j / yCount)));
          m.m_tc.Add(new Point2f((double)i / xCount, (double)j / yCount));
        }
      for (int j = 0; j < yCount; j++)
        for (int i = 0; i < xCount; i++)
        {
          int a = j * (xCount + 1) + i;
          m.m_f.Add(new[] { a, a + 1, a + xCount + 2, a + xCount + 1 });
        }
      return m;
    }

    /// <summary>Triangulates the points taken as a polygon in the plane (ear clipping).</summary>
    public static Mesh CreateFromTessellation(IEnumerable<Point3d> points, IEnumerable<IEnumerable<Point3d>> edges, Plane plane, bool allowNewVertices)
    {
      var pts = points?.ToList() ?? new List<Point3d>();
      if (pts.Count > 3 && pts[0].DistanceTo(pts[pts.Count - 1]) <= RhinoMath.ZeroTolerance) pts.RemoveAt(pts.Count - 1);
      if (pts.Count < 3) return null;
      var m = new Mesh(); m.m_v.AddRange(pts);
      var uv = GeometryKernel.ToPlane(pts, plane);
      foreach (var tri in GeometryKernel.EarClip(uv)) m.m_f.Add(tri);
      return m.m_f.Count > 0 ? m : null;
    }

    public Mesh DuplicateMesh() => (Mesh)Duplicate();

    /// <summary>The outline edges used by one face only, chained into polylines.</summary>
    public Polyline[] GetNakedEdges()
    {
      var count = new Dictionary<(int, int), int>();
      var dir = new List<(int, int)>();
      foreach (var f in m_f)
        for (int i = 0; i < f.Length; i++)
        {
          int a = f[i], b = f[(i + 1) % f.Length];
          var key = a < b ? (a, b) : (b, a);
          count[key] = count.TryGetValue(key, out int c) ? c + 1 : 1;
          dir.Add((a, b));
        }
      var naked = dir.Where(e => count[e.Item1 < e.Item2 ? (e.Item1, e.Item2) : (e.Item2, e.Item1)] == 1).ToList();
      if (naked.Count == 0) return null;
      var next = new Dictionary<int, int>();
      foreach (var e in naked) next[e.Item1] = e.Item2;
      var used = new HashSet<int>();
      var res = new List<Polyline>();
      foreach (var e in naked)
      {
        if (used.Contains(e.Item1)) continue;
        var pl = new Polyline();
        int start = e.Item1, cur = start;
        while (!used.Contains(cur) && next.ContainsKey(cur)) { used.Add(cur); pl.Add(m_v[cur]); cur = next[cur]; }
        pl.Add(m_v[cur]);
        res.Add(pl);
      }
      return res.ToArray();
    }

    internal static Point2d MapPoint(object mapping, Point3d p)
    {
      // a planar mapping: the plane coordinates of the point over the mapping's intervals
      var mi = mapping.GetType().GetMethod("TryGetMappingPlane", new[] { typeof(Plane).MakeByRefType(), typeof(Interval).MakeByRefType(), typeof(Interval).MakeByRefType(), typeof(Interval).MakeByRefType() });
      Plane plane = Plane.WorldXY; Interval dx = new Interval(0, 1), dy = new Interval(0, 1);
      if (mi != null)
      {
        var args = new object[] { plane, dx, dy, new Interval(0, 1) };
        if (mi.Invoke(mapping, args) is bool ok && ok) { plane = (Plane)args[0]; dx = (Interval)args[1]; dy = (Interval)args[2]; }
      }
      plane.ClosestParameter(p, out double s, out double t);
      return new Point2d(dx.NormalizedParameterAt(s), dy.NormalizedParameterAt(t));
    }

    internal override IEnumerable<Point3d> BoxPoints() => m_v;
    public override bool Transform(Transform xform)
    {
      for (int i = 0; i < m_v.Count; i++) { var p = m_v[i]; p.Transform(xform); m_v[i] = p; }
      return true;
    }
    public override GeometryBase Duplicate() => new Mesh { m_v = new List<Point3d>(m_v), m_f = m_f.Select(f => (int[])f.Clone()).ToList(), m_tc = new List<Point2f>(m_tc) };
  }

  /// <summary>Area, centroid of planar closed curves.</summary>
  public class AreaMassProperties
  {
    AreaMassProperties(double area, Point3d centroid) { Area = area; Centroid = centroid; }
    public double Area { get; }
    public double AreaError => 0.0;
    public Point3d Centroid { get; }
    public static AreaMassProperties Compute(Curve closedPlanarCurve) => Compute(closedPlanarCurve, 1e-6);
    public static AreaMassProperties Compute(Curve closedPlanarCurve, double planarTolerance)
    {
      if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
      if (!closedPlanarCurve.TryGetPlane(out var plane, Math.Max(planarTolerance, 1e-6))) plane = Plane.WorldXY;
      var pts = GeometryKernel.ToPlane(closedPlanarCurve.Sample.P, plane);
      double a = GeometryKernel.SignedArea(pts);
      if (a == 0) return new AreaMassProperties(0, closedPlanarCurve.PointAtStart);
      double exact = GeometryKernel.CurveArea(closedPlanarCurve, plane);
      double cx = 0, cy = 0;
      for (int i = 0; i + 1 < pts.Count; i++)
      {
        double cr = pts[i].X * pts[i + 1].Y - pts[i + 1].X * pts[i].Y;
        cx += (pts[i].X + pts[i + 1].X) * cr; cy += (pts[i].Y + pts[i + 1].Y) * cr;
      }
      cx /= 6 * a; cy /= 6 * a;
      return new AreaMassProperties(Math.Abs(exact), plane.PointAt(cx, cy));
    }
    public static AreaMassProperties Compute(Hatch hatch)
    {
      if (hatch == null) return null;
      double a = hatch.m_outer.Sum(c => Math.Abs(GeometryKernel.CurveArea(c, Plane.WorldXY))) - hatch.m_inner.Sum(c => Math.Abs(GeometryKernel.CurveArea(c, Plane.WorldXY)));
      return new AreaMassProperties(a, hatch.GetBoundingBox(true).Center);
    }
    public static AreaMassProperties Compute(Brep brep) => brep == null ? null : new AreaMassProperties(brep.GetArea(), brep.GetBoundingBox(true).Center);
  }

  public class RTreeEventArgs : EventArgs
  {
    internal RTreeEventArgs(int id, Sphere sphere, BoundingBox box) { Id = id; SearchSphere = sphere; SearchBoundingBox = box; }
    public int Id { get; }
    public IntPtr IdPtr => new IntPtr(Id);
    public bool Cancel { get; set; }
    public Sphere SearchSphere { get; set; }
    public BoundingBox SearchBoundingBox { get; set; }
    public object Tag { get; set; }
  }

  /// <summary>A spatial search structure over boxes with integer ids (a simple list here).</summary>
  public class RTree : IDisposable
  {
    readonly List<KeyValuePair<BoundingBox, int>> m_items = new List<KeyValuePair<BoundingBox, int>>();
    public RTree() { }
    public int Count => m_items.Count;
    public bool Insert(Point3d point, int elementId) => Insert(new BoundingBox(point, point), elementId);
    public bool Insert(BoundingBox box, int elementId) { if (!box.IsValid) return false; m_items.Add(new KeyValuePair<BoundingBox, int>(box, elementId)); return true; }
    public bool Insert(Point2d point, int elementId) => Insert(new Point3d(point.X, point.Y, 0), elementId);
    public bool Remove(Point3d point, int elementId) => Remove(new BoundingBox(point, point), elementId);
    public bool Remove(BoundingBox box, int elementId)
    {
      int i = m_items.FindIndex(kv => kv.Value == elementId && kv.Key.Min.EpsilonEquals(box.Min, 1e-9) && kv.Key.Max.EpsilonEquals(box.Max, 1e-9));
      if (i < 0) return false;
      m_items.RemoveAt(i); return true;
    }
    public void Clear() => m_items.Clear();
    public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback) => Search(sphere, callback, null);
    public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback, object tag)
    {
      bool found = false;
      foreach (var kv in m_items.ToList())
      {
        var q = kv.Key.ClosestPoint(sphere.Center);
        if (q.DistanceTo(sphere.Center) > sphere.Radius) continue;
        found = true;
        var e = new RTreeEventArgs(kv.Value, sphere, kv.Key) { Tag = tag };
        callback?.Invoke(this, e);
        if (e.Cancel) break;
      }
      return found;
    }
    public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback) => Search(box, callback, null);
    public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback, object tag)
    {
      bool found = false;
      foreach (var kv in m_items.ToList())
      {
        if (!BoundingBox.Intersection(box, kv.Key).IsValid) continue;
        found = true;
        var e = new RTreeEventArgs(kv.Value, Sphere.Unset, kv.Key) { Tag = tag };
        callback?.Invoke(this, e);
        if (e.Cancel) break;
      }
      return found;
    }
    public void Dispose() { }
  }
}
