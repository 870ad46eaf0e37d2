// Stand-in of the CAD host's library (RhinoCommon): the command line of the stand-in host. A script
// "CommandName tok tok ..." runs the named command; the tokens are the user's answers to its prompts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Rhino.Commands
{
  /// <summary>
  /// Runs scripts: the first token names a command (a leading '_' is ignored; a '-' runs it in its scripted
  /// form, without its dialogs, else it runs interactively as a typed command does); the following tokens
  /// are queued as the user's input for the Get* prompts. A quoted token keeps its spaces; a lone "" or
  /// "_Enter" is Enter. After a command ends, a following token that names a command runs it too.
  /// </summary>
  internal static class ScriptRunner
  {
    sealed class InputQueue
    {
      internal readonly Queue<string> Tokens;
      internal readonly bool Echo;
      internal InputQueue(IEnumerable<string> tokens, bool echo) { Tokens = new Queue<string>(tokens); Echo = echo; }
    }

    static readonly Stack<InputQueue> s_inputs = new Stack<InputQueue>();

    internal static bool IsBuiltIn(string name) => HostCommands.Exists(StripPrefix(name));

    internal static string StripPrefix(string name)
    {
      if (name == null) return string.Empty;
      int i = 0;
      while (i < name.Length && (name[i] == '_' || name[i] == '-' || name[i] == '!')) i++;
      return name.Substring(i);
    }

    /// <summary>Splits a script into tokens: whitespace separates, double quotes keep spaces, "" is an empty token.</summary>
    internal static List<string> Tokenize(string script)
    {
      var tokens = new List<string>();
      if (string.IsNullOrEmpty(script)) return tokens;
      var sb = new StringBuilder();
      bool inQuotes = false, hasToken = false;
      foreach (char ch in script)
      {
        if (ch == '"') { inQuotes = !inQuotes; hasToken = true; continue; }
        if (!inQuotes && char.IsWhiteSpace(ch))
        {
          if (hasToken) { tokens.Add(sb.ToString()); sb.Clear(); hasToken = false; }
          continue;
        }
        sb.Append(ch);
        hasToken = true;
      }
      if (hasToken) tokens.Add(sb.ToString());
      return tokens;
    }

    internal static bool HasInput => s_inputs.Count > 0;
    internal static bool Echo => s_inputs.Count > 0 && s_inputs.Peek().Echo;

    /// <summary>
    /// The next answer of the user; false when none is left (the prompt is cancelled). A nested script's
    /// prompts that its own tokens do not answer go on to the user: the outer script's remaining tokens.
    /// </summary>
    internal static bool NextToken(out string token)
    {
      token = null;
      var input = s_inputs.FirstOrDefault(q => q.Tokens.Count > 0);
      if (input == null) return false;
      token = input.Tokens.Dequeue();
      return true;
    }

    internal static bool PeekToken(out string token)
    {
      token = null;
      var input = s_inputs.FirstOrDefault(q => q.Tokens.Count > 0);
      if (input == null) return false;
      token = input.Tokens.Peek();
      return true;
    }

    internal static void Prompt(string prompt)
    {
      if (Echo && !string.IsNullOrEmpty(prompt)) RhinoApp.WriteLine(prompt);
    }

    internal static bool Run(string script, bool echo)
    {
      if (RhinoApp.IsExiting) return false;
      var tokens = Tokenize(script);
      if (tokens.Count == 0) return false;
      var input = new InputQueue(tokens, echo);
      s_inputs.Push(input);
      bool ok = true;
      try
      {
        while (input.Tokens.Count > 0 && !RhinoApp.IsExiting)
        {
          string name = input.Tokens.Dequeue();
          if (name.Length == 0 || string.Equals(StripPrefix(name), "Enter", StringComparison.OrdinalIgnoreCase)) continue;
          var result = RunCommand(StripPrefix(name), echo, IsDashed(name) ? RunMode.Scripted : RunMode.Interactive);
          ok = result == Result.Success || result == Result.Nothing;
          if (result == Result.UnknownCommand) break;
        }
      }
      finally
      {
        s_inputs.Pop();
      }
      if (s_inputs.Count == 0) RhinoApp.RaiseIdle();
      return ok;
    }

    /// <summary>A '-' among a command name's prefix characters runs the command without its dialogs.</summary>
    static bool IsDashed(string name) => name.Substring(0, name.Length - StripPrefix(name).Length).Contains('-');

    static Result RunCommand(string name, bool echo, RunMode mode)
    {
      var command = Command.Find(name);
      if (command == null && !IsBuiltIn(name))
      {
        RhinoApp.WriteLine("Unknown command: " + name);
        return Result.UnknownCommand;
      }
      if (echo) RhinoApp.WriteLine("Command: " + (command?.EnglishName ?? name));
      var doc = RhinoDoc.ActiveDoc;
      if (command == null) return RunBuiltIn(StripPrefix(name), doc);

      bool undoable = doc != null && (command.CommandStyle & Style.NotUndoable) == 0;
      uint undo = undoable ? doc.UndoLog.Begin(command.EnglishName, command.Id) : 0;
      string plugInName = command.PlugIn?.Name ?? string.Empty;
      Command.RaiseBeginCommand(new CommandEventArgs(command.EnglishName, command.Id, plugInName, doc, Result.Success));
      Command.Push(command);
      Result result;
      try
      {
        result = command.Run(doc, mode);
      }
      catch (Exception ex)
      {
        var inner = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
        RhinoApp.WriteLine("Command " + command.EnglishName + " failed: " + inner.GetType().Name + ": " + inner.Message);
        Console.Error.WriteLine(inner.ToString());
        result = Result.Failure;
      }
      finally
      {
        Command.Pop(command);
        if (!Command.InCommand()) Rhino.Input.Custom.GetObject.UnselectPostSelected();
      }
      try { Command.RaiseEndCommand(new CommandEventArgs(command.EnglishName, command.Id, plugInName, RhinoDoc.ActiveDoc ?? doc, result)); }
      finally { if (undo != 0) doc.UndoLog.End(undo); }
      if (result == Result.ExitRhino) RhinoApp.Exit();
      return result;
    }

    /// <summary>The host's own commands the plug-ins run through scripts (see HostCommands).</summary>
    static Result RunBuiltIn(string name, RhinoDoc doc)
    {
      var id = BuiltInId(name);
      Command.RaiseBeginCommand(new CommandEventArgs(name, id, "Rhino", doc, Result.Success));
      bool undoable = HostCommands.IsUndoable(name);
      uint undo = doc != null && undoable ? doc.UndoLog.Begin(name, id) : 0;
      Result result;
      Command.PushHost(id);
      try { result = HostCommands.Run(name, doc); }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("Command " + name + " failed: " + ex.GetType().Name + ": " + ex.Message);
        Console.Error.WriteLine(ex.ToString());
        result = Result.Failure;
      }
      finally
      {
        Command.PopHost(id);
        if (!Command.InCommand()) Rhino.Input.Custom.GetObject.UnselectPostSelected();
      }
      try { Command.RaiseEndCommand(new CommandEventArgs(name, id, "Rhino", RhinoDoc.ActiveDoc ?? doc, result)); }
      finally { if (undo != 0) doc.UndoLog.End(undo); }
      return result;
    }

    /// <summary>The host's ids of its undo, redo and other built-in commands.</summary>
    internal static Guid BuiltInId(string name)
    {
      switch (name.ToLowerInvariant())
      {
        case "undo": return new Guid("8E7DE4D1-8F87-4B77-8E01-33FD8E3E5B7D");
        case "redo": return new Guid("0F3EFCB8-4BE0-4B79-8E0F-2DD4D2CE7C9C");
        case "delete": return new Guid("AA3C3F7B-3A4E-4D9C-9C77-6F0C1A4A0B6B");
        default:
          using (var md5 = System.Security.Cryptography.MD5.Create())
            return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes("Rhino." + name.ToLowerInvariant())));
      }
    }
  }
}
