// Stand-in of the CAD host's library (RhinoCommon): Rhino.UI panels. Registered panel types are
// recorded; opening a panel creates its control as the host does (constructor taking the
// document, its serial number, or nothing), keeps it, and raises its load/shown events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.PlugIns;

namespace Rhino.UI
{
  public enum PanelType
  {
    PerDoc = 0,
    System = 1,
  }

  public enum ShowPanelReason
  {
    Show = 0,
    ShowOnDeactivate = 1,
    Hide = 2,
    HideOnDeactivate = 3,
  }

  /// <summary>Optional interface of a panel control: told when it is shown, hidden and closed.</summary>
  public interface IPanel
  {
    void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
    void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
    void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
  }

  public class PanelEventArgs : EventArgs
  {
    public PanelEventArgs(Guid panelId, uint documentSerialNumber)
    {
      PanelId = panelId;
      DocumentSerialNumber = documentSerialNumber;
    }

    public Guid PanelId { get; }
    public uint DocumentSerialNumber { get; }
    public RhinoDoc Document => RhinoDoc.FromRuntimeSerialNumber(DocumentSerialNumber);
  }

  public class ShowPanelEventArgs : PanelEventArgs
  {
    public ShowPanelEventArgs(Guid panelId, uint documentSerialNumber, bool show) : base(panelId, documentSerialNumber)
    {
      Show = show;
    }

    public bool Show { get; }
  }

  public static class Panels
  {
    sealed class Registration
    {
      public Guid Id;
      public Type Type;
      public string Caption;
      public PlugIn PlugIn;
      public PanelType PanelType;
      public object Icon;
    }

    // Panel types by id; created panel controls by (panel id, document serial number: 0 for System panels).
    static readonly Dictionary<Guid, Registration> s_registered = new Dictionary<Guid, Registration>();
    static readonly Dictionary<Tuple<Guid, uint>, object> s_instances = new Dictionary<Tuple<Guid, uint>, object>();
    static readonly HashSet<Tuple<Guid, uint>> s_visible = new HashSet<Tuple<Guid, uint>>();

    public static event EventHandler<ShowPanelEventArgs> Show;
    public static event EventHandler<PanelEventArgs> Closed;

    /// <summary>The id of a panel type: its GuidAttribute, as the host requires.</summary>
    static Guid PanelId(Type type)
    {
      var attr = type.GetCustomAttribute<global::System.Runtime.InteropServices.GuidAttribute>();
      return attr != null ? new Guid(attr.Value) : type.GUID;
    }

    public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, global::System.Drawing.Icon icon)
      => RegisterPanel(plugin, panelType, caption, icon, PanelType.PerDoc);

    public static void RegisterPanel(PlugIn plugIn, Type type, string caption, global::System.Drawing.Icon icon, PanelType panelType)
    {
      if (type == null) throw new ArgumentNullException(nameof(type));
      var id = PanelId(type);
      s_registered[id] = new Registration { Id = id, Type = type, Caption = caption, PlugIn = plugIn, PanelType = panelType, Icon = icon };
    }

    /// <summary>
    /// Unlike Rhino, this stub ignores iconAssembly and keeps the iconResourceId string as the
    /// icon. Rhino loads the icon from that resource in the given assembly.
    /// </summary>
    public static void RegisterPanel(PlugIn plugIn, Type type, string caption, Assembly iconAssembly, string iconResourceId, PanelType panelType)
    {
      if (type == null) throw new ArgumentNullException(nameof(type));
      var id = PanelId(type);
      s_registered[id] = new Registration { Id = id, Type = type, Caption = caption, PlugIn = plugIn, PanelType = panelType, Icon = iconResourceId };
    }

    /// <summary>Ids of the registered panels.</summary>
    internal static Guid[] RegisteredPanelIds => s_registered.Keys.ToArray();

    internal static string PanelCaption(Guid panelId) => s_registered.TryGetValue(panelId, out var r) ? r.Caption : null;

    static uint SerialFor(Registration reg, RhinoDoc doc)
    {
      if (reg.PanelType == PanelType.System) return 0;
      return doc != null ? doc.RuntimeSerialNumber : 0;
    }

    static uint DocSerial(RhinoDoc doc) => doc != null ? doc.RuntimeSerialNumber : 0;

    /// <summary>Creates the panel control the way the host does: ctor(RhinoDoc), ctor(uint serial) or ctor().</summary>
    static object CreatePanel(Registration reg, RhinoDoc doc)
    {
      var t = reg.Type;
      var byDoc = t.GetConstructor(new[] { typeof(RhinoDoc) });
      if (byDoc != null) return byDoc.Invoke(new object[] { doc });
      var bySerial = t.GetConstructor(new[] { typeof(uint) });
      if (bySerial != null) return bySerial.Invoke(new object[] { DocSerial(doc) });
      var plain = t.GetConstructor(Type.EmptyTypes);
      if (plain != null) return plain.Invoke(null);
      throw new InvalidOperationException("Panel type " + t.FullName + " has no constructor the host can call.");
    }

    static object GetOrCreate(Registration reg, RhinoDoc doc, bool create)
    {
      var key = Tuple.Create(reg.Id, SerialFor(reg, doc));
      if (s_instances.TryGetValue(key, out var panel)) return panel;
      if (!create) return null;
      panel = CreatePanel(reg, doc);
      s_instances[key] = panel;
      return panel;
    }

