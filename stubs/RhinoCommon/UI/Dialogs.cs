// Stand-in of the CAD host's library (RhinoCommon): Rhino.UI dialogs, file dialogs, status bar and mouse.
// The stand-in host has no user at a screen: messages go to the console; the user's answers left on the
// typed command line answer the dialogs (a message box keeps its default button unless the answer names
// one of its buttons); a dialog that asks for a value is cancelled when no answer is left.
using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.UI
{
  public enum ShowMessageButton
  {
    OK = 0,
    OKCancel = 1,
    AbortRetryIgnore = 2,
    YesNoCancel = 3,
    YesNo = 4,
    RetryCancel = 5,
  }

  public enum ShowMessageIcon
  {
    None = 0,
    Error = 0x10,
    Hand = 0x10,
    Stop = 0x10,
    Question = 0x20,
    Exclamation = 0x30,
    Warning = 0x30,
    Information = 0x40,
    Asterisk = 0x40,
  }

  public enum ShowMessageResult
  {
    None = 0,
    OK = 1,
    Cancel = 2,
    Abort = 3,
    Retry = 4,
    Ignore = 5,
    Yes = 6,
    No = 7,
  }

  public static class Dialogs
  {
    static void Write(string kind, string title, string message)
    {
      string head = string.IsNullOrEmpty(title) ? kind : kind + " " + title;
      Console.WriteLine("[" + head + "] " + (message ?? string.Empty));
    }

    /// <summary>The answer of the default (first) button of a button set.</summary>
    static ShowMessageResult DefaultAnswer(ShowMessageButton buttons)
    {
      switch (buttons)
      {
        case ShowMessageButton.YesNo:
        case ShowMessageButton.YesNoCancel: return ShowMessageResult.Yes;
        case ShowMessageButton.AbortRetryIgnore: return ShowMessageResult.Abort;
        case ShowMessageButton.RetryCancel: return ShowMessageResult.Retry;
        default: return ShowMessageResult.OK;
      }
    }

    public static ShowMessageResult ShowMessage(string message, string title)
      => ShowMessage(null, message, title, ShowMessageButton.OK, ShowMessageIcon.None);

    public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
      => ShowMessage(null, message, title, buttons, icon);

    public static ShowMessageResult ShowMessage(object parent, string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
    {
      Write(icon == ShowMessageIcon.None ? "Message" : icon.ToString(), title, message);
      return TakeButton(buttons.ToString(), out string button) ? (ShowMessageResult)Enum.Parse(typeof(ShowMessageResult), button, true) : DefaultAnswer(buttons);
    }

    /// <summary>Takes the user's next answer when it names one of a message box's buttons (e.g. "No" of YesNoCancel).</summary>
    internal static bool TakeButton(string buttons, out string button)
    {
      button = null;
      return Commands.ScriptRunner.PeekToken(out string token) && System.Text.RegularExpressions.Regex.Matches(buttons, "OK|[A-Z][a-z]+").Cast<System.Text.RegularExpressions.Match>().Any(m => string.Equals(m.Value, token, StringComparison.OrdinalIgnoreCase))
        && Commands.ScriptRunner.NextToken(out button);
    }

    /// <summary>
    /// The host's Eto edit box: the user types a line of text (the next answer on the typed line; Enter keeps
    /// the default text) and OK gives it; closing it otherwise gives false, text null (cancelled).
    /// </summary>
    public static bool ShowEditBox(string title, string message, string defaultText, bool multiline, out string text)
    {
      Write("EditBox", title, message);
      Runtime.HeadlessEto.Start();
      var box = new Eto.Forms.TextBox { Text = defaultText };
      text = Ask(title, message, box, () => box.Text, answer => { if (answer.Length > 0) box.Text = answer; });
      return text != null;
    }

    /// <summary>Asks for a number: the user's next answer; cancelled (false, the number unchanged) when none is left or it is no number.</summary>
    public static bool ShowNumberBox(string title, string message, ref double number)
      => ShowNumberBox(title, message, ref number, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

    public static bool ShowNumberBox(string title, string message, ref double number, double minimum, double maximum)
    {
      Write("NumberBox", title, message);
      if (!Commands.ScriptRunner.NextToken(out string answer) || !double.TryParse(answer, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value)) return false;
      number = value;
      return true;
    }

    public static object ShowListBox(string title, string message, IList items) => ShowListBox(title, message, items, null);

    /// <summary>
    /// The host's Eto list box: the user picks an item (the item named by the next answer on the typed line) and OK
    /// gives it; closing it otherwise, or with no item picked, gives null (cancelled).
    /// </summary>
    public static object ShowListBox(string title, string message, IList items, object selectedItem)
    {
      Write("ListBox", title, message);
      Runtime.HeadlessEto.Start();
      var list = new Eto.Forms.ListBox { DataStore = items.Cast<object>(), SelectedValue = selectedItem };
      return Ask(title, message, list, () => list.SelectedValue, answer => list.SelectedValue = items.Cast<object>().FirstOrDefault(i => string.Equals(i?.ToString(), answer, StringComparison.OrdinalIgnoreCase)));
    }

    public static object ShowComboListBox(string title, string message, IList items) => ShowComboListBox(title, message, items, null);

    /// <summary>
    /// The host's generic Eto combo list box: the user picks an item or types a new one (the next answer on
    /// the typed line); OK gives the typed text or the picked item, closing it otherwise gives null (cancelled).
    /// </summary>
    public static object ShowComboListBox(string title, string message, IList items, object selectedItem)
    {
      Write("ComboListBox", title, message);
      Runtime.HeadlessEto.Start();
      var combo = new Eto.Forms.ComboBox { DataStore = System.Linq.Enumerable.Cast<object>(items), SelectedValue = selectedItem };
      return Ask(title, message, combo, () => string.IsNullOrEmpty(combo.Text) ? combo.SelectedValue : combo.Text, answer => combo.Text = answer);
    }

    /// <summary>
    /// The host's small Eto dialog: a message, the input and OK, which gives the input's value; the user's next
    /// answer on the typed line is put in the input and OK clicked; closed otherwise it gives null (cancelled).
    /// </summary>
    static T Ask<T>(string title, string message, Eto.Forms.Control input, Func<T> value, Action<string> type) where T : class
    {
      var ok = new Eto.Forms.Button { Text = "OK" };
      var dialog = new Eto.Forms.Dialog<T> { Title = title, DefaultButton = ok, Content = new Eto.Forms.StackLayout(new Eto.Forms.Label { Text = message }, input, ok) };
      ok.Click += (s, e) => dialog.Close(value());
      if (Commands.ScriptRunner.NextToken(out string answer)) dialog.Shown += (s, e) => { type(answer); ok.PerformClick(); };
      return dialog.ShowModal();
    }

    /// <summary>Asks for a colour: answered cancelled (false, the colour unchanged).</summary>
    public static bool ShowColorDialog(ref Color color) => ShowColorDialog(ref color, false);

    public static bool ShowColorDialog(ref Color color, bool includeButtonColors)
    {
      Write("ColorDialog", null, color.ToString());
      return false;
    }

    public static bool ShowColorDialog(ref Eto.Drawing.Color color, bool allowAlpha)
    {
      Write("ColorDialog", null, color.ToString());
      return false;
    }
  }

  /// <summary>The host's file-open dialog: the user's next answer is the file; cancelled when none is left or the file does not exist.</summary>
  public class OpenFileDialog
  {
    public string DefaultExt { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string[] FileNames { get; private set; } = new string[0];
    public string Filter { get; set; } = string.Empty;
    public int FilterIndex { get; set; }
    public string InitialDirectory { get; set; } = string.Empty;
    public bool MultiSelect { get; set; }
    public string Title { get; set; } = string.Empty;

    public bool ShowOpenDialog()
    {
      Console.WriteLine("[OpenFileDialog] " + (string.IsNullOrEmpty(Title) ? Filter : Title));
      if (!Commands.ScriptRunner.NextToken(out string file) || !System.IO.File.Exists(file)) return false;
      FileName = file;
      FileNames = new[] { file };
      return true;
    }
  }

  /// <summary>The host's file-save dialog: the user's next answer is the file; cancelled when none is left.</summary>
  public class SaveFileDialog
  {
    public string DefaultExt { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Filter { get; set; } = string.Empty;
    public int FilterIndex { get; set; }
    public string InitialDirectory { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;

    public bool ShowSaveDialog()
    {
      Console.WriteLine("[SaveFileDialog] " + (string.IsNullOrEmpty(Title) ? Filter : Title));
      if (!Commands.ScriptRunner.NextToken(out string file) || file.Length == 0) return false;
      FileName = file;
      return true;
    }
  }

  /// <summary>The host's status bar progress meter: its state is kept.</summary>
  public static class StatusBar
  {
    internal static bool MeterVisible { get; private set; }
    internal static int Lower { get; private set; }
    internal static int Upper { get; private set; }
    internal static int Position { get; private set; }
    internal static string Label { get; private set; } = string.Empty;

    public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete)
    {
      if (upperLimit <= lowerLimit) return 0;
      Lower = lowerLimit;
      Upper = upperLimit;
      Position = lowerLimit;
      Label = label ?? string.Empty;
      MeterVisible = true;
      return 1;
    }

    public static int ShowProgressMeter(uint docSerialNumber, int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete)
      => ShowProgressMeter(lowerLimit, upperLimit, label, embedLabel, showPercentComplete);

    /// <summary>Moves the meter to position (absolute) or by position (relative); returns the previous position.</summary>
    public static int UpdateProgressMeter(int position, bool absolute)
    {
      int previous = Position;
      int next = absolute ? position : Position + position;
      Position = Math.Max(Lower, Math.Min(Upper, next));
      return previous;
    }

    public static int UpdateProgressMeter(string label, int position, bool absolute)
    {
      if (label != null) Label = label;
      return UpdateProgressMeter(position, absolute);
    }

    public static int UpdateProgressMeter(uint docSerialNumber, int position, bool absolute) => UpdateProgressMeter(position, absolute);

    public static void HideProgressMeter()
    {
      MeterVisible = false;
      Label = string.Empty;
    }

    public static void HideProgressMeter(uint docSerialNumber) => HideProgressMeter();

    internal static string MessagePane { get; private set; } = string.Empty;
    public static void SetMessagePane(string message) { MessagePane = message ?? string.Empty; }
    public static void ClearMessagePane() { MessagePane = string.Empty; }
  }

  /// <summary>The mouse cursor: the stand-in has no mouse, the position stays where it was last put.</summary>
  public static class MouseCursor
  {
    public static Point2d Location { get; internal set; }
  }

  public enum MouseButton
  {
    None = 0,
    Left = 1,
    Right = 2,
    Middle = 4,
    XButton1 = 8,
    XButton2 = 16,
  }

  public class MouseCallbackEventArgs : EventArgs
  {
    internal MouseCallbackEventArgs(Display.RhinoView view, MouseButton button, System.Drawing.Point viewportPoint)
    {
      View = view;
      MouseButton = button;
      ViewportPoint = viewportPoint;
    }

    public Display.RhinoView View { get; }
    public MouseButton MouseButton { get; }
    public System.Drawing.Point ViewportPoint { get; }
    public bool Cancel { get; set; }
    public bool ShiftKeyDown { get; internal set; }
    public bool CtrlKeyDown { get; internal set; }
  }

  /// <summary>
  /// Receives the mouse events of the views while enabled. The stand-in has no mouse: a point picked
  /// in a view is clicked there, so the enabled callbacks get its left button down and up.
  /// </summary>
  public abstract class MouseCallback
  {
    static readonly System.Collections.Generic.List<MouseCallback> s_enabled = new System.Collections.Generic.List<MouseCallback>();
    bool m_enabled;

    public bool Enabled
    {
      get { return m_enabled; }
      set
      {
        if (m_enabled == value) return;
        m_enabled = value;
        lock (s_enabled)
        {
          if (value) s_enabled.Add(this);
          else s_enabled.Remove(this);
        }
      }
    }

    /// <summary>Raises the left button's down (or up) at a point of a view on the enabled callbacks.</summary>
    internal static void RaiseClick(Display.RhinoView view, Point3d point, bool down)
    {
      MouseCallback[] enabled;
      lock (s_enabled) enabled = s_enabled.ToArray();
      var at = view.ActiveViewport.WorldToClient(point);
      var e = new MouseCallbackEventArgs(view, MouseButton.Left, new System.Drawing.Point((int)at.X, (int)at.Y));
      foreach (var callback in enabled)
        if (down) callback.OnMouseDown(e); else callback.OnMouseUp(e);
    }

    protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
    protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }
    protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
    protected virtual void OnMouseDoubleClick(MouseCallbackEventArgs e) { }
    protected virtual void OnMouseEnter(MouseCallbackEventArgs e) { }
    protected virtual void OnMouseLeave(MouseCallbackEventArgs e) { }
    protected virtual void OnMouseHover(MouseCallbackEventArgs e) { }
  }
}
