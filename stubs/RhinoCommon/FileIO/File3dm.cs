// Stand-in of the CAD host's library (RhinoCommon): Rhino.FileIO.File3dm and its tables, the read/write options
// and FileReference. Files are the stand-in's own binary 3dm layout (tables, objects with their user data,
// plug-in document data), written and read by BinaryArchiveWriter/Reader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Font = Rhino.DocObjects.Font;
using System.IO;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO
{
  public class FileReadOptions
  {
    public FileReadOptions() { }
    public bool ImportMode { get; set; }
    public bool OpenMode { get; set; }
    public bool NewMode { get; set; }
    public bool InsertMode { get; set; }
    public bool ImportReferenceMode { get; set; }
    public bool BatchMode { get; set; }
    public bool UseScaleGeometry { get; set; }
    public bool ScaleGeometry { get; set; }
  }

  public class FileWriteOptions
  {
    public FileWriteOptions() { }
    public bool SuppressDialogBoxes { get; set; }
    public bool UpdateDocumentPath { get; set; } = true;
    public bool WriteGeometryOnly { get; set; }
    public bool WriteSelectedObjectsOnly { get; set; }
    public bool WriteUserData { get; set; } = true;
    public bool WriteAsTemplate { get; set; }
    public bool IncludeBitmapTable { get; set; } = true;
    public bool IncludeHistory { get; set; } = true;
    public bool IncludePreviewImage { get; set; } = true;
    public bool IncludeRenderMeshes { get; set; } = true;
    public int FileVersion { get; set; } = 8;
  }

  public class File3dmWriteOptions
  {
    public File3dmWriteOptions() { }
    public int Version { get; set; } = 8;
    public bool SaveUserData { get; set; } = true;
    public bool SaveRenderMeshes { get; set; } = true;
    public bool SaveAnalysisMeshes { get; set; } = true;
  }

  /// <summary>A reference to a file by its path.</summary>
  public class FileReference
  {
    FileReference(string fullPath) { FullPath = fullPath; }
    public static FileReference CreateFromFullPath(string fullPath) => new FileReference(fullPath);
    public static FileReference CreateFromFullAndRelativePaths(string fullPath, string relativePath) => new FileReference(fullPath) { RelativePath = relativePath };
    public string FullPath { get; }
    public string RelativePath { get; private set; }
    public bool IsSet => !string.IsNullOrEmpty(FullPath);
  }

  public interface ICommonComponentTable<T> : IEnumerable<T> where T : ModelComponent
  {
    int Count { get; }
  }

  /// <summary>A table of a 3dm model (layers, linetypes...).</summary>
  public class CommonComponentTable<T> : ICommonComponentTable<T> where T : ModelComponent
  {
    internal readonly List<T> Items = new List<T>();
    internal CommonComponentTable() { }
    public int Count => Items.Count;
    public T FindId(Guid id) => Items.FirstOrDefault(i => i.Id == id);
    public T FindIndex(int index) => index >= 0 && index < Items.Count ? Items[index] : null;
    public T FindName(string name) => Items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
    public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class File3dmCommonComponentTable<T> : CommonComponentTable<T> where T : ModelComponent
  {
    internal File3dmCommonComponentTable() { }
    public void Add(T item)
    {
      if (item == null) return;
      if (item.Id == Guid.Empty || Items.Any(i => i.Id == item.Id)) { item.IdIsLocked = false; item.Id = Guid.NewGuid(); }
      item.Index = Items.Count;
      Items.Add(item);
    }
    public void Clear() => Items.Clear();
    public bool Delete(T item) => Items.Remove(item);
  }

  public class File3dmLayerTable : File3dmCommonComponentTable<Layer>
  {
    internal File3dmLayerTable() { }
    public int AddLayer(string name, Color color) { var l = new Layer { Name = name, Color = color }; Add(l); return l.Index; }
    public int AddLayer(string name, Color color, Guid parentId) { var l = new Layer { Name = name, Color = color, ParentLayerId = parentId }; Add(l); return l.Index; }
    public Layer FindName(string name, Guid parentId) => Items.FirstOrDefault(l => l.ParentLayerId == parentId && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
  }
  public class File3dmLinetypeTable : File3dmCommonComponentTable<Linetype> { internal File3dmLinetypeTable() { } }
  public class File3dmDimStyleTable : File3dmCommonComponentTable<DimensionStyle> { internal File3dmDimStyleTable() { } }
  public class File3dmHatchPatternTable : File3dmCommonComponentTable<HatchPattern> { internal File3dmHatchPatternTable() { } }
  public class File3dmMaterialTable : File3dmCommonComponentTable<Material> { internal File3dmMaterialTable() { } }
  public class File3dmGroupTable : File3dmCommonComponentTable<Group> { internal File3dmGroupTable() { } }

  /// <summary>An object of a 3dm model.</summary>
  public class File3dmObject : ModelComponent
  {
    internal File3dmObject(GeometryBase geometry, ObjectAttributes attributes)
    {
      Geometry = geometry;
      Attributes = attributes;
      if (Attributes.ObjectId == Guid.Empty) Attributes.ObjectId = Guid.NewGuid();
    }
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; }
    public override Guid Id { get => Attributes.ObjectId; set { if (!IdIsLocked) Attributes.ObjectId = value; } }
    public override string Name { get => Attributes.Name; set => Attributes.Name = value; }
  }

  public class File3dmObjectTable : IEnumerable<File3dmObject>
  {
    internal readonly List<File3dmObject> Items = new List<File3dmObject>();
    internal File3dmObjectTable() { }

    public int Count => Items.Count;
    public File3dmObject FindId(Guid id) => Items.FirstOrDefault(o => o.Id == id);
    public bool Delete(Guid id) => Items.RemoveAll(o => o.Id == id) > 0;
    public bool Delete(File3dmObject obj) => Items.Remove(obj);

    internal Guid AddItem(GeometryBase geometry, ObjectAttributes attributes)
    {
      if (geometry == null) return Guid.Empty;
      var attrs = attributes?.Duplicate() ?? new ObjectAttributes();
      if (attrs.ObjectId == Guid.Empty || Items.Any(o => o.Id == attrs.ObjectId)) attrs.ObjectId = Guid.NewGuid();
      var obj = new File3dmObject(geometry, attrs);
      Items.Add(obj);
      return obj.Id;
    }

    public Guid Add(GeometryBase item) => Add(item, null);
    /// <summary>Adds a copy of an object of another model (its geometry and attributes).</summary>
    public Guid Add(File3dmObject item) => item == null ? Guid.Empty : AddItem(item.Geometry?.Duplicate(), item.Attributes);
    public Guid Add(GeometryBase item, ObjectAttributes attributes) => AddItem(item?.Duplicate(), attributes);
    public Guid AddCurve(Curve curve) => Add(curve, null);
    public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);
    public Guid AddPoint(Point3d point) => AddItem(new Rhino.Geometry.Point(point), null);
    public Guid AddPoint(Point3d point, ObjectAttributes attributes) => AddItem(new Rhino.Geometry.Point(point), attributes);
    public Guid AddLine(Point3d from, Point3d to) => AddItem(new LineCurve(from, to), null);
    public Guid AddLine(Point3d from, Point3d to, ObjectAttributes attributes) => AddItem(new LineCurve(from, to), attributes);
    public Guid AddText(TextEntity text) => Add(text, null);
    public Guid AddText(TextEntity text, ObjectAttributes attributes) => Add(text, attributes);
    public Guid AddText(string text, Plane plane, double height, string fontName, bool bold, bool italic) => AddText(text, plane, height, fontName, bold, italic, null);
    public Guid AddText(string text, Plane plane, double height, string fontName, bool bold, bool italic, ObjectAttributes attributes) =>
      AddItem(Rhino.DocObjects.Tables.ObjectTable.MakeText(text, plane, height, fontName, bold, italic), attributes);
    public Guid AddText(Rhino.Display.Text3d text3d) => AddText(text3d, null);
    public Guid AddText(Rhino.Display.Text3d text3d, ObjectAttributes attributes)
    {
      if (text3d == null) return Guid.Empty;
      return AddItem(Rhino.DocObjects.Tables.ObjectTable.MakeText(text3d.Text, text3d.TextPlane, text3d.Height, text3d.FontFace, text3d.Bold, text3d.Italic), attributes);
    }
    public Guid AddLeader(string text, Plane plane, IEnumerable<Point2d> points) => AddLeader(text, plane, points, null);
    public Guid AddLeader(string text, Plane plane, IEnumerable<Point2d> points, ObjectAttributes attributes)
    {
      var leader = Rhino.DocObjects.Tables.ObjectTable.MakeLeader(text, plane, points);
      return leader == null ? Guid.Empty : AddItem(leader, attributes);
    }

    public IEnumerator<File3dmObject> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  /// <summary>Document data a plug-in wrote into a 3dm file.</summary>
  public class File3dmPlugInData
  {
    internal File3dmPlugInData(Guid plugInId, byte[] data) { PlugInId = plugInId; Data = data; }
    public Guid PlugInId { get; }
    internal byte[] Data { get; }
  }

  public class File3dmPlugInDataTable : IEnumerable<File3dmPlugInData>
  {
    readonly File3dm m_parent;
    readonly List<File3dmPlugInData> m_items = new List<File3dmPlugInData>();
    internal File3dmPlugInDataTable(File3dm parent) { m_parent = parent; }

    public int Count => m_items.Count;
    internal void AddData(Guid plugInId, byte[] data) => m_items.Add(new File3dmPlugInData(plugInId, data ?? new byte[0]));
    public void Clear() => m_items.Clear();

    /// <summary>Lets the reader read the plug-in's data (what WriteDocument wrote).</summary>
    public bool TryRead(File3dmPlugInData pluginData, Func<File3dm, BinaryArchiveReader, bool> dataReader)
    {
      if (pluginData == null || dataReader == null || !m_items.Contains(pluginData)) return false;
      try
      {
        using (var ms = new MemoryStream(pluginData.Data))
          return dataReader(m_parent, new BinaryArchiveReader(ms));
      }
      catch (IOException) { return false; }
    }

    public IEnumerator<File3dmPlugInData> GetEnumerator() => m_items.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  /// <summary>A 3dm model in memory.</summary>
  public class File3dm : IDisposable
  {
    /// <summary>
    /// Files start with this marker, written as a string with a bool flag and length prefix,
    /// followed by this stub's own layout. They are not openNURBS 3dm files, so Rhino cannot open
    /// them and this stub cannot read real .3dm files.
    /// </summary>
    const string Magic = "3D Geometry File Format (RhinoCommon stand-in)";
    const int FormatVersion = 1;

    public File3dm()
    {
      PlugInData = new File3dmPlugInDataTable(this);
    }

    public File3dmObjectTable Objects { get; } = new File3dmObjectTable();
    public File3dmLayerTable AllLayers { get; } = new File3dmLayerTable();
    public File3dmLinetypeTable AllLinetypes { get; } = new File3dmLinetypeTable();
    public File3dmDimStyleTable AllDimStyles { get; } = new File3dmDimStyleTable();
    public File3dmHatchPatternTable AllHatchPatterns { get; } = new File3dmHatchPatternTable();
    public File3dmMaterialTable AllMaterials { get; } = new File3dmMaterialTable();
    public File3dmGroupTable AllGroups { get; } = new File3dmGroupTable();
    public File3dmPlugInDataTable PlugInData { get; }
    public string Notes { get; set; } = string.Empty;
    public string ApplicationName { get; set; } = RhinoApp.Name;
    public string CreatedBy { get; set; } = Environment.UserName;
    public string LastEditedBy { get; set; } = Environment.UserName;
    public DateTime Created { get; set; } = DateTime.UtcNow;
    public DateTime LastEdited { get; set; } = DateTime.UtcNow;
    public int Revision { get; set; }
    public string StartSectionComments { get; set; } = string.Empty;
    internal UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    internal double ModelAbsoluteTolerance { get; set; } = 0.001;
    internal int CurrentLayerIndex { get; set; }
    internal List<KeyValuePair<string, string>> Strings { get; } = new List<KeyValuePair<string, string>>();

    /// <summary>
    /// Does nothing in this stub, whereas RhinoCommon's File3dm frees the native model it wraps on
    /// Dispose.
    /// </summary>
    public void Dispose() { }

    #region reading and writing
    public static File3dm Read(string path)
    {
      if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
      try
      {
        using (var fs = File.OpenRead(path))
        {
          var r = new BinaryArchiveReader(fs);
          if (r.ReadString() != Magic) return null;
          int version = r.ReadInt();
          if (version > FormatVersion) return null;
          r.ReadByteArray();
          var model = new File3dm();
          model.ReadBody(r);
          return model;
        }
      }
      catch (IOException) { return null; }
      catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>The preview image saved after the header (a plain one: the stand-in draws no view); null when there is none.</summary>
    public static Bitmap ReadPreviewImage(string path)
    {
      try
      {
        using (var fs = File.OpenRead(path))
        {
          var r = new BinaryArchiveReader(fs);
          if (r.ReadString() != Magic || r.ReadInt() > FormatVersion) return null;
          return new Bitmap(new MemoryStream(r.ReadByteArray()));
        }
      }
      catch (Exception) { return null; }
    }

    public static bool ReadRevisionHistory(string path, out string createdBy, out string lastEditedBy, out int revision, out DateTime createdOn, out DateTime lastEditedOn)
    {
      createdBy = lastEditedBy = null; revision = 0; createdOn = lastEditedOn = DateTime.MinValue;
      try
      {
        using (var fs = File.OpenRead(path))
        {
          var r = new BinaryArchiveReader(fs);
          if (r.ReadString() != Magic) return false;
          r.ReadInt();
          r.ReadByteArray();
          createdBy = r.ReadString(); lastEditedBy = r.ReadString(); revision = r.ReadInt();
          createdOn = DateTime.FromBinary(r.ReadInt64()); lastEditedOn = DateTime.FromBinary(r.ReadInt64());
          return true;
        }
      }
      catch (Exception) { return false; }
    }

    public static string ReadNotes(string path) => Read(path)?.Notes;
    /// <summary>
    /// Ignores the path and never opens the file. It always returns RhinoApp.Name, with an empty
    /// URL and empty details, whereas RhinoCommon reads these three values from the file's
    /// application section.
    /// </summary>
    public static string ReadApplicationData(string path, out string applicationName, out string applicationUrl, out string applicationDetails)
    {
      applicationName = RhinoApp.Name; applicationUrl = string.Empty; applicationDetails = string.Empty;
      return applicationName;
    }

    /// <summary>
    /// The requested version is ignored: Write below uses only SaveUserData from the options and
    /// always writes FormatVersion of this stub's layout. RhinoCommon writes the 3dm version asked
    /// for.
    /// </summary>
    public bool Write(string path, int version) => Write(path, new File3dmWriteOptions { Version = version });
    public bool Write(string path, File3dmWriteOptions options)
    {
      if (string.IsNullOrEmpty(path)) return false;
      options = options ?? new File3dmWriteOptions();
      try
      {
        var tmp = path + ".tmp";
        using (var fs = File.Create(tmp))
        {
          var w = new BinaryArchiveWriter(fs);
          w.WriteString(Magic);
          w.WriteInt(FormatVersion);
          using (var preview = new Bitmap(300, 190))
          using (var png = new MemoryStream())
          {
            using (var g = Graphics.FromImage(preview)) g.Clear(Color.White);
            preview.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            w.WriteByteArray(png.ToArray());
          }
          LastEdited = DateTime.UtcNow;
          Revision++;
          WriteBody(w, options.SaveUserData);
          w.Flush();
        }
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
        return true;
      }
      catch (IOException) { return false; }
      catch (UnauthorizedAccessException) { return false; }
    }

    void WriteBody(BinaryArchiveWriter w, bool userData)
    {
      w.WriteString(CreatedBy); w.WriteString(LastEditedBy); w.WriteInt(Revision);
      w.WriteInt64(Created.ToBinary()); w.WriteInt64(LastEdited.ToBinary());
      w.WriteString(Notes); w.WriteString(ApplicationName);
      w.WriteInt((int)ModelUnitSystem); w.WriteDouble(ModelAbsoluteTolerance); w.WriteInt(CurrentLayerIndex);

      w.WriteInt(AllLayers.Count);
      foreach (var l in AllLayers)
        w.WriteChunk(c =>
        {
          WriteComponent(c, l);
          c.WriteColor(l.Color); c.WriteColor(l.PlotColor); c.WriteDouble(l.PlotWeight); c.WriteInt(l.LinetypeIndex);
          c.WriteInt(l.RenderMaterialIndex); c.WriteGuid(l.ParentLayerId); c.WriteBool(l.IsVisible); c.WriteBool(l.IsLocked);
          c.WriteBool(l.IsExpanded); c.WriteBool(l.PersistentVisibility); c.WriteBool(l.PersistentLocking);
        });
      w.WriteInt(AllLinetypes.Count);
      foreach (var lt in AllLinetypes)
        w.WriteChunk(c =>
        {
          WriteComponent(c, lt);
          c.WriteInt(lt.SegmentCount);
          for (int i = 0; i < lt.SegmentCount; i++) { lt.GetSegment(i, out double len, out bool solid); c.WriteDouble(len); c.WriteBool(solid); }
        });
      w.WriteInt(AllDimStyles.Count);
      foreach (var d in AllDimStyles)
        w.WriteChunk(c =>
        {
          WriteComponent(c, d);
          c.WriteDouble(d.ArrowLength); c.WriteDouble(d.LeaderArrowLength); c.WriteDouble(d.CentermarkSize); c.WriteDouble(d.TextHeight);
          c.WriteDouble(d.TextGap); c.WriteDouble(d.DimensionScale); c.WriteInt(d.LengthResolution);
          c.WriteString(d.Font?.FamilyName); c.WriteInt((int)(d.Font?.Weight ?? Font.FontWeight.Normal)); c.WriteInt((int)(d.Font?.Style ?? Font.FontStyle.Upright));
          c.WriteInt((int)d.TextHorizontalAlignment); c.WriteInt((int)d.TextVerticalAlignment); c.WriteInt((int)d.LeaderCurveType);
        });
      w.WriteInt(AllHatchPatterns.Count);
      foreach (var h in AllHatchPatterns)
        w.WriteChunk(c =>
        {
          WriteComponent(c, h);
          c.WriteInt((int)h.FillType); c.WriteString(h.Description);
          c.WriteInt(h.Lines.Count);
          foreach (var line in h.Lines) { c.WriteDouble(line.Angle); c.WriteDouble(line.Spacing); c.WriteDoubleArray(line.Dashes); }
        });
      w.WriteInt(AllMaterials.Count);
      foreach (var m in AllMaterials)
        w.WriteChunk(c =>
        {
          WriteComponent(c, m);
          c.WriteColor(m.DiffuseColor); c.WriteColor(m.AmbientColor); c.WriteColor(m.EmissionColor); c.WriteColor(m.SpecularColor);
          c.WriteDouble(m.Transparency); c.WriteDouble(m.Reflectivity); c.WriteDouble(m.Shine);
          c.WriteString(m.GetBitmapTexture()?.FileName); c.WriteString(m.GetTransparencyTexture()?.FileName);
        });
      w.WriteInt(AllGroups.Count);
      foreach (var g in AllGroups) w.WriteChunk(c => WriteComponent(c, g));
      w.WriteInt(Strings.Count);
      foreach (var kv in Strings) { w.WriteString(kv.Key); w.WriteString(kv.Value); }

      w.WriteInt(Objects.Count);
      foreach (var o in Objects)
        w.WriteChunk(c =>
        {
          WriteAttributes(c, o.Attributes, userData);
          c.WriteGeometry(o.Geometry);
        });

      var data = PlugInData.ToList();
      w.WriteInt(data.Count);
      foreach (var d in data) { w.WriteGuid(d.PlugInId); w.WriteByteArray(d.Data); }
    }

    void ReadBody(BinaryArchiveReader r)
    {
      CreatedBy = r.ReadString(); LastEditedBy = r.ReadString(); Revision = r.ReadInt();
      Created = DateTime.FromBinary(r.ReadInt64()); LastEdited = DateTime.FromBinary(r.ReadInt64());
      Notes = r.ReadString() ?? string.Empty; ApplicationName = r.ReadString();
      ModelUnitSystem = (UnitSystem)r.ReadInt(); ModelAbsoluteTolerance = r.ReadDouble(); CurrentLayerIndex = r.ReadInt();

      int n = r.ReadInt();
      for (int i = 0; i < n; i++)
        r.ReadChunk(c =>
        {
          var l = new Layer();
          ReadComponent(c, l);
          l.Color = c.ReadColor(); l.PlotColor = c.ReadColor(); l.PlotWeight = c.ReadDouble(); l.LinetypeIndex = c.ReadInt();
          l.RenderMaterialIndex = c.ReadInt(); l.ParentLayerId = c.ReadGuid(); l.IsVisible = c.ReadBool(); l.IsLocked = c.ReadBool();
          l.IsExpanded = c.ReadBool(); l.SetPersistentVisibility(c.ReadBool()); l.SetPersistentLocking(c.ReadBool());
          AllLayers.Items.Add(l);
        });
      n = r.ReadInt();
      for (int i = 0; i < n; i++)
        r.ReadChunk(c =>
        {
          var lt = new Linetype();
          ReadComponent(c, lt);
          int segs = c.ReadInt();
          for (int k = 0; k < segs; k++) { double len = c.ReadDouble(); bool solid = c.ReadBool(); lt.AppendSegment(len, solid); }
          AllLinetypes.Items.Add(lt);
        });
      n = r.ReadInt();
      for (int i = 0; i < n; i++)
        r.ReadChunk(c =>
        {
          var d = new DimensionStyle();
          ReadComponent(c, d);
          d.ArrowLength = c.ReadDouble(); d.LeaderArrowLength = c.ReadDouble(); d.CentermarkSize = c.ReadDouble(); d.TextHeight = c.ReadDouble();
          d.TextGap = c.ReadDouble(); d.DimensionScale = c.ReadDouble(); d.LengthResolution = c.ReadInt();
          string family = c.ReadString(); var weight = (Font.FontWeight)c.ReadInt(); var style = (Font.FontStyle)c.ReadInt();
          d.Font = new Font(family, weight, style, false, false);
          d.TextHorizontalAlignment = (TextHorizontalAlignment)c.ReadInt(); d.TextVerticalAlignment = (TextVerticalAlignment)c.ReadInt();
          d.LeaderCurveType = (DimensionStyle.LeaderCurveStyle)c.ReadInt();
          AllDimStyles.Items.Add(d);
        });
      n = r.ReadInt();
      for (int i = 0; i < n; i++)
        r.ReadChunk(c =>
        {
          var h = new HatchPattern();
          ReadComponent(c, h);
          h.FillType = (HatchPatternFillType)c.ReadInt(); h.Description = c.ReadString();
          int lines = c.ReadInt();
          for (int k = 0; k < lines; k++) { double a = c.ReadDouble(), s = c.ReadDouble(); h.Lines.Add((a, s, c.ReadDoubleArray())); }
          AllHatchPatterns.Items.Add(h);
        });
      n = r.ReadInt();
      for (int i = 0; i < n; i++)
        r.ReadChunk(c =>
        {
          var m = new Material();
          ReadComponent(c, m);
          m.DiffuseColor = c.ReadColor(); m.AmbientColor = c.ReadColor(); m.EmissionColor = c.ReadColor(); m.SpecularColor = c.ReadColor();
          m.Transparency = c.ReadDouble(); m.Reflectivity = c.ReadDouble(); m.Shine = c.ReadDouble();
          var tex = c.ReadString(); if (tex != null) m.SetBitmapTexture(tex);
          var ttex = c.ReadString(); if (ttex != null) m.SetTransparencyTexture(ttex);
          AllMaterials.Items.Add(m);
        });
      n = r.ReadInt();
      for (int i = 0; i < n; i++) r.ReadChunk(c => { var g = new Group(); ReadComponent(c, g); AllGroups.Items.Add(g); });
      n = r.ReadInt();
      for (int i = 0; i < n; i++) { var k = r.ReadString(); var v = r.ReadString(); Strings.Add(new KeyValuePair<string, string>(k, v)); }

      n = r.ReadInt();
      for (int i = 0; i < n; i++)
        r.ReadChunk(c =>
        {
          var attrs = ReadAttributes(c);
          var geometry = c.ReadGeometry();
          if (geometry != null) Objects.Items.Add(new File3dmObject(geometry, attrs));
        });

      n = r.ReadInt();
      for (int i = 0; i < n; i++) { var id = r.ReadGuid(); PlugInData.AddData(id, r.ReadByteArray()); }
    }

    static void WriteComponent(BinaryArchiveWriter w, ModelComponent c)
    {
      w.WriteGuid(c.Id); w.WriteString(c.Name); w.WriteInt(c.Index); w.WriteBool(c.IsDeleted);
    }
    static void ReadComponent(BinaryArchiveReader r, ModelComponent c)
    {
      c.IdIsLocked = false;
      c.Id = r.ReadGuid(); c.Name = r.ReadString() ?? string.Empty; c.Index = r.ReadInt(); c.IsDeleted = r.ReadBool();
    }

    internal static void WriteAttributes(BinaryArchiveWriter w, ObjectAttributes a, bool userData)
    {
      w.WriteGuid(a.ObjectId); w.WriteString(a.Name); w.WriteString(a.Url); w.WriteInt(a.LayerIndex); w.WriteInt(a.LinetypeIndex);
      w.WriteInt((int)a.LinetypeSource); w.WriteInt((int)a.ColorSource); w.WriteColor(a.ObjectColor); w.WriteInt((int)a.PlotColorSource);
      w.WriteColor(a.PlotColor); w.WriteDouble(a.PlotWeight); w.WriteInt(a.MaterialIndex); w.WriteInt((int)a.MaterialSource);
      w.WriteInt((int)a.Mode); w.WriteBool(a.Visible); w.WriteInt(a.DisplayOrder); w.WriteInt(a.WireDensity); w.WriteInt((int)a.ObjectDecoration);
      w.WriteGuid(a.DisplayModeOverride);
      w.WriteIntArray(a.GetGroupList() ?? new int[0]);
      var us = a.GetUserStrings();
      w.WriteStringArray(us.AllKeys);
      w.WriteStringArray(us.AllKeys.Select(k => us[k]));
      w.WriteBool(userData);
      if (userData) a.UserData.WriteTo(w);
    }

    internal static ObjectAttributes ReadAttributes(BinaryArchiveReader r)
    {
      var a = new ObjectAttributes();
      a.ObjectId = r.ReadGuid(); a.Name = r.ReadString() ?? string.Empty; a.Url = r.ReadString() ?? string.Empty; a.LayerIndex = r.ReadInt(); a.LinetypeIndex = r.ReadInt();
      a.LinetypeSource = (ObjectLinetypeSource)r.ReadInt(); a.ColorSource = (ObjectColorSource)r.ReadInt(); a.ObjectColor = r.ReadColor(); a.PlotColorSource = (ObjectPlotColorSource)r.ReadInt();
      a.PlotColor = r.ReadColor(); a.PlotWeight = r.ReadDouble(); a.MaterialIndex = r.ReadInt(); a.MaterialSource = (ObjectMaterialSource)r.ReadInt();
      a.Mode = (ObjectMode)r.ReadInt(); a.Visible = r.ReadBool(); a.DisplayOrder = r.ReadInt(); a.WireDensity = r.ReadInt(); a.ObjectDecoration = (ObjectDecoration)r.ReadInt();
      var mode = r.ReadGuid();
      if (mode != Guid.Empty) a.SetDisplayModeOverride(Rhino.Display.DisplayModeDescription.GetDisplayMode(mode));
      foreach (var g in r.ReadIntArray()) a.AddToGroup(g);
      var keys = r.ReadStringArray(); var values = r.ReadStringArray();
      for (int i = 0; i < keys.Length && i < values.Length; i++) a.SetUserString(keys[i], values[i]);
      if (r.ReadBool()) a.UserData.ReadFrom(r);
      return a;
    }
    #endregion

    #region documents
    /// <summary>A model of the document's content (objects: all live ones, or the selected ones).</summary>
    internal static File3dm FromDocument(RhinoDoc doc, FileWriteOptions options)
    {
      var m = new File3dm
      {
        Notes = doc.Notes, ModelUnitSystem = doc.ModelUnitSystem, ModelAbsoluteTolerance = doc.ModelAbsoluteTolerance,
        CurrentLayerIndex = doc.Layers.CurrentLayerIndex,
      };
      if (!string.IsNullOrEmpty(doc.Path))
      {
        var old = ReadHeaderOnly(doc.Path);
        if (old != null) { m.Created = old.Created; m.CreatedBy = old.CreatedBy; m.Revision = old.Revision; }
      }
      foreach (var l in doc.Layers.Items) m.AllLayers.Items.Add(l);
      foreach (var l in doc.Linetypes.Items) m.AllLinetypes.Items.Add(l);
      foreach (var d in doc.DimStyles.Items) m.AllDimStyles.Items.Add(d);
      foreach (var h in doc.HatchPatterns.Items) m.AllHatchPatterns.Items.Add(h);
      foreach (var mat in doc.Materials.Items) m.AllMaterials.Items.Add(mat);
      foreach (var g in doc.Groups.Items) m.AllGroups.Items.Add(g);
      m.Strings.AddRange(doc.Strings.All);
      var objects = options.WriteSelectedObjectsOnly ? doc.Objects.GetSelectedObjects(false, false) : doc.Objects.LiveObjects;
      foreach (var o in objects)
      {
        var attrs = options.WriteUserData ? o.Attributes : StripUserData(o.Attributes);
        m.Objects.Items.Add(new File3dmObject(o.Geometry, attrs));
      }
      return m;
    }

    static ObjectAttributes StripUserData(ObjectAttributes a)
    {
      var c = a.Duplicate();
      c.UserData.Purge();
      return c;
    }

    static File3dm ReadHeaderOnly(string path)
    {
      if (!ReadRevisionHistory(path, out string by, out _, out int rev, out DateTime created, out _)) return null;
      return new File3dm { CreatedBy = by, Revision = rev, Created = created };
    }

    /// <summary>Puts the model's content into the document: replacing its tables (open) or merging (import).</summary>
    // The model is used up: its objects' geometry and attributes go into the document as they are.
    internal void CopyInto(RhinoDoc doc, bool merge)
    {
      var layerMap = new Dictionary<int, int>();
      var linetypeMap = new Dictionary<int, int>();
      var materialMap = new Dictionary<int, int>();
      var groupMap = new Dictionary<int, int>();
      if (!merge)
      {
        doc.Notes = Notes;
        doc.ModelUnitSystem = ModelUnitSystem;
        doc.ModelAbsoluteTolerance = ModelAbsoluteTolerance;
        if (AllLayers.Count > 0) { doc.Layers.Items.Clear(); }
        if (AllLinetypes.Count > 0) doc.Linetypes.Items.Clear();
        if (AllDimStyles.Count > 0) doc.DimStyles.Items.Clear();
        if (AllHatchPatterns.Count > 0) doc.HatchPatterns.Items.Clear();
      }
      for (int i = 0; i < AllLinetypes.Count; i++)
      {
        var lt = AllLinetypes.Items[i];
        int existing = doc.Linetypes.Find(lt.Name, true);
        linetypeMap[i] = existing >= 0 ? existing : doc.Linetypes.AddItem(lt.CloneComponent<Linetype>());
      }
      // Layers: parents first, so that the ids of parents are known.
      for (int i = 0; i < AllLayers.Count; i++)
      {
        var src = AllLayers.Items[i];
        var copy = src.Copy();
        copy.Table = doc.Layers;
        copy.LinetypeIndex = src.LinetypeIndex >= 0 && linetypeMap.TryGetValue(src.LinetypeIndex, out int lti) ? lti : -1;
        var same = merge ? doc.Layers.Items.FirstOrDefault(l => !l.IsDeleted && (l.Id == src.Id || string.Equals(l.FullPath, src.FullPathIn(AllLayers), StringComparison.OrdinalIgnoreCase))) : null;
        if (same != null) { layerMap[i] = same.Index; continue; }
        bool deleted = src.IsDeleted;
        layerMap[i] = doc.Layers.AddItem(copy);
        copy.IsDeleted = deleted;
      }
      if (!merge && layerMap.TryGetValue(CurrentLayerIndex, out int current)) doc.Layers.SetCurrentLayerIndex(current, true);
      else if (!merge && doc.Layers.CurrentLayer == null) doc.Layers.SetCurrentLayerIndex(0, true);
      foreach (var d in AllDimStyles) if (doc.DimStyles.FindName(d.Name) == null) doc.DimStyles.AddItem(d.Duplicate());
      foreach (var h in AllHatchPatterns) if (doc.HatchPatterns.FindName(h.Name) == null) doc.HatchPatterns.AddItem(h.Duplicate());
      for (int i = 0; i < AllMaterials.Count; i++)
      {
        var copy = AllMaterials.Items[i].Copy();
        copy.Table = doc.Materials;
        materialMap[i] = doc.Materials.AddItem(copy);
      }
      for (int i = 0; i < AllGroups.Count; i++)
      {
        var g = AllGroups.Items[i];
        int existing = merge ? -1 : doc.Groups.Find(g.Name);
        groupMap[i] = existing >= 0 ? existing : doc.Groups.AddItem(g.CloneComponent<Group>());
      }
      foreach (var kv in Strings) if (!merge || doc.Strings.GetValue(kv.Key) == null) doc.Strings.SetString(kv.Key, kv.Value);
      foreach (var o in Objects)
      {
        var attrs = o.Attributes;
        attrs.LayerIndex = layerMap.TryGetValue(attrs.LayerIndex, out int li) ? li : doc.Layers.CurrentLayerIndex;
        if (attrs.LinetypeIndex >= 0) attrs.LinetypeIndex = linetypeMap.TryGetValue(attrs.LinetypeIndex, out int lt) ? lt : -1;
        if (attrs.MaterialIndex >= 0) attrs.MaterialIndex = materialMap.TryGetValue(attrs.MaterialIndex, out int mi) ? mi : -1;
        var groups = attrs.GetGroupList() ?? new int[0];
        attrs.RemoveFromAllGroups();
        foreach (var g in groups) if (groupMap.TryGetValue(g, out int gi)) attrs.AddToGroup(gi);
        doc.Objects.AddObject(o.Geometry, attrs, attrs.ObjectId, true);
      }
    }
    #endregion
  }

  internal static class LayerPathExtensions
  {
    /// <summary>Full path of a layer of a 3dm model, computed from that model's layer table.</summary>
    internal static string FullPathIn(this Layer layer, File3dmLayerTable table)
    {
      var names = new List<string> { layer.Name };
      var seen = new HashSet<Guid> { layer.Id };
      var parent = table.FindId(layer.ParentLayerId);
      while (parent != null && seen.Add(parent.Id)) { names.Insert(0, parent.Name); parent = table.FindId(parent.ParentLayerId); }
      return string.Join("::", names);
    }
  }
}
