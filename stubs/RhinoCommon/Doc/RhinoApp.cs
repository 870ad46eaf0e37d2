// Stand-in of the CAD host's library (RhinoCommon): Rhino.RhinoApp (console output, scripts, the host's
// version and its licence state) and Rhino.PersistentSettings (kept in memory).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Commands;

namespace Rhino
{
  public static class RhinoApp
  {
    static readonly object s_uiLock = new object();
    static bool s_initializedRaised;
    static Rhino.UI.ToolbarFileCollection s_toolbars;

    /// <summary>The host's version: Rhino 8.</summary>
    public static Version Version { get; } = new Version(8, 12, 24282, 7001);
    public static Version ExeVersion => Version;
    public static int ExeServiceRelease => Version.Minor;
    public static string Name => "Rhinoceros 8 (stand-in)";
    public static string VersionString => Version.ToString();
    public static Guid CurrentRhinoId => new Guid("A0E6D7E2-0000-4000-8000-000000000008");
    public static uint SdkVersion => 8;
    public static string SerialNumber => string.Empty;

    // The stand-in host has no valid licence: it reports an expired one with no grace period left.
    public static bool LicenseExpires => true;
    public static int DaysUntilExpiration => 0;
    public static int ValidationGracePeriodDaysLeft => 0;
    public static bool IsLicenseValidated => false;
    public static bool IsInternetAccessAllowed => false;
    public static bool IsCloudZooNode => false;

    public static bool IsExiting { get; private set; }
    /// <summary>
    /// Fixed at true in this stub, whereas Rhino reports true only when it runs without its user
    /// interface.
    /// </summary>
    public static bool IsRunningHeadless => true;
    public static bool IsRunningAutomated => true;

    public static string CommandPrompt { get; set; } = string.Empty;
    public static string CommandLineOut { get; private set; } = string.Empty;

    public static void WriteLine() => Write(Environment.NewLine);
    public static void WriteLine(string message) => Write((message ?? string.Empty) + Environment.NewLine);
    public static void WriteLine(string format, object arg0) => WriteLine(string.Format(format, arg0));
    public static void WriteLine(string format, object arg0, object arg1) => WriteLine(string.Format(format, arg0, arg1));
    public static void WriteLine(string format, object arg0, object arg1, object arg2) => WriteLine(string.Format(format, arg0, arg1, arg2));
    public static void Write(string message)
    {
      Console.Out.Write(message);
      Console.Out.Flush();
      CommandLineOut += message;
      if (CommandLineOut.Length > 100000) CommandLineOut = CommandLineOut.Substring(CommandLineOut.Length - 50000);
    }
    public static void Write(string format, object arg0) => Write(string.Format(format, arg0));
    public static void ClearCommandHistoryWindow() { CommandLineOut = string.Empty; }

    /// <summary>Runs a command line such as "CommandName tok tok" (see ScriptRunner); true when a command ran.</summary>
    public static bool RunScript(string script, bool echo)
    {
      RaiseInitializedOnce();
      return ScriptRunner.Run(script, echo);
    }
    public static bool RunScript(string script, string mruDisplayString, bool echo) => RunScript(script, echo);
    /// <summary>
    /// The document serial number is ignored in this stub, so the script runs as the two-argument
    /// overload does, whereas Rhino runs it in the document with that serial number.
    /// </summary>
    public static bool RunScript(uint documentSerialNumber, string script, bool echo) => RunScript(script, echo);

    internal static RhinoDoc PendingStartupDocument;

    internal static void RaiseInitializedOnce()
    {
      if (s_initializedRaised) return;
      s_initializedRaised = true;
      var startup = PendingStartupDocument;
      PendingStartupDocument = null;
      if (startup != null && startup.IsAvailable) RhinoDoc.RaiseNewDocument(startup);
      Initialized?.Invoke(null, EventArgs.Empty);
    }

    internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    internal static void RaiseEscapeKeyPressed() => EscapeKeyPressed?.Invoke(null, EventArgs.Empty);

    /// <summary>The stand-in host has one thread for its work: calls run at once, one at a time.</summary>
    public static void InvokeOnUiThread(Delegate method, params object[] args)
    {
      if (method == null) return;
      lock (s_uiLock) method.DynamicInvoke(args);
    }
    public static void InvokeAndWait(Action action)
    {
      if (action == null) return;
      lock (s_uiLock) action();
    }
    /// <summary>
    /// Always false in this stub, whereas Rhino returns true when the caller is not on its UI
    /// thread.
    /// </summary>
    public static bool InvokeRequired => false;

    /// <summary>Lets pending work run (here: the idle handlers).</summary>
    public static void Wait() { }

    /// <summary>Ends the host: plug-ins are shut down and no further scripts run.</summary>
    public static void Exit() => Exit(true);
    /// <summary>
    /// allowCancel is ignored and the process keeps running; only IsExiting, the Closing event and
    /// plug-in shutdown happen, whereas Rhino closes the application.
    /// </summary>
    public static void Exit(bool allowCancel)
    {
      if (IsExiting) return;
      IsExiting = true;
      Closing?.Invoke(null, EventArgs.Empty);
      foreach (var p in Rhino.PlugIns.PlugIn.LoadedPlugIns.ToList()) p.CallOnShutdown();
    }

    public static Rhino.UI.ToolbarFileCollection ToolbarFiles => s_toolbars ?? (s_toolbars = new Rhino.UI.ToolbarFileCollection());

