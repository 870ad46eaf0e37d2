// Stand-in of the CAD host's library (RhinoCommon): Rhino.UI's Eto side (main window, conversions
// between System.Drawing and Eto.Drawing, option pages) and the toolbar files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using SD = System.Drawing;

namespace Rhino.UI
{
  /// <summary>The host's Eto application: its main window (created on the headless Eto platform).</summary>
  public static class RhinoEtoApp
  {
    static Eto.Forms.Form s_mainWindow;

    public static Eto.Forms.Window MainWindow
    {
      get
      {
        if (s_mainWindow == null)
        {
          Runtime.HeadlessEto.Start();
          s_mainWindow = new Eto.Forms.Form { Title = "Rhinoceros", ID = "RhinoMainWindow" };
        }
        return s_mainWindow;
      }
    }

    /// <summary>The window showing a document: the stand-in has one main window for all documents.</summary>
    public static Eto.Forms.Window MainWindowForDocument(RhinoDoc doc) => MainWindow;

    public static Eto.Forms.Window MainWindowForDocument(uint documentSerialNumber) => MainWindow;
  }

  /// <summary>Conversions between System.Drawing and Eto.Drawing values; semi-modal dialogs.</summary>
  public static class EtoExtensions
  {
    /// <summary>
    /// Shows a dialog semi-modally (modal, the views staying usable). With the headless platform
    /// it is shown and answered at once, like ShowModal.
    /// </summary>
    public static void ShowSemiModal(this Eto.Forms.Dialog dialog, RhinoDoc document, Eto.Forms.Window parent)
    {
      if (dialog == null) throw new ArgumentNullException(nameof(dialog));
      dialog.ShowModal(parent ?? RhinoEtoApp.MainWindowForDocument(document));
    }

    public static T ShowSemiModal<T>(this Eto.Forms.Dialog<T> dialog, RhinoDoc document, Eto.Forms.Window parent)
    {
      if (dialog == null) throw new ArgumentNullException(nameof(dialog));
      return dialog.ShowModal(parent ?? RhinoEtoApp.MainWindowForDocument(document));
    }

    public static Eto.Forms.DialogResult ShowSemiModal(this Eto.Forms.CommonDialog dialog, RhinoDoc document, Eto.Forms.Window parent)
    {
      if (dialog == null) throw new ArgumentNullException(nameof(dialog));
      return dialog.ShowDialog(parent ?? RhinoEtoApp.MainWindowForDocument(document));
    }

    public static SD.Color ToSystemDrawing(this Eto.Drawing.Color color)
      => SD.Color.FromArgb(color.Ab, color.Rb, color.Gb, color.Bb);

    /// <summary>An Eto bitmap with the pixels of a System.Drawing bitmap (through a PNG stream).</summary>
    public static Eto.Drawing.Bitmap ToEto(this SD.Bitmap bitmap)
    {
      if (bitmap == null) return null;
      Runtime.HeadlessEto.Start();
      var stream = new MemoryStream();
      bitmap.Save(stream, SD.Imaging.ImageFormat.Png);
      stream.Position = 0;
      return new Eto.Drawing.Bitmap(stream);
    }

    public static Eto.Drawing.Image ToEto(this SD.Image image)
    {
      if (image == null) return null;
      if (image is SD.Bitmap bmp) return ToEto(bmp);
      using (var copy = new SD.Bitmap(image))
        return ToEto(copy);
    }

    public static Eto.Drawing.Icon ToEto(this SD.Icon icon)
    {
      if (icon == null) return null;
      Runtime.HeadlessEto.Start();
      var stream = new MemoryStream();
      icon.Save(stream);
      stream.Position = 0;
      return new Eto.Drawing.Icon(stream);
    }

    /// <summary>A System.Drawing bitmap with the size (and, when the handler keeps them, the pixels) of an Eto image.</summary>
    public static SD.Bitmap ToSystemDrawing(this Eto.Drawing.Image image)
    {
      if (image == null) return null;
      var size = image.Size;
      var data = Runtime.HeadlessEto.GetImageData(image);
      if (data != null)
      {
        using (var ms = new MemoryStream(data))
          return new SD.Bitmap(ms);
      }
      return new SD.Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
    }

    public static SD.Font ToSystemDrawing(this Eto.Drawing.Font font)
    {
      if (font == null) return null;
      var style = SD.FontStyle.Regular;
      if (font.Bold) style |= SD.FontStyle.Bold;
      if (font.Italic) style |= SD.FontStyle.Italic;
      return new SD.Font(font.FamilyName ?? "Arial", font.Size > 0 ? font.Size : 9f, style);
    }
  }

  /// <summary>A page of a stacked dialog (Options, Document Properties) given by a plug-in.</summary>
  public abstract class StackedDialogPage
  {
    protected StackedDialogPage(string englishPageTitle)
    {
      EnglishPageTitle = englishPageTitle;
    }

