// Stand-in of the CAD host's library (RhinoCommon): Rhino.PlugIns (PlugIn, FileImportPlugIn, FileTypeList and
// the load enums). Loading itself is done by Rhino.Runtime.StandInHost.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.FileIO;
using Rhino.UI;

namespace Rhino.PlugIns
{
  /// <summary>
  /// Imitates the host's plug-in classes: every PlugIn constructed and added keeps its place in a
  /// static list of loaded instances that the lookups search, and an import plug-in is found by
  /// matching a path's extension against the file types it lists, which are built once and cached.
  /// </summary>
  public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

  public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2, WhenNeededIgnoreDockingBars = 6, WhenNeededOrOptionsDialog = 10, WhenNeededOrTabbedDockBar = 18 }

  public enum PlugInType { None = 0, Render = 1, FileImport = 2, FileExport = 4, Digitizer = 8, Utility = 16, DisplayPipeline = 32, DisplayEngine = 64, Any = 127 }

  /// <summary>A plug-in: one instance per plug-in assembly, made by the host when it loads the assembly.</summary>
  public abstract class PlugIn
  {
    static readonly List<PlugIn> s_loaded = new List<PlugIn>();
    PersistentSettings m_settings;

    protected PlugIn()
    {
      var asm = GetType().Assembly;
      var guid = asm.GetCustomAttribute<GuidAttribute>() ?? GetType().GetCustomAttribute<GuidAttribute>();
      Id = guid != null && Guid.TryParse(guid.Value, out var g) ? g : new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(GetType().FullName)));
    }

    internal static IEnumerable<PlugIn> LoadedPlugIns => s_loaded;
    internal static void AddLoaded(PlugIn p) { if (!s_loaded.Contains(p)) s_loaded.Add(p); }
    internal static void RemoveLoaded(PlugIn p) => s_loaded.Remove(p);

    public static PlugIn Find(Guid plugInId) => s_loaded.FirstOrDefault(p => p.Id == plugInId);
    public static PlugIn Find(Assembly pluginAssembly) => s_loaded.FirstOrDefault(p => p.Assembly == pluginAssembly);
    public static Guid IdFromName(string pluginName) => s_loaded.FirstOrDefault(p => string.Equals(p.Name, pluginName, StringComparison.OrdinalIgnoreCase))?.Id ?? Guid.Empty;
    /// <summary>
    /// Only loaded plug-ins are listed in this stub, unlike Rhino, which names every installed one.
    /// </summary>
    public static string[] GetInstalledPlugInNames() => s_loaded.Select(p => p.Name).ToArray();
    /// <summary>
    /// Loads nothing in this stub: it is true only when the plug-in is already loaded, unlike
    /// Rhino, which loads it.
    /// </summary>
    public static bool LoadPlugIn(Guid pluginId) => Find(pluginId) != null;

    public Guid Id { get; }
    public Assembly Assembly => GetType().Assembly;
    public string Name => Assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? Assembly.GetName().Name;
    public string Version => Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
    public string Description => Assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description ?? string.Empty;
    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

    public PersistentSettings Settings => m_settings ?? (m_settings = PersistentSettings.FromPlugInId(Id));
    public PersistentSettings WindowPositionSettings => Settings.AddChild("WindowPositions");
    public Commands.Command[] GetCommands() => Commands.Command.All.Where(c => c.PlugIn == this).ToArray();

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
    protected virtual void OnShutdown() { }
    protected virtual void OptionsDialogPages(List<OptionsDialogPage> pages) { }
    protected virtual void DocumentPropertiesDialogPages(RhinoDoc doc, List<OptionsDialogPage> pages) { }
    protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }
    protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }
    protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;

    internal LoadReturnCode CallOnLoad(ref string errorMessage) => OnLoad(ref errorMessage);
    internal void CallOnShutdown() => OnShutdown();
    internal void CallOptionsDialogPages(List<OptionsDialogPage> pages) => OptionsDialogPages(pages);
    internal void CallReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) => ReadDocument(doc, archive, options);
    internal void CallWriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) => WriteDocument(doc, archive, options);
    internal bool CallShouldCallWriteDocument(FileWriteOptions options) => ShouldCallWriteDocument(options);

    public override string ToString() => Name;
  }

  /// <summary>A plug-in that reads file types into a document.</summary>
  public abstract class FileImportPlugIn : PlugIn
  {
    FileTypeList m_types;

    protected FileImportPlugIn() { }

    protected abstract FileTypeList AddFileTypes(FileReadOptions options);
    protected abstract bool ReadFile(string filename, int index, RhinoDoc doc, FileReadOptions options);

    internal FileTypeList FileTypes(FileReadOptions options) => m_types ?? (m_types = AddFileTypes(options) ?? new FileTypeList());

    /// <summary>The loaded import plug-in that offers the file's extension, and the index of that file type.</summary>
    internal static FileImportPlugIn FindFor(string path) => FindFor(path, out _);
    internal static FileImportPlugIn FindFor(string path, out int index)
    {
      index = -1;
      string ext = Path.GetExtension(path ?? "").TrimStart('.');
      foreach (var p in LoadedPlugIns.OfType<FileImportPlugIn>())
      {
        var types = p.FileTypes(new FileReadOptions());
        int i = types.IndexOfExtension(ext);
        if (i >= 0) { index = i; return p; }
      }
      return null;
    }

    /// <summary>Reads the file with the import plug-in of its extension.</summary>
    internal static bool ReadWith(RhinoDoc doc, string path, FileReadOptions options)
    {
      var p = FindFor(path, out int index);
      if (p == null) { RhinoApp.WriteLine("No import plug-in reads " + Path.GetExtension(path) + " files."); return false; }
      return p.ReadFile(path, index, doc, options);
    }
  }

  /// <summary>The file types an import or export plug-in offers.</summary>
  public class FileTypeList
  {
    readonly List<(string Description, string[] Extensions)> m_types = new List<(string, string[])>();

    public FileTypeList() { }
    public FileTypeList(string description, string extension) { AddFileType(description, extension); }

    public int AddFileType(string description, string extension) => AddFileType(description, new[] { extension }, false);
    public int AddFileType(string description, string extension1, string extension2) => AddFileType(description, new[] { extension1, extension2 }, false);
    public int AddFileType(string description, IEnumerable<string> extensions) => AddFileType(description, extensions, false);
    public int AddFileType(string description, IEnumerable<string> extensions, bool showOptionsButtonInFileDialog)
    {
      var exts = (extensions ?? new string[0]).Where(e => !string.IsNullOrEmpty(e)).Select(e => e.TrimStart('*', '.')).ToArray();
      if (exts.Length == 0) return -1;
      m_types.Add((description, exts));
      return m_types.Count - 1;
    }

    public int Count => m_types.Count;
    internal int IndexOfExtension(string extension) =>
      m_types.FindIndex(t => t.Extensions.Any(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase)));
  }
}
