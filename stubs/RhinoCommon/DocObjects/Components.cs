// Stand-in of the CAD host's library (RhinoCommon): model components (layers, materials, linetypes, dimension
// styles, hatch patterns, groups, fonts, textures).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Runtime;

namespace Rhino.DocObjects
{
  /// <summary>Base of the document's table entries: an id, an index in its table and a name.</summary>
  [Serializable]
  public abstract class ModelComponent : CommonObject
  {
    Guid m_id = Guid.NewGuid();

    public virtual Guid Id
    {
      get => m_id;
      set { if (!IdIsLocked) m_id = value; }
    }
    /// <summary>True once the component belongs to a table (its id cannot change then).</summary>
    public bool IdIsLocked { get; internal set; }
    public virtual int Index { get; set; } = -1;
    public virtual string Name { get; set; } = string.Empty;
    public bool HasName => !string.IsNullOrEmpty(Name);
    public bool IsDeleted { get; internal set; }

    internal T CloneComponent<T>() where T : ModelComponent
    {
      var c = (T)MemberwiseClone();
      c.IdIsLocked = false;
      return c;
    }
  }

  /// <summary>A document layer.</summary>
  [Serializable]
  public class Layer : ModelComponent
  {
    [NonSerialized] internal Tables.LayerTable Table;

    public Layer() { }
    public Layer(string name) { Name = name; }

    public static Layer GetDefaultLayerProperties() => new Layer();

    public Color Color { get; set; } = Color.Black;
    public Color PlotColor { get; set; } = Color.Black;
    public double PlotWeight { get; set; }
    public int LinetypeIndex { get; set; } = -1;
    public int RenderMaterialIndex { get; set; } = -1;
    public Guid ParentLayerId { get; set; } = Guid.Empty;
    public bool IsVisible { get; set; } = true;
    public bool IsLocked { get; set; }
    public bool IsExpanded { get; set; } = true;
    /// <summary>
    /// Always false in this stub, unlike Rhino, where a layer that comes from a linked block or a
    /// worksession reference file reports true here.
    /// </summary>
    public bool IsReference => false;
    public int LayerIndex => Index;
    public bool PersistentVisibility { get; private set; } = true;
    public bool PersistentLocking { get; private set; }

    public void SetPersistentVisibility(bool persistentVisibility) { PersistentVisibility = persistentVisibility; }
    public void SetPersistentLocking(bool persistentLocking) { PersistentLocking = persistentLocking; }
    public void UnsetPersistentVisibility() { PersistentVisibility = IsVisible; }
    public void UnsetPersistentLocking() { PersistentLocking = IsLocked; }

    /// <summary>Names of the layer and its parents joined by "::".</summary>
    public string FullPath
    {
      get
      {
        var names = new List<string> { Name };
        var seen = new HashSet<Guid> { Id };
        var parent = Table?.FindIdInternal(ParentLayerId);
        while (parent != null && seen.Add(parent.Id))
        {
          names.Insert(0, parent.Name);
          parent = Table.FindIdInternal(parent.ParentLayerId);
        }
        return string.Join(PathSeparator, names);
      }
    }
    public static string PathSeparator => "::";

    /// <summary>The layers whose parent is this layer, or null when there are none.</summary>
    public Layer[] GetChildren()
    {
      if (Table == null) return null;
      var children = Table.Where(l => !l.IsDeleted && l.ParentLayerId == Id && Id != Guid.Empty).ToArray();
      return children.Length == 0 ? null : children;
    }

