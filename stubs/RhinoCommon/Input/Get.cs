// Stand-in of the CAD host's library (RhinoCommon): Rhino.Input and Rhino.Input.Custom. The prompts take their
// answers from the command line of the stand-in host (see Rhino.Commands.ScriptRunner).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
  public enum GetResult : uint
  {
    NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Color = 5, Undo = 6, Miss = 7, Point = 8,
    Point2d = 9, Line2d = 10, Rectangle2d = 11, Object = 12, String = 13, CustomMessage = 14, Timeout = 15,
    Circle = 16, Plane = 17, Cylinder = 18, Sphere = 19, Angle = 20, Distance = 21, Direction = 22, Frame = 23,
    User1 = 0xFFFFFFFF - 4, User2 = 0xFFFFFFFF - 3, User3 = 0xFFFFFFFF - 2, User4 = 0xFFFFFFFF - 1, User5 = 0xFFFFFFFF,
    ExitRhino = 0x0FFFFFFF
  }

  public static class RhinoGet
  {
    /// <summary>Asks for a string; the current value is kept on Enter when acceptNothing is true.</summary>
    public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
    {
      using (var gs = new Custom.GetString())
      {
        gs.SetCommandPrompt(prompt);
        if (outputString != null) gs.SetDefaultString(outputString);
        gs.AcceptNothing(acceptNothing);
        var r = gs.Get();
        if (r == GetResult.String) { outputString = gs.StringResult(); return Result.Success; }
        if (r == GetResult.Nothing) return Result.Nothing;
        return Result.Cancel;
      }
    }

    public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber)
    {
      using (var gn = new Custom.GetNumber())
      {
        gn.SetCommandPrompt(prompt);
        gn.AcceptNothing(acceptNothing);
        var r = gn.Get();
        if (r == GetResult.Number) { outputNumber = gn.Number(); return Result.Success; }
        return r == GetResult.Nothing ? Result.Nothing : Result.Cancel;
      }
    }

    public static Result GetInteger(string prompt, bool acceptNothing, ref int outputNumber)
    {
      using (var gi = new Custom.GetInteger())
      {
        gi.SetCommandPrompt(prompt);
        gi.AcceptNothing(acceptNothing);
        var r = gi.Get();
        if (r == GetResult.Number) { outputNumber = gi.Number(); return Result.Success; }
        return r == GetResult.Nothing ? Result.Nothing : Result.Cancel;
      }
    }

    public static Result GetPoint(string prompt, bool acceptNothing, out Point3d point)
    {
      point = Point3d.Unset;
      using (var gp = new Custom.GetPoint())
      {
        gp.SetCommandPrompt(prompt);
        gp.AcceptNothing(acceptNothing);
        var r = gp.Get();
        if (r == GetResult.Point) { point = gp.Point(); return Result.Success; }
        return r == GetResult.Nothing ? Result.Nothing : Result.Cancel;
      }
    }

    public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
    {
      rhObject = null;
      using (var go = new Custom.GetObject())
      {
        go.SetCommandPrompt(prompt);
        go.AcceptNothing(acceptNothing);
        go.GeometryFilter = filter;
        var r = go.Get();
        if (r == GetResult.Object) { rhObject = go.Object(0); return Result.Success; }
        return r == GetResult.Nothing ? Result.Nothing : Result.Cancel;
      }
    }

    public static Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects)
    {
      rhObjects = null;
      using (var go = new Custom.GetObject())
      {
        go.SetCommandPrompt(prompt);
        go.AcceptNothing(acceptNothing);
        go.GeometryFilter = filter;
        var r = go.GetMultiple(1, 0);
        if (r == GetResult.Object) { rhObjects = go.Objects(); return Result.Success; }
        return r == GetResult.Nothing ? Result.Nothing : Result.Cancel;
      }
    }

    public static Result GetBool(string prompt, bool acceptNothing, string offPrompt, string onPrompt, ref bool boolValue)
    {
      using (var go = new Custom.GetOption())
      {
        go.SetCommandPrompt(prompt);
        go.AcceptNothing(acceptNothing);
        int off = go.AddOption(offPrompt), on = go.AddOption(onPrompt);
        var r = go.Get();
        if (r == GetResult.Option) { boolValue = go.OptionIndex() == on; return Result.Success; }
        return r == GetResult.Nothing ? Result.Nothing : Result.Cancel;
      }
    }
  }
}

