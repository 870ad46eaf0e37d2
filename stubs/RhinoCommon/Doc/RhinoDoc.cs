// Stand-in of the CAD host's library (RhinoCommon): Rhino.RhinoDoc, an in-memory document with its tables,
// document events, undo records, file save/open/import, and the document event argument classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace Rhino
{
  public enum UnitSystem
  {
    None = 0, Angstroms = 12, Nanometers = 13, Microns = 1, Millimeters = 2, Centimeters = 3, Decimeters = 14,
    Meters = 4, Dekameters = 15, Hectometers = 16, Kilometers = 5, Megameters = 17, Gigameters = 18,
    Microinches = 6, Mils = 7, Inches = 8, Feet = 9, Yards = 19, Miles = 10, PrinterPoints = 20, PrinterPicas = 21,
    NauticalMiles = 22, AstronomicalUnits = 23, LightYears = 24, Parsecs = 25, CustomUnits = 11, Unset = 255
  }

  public class DocumentEventArgs : EventArgs
  {
    internal DocumentEventArgs(RhinoDoc doc) { Document = doc; DocumentSerialNumber = doc?.RuntimeSerialNumber ?? 0; DocumentId = doc?.RuntimeSerialNumber ?? 0; }
    public RhinoDoc Document { get; }
    public uint DocumentSerialNumber { get; }
    public uint DocumentId { get; }
  }

  public class DocumentOpenEventArgs : DocumentEventArgs
  {
    internal DocumentOpenEventArgs(RhinoDoc doc, string fileName, bool merge, bool reference) : base(doc)
    { FileName = fileName; Merge = merge; Reference = reference; }
    public string FileName { get; }
    public bool Merge { get; }
    public bool Reference { get; }
  }

  public class DocumentSaveEventArgs : DocumentEventArgs
  {
    internal DocumentSaveEventArgs(RhinoDoc doc, string fileName, bool exportSelected) : base(doc)
    { FileName = fileName; ExportSelected = exportSelected; }
    public string FileName { get; }
    public bool ExportSelected { get; }
  }

  /// <summary>A document: objects and tables in memory.</summary>
  public sealed class RhinoDoc : IDisposable
  {
    static readonly List<RhinoDoc> s_docs = new List<RhinoDoc>();
    static uint s_nextSerial = 1;
    static RhinoDoc s_active;

    RhinoDoc()
    {
      RuntimeSerialNumber = s_nextSerial++;
      UndoLog = new UndoManager(this);
      Objects = new ObjectTable(this);
      Layers = new LayerTable(this);
      Linetypes = new LinetypeTable(this);
      DimStyles = new DimStyleTable(this);
      HatchPatterns = new HatchPatternTable(this);
      Materials = new MaterialTable(this);
      Groups = new GroupTable(this);
      Strings = new StringTable(this);
      Bitmaps = new BitmapTable(this);
      Views = new ViewTable(this);
      RenderMaterials = new Rhino.Render.RenderMaterialTable(this);
      Layers.Add(new Layer { Name = "Default" });
      Layers.SetCurrentLayerIndex(0, true);
      Linetypes.LoadDefaultLinetypes();
      DimStyles.Add(new DimensionStyle { Name = "Default" }, false);
      foreach (var hp in HatchPattern.Defaults.All) HatchPatterns.Add(hp);
      Modified = false;
      s_docs.Add(this);
    }

    #region documents
    /// <summary>The document commands work on.</summary>
    public static RhinoDoc ActiveDoc
    {
      get => s_active != null && !s_active.m_closed ? s_active : null;
      // Setting the active document raises no ActiveDocumentChanged in this stub, whereas Rhino
      // raises that event when the active document changes.
      set { if (value == null || !value.m_closed) s_active = value; }
    }

    /// <summary>
    /// Makes a document with no window (the template is read when it is a stand-in 3dm file). Plug-ins make
    /// these as scratch documents, so NewDocument is not raised for them.
    /// </summary>
    public static RhinoDoc CreateHeadless(string file3dmTemplatePath)
    {
      var doc = new RhinoDoc();
      if (!string.IsNullOrEmpty(file3dmTemplatePath) && File.Exists(file3dmTemplatePath))
      {
        var model = File3dm.Read(file3dmTemplatePath);
        if (model != null) model.CopyInto(doc, false);
      }
      doc.UndoLog.Clear();
      doc.Modified = false;
      return doc;
    }
    public static RhinoDoc OpenHeadless(string file3dmPath)
    {
      var model = File3dm.Read(file3dmPath);
      if (model == null) return null;
      var doc = new RhinoDoc();
      doc.LoadModel(model, file3dmPath);
      return doc;
    }
    internal static RhinoDoc CreateForHost() => new RhinoDoc();

    public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) => s_docs.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber && !d.m_closed);
    public static RhinoDoc FromId(uint docId) => FromRuntimeSerialNumber(docId);
    public static RhinoDoc[] OpenDocuments() => s_docs.Where(d => !d.m_closed).ToArray();

    bool m_closed;
    public uint RuntimeSerialNumber { get; }
    /// <summary>
    /// Fixed at true in this stub for every document, including those made by OpenFile, whereas in
    /// Rhino only documents made without a window are headless.
    /// </summary>
    public bool IsHeadless => true;
    public bool IsAvailable => !m_closed;

    /// <summary>Closes the document (CloseDocument is raised); a closed document is no longer found.</summary>
    public void Dispose()
    {
      if (m_closed) return;
      RaiseDocEvent(CloseDocument, new DocumentEventArgs(this));
      m_closed = true;
      s_docs.Remove(this);
      if (s_active == this) s_active = null;
    }
    #endregion

    #region properties and tables
    public string Name => string.IsNullOrEmpty(Path) ? string.Empty : System.IO.Path.GetFileName(Path);
    public string Path { get; internal set; }
    public string TemplateFileUsed => string.Empty;
    public bool IsReadOnly { get; internal set; }
    public bool IsLocked => false;
    public bool Modified { get; set; }
    public string Notes { get; set; } = string.Empty;
    public bool IsCreating => false;
    public bool IsOpening { get; private set; }
    /// <summary>
    /// Stays false in this stub even while Dispose runs, whereas Rhino reports true while a
    /// document is closing.
    /// </summary>
    public bool IsClosing => false;
    public bool IsInitializing => false;
    public bool IsSendingMail => false;

    public double ModelAbsoluteTolerance { get; set; } = 0.001;
    public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;
    public double ModelAngleToleranceDegrees { get => ModelAngleToleranceRadians * 180.0 / Math.PI; set => ModelAngleToleranceRadians = value * Math.PI / 180.0; }
    public double ModelRelativeTolerance { get; set; } = 0.01;
    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    public double PageAbsoluteTolerance { get; set; } = 0.001;
    public UnitSystem PageUnitSystem { get; set; } = UnitSystem.Millimeters;
    public int DistanceDisplayPrecision { get; set; } = 2;

    public ObjectTable Objects { get; }
    public LayerTable Layers { get; }
    public LinetypeTable Linetypes { get; }
    public DimStyleTable DimStyles { get; }
    public HatchPatternTable HatchPatterns { get; }
    public MaterialTable Materials { get; }
    public GroupTable Groups { get; }
    public StringTable Strings { get; }
    public BitmapTable Bitmaps { get; }
    public ViewTable Views { get; }
    public Rhino.Render.RenderMaterialTable RenderMaterials { get; }

    /// <summary>Attributes for a new object: the current layer, colour and linetype from the layer.</summary>
    public ObjectAttributes CreateDefaultAttributes()
    {
      return new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };
    }

    /// <summary>Name of a unit system, e.g. "millimeters", "Millimeter" or "mm".</summary>
    public string GetUnitSystemName(bool modelUnits, bool capitalize, bool singular, bool abbreviate)
    {
      var units = modelUnits ? ModelUnitSystem : PageUnitSystem;
      return UnitName(units, capitalize, singular, abbreviate);
    }

    internal static string UnitName(UnitSystem units, bool capitalize, bool singular, bool abbreviate)
    {
      if (abbreviate)
      {
        switch (units)
        {
          case UnitSystem.Angstroms: return "A";
          case UnitSystem.Nanometers: return "nm";
          case UnitSystem.Microns: return "um";
          case UnitSystem.Millimeters: return "mm";
          case UnitSystem.Centimeters: return "cm";
          case UnitSystem.Decimeters: return "dm";
          case UnitSystem.Meters: return "m";
          case UnitSystem.Dekameters: return "dam";
          case UnitSystem.Hectometers: return "hm";
          case UnitSystem.Kilometers: return "km";
          case UnitSystem.Microinches: return "uin";
          case UnitSystem.Mils: return "mil";
          case UnitSystem.Inches: return "in";
          case UnitSystem.Feet: return "ft";
          case UnitSystem.Yards: return "yd";
          case UnitSystem.Miles: return "mi";
          case UnitSystem.PrinterPoints: return "pt";
          case UnitSystem.PrinterPicas: return "pc";
          case UnitSystem.NauticalMiles: return "nmi";
          case UnitSystem.AstronomicalUnits: return "au";
          case UnitSystem.LightYears: return "ly";
          case UnitSystem.Parsecs: return "pc";
          default: return "";
        }
      }
      string name;
      switch (units)
      {
        case UnitSystem.Inches: name = singular ? "inch" : "inches"; break;
        case UnitSystem.Feet: name = singular ? "foot" : "feet"; break;
        case UnitSystem.PrinterPoints: name = singular ? "point" : "points"; break;
        case UnitSystem.PrinterPicas: name = singular ? "pica" : "picas"; break;
        case UnitSystem.NauticalMiles: name = singular ? "nautical mile" : "nautical miles"; break;
        case UnitSystem.AstronomicalUnits: name = singular ? "astronomical unit" : "astronomical units"; break;
        case UnitSystem.LightYears: name = singular ? "light year" : "light years"; break;
        case UnitSystem.None: case UnitSystem.Unset: case UnitSystem.CustomUnits: name = singular ? "unit" : "units"; break;
        default:
          name = units.ToString().ToLowerInvariant();
          if (singular && name.EndsWith("s")) name = name.Substring(0, name.Length - 1);
          break;
      }
      return capitalize ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name;
    }
    #endregion

    #region undo
    internal UndoManager UndoLog { get; }

    public bool UndoRecordingEnabled { get => UndoLog.Enabled; set => UndoLog.Enabled = value; }
    public bool UndoRecordingIsActive => UndoLog.IsRecording;
    public uint CurrentUndoRecordSerialNumber => UndoLog.CurrentSerial;

    /// <summary>Starts an undo record; 0 when one is already open (as during a command) or recording is off.</summary>
    public uint BeginUndoRecord(string description) => UndoLog.Begin(description);
    public bool EndUndoRecord(uint undoRecordSerialNumber) => UndoLog.End(undoRecordSerialNumber);

    /// <summary>Adds to the open undo record a callback run when the record is undone (or redone).</summary>
    public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> handler, object tag) => UndoLog.AddCustom(description, handler, tag);
    public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> handler) => AddCustomUndoEvent(description, handler, null);

    /// <summary>Takes back the last undo record.</summary>
    public bool Undo() => UndoLog.Undo();
    public bool Redo() => UndoLog.Redo();
    /// <summary>
    /// purgeDeletedObjects is ignored; the undo log is cleared the same way in either case.
    /// </summary>
    public void ClearUndoRecords(bool purgeDeletedObjects) => UndoLog.Clear();
    /// <summary>
    /// Empty in this stub, so redo records are kept, whereas Rhino clears them.
    /// </summary>
    public void ClearRedoRecords() { }
    #endregion

    #region files
    /// <summary>Writes the document as a stand-in 3dm file, with the plug-ins' document data.</summary>
    public bool Write3dmFile(string path, FileWriteOptions options)
    {
      // BeginSaveDocument is never raised in this stub, whereas Rhino raises it before writing;
      // here only EndSaveDocument is raised, after the write.
      if (string.IsNullOrEmpty(path)) return false;
      options = options ?? new FileWriteOptions();
      var model = File3dm.FromDocument(this, options);
      foreach (var plugIn in PlugIn.LoadedPlugIns)
      {
        if (!plugIn.CallShouldCallWriteDocument(options)) continue;
        var data = new MemoryStream();
        var writer = new BinaryArchiveWriter(data);
        plugIn.CallWriteDocument(this, writer, options);
        writer.Flush();
        model.PlugInData.AddData(plugIn.Id, data.ToArray());
      }
      bool ok = model.Write(path, new File3dmWriteOptions());
      if (ok && options.UpdateDocumentPath && !options.WriteSelectedObjectsOnly)
      {
        Path = path;
        Modified = false;
      }
      RaiseDocEvent(EndSaveDocument, new DocumentSaveEventArgs(this, path, options.WriteSelectedObjectsOnly));
      return ok;
    }
    public bool SaveAs(string file3dmPath) => Write3dmFile(file3dmPath, new FileWriteOptions { UpdateDocumentPath = true });
    public bool Save() => !string.IsNullOrEmpty(Path) && SaveAs(Path);

    /// <summary>
    /// Opens a file as the active document: a 3dm file is read with the plug-ins' data, another kind goes to
    /// its import plug-in. As in the host, BeginOpenDocument comes before anything (user data included) is read.
    /// </summary>
    internal static bool OpenFile(string path)
    {
      if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
      bool is3dm = string.Equals(System.IO.Path.GetExtension(path), ".3dm", StringComparison.OrdinalIgnoreCase);
      if (is3dm ? !File3dm.ReadRevisionHistory(path, out _, out _, out _, out _, out _) : FileImportPlugIn.FindFor(path) == null)
      {
        RhinoApp.WriteLine("Cannot open " + path);
        return false;
      }
      ActiveDoc?.Dispose();
      var doc = new RhinoDoc();
      s_active = doc;
      RaiseDocEvent(BeginOpenDocument, new DocumentOpenEventArgs(doc, path, false, false));
      doc.IsOpening = true;
      bool ok;
      try
      {
        if (is3dm)
        {
          var model = File3dm.Read(path);
          ok = model != null;
          if (ok)
          {
            model.CopyInto(doc, false);
            doc.ReadPlugInData(model, new FileReadOptions { OpenMode = true });
            doc.Path = path;
          }
        }
        else ok = FileImportPlugIn.ReadWith(doc, path, new FileReadOptions { OpenMode = true });
      }
      finally { doc.IsOpening = false; }
      doc.UndoLog.Clear();
      doc.Modified = false;
      RaiseDocEvent(EndOpenDocument, new DocumentOpenEventArgs(doc, path, false, false));
      RaiseDocEvent(EndOpenDocumentInitialViewUpdate, new DocumentOpenEventArgs(doc, path, false, false));
      return ok;
    }

    bool LoadModel(File3dm model, string path)
    {
      IsOpening = true;
      try
      {
        model.CopyInto(this, false);
        ReadPlugInData(model, new FileReadOptions { OpenMode = true });
      }
      finally { IsOpening = false; }
      Path = path;
      UndoLog.Clear();
      Modified = false;
      return true;
    }

    void ReadPlugInData(File3dm model, FileReadOptions options)
    {
      foreach (var data in model.PlugInData)
      {
        var plugIn = PlugIn.LoadedPlugIns.FirstOrDefault(p => p.Id == data.PlugInId);
        if (plugIn == null) continue;
        using (var ms = new MemoryStream(data.Data))
          plugIn.CallReadDocument(this, new BinaryArchiveReader(ms), options);
      }
    }

    /// <summary>Adds the content of a file to this document (3dm files merge, other kinds go to their import plug-in).</summary>
    public bool Import(string filePath)
    {
      if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;
      if (string.Equals(System.IO.Path.GetExtension(filePath), ".3dm", StringComparison.OrdinalIgnoreCase))
      {
        if (!File3dm.ReadRevisionHistory(filePath, out _, out _, out _, out _, out _)) return false;
        RaiseDocEvent(BeginOpenDocument, new DocumentOpenEventArgs(this, filePath, true, false));
        var model = File3dm.Read(filePath);
        if (model != null)
        {
          model.CopyInto(this, true);
          ReadPlugInData(model, new FileReadOptions { ImportMode = true });
        }
        RaiseDocEvent(EndOpenDocument, new DocumentOpenEventArgs(this, filePath, true, false));
        return model != null;
      }
      if (FileImportPlugIn.FindFor(filePath) == null) { RhinoApp.WriteLine("No import plug-in reads " + System.IO.Path.GetExtension(filePath) + " files."); return false; }
      RaiseDocEvent(BeginOpenDocument, new DocumentOpenEventArgs(this, filePath, true, false));
      bool ok = FileImportPlugIn.ReadWith(this, filePath, new FileReadOptions { ImportMode = true });
      RaiseDocEvent(EndOpenDocument, new DocumentOpenEventArgs(this, filePath, true, false));
      return ok;
    }
    #endregion

    #region events
    public static event EventHandler<DocumentEventArgs> NewDocument;
    public static event EventHandler<DocumentEventArgs> CloseDocument;
    public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;
    public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
    public static event EventHandler<DocumentOpenEventArgs> EndOpenDocumentInitialViewUpdate;
    public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument;
    public static event EventHandler<DocumentSaveEventArgs> EndSaveDocument;
    public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;
    public static event EventHandler<DocumentEventArgs> DocumentPropertiesChanged;
    public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs> PurgeRhinoObject;
    public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
    public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
    public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
    public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
    public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
    public static event EventHandler<LayerTableEventArgs> LayerTableEvent;

    static void RaiseDocEvent<T>(EventHandler<T> handler, T args) where T : EventArgs => handler?.Invoke(args is DocumentEventArgs d ? d.Document : null, args);
    internal static void RaiseNewDocument(RhinoDoc doc) => RaiseDocEvent(NewDocument, new DocumentEventArgs(doc));
    internal static void RaiseAddRhinoObject(RhinoObjectEventArgs e) => AddRhinoObject?.Invoke(e.TheObject?.Document, e);
    internal static void RaiseDeleteRhinoObject(RhinoObjectEventArgs e) => DeleteRhinoObject?.Invoke(e.TheObject?.Document, e);
    internal static void RaiseUndeleteRhinoObject(RhinoObjectEventArgs e) => UndeleteRhinoObject?.Invoke(e.TheObject?.Document, e);
    internal static void RaisePurgeRhinoObject(RhinoObjectEventArgs e) => PurgeRhinoObject?.Invoke(e.TheObject?.Document, e);
    internal static void RaiseReplaceRhinoObject(RhinoReplaceObjectEventArgs e) => ReplaceRhinoObject?.Invoke(e.Document, e);
    internal static void RaiseModifyObjectAttributes(RhinoModifyObjectAttributesEventArgs e) => ModifyObjectAttributes?.Invoke(e.Document, e);
    internal static void RaiseSelectObjects(RhinoObjectSelectionEventArgs e) => SelectObjects?.Invoke(e.Document, e);
    internal static void RaiseDeselectObjects(RhinoObjectSelectionEventArgs e) => DeselectObjects?.Invoke(e.Document, e);
    internal static void RaiseDeselectAllObjects(RhinoDeselectAllObjectsEventArgs e) => DeselectAllObjects?.Invoke(e.Document, e);
    internal static void RaiseLayerTableEvent(LayerTableEventArgs e) => LayerTableEvent?.Invoke(e.Document, e);
    #endregion

    public override string ToString() => string.IsNullOrEmpty(Name) ? "Untitled" : Name;
  }
}