    static RhinoDoc CurrentDoc => RhinoDoc.ActiveDoc;

    /// <summary>Opens (creates if needed, and shows) a registered panel for the active document.</summary>
    public static void OpenPanel(Guid panelId) => OpenPanel(panelId, true);

    /// <summary>
    /// This stub ignores makeSelectedPanel. In Rhino it decides whether the opened panel becomes
    /// the selected tab of its container.
    /// </summary>
    public static void OpenPanel(Guid panelId, bool makeSelectedPanel)
    {
      if (!s_registered.TryGetValue(panelId, out var reg)) return;
      var doc = CurrentDoc;
      var key = Tuple.Create(panelId, SerialFor(reg, doc));
      var panel = GetOrCreate(reg, doc, true);
      if (!s_visible.Add(key)) return;
      Runtime.HeadlessEto.ShowControl(panel as Eto.Forms.Control);
      uint serial = DocSerial(doc);
      (panel as IPanel)?.PanelShown(serial, ShowPanelReason.Show);
      Show?.Invoke(null, new ShowPanelEventArgs(panelId, serial, true));
    }

    /// <summary>Opens the panel of a type; returns its id (Guid.Empty when the type is not registered).</summary>
    public static Guid OpenPanel(Type panelType) => OpenPanel(panelType, true);

    public static Guid OpenPanel(Type panelType, bool makeSelectedPanel)
    {
      if (panelType == null) return Guid.Empty;
      var id = PanelId(panelType);
      if (!s_registered.ContainsKey(id)) return Guid.Empty;
      OpenPanel(id, makeSelectedPanel);
      return id;
    }

    /// <summary>Closes a panel: it is hidden and told it closes; the control is kept for the next opening.</summary>
    public static void ClosePanel(Guid panelId)
    {
      if (!s_registered.TryGetValue(panelId, out var reg)) return;
      var doc = CurrentDoc;
      var key = Tuple.Create(panelId, SerialFor(reg, doc));
      if (!s_visible.Remove(key)) return;
      s_instances.TryGetValue(key, out var panel);
      uint serial = DocSerial(doc);
      (panel as IPanel)?.PanelHidden(serial, ShowPanelReason.Hide);
      Show?.Invoke(null, new ShowPanelEventArgs(panelId, serial, false));
      (panel as IPanel)?.PanelClosing(serial, false);
      Runtime.HeadlessEto.UnloadControl(panel as Eto.Forms.Control);
      Closed?.Invoke(null, new PanelEventArgs(panelId, serial));
    }

    public static void ClosePanel(Type panelType)
    {
      if (panelType != null) ClosePanel(PanelId(panelType));
    }

    /// <summary>
    /// This stub ignores doc and closes the panel for the active document through ClosePanel(Guid).
    /// Rhino closes it for the document that is passed in.
    /// </summary>
    public static void ClosePanel(Guid panelId, RhinoDoc doc)
    {
      if (panelId == Guid.Empty) return;
      ClosePanel(panelId);
    }

    public static bool IsPanelVisible(Guid panelId)
    {
      if (!s_registered.TryGetValue(panelId, out var reg)) return false;
      return s_visible.Contains(Tuple.Create(panelId, SerialFor(reg, CurrentDoc)));
    }

    public static bool IsPanelVisible(Type panelType) => panelType != null && IsPanelVisible(PanelId(panelType));

    /// <summary>The panel control created for the document, or null when it was never opened.</summary>
    public static object GetPanel(Guid panelId, RhinoDoc rhinoDoc)
    {
      if (!s_registered.TryGetValue(panelId, out var reg)) return null;
      return GetOrCreate(reg, rhinoDoc, false);
    }

    public static object GetPanel(Guid panelId, uint documentSerialNumber)
      => GetPanel(panelId, RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber));

    public static T GetPanel<T>(RhinoDoc rhinoDoc) where T : class
      => GetPanel(PanelId(typeof(T)), rhinoDoc) as T;

    public static T GetPanel<T>(uint documentSerialNumber) where T : class
      => GetPanel(PanelId(typeof(T)), documentSerialNumber) as T;

    public static object[] GetPanels(Guid panelId, RhinoDoc rhinoDoc)
    {
      var p = GetPanel(panelId, rhinoDoc);
      return p == null ? new object[0] : new[] { p };
    }

    /// <summary>The host closes a document's panels with the document.</summary>
    internal static void OnCloseDocument(RhinoDoc doc)
    {
      uint serial = DocSerial(doc);
      foreach (var key in s_visible.Where(k => k.Item2 == serial && serial != 0).ToList())
      {
        s_visible.Remove(key);
        s_instances.TryGetValue(key, out var panel);
        (panel as IPanel)?.PanelClosing(serial, true);
        Runtime.HeadlessEto.UnloadControl(panel as Eto.Forms.Control);
        Closed?.Invoke(null, new PanelEventArgs(key.Item1, serial));
      }
      foreach (var key in s_instances.Keys.Where(k => k.Item2 == serial && serial != 0).ToList())
        s_instances.Remove(key);
    }
  }
}