namespace Rhino.Input.Custom
{
  /// <summary>An option shown on the command line.</summary>
  public class CommandLineOption
  {
    internal enum Kind { Plain, Toggle, Double, Integer, List, EnumList }

    internal CommandLineOption(int index, string englishName, Kind kind) { Index = index; EnglishName = englishName; OptionKind = kind; }

    internal Kind OptionKind { get; }
    internal OptionToggle Toggle;
    internal OptionDouble Double;
    internal OptionInteger Integer;
    internal string[] ListValues;
    internal Type EnumType;
    internal Array EnumValues;

    public int Index { get; }
    public string EnglishName { get; }
    public string LocalName => EnglishName;
    public string StringOptionValue { get; internal set; }
    public int CurrentListOptionIndex { get; internal set; } = -1;
    public bool IsValidOptionName => Command.IsValidCommandName(EnglishName);
  }

  public class OptionToggle
  {
    public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; InitialValue = initialValue; OffValue = offValue; OnValue = onValue; }
    public bool CurrentValue { get; set; }
    public bool InitialValue { get; }
    internal string OffValue { get; }
    internal string OnValue { get; }
  }

  public class OptionDouble
  {
    public OptionDouble(double initialValue) { CurrentValue = initialValue; InitialValue = initialValue; }
    public OptionDouble(double initialValue, double lowerLimit, double upperLimit) : this(initialValue) { LowerLimit = lowerLimit; UpperLimit = upperLimit; }
    public OptionDouble(double initialValue, bool setLowerLimit, double limit) : this(initialValue)
    {
      if (setLowerLimit) LowerLimit = limit; else UpperLimit = limit;
    }
    public double CurrentValue { get; set; }
    public double InitialValue { get; }
    public double LowerLimit { get; set; } = double.MinValue;
    public double UpperLimit { get; set; } = double.MaxValue;
    internal bool Accepts(double v) => v >= LowerLimit && v <= UpperLimit;
  }

  public class OptionInteger
  {
    public OptionInteger(int initialValue) { CurrentValue = initialValue; InitialValue = initialValue; }
    public OptionInteger(int initialValue, int lowerLimit, int upperLimit) : this(initialValue) { LowerLimit = lowerLimit; UpperLimit = upperLimit; }
    public OptionInteger(int initialValue, bool setLowerLimit, int limit) : this(initialValue)
    {
      if (setLowerLimit) LowerLimit = limit; else UpperLimit = limit;
    }
    public int CurrentValue { get; set; }
    public int InitialValue { get; }
    public int LowerLimit { get; set; } = int.MinValue;
    public int UpperLimit { get; set; } = int.MaxValue;
    internal bool Accepts(int v) => v >= LowerLimit && v <= UpperLimit;
  }

  /// <summary>Base of the prompts: options, accepted kinds of answers and the result.</summary>
  public abstract class GetBaseClass : IDisposable
  {
    readonly List<CommandLineOption> m_options = new List<CommandLineOption>();
    CommandLineOption m_option;
    GetResult m_result = GetResult.NoResult;
    protected string m_prompt = string.Empty;
    internal bool m_acceptNothing, m_acceptNumber, m_acceptPoint, m_acceptString, m_acceptUndo, m_acceptColor;
    internal double m_number = RhinoMath.UnsetValue;
    internal Point3d m_point = Point3d.Unset;
    internal string m_string;
    string m_defaultString;
    double m_defaultNumber = RhinoMath.UnsetValue;

    internal GetBaseClass() { }

    public void SetCommandPrompt(string prompt) { m_prompt = prompt ?? string.Empty; }
    /// <summary>
    /// The value is ignored in this stub, unlike RhinoCommon, which shows it as the default in
    /// angle brackets after the prompt.
    /// </summary>
    public void SetCommandPromptDefault(string defaultValue) { }
    public void SetDefaultString(string defaultValue) { m_defaultString = defaultValue; }
    public void SetDefaultNumber(double defaultNumber) { m_defaultNumber = defaultNumber; }
    public void SetDefaultInteger(int defaultValue) { m_defaultNumber = defaultValue; }
    public void SetDefaultPoint(Point3d point) { m_point = point; }
    /// <summary>
    /// The duration is ignored here, so no prompt ever ends with GetResult.Timeout, unlike
    /// RhinoCommon, which ends the get with Timeout once the wait runs out.
    /// </summary>
    public void SetWaitDuration(int milliseconds) { }

    public void AcceptNothing(bool enable) { m_acceptNothing = enable; }
    public void AcceptNothing() => AcceptNothing(true);
    /// <summary>
    /// acceptZero is ignored in this stub, so a zero is taken like any other number, unlike
    /// RhinoCommon, which refuses zero when acceptZero is false.
    /// </summary>
    public void AcceptNumber(bool enable, bool acceptZero) { m_acceptNumber = enable; }
    public void AcceptNumber(bool enable) => AcceptNumber(enable, true);
    public void AcceptPoint(bool enable) { m_acceptPoint = enable; }
    public void AcceptString(bool enable) { m_acceptString = enable; }
    public void AcceptUndo(bool enable) { m_acceptUndo = enable; }
    public void AcceptColor(bool enable) { m_acceptColor = enable; }
    public void AcceptEnterWhenDone(bool enable) { m_acceptNothing = m_acceptNothing || enable; }
    /// <summary>
    /// Ignored in this stub; in RhinoCommon it decides whether transparent commands may run while
    /// the prompt waits.
    /// </summary>
    public void EnableTransparentCommands(bool enable) { }

    #region options
    CommandLineOption NewOption(string englishName, CommandLineOption.Kind kind)
    {
      var o = new CommandLineOption(m_options.Count + 1, englishName, kind);
      m_options.Add(o);
      return o;
    }
    public int AddOption(string englishOption) => NewOption(englishOption, CommandLineOption.Kind.Plain).Index;
    public int AddOption(string englishOption, string englishOptionValue)
    {
      var o = NewOption(englishOption, CommandLineOption.Kind.Plain);
      o.StringOptionValue = englishOptionValue;
      return o.Index;
    }
    /// <summary>
    /// hiddenOption is dropped here and the option behaves like a visible one, unlike RhinoCommon,
    /// which keeps a hidden option off the prompt while still accepting its name.
    /// </summary>
    public int AddOption(string englishOption, string englishOptionValue, bool hiddenOption) => AddOption(englishOption, englishOptionValue);
    public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
    {
      var o = NewOption(englishName, CommandLineOption.Kind.Toggle);
      o.Toggle = toggleValue;
      return o.Index;
    }
    public int AddOptionDouble(string englishName, ref OptionDouble numberValue) => AddOptionDouble(englishName, ref numberValue, null);
    /// <summary>
    /// The prompt argument is ignored in this stub, unlike RhinoCommon, which uses it as the prompt
    /// when asking for the option's number.
    /// </summary>
    public int AddOptionDouble(string englishName, ref OptionDouble numberValue, string prompt)
    {
      var o = NewOption(englishName, CommandLineOption.Kind.Double);
      o.Double = numberValue;
      return o.Index;
    }
    public int AddOptionInteger(string englishName, ref OptionInteger intValue) => AddOptionInteger(englishName, ref intValue, null);
    public int AddOptionInteger(string englishName, ref OptionInteger intValue, string prompt)
    {
      var o = NewOption(englishName, CommandLineOption.Kind.Integer);
      o.Integer = intValue;
      return o.Index;
    }
    public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
    {
      var o = NewOption(englishOptionName, CommandLineOption.Kind.List);
      o.ListValues = (listValues ?? new string[0]).ToArray();
      o.CurrentListOptionIndex = listCurrentIndex;
      return o.Index;
    }
    public int AddOptionEnumList<T>(string englishOptionName, T defaultValue) where T : struct, IConvertible
    {
      var values = Enum.GetValues(typeof(T));
      return AddEnumOption(englishOptionName, typeof(T), values, Array.IndexOf(values, defaultValue));
    }
    public int AddOptionEnumList<T>(string englishOptionName, T defaultValue, T[] include) where T : struct, IConvertible
    {
      var values = (Array)(include ?? (T[])Enum.GetValues(typeof(T)));
      return AddEnumOption(englishOptionName, typeof(T), values, Array.IndexOf(values, defaultValue));
    }
    int AddEnumOption(string name, Type type, Array values, int current)
    {
      var o = NewOption(name, CommandLineOption.Kind.EnumList);
      o.EnumType = type;
      o.EnumValues = values;
      o.ListValues = values.Cast<object>().Select(v => v.ToString()).ToArray();
      o.CurrentListOptionIndex = Math.Max(0, current);
      return o.Index;
    }
    /// <summary>
    /// The color is never stored or updated in this stub, so the option acts as a plain option,
    /// unlike RhinoCommon, which lets the user pick a color and writes it back through colorValue.
    /// </summary>
    public int AddOptionColor(string englishName, ref System.Drawing.Color colorValue) => NewOption(englishName, CommandLineOption.Kind.Plain).Index;

    public void ClearCommandOptions() { m_options.Clear(); }

    /// <summary>The enum value chosen in the last answered enum list option.</summary>
    public T GetSelectedEnumValue<T>() where T : struct, IConvertible
    {
      var o = m_option;
      if (o?.EnumType == typeof(T) && o.CurrentListOptionIndex >= 0 && o.CurrentListOptionIndex < o.EnumValues.Length)
        return (T)o.EnumValues.GetValue(o.CurrentListOptionIndex);
      var fallback = m_options.LastOrDefault(x => x.EnumType == typeof(T));
      if (fallback != null && fallback.CurrentListOptionIndex >= 0 && fallback.CurrentListOptionIndex < fallback.EnumValues.Length)
        return (T)fallback.EnumValues.GetValue(fallback.CurrentListOptionIndex);
      return default(T);
    }
    #endregion

    #region results
    public GetResult Result() => m_result;
    public CommandLineOption Option() => m_option;
    public int OptionIndex() => m_option?.Index ?? -1;
    public double Number() => m_number;
    public Point3d Point() => m_point;
    public string StringResult() => m_string ?? string.Empty;
    /// <summary>
    /// Always false in this stub, unlike RhinoCommon, which reports true when Enter took the
    /// default value.
    /// </summary>
    public bool GotDefault() => false;
    /// <summary>
    /// Always Color.Empty in this stub, unlike RhinoCommon, which returns the color the user
    /// picked.
    /// </summary>
    public System.Drawing.Color Color() => System.Drawing.Color.Empty;
    #endregion

    #region reading the command line
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal static bool TryNumber(string token, out double value) =>
      double.TryParse(token, NumberStyles.Float, Inv, out value);

    internal static bool TryPoint(string token, Point3d basePoint, out Point3d point)
    {
      point = Point3d.Unset;
      if (string.IsNullOrEmpty(token)) return false;
      bool relative = token[0] == '@';
      var parts = (relative ? token.Substring(1) : token).Split(',');
      if (parts.Length < 2 || parts.Length > 3) return false;
      var v = new double[3];
      for (int i = 0; i < parts.Length; i++) if (!TryNumber(parts[i].Trim(), out v[i])) return false;
      point = new Point3d(v[0], v[1], v[2]);
      if (relative && basePoint.IsValid) point = new Point3d(basePoint.X + v[0], basePoint.Y + v[1], basePoint.Z + v[2]);
      return true;
    }

    internal static bool IsEnter(string token) => token.Length == 0 || string.Equals(ScriptRunner.StripPrefix(token), "Enter", StringComparison.OrdinalIgnoreCase);
    static bool IsEscape(string token) => token.Length > 0 && (string.Equals(ScriptRunner.StripPrefix(token), "Escape", StringComparison.OrdinalIgnoreCase) || string.Equals(ScriptRunner.StripPrefix(token), "Cancel", StringComparison.OrdinalIgnoreCase));

    internal void SetResult(GetResult result) { m_result = result; }

    /// <summary>
    /// Reads answers until one fits: Enter, an option ("Name", "Name=Value"), or what the subclass takes
    /// (TryToken). No answer left cancels.
    /// </summary>
    internal GetResult Read()
    {
      m_option = null;
      ScriptRunner.Prompt(m_prompt);
      while (true)
      {
        if (!ScriptRunner.NextToken(out string token)) { m_result = GetResult.Cancel; return m_result; }
        var r = ReadOne(token);
        if (r != GetResult.NoResult) return r;
      }
    }

    /// <summary>Handles one answer; NoResult when it does not fit (the prompt then waits for the next).</summary>
    internal GetResult ReadOne(string token)
    {
      m_option = null;
      GetResult r;
      if (IsEnter(token)) r = OnEnter();
      else if (IsEscape(token)) { RhinoApp.RaiseEscapeKeyPressed(); r = GetResult.Cancel; }
      else if (m_acceptUndo && string.Equals(ScriptRunner.StripPrefix(token), "Undo", StringComparison.OrdinalIgnoreCase)) r = GetResult.Undo;
      else if ((r = TryToken(token)) != GetResult.NoResult) { }
      else if (TryOption(token)) r = GetResult.Option;
      else if (m_acceptNumber && TryNumber(token, out double n)) { m_number = n; r = GetResult.Number; }
      else if (m_acceptPoint && TryPoint(token, BasePoint, out Point3d p)) { m_point = p; r = GetResult.Point; }
      else if (m_acceptString) { m_string = token; r = GetResult.String; }
      else { RhinoApp.WriteLine("Unknown input: " + token); r = GetResult.NoResult; }
      if (r != GetResult.NoResult) m_result = r;
      return r;
    }

    internal virtual Point3d BasePoint => Point3d.Unset;

    /// <summary>Enter: Nothing when accepted (or the default value), otherwise it cancels the prompt.</summary>
    internal virtual GetResult OnEnter()
    {
      if (m_defaultString != null && this is GetString) { m_string = m_defaultString; return GetResult.String; }
      if (m_acceptNothing) return GetResult.Nothing;
      if (!RhinoMath.IsValidDouble(m_defaultNumber)) return GetResult.Cancel;
      m_number = m_defaultNumber;
      return GetResult.Number;
    }

    /// <summary>What the kind of prompt takes from a token (a point, a number, an object...).</summary>
    internal virtual GetResult TryToken(string token) => GetResult.NoResult;

    /// <summary>True when the token names one of the added options ("Name" or "Name=Value").</summary>
    internal bool NamesOption(string token)
    {
      string name = ScriptRunner.StripPrefix(token);
      int eq = name.IndexOf('=');
      if (eq >= 0) name = name.Substring(0, eq);
      return m_options.Any(o => string.Equals(o.EnglishName, name, StringComparison.OrdinalIgnoreCase));
    }

    bool TryOption(string token)
    {
      string name = ScriptRunner.StripPrefix(token), value = null;
      int eq = name.IndexOf('=');
      if (eq >= 0) { value = name.Substring(eq + 1).TrimStart('_'); name = name.Substring(0, eq); }
      if (name.Length == 0 || m_options.Count == 0) return false;
      var option = m_options.FirstOrDefault(o => string.Equals(o.EnglishName, name, StringComparison.OrdinalIgnoreCase));
      if (option == null)
      {
        var partial = m_options.Where(o => o.EnglishName.StartsWith(name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (partial.Count != 1) return false;
        option = partial[0];
      }
      switch (option.OptionKind)
      {
        case CommandLineOption.Kind.Toggle:
          if (value == null) option.Toggle.CurrentValue = !option.Toggle.CurrentValue;
          else if (!ParseToggle(option.Toggle, value, out bool b)) return false;
          else option.Toggle.CurrentValue = b;
          break;
        case CommandLineOption.Kind.Double:
        {
          if (value == null && !ScriptRunner.NextToken(out value)) return false;
          if (!TryNumber(value, out double d) || !option.Double.Accepts(d)) { RhinoApp.WriteLine("Invalid value for " + option.EnglishName + ": " + value); return false; }
          option.Double.CurrentValue = d;
          break;
        }
        case CommandLineOption.Kind.Integer:
        {
          if (value == null && !ScriptRunner.NextToken(out value)) return false;
          if (!int.TryParse(value, NumberStyles.Integer, Inv, out int i) || !option.Integer.Accepts(i)) { RhinoApp.WriteLine("Invalid value for " + option.EnglishName + ": " + value); return false; }
          option.Integer.CurrentValue = i;
          break;
        }
        case CommandLineOption.Kind.List:
        case CommandLineOption.Kind.EnumList:
        {
          if (value == null && !ScriptRunner.NextToken(out value)) return false;
          value = ScriptRunner.StripPrefix(value);
          int idx = Array.FindIndex(option.ListValues, v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
          if (idx < 0 && int.TryParse(value, NumberStyles.Integer, Inv, out int k) && k >= 0 && k < option.ListValues.Length && option.ListValues.All(v => !string.Equals(v, value))) idx = k;
          if (idx < 0) { RhinoApp.WriteLine("Invalid value for " + option.EnglishName + ": " + value); return false; }
          option.CurrentListOptionIndex = idx;
          break;
        }
        default:
          if (value != null) option.StringOptionValue = value;
          break;
      }
      m_option = option;
      return true;
    }

    static bool ParseToggle(OptionToggle t, string value, out bool result)
    {
      result = false;
      if (string.Equals(value, t.OnValue, StringComparison.OrdinalIgnoreCase)) { result = true; return true; }
      if (string.Equals(value, t.OffValue, StringComparison.OrdinalIgnoreCase)) { result = false; return true; }
      switch (value.ToLowerInvariant())
      {
        case "true": case "yes": case "on": case "1": result = true; return true;
        case "false": case "no": case "off": case "0": result = false; return true;
      }
      return false;
    }
    #endregion

    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    protected virtual void Dispose(bool disposing) { }
  }

  public class GetOption : GetBaseClass
  {
    public GetOption() { }
    public GetResult Get() => Read();
  }

  public class GetString : GetBaseClass
  {
    public GetString() { m_acceptString = true; }
    public GetResult Get() => Read();
    /// <summary>Takes the whole next answer, spaces included.</summary>
    public GetResult GetLiteralString() => Read();
    internal override GetResult TryToken(string token)
    {
      if (m_acceptString && !NamesOption(token)) { m_string = token; return GetResult.String; }
      return GetResult.NoResult;
    }
  }

  public class GetNumber : GetBaseClass
  {
    double m_lower = double.MinValue, m_upper = double.MaxValue;
    bool m_lowerStrict, m_upperStrict;

    public GetNumber() { }
    public GetResult Get() => Read();
    public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan) { m_lower = lowerLimit; m_lowerStrict = strictlyGreaterThan; }
    public void SetUpperLimit(double upperLimit, bool strictlyLessThan) { m_upper = upperLimit; m_upperStrict = strictlyLessThan; }
    internal override GetResult TryToken(string token)
    {
      if (!TryNumber(token, out double n)) return GetResult.NoResult;
      bool ok = (m_lowerStrict ? n > m_lower : n >= m_lower) && (m_upperStrict ? n < m_upper : n <= m_upper);
      if (!ok) { RhinoApp.WriteLine("Number out of range: " + token); return GetResult.NoResult; }
      m_number = n;
      return GetResult.Number;
    }
  }

  public class GetInteger : GetBaseClass
  {
    int m_lower = int.MinValue, m_upper = int.MaxValue;
    bool m_lowerStrict, m_upperStrict;

    public GetInteger() { }
    public GetResult Get() => Read();
    public new int Number() => (int)Math.Round(base.Number());
    public void SetLowerLimit(int lowerLimit, bool strictlyGreaterThan) { m_lower = lowerLimit; m_lowerStrict = strictlyGreaterThan; }
    public void SetUpperLimit(int upperLimit, bool strictlyLessThan) { m_upper = upperLimit; m_upperStrict = strictlyLessThan; }
    internal override GetResult TryToken(string token)
    {
      if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return GetResult.NoResult;
      bool ok = (m_lowerStrict ? n > m_lower : n >= m_lower) && (m_upperStrict ? n < m_upper : n <= m_upper);
      if (!ok) { RhinoApp.WriteLine("Number out of range: " + token); return GetResult.NoResult; }
      m_number = n;
      return GetResult.Number;
    }
  }
}