    public static event EventHandler EscapeKeyPressed;
    public static event EventHandler Idle;
    public static event EventHandler Initialized;
    public static event EventHandler Closing;
  }

  /// <summary>Settings of a plug-in or command, kept in memory.</summary>
  public class PersistentSettings
  {
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.Ordinal);
    readonly Dictionary<string, PersistentSettings> m_children = new Dictionary<string, PersistentSettings>(StringComparer.Ordinal);
    static readonly Dictionary<Guid, PersistentSettings> s_byPlugIn = new Dictionary<Guid, PersistentSettings>();

    internal PersistentSettings() { }

    public static PersistentSettings FromPlugInId(Guid pluginId)
    {
      if (!s_byPlugIn.TryGetValue(pluginId, out var s)) s_byPlugIn[pluginId] = s = new PersistentSettings();
      return s;
    }

    public IEnumerable<string> Keys => m_values.Keys.ToList();
    public IEnumerable<string> ChildKeys => m_children.Keys.ToList();
    /// <summary>
    /// Ignores its argument and reports only whether any value is stored, whereas Rhino compares
    /// these settings against the all-user settings.
    /// </summary>
    public bool ContainsModifiedValues(PersistentSettings allUserSettings) => m_values.Count > 0;

    public PersistentSettings AddChild(string key)
    {
      if (!m_children.TryGetValue(key, out var c)) m_children[key] = c = new PersistentSettings();
      return c;
    }
    public PersistentSettings GetChild(string key) => m_children.TryGetValue(key, out var c) ? c : throw new KeyNotFoundException(key);
    public bool TryGetChild(string key, out PersistentSettings value) => m_children.TryGetValue(key, out value);
    public void DeleteChild(string key) => m_children.Remove(key);
    public void DeleteItem(string key) => m_values.Remove(key);
    /// <summary>
    /// Empty in this stub, so no changed state is tracked or cleared.
    /// </summary>
    public void ClearChangedFlag() { }

    bool TryGet<T>(string key, out T value)
    {
      if (key != null && m_values.TryGetValue(key, out var o) && o is T t) { value = t; return true; }
      value = default(T);
      return false;
    }
    T Get<T>(string key) => TryGet(key, out T v) ? v : throw new KeyNotFoundException(key);
    T Get<T>(string key, T defaultValue) => TryGet(key, out T v) ? v : defaultValue;
    void Set<T>(string key, T value) { if (key != null) m_values[key] = value; }

    public bool GetBool(string key) => Get<bool>(key);
    public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
    public void SetBool(string key, bool value) => Set(key, value);
    public bool TryGetBool(string key, out bool value) => TryGet(key, out value);

    public int GetInteger(string key) => Get<int>(key);
    public int GetInteger(string key, int defaultValue) => Get(key, defaultValue);
    public void SetInteger(string key, int value) => Set(key, value);
    public bool TryGetInteger(string key, out int value) => TryGet(key, out value);

    public double GetDouble(string key) => Get<double>(key);
    public double GetDouble(string key, double defaultValue) => Get(key, defaultValue);
    public void SetDouble(string key, double value) => Set(key, value);
    public bool TryGetDouble(string key, out double value) => TryGet(key, out value);

    public string GetString(string key) => Get<string>(key);
    public string GetString(string key, string defaultValue) => Get(key, defaultValue);
    public void SetString(string key, string value) => Set(key, value);
    public bool TryGetString(string key, out string value) => TryGet(key, out value);

    public Color GetColor(string key) => Get<Color>(key);
    public Color GetColor(string key, Color defaultValue) => Get(key, defaultValue);
    public void SetColor(string key, Color value) => Set(key, value);
    public bool TryGetColor(string key, out Color value) => TryGet(key, out value);

    public Guid GetGuid(string key) => Get<Guid>(key);
    public Guid GetGuid(string key, Guid defaultValue) => Get(key, defaultValue);
    public void SetGuid(string key, Guid value) => Set(key, value);
    public bool TryGetGuid(string key, out Guid value) => TryGet(key, out value);

    public string[] GetStringList(string key) => (string[])Get<string[]>(key).Clone();
    public string[] GetStringList(string key, string[] defaultValue) => TryGet(key, out string[] v) ? (string[])v.Clone() : defaultValue;
    public void SetStringList(string key, string[] value) => Set(key, value == null ? null : (string[])value.Clone());
    public bool TryGetStringList(string key, out string[] value)
    {
      bool ok = TryGet(key, out value);
      if (ok && value != null) value = (string[])value.Clone();
      return ok;
    }

    public T GetEnumValue<T>(string key) where T : struct, IConvertible => (T)Enum.ToObject(typeof(T), Get<long>(key));
    public T GetEnumValue<T>(string key, T defaultValue) where T : struct, IConvertible => TryGet(key, out long v) ? (T)Enum.ToObject(typeof(T), v) : defaultValue;
    public T GetEnumValue<T>(T defaultValue) where T : struct, IConvertible => GetEnumValue(typeof(T).Name, defaultValue);
    public void SetEnumValue<T>(string key, T value) where T : struct, IConvertible => Set(key, Convert.ToInt64(value));
    public void SetEnumValue<T>(T value) where T : struct, IConvertible => SetEnumValue(typeof(T).Name, value);
    public bool TryGetEnumValue<T>(string key, out T value) where T : struct, IConvertible
    {
      bool ok = TryGet(key, out long v);
      value = ok ? (T)Enum.ToObject(typeof(T), v) : default(T);
      return ok;
    }
  }
}
