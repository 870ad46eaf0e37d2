// Stand-in of the CAD host's library (RhinoCommon): Rhino.Commands (Command, results, run modes, styles and
// the command/undo event arguments).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.PlugIns;

namespace Rhino.Commands
{
  public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModelessDialog = 5, ExitRhino = 0x0FFFFFFF }

  public enum RunMode { Interactive = 0, Scripted = 1, Script = Scripted }

  [Flags]
  public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4, DoNotRepeat = 8, NotUndoable = 16 }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class CommandStyleAttribute : Attribute
  {
    public CommandStyleAttribute(Style styles) { Styles = styles; }
    public Style Styles { get; }
  }

  /// <summary>A command of a plug-in; the host makes one instance per Command class when the plug-in loads.</summary>
  public abstract class Command
  {
    static readonly List<Command> s_commands = new List<Command>();
    static readonly List<Command> s_stack = new List<Command>();
    static readonly List<Guid> s_stackIds = new List<Guid>();
    PersistentSettings m_settings;

    protected Command()
    {
      var guid = GetType().GetCustomAttribute<GuidAttribute>();
      Id = guid != null && Guid.TryParse(guid.Value, out var g) ? g : IdFromName(GetType().FullName);
    }

    static Guid IdFromName(string name)
    {
      using (var md5 = System.Security.Cryptography.MD5.Create())
        return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(name ?? "")));
    }

    public abstract string EnglishName { get; }
    public virtual string LocalName => EnglishName;
    public Guid Id { get; }
    public PlugIn PlugIn { get; internal set; }
    protected virtual string CommandContextHelpUrl => string.Empty;
    internal string HelpUrl => CommandContextHelpUrl;

    public PersistentSettings Settings
    {
      get
      {
        if (m_settings == null)
          m_settings = PlugIn != null ? PlugIn.Settings.AddChild("Commands").AddChild(EnglishName) : new PersistentSettings();
        return m_settings;
      }
    }

    public Style CommandStyle => GetType().GetCustomAttribute<CommandStyleAttribute>()?.Styles ?? Style.None;

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    protected virtual void OnHelp() { }

    internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

    #region registry
    internal static void Register(Command command)
    {
      if (command == null || s_commands.Contains(command)) return;
      s_commands.RemoveAll(c => string.Equals(c.EnglishName, command.EnglishName, StringComparison.OrdinalIgnoreCase));
      s_commands.Add(command);
    }
    internal static Command Find(string englishName) => s_commands.FirstOrDefault(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    internal static IEnumerable<Command> All => s_commands;

    public static bool IsCommand(string name) => Find(name) != null || ScriptRunner.IsBuiltIn(name);
    /// <summary>
    /// The searchForEnglishName argument is ignored in this stub, so only English names are
    /// matched, whereas RhinoCommon searches the local names when it is false.
    /// </summary>
    public static Guid LookupCommandId(string name, bool searchForEnglishName) =>
      Find(name)?.Id ?? (HostCommands.Exists(name) ? ScriptRunner.BuiltInId(name) : Guid.Empty);
    /// <summary>
    /// The englishName argument is ignored here and the English name is always returned, whereas
    /// RhinoCommon returns the local name when it is false.
    /// </summary>
    public static string LookupCommandName(Guid commandId, bool englishName) => s_commands.FirstOrDefault(c => c.Id == commandId)?.EnglishName;
    /// <summary>
    /// The loaded argument is ignored in this stub, so every registered command is listed whatever
    /// it says.
    /// </summary>
    public static string[] GetCommandNames(bool english, bool loaded) => s_commands.Select(c => english ? c.EnglishName : c.LocalName).ToArray();
    public static bool IsValidCommandName(string name) => !string.IsNullOrEmpty(name) && name.All(ch => char.IsLetterOrDigit(ch) || ch == '_') && !char.IsDigit(name[0]);

    /// <summary>Ids of the running commands, innermost last.</summary>
    public static Guid[] GetCommandStack() => s_stackIds.ToArray();
    public static bool InCommand() => s_stackIds.Count > 0;
    public static bool InScriptRunnerCommand() => s_stack.Any(c => c != null && (c.CommandStyle & Style.ScriptRunner) != 0);
    internal static void Push(Command c) { s_stack.Add(c); s_stackIds.Add(c.Id); }
    internal static void Pop(Command c) { int i = s_stack.LastIndexOf(c); if (i >= 0) { s_stack.RemoveAt(i); s_stackIds.RemoveAt(i); } }
    /// <summary>A host command (no Command object) on the stack of running commands.</summary>
    internal static void PushHost(Guid id) { s_stack.Add(null); s_stackIds.Add(id); }
    internal static void PopHost(Guid id) { int i = s_stackIds.LastIndexOf(id); if (i >= 0 && s_stack[i] == null) { s_stack.RemoveAt(i); s_stackIds.RemoveAt(i); } }
    internal static bool IsRunning(Guid id) => s_stackIds.Contains(id);
    #endregion

    #region events
    public static event EventHandler<CommandEventArgs> BeginCommand;
    public static event EventHandler<CommandEventArgs> EndCommand;
    public static event EventHandler<UndoRedoEventArgs> UndoRedo;

    internal static void RaiseBeginCommand(CommandEventArgs e) => BeginCommand?.Invoke(null, e);
    internal static void RaiseEndCommand(CommandEventArgs e) => EndCommand?.Invoke(null, e);
    internal static void RaiseUndoRedo(UndoRedoEventArgs e) => UndoRedo?.Invoke(null, e);
    #endregion

    public override string ToString() => EnglishName;
  }

  public class CommandEventArgs : EventArgs
  {
    internal CommandEventArgs(string englishName, Guid id, string pluginName, RhinoDoc doc, Result result)
    {
      // CommandLocalName is set to the English name in this stub, unlike RhinoCommon, which
      // reports the localized name.
      CommandEnglishName = englishName; CommandLocalName = englishName; CommandId = id; CommandPluginName = pluginName;
      Document = doc; DocumentSerialNumber = doc?.RuntimeSerialNumber ?? 0; CommandResult = result;
    }
    public string CommandEnglishName { get; }
    public string CommandLocalName { get; }
    public Guid CommandId { get; }
    public string CommandPluginName { get; }
    public Result CommandResult { get; }
    public RhinoDoc Document { get; }
    public uint DocumentSerialNumber { get; }
    public uint DocumentRuntimeSerialNumber => DocumentSerialNumber;
  }

  public class CustomUndoEventArgs : EventArgs
  {
    internal CustomUndoEventArgs(RhinoDoc doc, string description, object tag, bool createdByRedo, uint serial)
    { Document = doc; ActionDescription = description; Tag = tag; CreatedByRedo = createdByRedo; UndoSerialNumber = serial; }
    public RhinoDoc Document { get; }
    public string ActionDescription { get; }
    public object Tag { get; }
    public bool CreatedByRedo { get; }
    public uint UndoSerialNumber { get; }
    /// <summary>
    /// This is always Guid.Empty in this stub, whereas in RhinoCommon it is the id of the command
    /// that recorded the custom undo.
    /// </summary>
    public Guid CommandId => Guid.Empty;
  }

  public class UndoRedoEventArgs : EventArgs
  {
    internal enum Kind { BeginRecording, EndRecording, BeginUndo, EndUndo, BeginRedo, EndRedo, PurgeRecord }
    readonly Kind m_kind;
    internal UndoRedoEventArgs(uint serial, Guid commandId, Kind kind) { UndoSerialNumber = serial; CommandId = commandId; m_kind = kind; }
    public uint UndoSerialNumber { get; }
    public Guid CommandId { get; }
    public bool IsBeginRecording => m_kind == Kind.BeginRecording;
    public bool IsEndRecording => m_kind == Kind.EndRecording;
    public bool IsBeginUndo => m_kind == Kind.BeginUndo;
    public bool IsEndUndo => m_kind == Kind.EndUndo;
    public bool IsBeginRedo => m_kind == Kind.BeginRedo;
    public bool IsEndRedo => m_kind == Kind.EndRedo;
    public bool IsPurgeRecord => m_kind == Kind.PurgeRecord;
  }
}