    public bool IsChildOf(int layerIndex) => Table != null && layerIndex >= 0 && layerIndex < Table.Count && IsChildOf(Table[layerIndex]);
    public bool IsChildOf(Guid otherLayer) => Table != null && IsChildOf(Table.FindIdInternal(otherLayer));
    public bool IsChildOf(Layer otherLayer)
    {
      if (otherLayer == null || Table == null) return false;
      var seen = new HashSet<Guid>();
      var parent = Table.FindIdInternal(ParentLayerId);
      while (parent != null && seen.Add(parent.Id))
      {
        if (parent.Id == otherLayer.Id) return true;
        parent = Table.FindIdInternal(parent.ParentLayerId);
      }
      return false;
    }
    public bool IsParentOf(int layerIndex) => Table != null && layerIndex >= 0 && layerIndex < Table.Count && Table[layerIndex].IsChildOf(this);
    public bool IsParentOf(Guid otherLayer) => Table?.FindIdInternal(otherLayer)?.IsChildOf(this) ?? false;
    public bool IsParentOf(Layer otherLayer) => otherLayer != null && otherLayer.IsChildOf(this);

    public bool CommitChanges() => Table != null && Table.Modify(this, Index, true);

    /// <summary>A copy (same values) that can be changed and given back through LayerTable.Modify.</summary>
    internal Layer Copy() { var c = CloneComponent<Layer>(); return c; }

    public static bool operator ==(Layer a, Layer b)
    {
      if (ReferenceEquals(a, b)) return true;
      if (a is null || b is null) return false;
      return a.Id == b.Id && a.Index == b.Index;
    }
    public static bool operator !=(Layer a, Layer b) => !(a == b);
    public override bool Equals(object obj) => obj is Layer l && this == l;
    public override int GetHashCode() => Id.GetHashCode();
    public override string ToString() => FullPath;
  }

  /// <summary>A dash pattern: segments alternate dashes and gaps.</summary>
  [Serializable]
  public class Linetype : ModelComponent
  {
    readonly List<KeyValuePair<double, bool>> m_segments = new List<KeyValuePair<double, bool>>();

    public Linetype() { }

    public int SegmentCount => m_segments.Count;
    public double PatternLength => m_segments.Sum(s => s.Key);
    public int LinetypeIndex => Index;

    public void GetSegment(int index, out double length, out bool isSolid)
    {
      if (index < 0 || index >= m_segments.Count) { length = 0; isSolid = false; return; }
      length = m_segments[index].Key;
      isSolid = m_segments[index].Value;
    }
    public int AppendSegment(double length, bool isSolid) { m_segments.Add(new KeyValuePair<double, bool>(length, isSolid)); return m_segments.Count - 1; }
    public bool SetSegment(int index, double length, bool isSolid)
    {
      if (index < 0 || index >= m_segments.Count) return false;
      m_segments[index] = new KeyValuePair<double, bool>(length, isSolid);
      return true;
    }
    public bool RemoveSegment(int index) { if (index < 0 || index >= m_segments.Count) return false; m_segments.RemoveAt(index); return true; }
    public override string ToString() => Name;
  }

  /// <summary>A render material of the document.</summary>
  [Serializable]
  public class Material : ModelComponent
  {
    [NonSerialized] internal Tables.MaterialTable Table;
    readonly Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();

    public Material() { }

    public static Material DefaultMaterial => new Material { Name = "Default", Index = -1 };

    public Color DiffuseColor { get; set; } = Color.FromArgb(255, 255, 255);
    public Color AmbientColor { get; set; } = Color.Black;
    public Color EmissionColor { get; set; } = Color.Black;
    public Color SpecularColor { get; set; } = Color.White;
    public Color ReflectionColor { get; set; } = Color.White;
    public Color TransparentColor { get; set; } = Color.White;
    public double Transparency { get; set; }
    public double Reflectivity { get; set; }
    public double Shine { get; set; }
    public double IndexOfRefraction { get; set; } = 1.0;
    public int MaterialIndex => Index;