    public string EnglishPageTitle { get; }
    public virtual string LocalPageTitle => EnglishPageTitle;
    public virtual object PageControl => null;
    public virtual SD.Image PageImage => null;
    public virtual bool OnApply() => true;
    public virtual void OnCancel() { }
    public virtual bool OnActivate(bool active) => true;
    public virtual void OnCreateParent(IntPtr hwndParent) { }
    public virtual void OnSizeParent(int width, int height) { }
    public bool Modified { get; set; }
    public List<StackedDialogPage> Children { get; } = new List<StackedDialogPage>();
  }

  public abstract class OptionsDialogPage : StackedDialogPage
  {
    protected OptionsDialogPage(string englishPageTitle) : base(englishPageTitle) { }
  }

  /// <summary>A toolbar group of a toolbar file: name, id and visibility.</summary>
  public class ToolbarGroup
  {
    internal ToolbarGroup(ToolbarFile parent, string name, Guid id)
    {
      ParentFile = parent;
      Name = name;
      Id = id;
    }

    public ToolbarFile ParentFile { get; }
    public string Name { get; }
    public Guid Id { get; }
    public bool Visible { get; set; }
    public bool IsDocked => true;
  }

  /// <summary>A toolbar (.rui) file opened in the host: its groups are read from the file.</summary>
  public class ToolbarFile
  {
    readonly List<ToolbarGroup> m_groups = new List<ToolbarGroup>();
    readonly ToolbarFileCollection m_owner;

    internal ToolbarFile(ToolbarFileCollection owner, string path)
    {
      m_owner = owner;
      Path = path;
      Name = System.IO.Path.GetFileNameWithoutExtension(path);
      Id = Guid.NewGuid();
    }

    public string Path { get; }
    public string Name { get; }
    public Guid Id { get; private set; }
    public int GroupCount => m_groups.Count;

    public ToolbarGroup GetGroup(int index) => index >= 0 && index < m_groups.Count ? m_groups[index] : null;

    public ToolbarGroup GetGroup(string name)
    {
      foreach (var g in m_groups)
        if (string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)) return g;
      return null;
    }

    public ToolbarGroup GetGroup(Guid id)
    {
      foreach (var g in m_groups)
        if (g.Id == id) return g;
      return null;
    }

    /// <summary>Closes the file (after saving it when asked: the stand-in keeps no changes to save).</summary>
    public bool Close(bool prompt) => m_owner.Remove(this);

    public bool Save() => File.Exists(Path);

    /// <summary>Reads the toolbar groups of a .rui file: each tool_bar_group's guid and English name.</summary>
    internal void Load()
    {
      var xml = new XmlDocument();
      xml.Load(Path);
      var root = xml.DocumentElement;
      var fileGuid = root?.GetAttribute("guid");
      if (Guid.TryParse(fileGuid, out var id)) Id = id;
      foreach (XmlElement group in xml.GetElementsByTagName("tool_bar_group"))
      {
        Guid.TryParse(group.GetAttribute("guid"), out var gid);
        string name = null;
        var text = group["text"];
        if (text != null)
        {
          var english = text["locale_1033"];
          name = english != null ? english.InnerText : text.InnerText;
        }
        var g = new ToolbarGroup(this, name ?? string.Empty, gid);
        g.Visible = !string.Equals(group.GetAttribute("visible"), "false", StringComparison.OrdinalIgnoreCase);
        m_groups.Add(g);
      }
    }
  }

  /// <summary>The toolbar files open in the host (RhinoApp.ToolbarFiles).</summary>
  public class ToolbarFileCollection : IEnumerable<ToolbarFile>
  {
    readonly List<ToolbarFile> m_files = new List<ToolbarFile>();

    internal ToolbarFileCollection() { }

    public int Count => m_files.Count;

    public ToolbarFile this[int index] => index >= 0 && index < m_files.Count ? m_files[index] : null;

    public ToolbarFile FindByName(string name, bool ignoreCase)
    {
      var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
      foreach (var f in m_files)
        if (string.Equals(f.Name, name, cmp)) return f;
      return null;
    }

    public ToolbarFile FindByPath(string path)
    {
      foreach (var f in m_files)
        if (string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)) return f;
      return null;
    }

    /// <summary>Opens a toolbar file; null when it does not exist or cannot be read.</summary>
    public ToolbarFile Open(string path)
    {
      if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
      var existing = FindByPath(path);
      if (existing != null) return existing;
      var file = new ToolbarFile(this, path);
      try { file.Load(); }
      catch (XmlException) { return null; }
      m_files.Add(file);
      return file;
    }

    internal bool Remove(ToolbarFile file) => m_files.Remove(file);

    public IEnumerator<ToolbarFile> GetEnumerator() => m_files.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