    public Texture GetBitmapTexture() => m_textures.TryGetValue(0, out var t) ? t : null;
    public bool SetBitmapTexture(string filename) => SetBitmapTexture(new Texture { FileName = filename });
    public bool SetBitmapTexture(Texture texture)
    {
      if (texture == null || string.IsNullOrEmpty(texture.FileName)) return false;
      m_textures[0] = texture;
      return true;
    }
    public bool SetBitmapTexture(string filename, bool front) => SetBitmapTexture(filename);
    public Texture GetTransparencyTexture() => m_textures.TryGetValue(1, out var t) ? t : null;
    public bool SetTransparencyTexture(string filename) { if (string.IsNullOrEmpty(filename)) return false; m_textures[1] = new Texture { FileName = filename }; return true; }

    public bool CommitChanges() => Table != null && Table.Modify(this, Index, true);

    internal Material Copy()
    {
      var c = CloneComponent<Material>();
      return c;
    }
    public override string ToString() => Name;
  }

  /// <summary>A texture used by a material.</summary>
  [Serializable]
  public class Texture : CommonObject
  {
    public Texture() { }
    public string FileName
    {
      get => FileReference?.FullPath;
      set => FileReference = value == null ? null : FileIO.FileReference.CreateFromFullPath(value);
    }
    public FileIO.FileReference FileReference { get; set; }
    public bool Enabled { get; set; } = true;
    public Guid Id { get; } = Guid.NewGuid();
  }

  /// <summary>A group of objects; objects keep the group indices in their attributes.</summary>
  [Serializable]
  public class Group : ModelComponent
  {
    public Group() { }
    public override string ToString() => Name;
  }

  /// <summary>Text and dimension settings.</summary>
  [Serializable]
  public class DimensionStyle : ModelComponent
  {
    public enum LeaderCurveStyle { None = 0, Polyline = 1, Spline = 2, Straight = Polyline }

    public DimensionStyle() { }

    public double ArrowLength { get; set; } = 1.0;
    public double LeaderArrowLength { get; set; } = 1.0;
    public double CentermarkSize { get; set; } = 2.5;
    public double TextHeight { get; set; } = 1.0;
    public double TextGap { get; set; } = 0.25;
    public double ExtensionLineExtension { get; set; } = 1.0;
    public double ExtensionLineOffset { get; set; } = 0.5;
    public double DimensionScale { get; set; } = 1.0;
    public int LengthResolution { get; set; } = 2;
    public Font Font { get; set; } = new Font("Arial");
    public TextHorizontalAlignment TextHorizontalAlignment { get; set; } = TextHorizontalAlignment.Left;
    public TextVerticalAlignment TextVerticalAlignment { get; set; } = TextVerticalAlignment.Top;
    public LeaderCurveStyle LeaderCurveType { get; set; } = LeaderCurveStyle.Polyline;

    public DimensionStyle Duplicate() => CloneComponent<DimensionStyle>();
    public override string ToString() => Name;
  }

  /// <summary>A font used by text.</summary>
  [Serializable]
  public class Font
  {
    public enum FontWeight { Unset = 0, Thin = 1, Ultralight = 2, Light = 3, Normal = 4, Medium = 5, Semibold = 6, Bold = 7, Ultrabold = 8, Heavy = 9 }
    public enum FontStyle { Unset = 0, Upright = 1, Italic = 2, Oblique = 3 }

    public Font(string familyName) : this(familyName, FontWeight.Normal, FontStyle.Upright, false, false) { }
    public Font(string familyName, FontWeight weight, FontStyle style, bool underlined, bool strikethrough)
    {
      FamilyName = string.IsNullOrEmpty(familyName) ? "Arial" : familyName;
      Weight = weight;
      Style = style;
      Underlined = underlined;
      Strikeout = strikethrough;
    }

    public string FamilyName { get; }
    public FontWeight Weight { get; }
    public FontStyle Style { get; }
    public bool Underlined { get; }
    public bool Strikeout { get; }
    public bool Bold => Weight >= FontWeight.Semibold;
    public bool Italic => Style == FontStyle.Italic || Style == FontStyle.Oblique;
    public string FaceName => Bold && Italic ? FamilyName + " Bold Italic" : Bold ? FamilyName + " Bold" : Italic ? FamilyName + " Italic" : FamilyName;
    public string EnglishFaceName => FaceName;
    public string QualifiedName => FaceName;
    /// <summary>Single-stroke fonts used for engraving (the host's own "SLF-" and "MecSoft" fonts).</summary>
    public bool IsEngravingFont => FamilyName.StartsWith("SLF-", StringComparison.OrdinalIgnoreCase) || FamilyName.StartsWith("MecSoft", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// In this stub every engraving font counts as single-stroke, unlike Rhino, whose engraving
    /// fonts also include double-stroke ones, for which this is false.
    /// </summary>
    public bool IsSingleStrokeFont => IsEngravingFont;
    public override string ToString() => FaceName;
  }

  /// <summary>A hatch fill pattern.</summary>
  [Serializable]
  public class HatchPattern : ModelComponent
  {
    public HatchPattern() { }

    public HatchPatternFillType FillType { get; set; } = HatchPatternFillType.Lines;
    public string Description { get; set; } = string.Empty;
    /// <summary>Line definitions: angle (radians), spacing and dash lengths.</summary>
    internal List<(double Angle, double Spacing, double[] Dashes)> Lines { get; } = new List<(double, double, double[])>();

    public HatchPattern Duplicate() { var c = CloneComponent<HatchPattern>(); return c; }
    public override string ToString() => Name;

    static HatchPattern Make(string name, HatchPatternFillType fill, params (double, double, double[])[] lines)
    {
      var p = new HatchPattern { Name = name, FillType = fill };
      p.Lines.AddRange(lines);
      return p;
    }

    /// <summary>The host's built-in patterns.</summary>
    public static class Defaults
    {
      const double D45 = Math.PI / 4;
      public static HatchPattern Solid => Make("Solid", HatchPatternFillType.Solid);
      public static HatchPattern Hatch1 => Make("Hatch1", HatchPatternFillType.Lines, (D45, 0.125, new double[0]));
      public static HatchPattern Hatch2 => Make("Hatch2", HatchPatternFillType.Lines, (D45, 0.375, new double[0]), (D45, 0.375, new[] { 0.1, -0.1 }));
      public static HatchPattern Hatch3 => Make("Hatch3", HatchPatternFillType.Lines, (D45, 0.125, new double[0]), (-D45, 0.125, new double[0]));
      public static HatchPattern Dash => Make("Dash", HatchPatternFillType.Lines, (D45, 0.125, new[] { 0.125, -0.125 }));
      public static HatchPattern Grid => Make("Grid", HatchPatternFillType.Lines, (0.0, 0.25, new double[0]), (Math.PI / 2, 0.25, new double[0]));
      public static HatchPattern Grid60 => Make("Grid60", HatchPatternFillType.Lines, (0.0, 0.25, new double[0]), (Math.PI / 3, 0.25, new double[0]), (2 * Math.PI / 3, 0.25, new double[0]));
      public static HatchPattern Plus => Make("Plus", HatchPatternFillType.Lines, (0.0, 1.0, new[] { 0.5, -0.5 }), (Math.PI / 2, 1.0, new[] { 0.5, -0.5 }));
      public static HatchPattern Squares => Make("Squares", HatchPatternFillType.Lines, (0.0, 0.25, new[] { 0.25, -0.25 }), (Math.PI / 2, 0.25, new[] { 0.25, -0.25 }));
      internal static HatchPattern[] All => new[] { Solid, Hatch1, Hatch2, Hatch3, Dash, Grid, Grid60, Plus, Squares };
    }
  }

  public enum HatchPatternFillType { Solid = 0, Lines = 1, Gradient = 2 }

  /// <summary>An image file the document uses.</summary>
  [Serializable]
  public class BitmapEntry : ModelComponent
  {
    public BitmapEntry() { }
    public string FileName { get; internal set; }
  }
}
