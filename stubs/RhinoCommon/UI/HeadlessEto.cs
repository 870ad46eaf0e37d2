// Stand-in of the CAD host's library (RhinoCommon): the Eto.Forms platform the host gives its
// plug-ins, here a headless one. Every handler interface of Eto is served by one generic handler
// (a DispatchProxy) that keeps property values, raises the widget's change callbacks, and shows
// windows and dialogs without a screen (load, layout, shown and paint; ShowModal returns at once).
// Its timers fire when the UI loop runs a turn (Application.RunIteration).
using System;
using System.Collections;
using System.Collections.Generic;
using CancelEventArgs = System.ComponentModel.CancelEventArgs;
using DefaultValueAttribute = System.ComponentModel.DefaultValueAttribute;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.Runtime
{
  public static class HeadlessEto
  {
    static readonly object s_lock = new object();
    static bool s_started;

    /// <summary>Gives Eto.Forms the headless platform and creates the Eto application (once).</summary>
    public static void Start()
    {
      lock (s_lock)
      {
        if (s_started) return;
        var platform = Platform.Instance;
        if (platform == null)
        {
          platform = new HeadlessPlatform();
          Platform.Initialize(platform);
        }
        if (Application.Instance == null)
          new Application(platform);
        s_started = true;
      }
    }

    /// <summary>The platform of this stand-in: every nested *Handler interface of Eto.dll gets the generic handler.</summary>
    sealed class HeadlessPlatform : Platform
    {
      public HeadlessPlatform()
      {
        var add = typeof(Platform).GetMethods().First(m => m.Name == "Add" && m.IsGenericMethodDefinition);
        var factory = typeof(HeadlessPlatform).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static);
        foreach (var t in typeof(Platform).Assembly.GetTypes())
        {
          if (!t.IsInterface || !t.IsNested || !t.IsVisible || t.ContainsGenericParameters) continue;
          if (!t.Name.EndsWith("Handler", StringComparison.Ordinal)) continue;
          var func = factory.MakeGenericMethod(t).Invoke(null, null);
          add.MakeGenericMethod(t).Invoke(this, new[] { func });
        }
      }

      static Func<T> Factory<T>() where T : class => () => HeadlessEtoHandler.Create<T>();

      public override string ID => "Headless";
      public override bool IsDesktop => true;
      public override bool IsValid => true;
    }

    static readonly MethodInfo s_triggerPreLoad = typeof(Control).GetMethod("TriggerPreLoad", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly MethodInfo s_triggerLoad = typeof(Control).GetMethod("TriggerLoad", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly MethodInfo s_triggerLoadComplete = typeof(Control).GetMethod("TriggerLoadComplete", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly MethodInfo s_triggerUnLoad = typeof(Control).GetMethod("TriggerUnLoad", BindingFlags.Instance | BindingFlags.NonPublic);

    static void Trigger(MethodInfo m, Control c)
    {
      if (m == null || c == null) return;
      try { m.Invoke(c, new object[] { EventArgs.Empty }); }
      catch (TargetInvocationException ex) when (ex.InnerException != null)
      {
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
      }
    }

    /// <summary>
    /// Shows a control as the host shows a panel or a window: load (when not loaded yet), load
    /// complete, shown for it and its visual children, then paints its drawables.
    /// </summary>
    /// <summary>
    /// Raised when a window or dialog is shown, after its Shown event: the place where a test acts as the
    /// user (fills the fields, clicks a button or closes it) before ShowModal returns.
    /// </summary>
    public static event Action<Window> WindowShown;

    internal static void ShowControl(Control control)
    {
      if (control == null) return;
      Start();
      if (!control.Loaded)
      {
        Trigger(s_triggerPreLoad, control);
        Trigger(s_triggerLoad, control);
      }
      Trigger(s_triggerLoadComplete, control);
      if (control is Window shown) Layout(shown, Size.Max(shown.MinimumSize, new Size(800, 600)));
      RaiseShown(control);
      Paint(control);
      if (control is Window window) WindowShown?.Invoke(window);
    }

    /// <summary>
    /// Lays a control out as the screen does, plainly: a width or height the code left unset is the one its
    /// container gives it (a panel gives its content its size less padding; a table gives its rows and columns
    /// their controls' size, and what is left to those that scale, or else to the last; a splitter shares its
    /// size at its position, or in halves; other containers give each child their size).
    /// </summary>
    static void Layout(Control control, Size area)
    {
      if (control == null) return;
      var size = control.Size;
      if (size.Width <= 0 || size.Height <= 0)
        control.Size = size = new Size(size.Width > 0 ? size.Width : area.Width, size.Height > 0 ? size.Height : area.Height);
      if (control is Panel panel)
        Layout(panel.Content, size - panel.Padding.Size);
      else if (control is TableLayout table && table.Rows.Any(r => r.Cells.Count > 0))
      {
        var rows = table.Rows;
        int columns = rows.Max(r => r.Cells.Count);
        var inner = size - table.Padding.Size - new Size(table.Spacing.Width * (columns - 1), table.Spacing.Height * (rows.Count - 1));
        var widths = Share(inner.Width, Enumerable.Range(0, columns).Select(c => rows.Any(r => c < r.Cells.Count && r.Cells[c].ScaleWidth)).ToArray(),
          c => rows.Max(r => c < r.Cells.Count ? r.Cells[c].Control?.Width ?? 0 : 0));
        var heights = Share(inner.Height, rows.Select(r => r.ScaleHeight).ToArray(), r => rows[r].Cells.Select(c => c.Control?.Height ?? 0).DefaultIfEmpty().Max());
        for (int r = 0; r < rows.Count; r++)
          for (int c = 0; c < rows[r].Cells.Count; c++)
            Layout(rows[r].Cells[c].Control, new Size(widths[c], heights[r]));
      }
      else if (control is Splitter splitter)
      {
        bool across = splitter.Orientation == Orientation.Horizontal;
        int total = across ? size.Width : size.Height, first = splitter.Position > 0 ? splitter.Position : total / 2;
        Layout(splitter.Panel1, across ? new Size(first, size.Height) : new Size(size.Width, first));
        Layout(splitter.Panel2, across ? new Size(total - first, size.Height) : new Size(size.Width, total - first));
      }
      else if (control is Container container)
        foreach (var child in container.Controls.ToList()) Layout(child, size);
    }

    /// <summary>Sizes of a table's columns (or rows): a fixed one its controls' own, those that scale (or else the last) an even share of the rest.</summary>
    static int[] Share(int total, bool[] scaled, Func<int, int> own)
    {
      if (!scaled.Contains(true)) scaled[scaled.Length - 1] = true;
      var sizes = scaled.Select((s, i) => s ? 0 : Math.Max(0, own(i))).ToArray();
      int each = Math.Max(0, total - sizes.Sum()) / scaled.Count(s => s);
      return sizes.Select((s, i) => scaled[i] ? each : s).ToArray();
    }

    /// <summary>Unloads a control taken off the screen (a closed panel or window).</summary>
    internal static void UnloadControl(Control control)
    {
      if (control == null || !control.Loaded) return;
      Trigger(s_triggerUnLoad, control);
    }

    static IEnumerable<Control> SelfAndVisualDescendants(Control control)
    {
      yield return control;
      IEnumerable<Control> children = (control as Container)?.Controls;
      if (children == null) yield break;
      foreach (var child in children.ToList())
      {
        if (child == null) continue;
        foreach (var d in SelfAndVisualDescendants(child)) yield return d;
      }
    }

    static void RaiseShown(Control control)
    {
      foreach (var c in SelfAndVisualDescendants(control).ToList())
        (((ICallbackSource)c).Callback as Control.ICallback)?.OnShown(c, EventArgs.Empty);
    }

    /// <summary>Paints the drawables of a control tree once, on a graphics that draws nothing.</summary>
    internal static void Paint(Control control)
    {
      foreach (var c in SelfAndVisualDescendants(control).OfType<Drawable>().ToList())
      {
        if (!c.Visible) continue;
        var size = c.Size;
        int w = Math.Max(1, size.Width), h = Math.Max(1, size.Height);
        using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppRgba))
        using (var g = new Graphics(bmp))
        {
          var cb = ((ICallbackSource)c).Callback as Drawable.ICallback;
          cb?.OnPaint(c, new PaintEventArgs(g, new RectangleF(0, 0, w, h)));
        }
      }
    }

    /// <summary>Encoded bytes of an image the handler read or wrote (null when it has none).</summary>
    internal static byte[] GetImageData(Image image)
    {
      var handler = (image as IHandlerSource)?.Handler as HeadlessEtoHandler;
      return handler?.ImageData;
    }
  }

  /// <summary>
  /// The generic handler of the headless Eto platform: serves any Eto handler interface.
  /// Public only because DispatchProxy derives its proxy types from it.
  /// </summary>
  public class HeadlessEtoHandler : DispatchProxy
  {
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    Type m_interface;
    Widget m_widget;


    internal static T Create<T>() where T : class
    {
      var proxy = DispatchProxy.Create<T, HeadlessEtoHandler>();
      ((HeadlessEtoHandler)(object)proxy).m_interface = typeof(T);
      return proxy;
    }

    static readonly MethodInfo s_create = typeof(HeadlessEtoHandler).GetMethod(nameof(Create), BindingFlags.NonPublic | BindingFlags.Static);

    internal static object CreateFor(Type iface) => s_create.MakeGenericMethod(iface).Invoke(null, null);

    bool Implements(Type t) => t.IsAssignableFrom(m_interface);

    IEnumerable<PropertyInfo> AllProperties() => new[] { m_interface }.Concat(m_interface.GetInterfaces()).SelectMany(i => i.GetProperties());

    protected override object Invoke(MethodInfo method, object[] args)
    {
      string name = method.Name;
      if (method.IsSpecialName && name.StartsWith("get_", StringComparison.Ordinal) && args.Length == 0)
        return GetProperty(name.Substring(4), method.ReturnType);
      if (method.IsSpecialName && name.StartsWith("set_", StringComparison.Ordinal) && args.Length == 1)
      {
        SetProperty(name.Substring(4), args[0], method.GetParameters()[0].ParameterType);
        return null;
      }
      if (method.IsSpecialName && name.StartsWith("get_", StringComparison.Ordinal))
        return DefaultFor(name.Substring(4), method.ReturnType); // indexer
      if (method.IsSpecialName && name.StartsWith("set_", StringComparison.Ordinal))
        return null;
      return CallMethod(method, args);
    }

    // ---- properties ----

    object GetProperty(string name, Type type)
    {
      switch (name)
      {
        case "Widget": return m_widget;
        // This stub always gives IntPtr.Zero, unlike a real Eto platform, which gives the handle
        // of the native control or window.
        case "NativeHandle": return IntPtr.Zero;
        case "Callback": return null;
        case "ControlObject":
        case "Handle":
          if (!type.IsValueType) return this;
          break;
        case "VisualControls":
          return (m_widget as Container)?.Controls?.Where(c => c != null).ToList() ?? new List<Control>();
        case "Width":
          if (!m_values.ContainsKey("Width") && m_values.TryGetValue("Size", out var sw) && sw is Size s1) return s1.Width;
          break;
        case "Height":
          if (!m_values.ContainsKey("Height") && m_values.TryGetValue("Size", out var sh) && sh is Size s2) return s2.Height;
          break;
        case "PrimaryScreen":
        case "Screen":
          if (type == typeof(Screen)) return PrimaryScreen;
          break;
        case "Screens":
          if (type.IsAssignableFrom(typeof(Screen[]))) return new[] { PrimaryScreen };
          break;
        case "SelectedRows":
          return SelectedRows.ToList();
        case "SelectedItems":
          if (Implements(typeof(GridView.IHandler)))
          {
            var items = (GetProperty("DataStore", typeof(IEnumerable<object>)) as IEnumerable<object>)?.ToList() ?? new List<object>();
            return SelectedRows.Where(r => r >= 0 && r < items.Count).Select(r => items[r]).ToList();
          }
          if (Implements(typeof(TreeGridView.IHandler)))
          {
            var item = GetProperty("SelectedItem", typeof(ITreeGridItem));
            return item == null ? new List<object>() : new List<object> { item };
          }
          break;
        case "ClientSize":
          if (!m_values.ContainsKey("ClientSize") && type == typeof(Size)) return (Size)GetProperty("Size", typeof(Size));
          break;
        case "SelectedItem":
          // a tree grid's selected item is the one on its selected row of the expanded tree
          if (Implements(typeof(TreeGridView.IHandler)) && SelectedRows.Count > 0)
            return TreeRows().ElementAtOrDefault(SelectedRows[0]);
          break;
      }
      if (m_values.TryGetValue(name, out var value))
      {
        if (value == null ? !type.IsValueType || Nullable.GetUnderlyingType(type) != null : type.IsInstanceOfType(value))
          return value;
      }
      if (name == "Size" && type == typeof(Size) && (m_values.ContainsKey("Width") || m_values.ContainsKey("Height")))
        return new Size(ToInt(m_values, "Width"), ToInt(m_values, "Height"));
      var def = DefaultFor(name, type);
      // Reference values (collections, objects) are kept, so changes to them are seen later.
      if (def != null && !type.IsValueType && !(def is string) && !(def is Task))
        m_values[name] = def;
      return def;
    }

    static int ToInt(Dictionary<string, object> values, string key) => values.TryGetValue(key, out var v) && v is int i ? i : 0;

    void SetProperty(string name, object value, Type type)
    {
      if (name == "Widget")
      {
        m_widget = value as Widget;
        // a grid shows its columns in their order in Columns: a column's display index is its place there
        if (m_widget is Grid grid) grid.Columns.CollectionChanged += (s, e) => { for (int i = 0; i < grid.Columns.Count; i++) grid.Columns[i].DisplayIndex = i; };
        return;
      }
      object old = m_values.TryGetValue(name, out var o) ? o : (type.IsValueType || type == typeof(string) ? GetProperty(name, type) : null);

      // Numeric values stay between their limits, as the real controls keep them.
      if (name == "Value" && IsNumber(type))
        value = ClampToLimits(value, type);
      m_values[name] = value;
      if (name == "Size" && value is Size size)
      {
        m_values["Width"] = size.Width;
        m_values["Height"] = size.Height;
      }
      else if ((name == "Width" || name == "Height") && value is int)
        m_values.Remove("Size");

      // a selection that changes raises the tree's item change itself
      if (name == "SelectedItem" && Implements(typeof(TreeGridView.IHandler))
          && SetSelection(TreeRows().Select((item, row) => item == value ? row : -1).Where(row => row >= 0).Take(1)))
        return;
      if (name == "SelectedRows")
      {
        m_values.Remove("SelectedRows");
        SetSelection(value as IEnumerable<int> ?? Enumerable.Empty<int>());
        return;
      }
      if (name == "DataStore" && m_values.TryGetValue("SelectedIndex", out var si) && si is int index && index >= 0)
      {
        int count = (value as IEnumerable)?.Cast<object>().Count() ?? 0;
        if (index >= count)
        {
          m_values["SelectedIndex"] = -1;
          RaiseChanged("SelectedIndex");
        }
      }
      if (name == "DataStore" && SelectedRows.Count > 0)
        SetSelection(Enumerable.Empty<int>());

      // A combo box's text and its selection follow each other, as on screen.
      if (m_widget is ComboBox combo && (name == "Text" || name == "SelectedIndex") && !Equals(old, value))
      {
        var texts = combo.DataStore?.Select(combo.ItemTextBinding.GetValue).ToList() ?? new List<string>();
        if (name == "Text") SetProperty("SelectedIndex", texts.IndexOf(value as string), typeof(int));
        else if (value is int i && i >= 0 && i < texts.Count) SetProperty("Text", texts[i], typeof(string));
      }
      if (!Equals(old, value))
        RaiseChanged(name == "SelectedItem" && Implements(typeof(Grid.IHandler)) ? "Selection" : name);

      if ((name == "MinValue" || name == "MaxValue") && IsNumber(type) && m_values.TryGetValue("Value", out var current) && current != null)
      {
        var clamped = ClampToLimits(current, current.GetType());
        if (!Equals(clamped, current))
        {
          m_values["Value"] = clamped;
          RaiseChanged("Value");
        }
      }
    }

    static bool IsNumber(Type t) => t == typeof(double) || t == typeof(int) || t == typeof(float) || t == typeof(decimal) || t == typeof(long);

    object ClampToLimits(object value, Type type)
    {
      if (value == null) return null;
      double v = Convert.ToDouble(value);
      if (m_values.TryGetValue("MinValue", out var min) && min != null && v < Convert.ToDouble(min)) v = Convert.ToDouble(min);
      if (m_values.TryGetValue("MaxValue", out var max) && max != null && v > Convert.ToDouble(max)) v = Convert.ToDouble(max);
      return Convert.ChangeType(v, value.GetType());
    }

    /// <summary>Raises On{Name}Changed on the widget's callback object, as a platform does when a value changes.</summary>
    void RaiseChanged(string propertyName)
    {
      if (m_widget == null) return;
      var callback = ((ICallbackSource)m_widget).Callback;
      if (callback == null) return;
      var m = FindCallbackMethod(callback.GetType(), "On" + propertyName + "Changed");
      if (m == null) return;
      var ps = m.GetParameters();
      object e;
      if (ps[1].ParameterType.IsAssignableFrom(typeof(EventArgs))) e = EventArgs.Empty;
      else if (ps[1].ParameterType.GetConstructor(Type.EmptyTypes) != null) e = Activator.CreateInstance(ps[1].ParameterType);
      else return;
      InvokeCallback(m, callback, m_widget, e);
    }

    static MethodInfo FindCallbackMethod(Type callbackType, string name)
    {
      foreach (var m in callbackType.GetMethods(BindingFlags.Instance | BindingFlags.Public))
      {
        if (m.Name != name) continue;
        var ps = m.GetParameters();
        if (ps.Length == 2 && typeof(EventArgs).IsAssignableFrom(ps[1].ParameterType)) return m;
      }
      return null;
    }

    static void InvokeCallback(MethodInfo m, object target, params object[] args)
    {
      try { m.Invoke(target, args); }
      catch (TargetInvocationException ex) when (ex.InnerException != null)
      {
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
      }
    }

    static readonly Dictionary<Tuple<Type, string>, DefaultValueAttribute> s_defaultValues = new Dictionary<Tuple<Type, string>, DefaultValueAttribute>();

    /// <summary>The [DefaultValue] of the widget's property of that name (cached per widget type).</summary>
    DefaultValueAttribute DefaultValueOfWidgetProperty(string name)
    {
      if (m_widget == null) return null;
      var key = Tuple.Create(m_widget.GetType(), name);
      lock (s_defaultValues)
      {
        if (s_defaultValues.TryGetValue(key, out var cached)) return cached;
        DefaultValueAttribute found = null;
        foreach (var p in m_widget.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
          if (p.Name != name) continue;
          found = p.GetCustomAttribute<DefaultValueAttribute>(true);
          if (found != null) break;
        }
        s_defaultValues[key] = found;
        return found;
      }
    }

    /// <summary>Colours of a light desktop theme, for Eto's SystemColors.</summary>
    static readonly Dictionary<string, Color> s_systemColors = new Dictionary<string, Color>
    {
      ["ControlText"] = Colors.Black,
      ["HighlightText"] = Colors.White,
      ["Control"] = Color.FromArgb(240, 240, 240),
      ["ControlBackground"] = Colors.White,
      ["DisabledText"] = Color.FromArgb(109, 109, 109),
      ["Highlight"] = Color.FromArgb(0, 120, 215),
      ["WindowBackground"] = Colors.White,
      ["SelectionText"] = Colors.White,
      ["Selection"] = Color.FromArgb(0, 120, 215),
      ["LinkText"] = Color.FromArgb(0, 102, 204),
    };

    /// <summary>The value a property has before anything sets it.</summary>
    object DefaultFor(string name, Type type)
    {
      if (DefaultValueOfWidgetProperty(name) is DefaultValueAttribute dv)
      {
        var v = dv.Value;
        if (v == null && !type.IsValueType) return null;
        if (v != null && type.IsInstanceOfType(v)) return v;
        try
        {
          if (v != null && type.IsEnum) return Enum.ToObject(type, v);
          if (v != null && v is IConvertible) return Convert.ChangeType(v, type);
        }
        catch (InvalidCastException) { }
        catch (FormatException) { }
      }
      if (type == typeof(bool) && (name == "Visible" || name == "Enabled" || name == "Closeable" || name == "Resizable" && m_widget is Form
          || name == "Minimizable" || name == "Maximizable" || name == "ShowInTaskbar" || name == "TabStop"))
        return true;
      if (Implements(typeof(Font.IHandler)))
      {
        float size = m_values.TryGetValue("Size", out var s) && s is float f ? f : 9f;
        switch (name)
        {
          case "Size": return size;
          case "LineHeight": return size * 1.2f;
          case "Ascent": case "Baseline": return size * 0.8f;
          case "Descent": return size * 0.2f;
          case "XHeight": return size * 0.5f;
          // Fonts in this stub are Arial at 9 points unless a Create call gave a family or size,
          // with metrics as fixed fractions of the size. Eto platforms take the system's own font
          // and its real metrics.
          case "FamilyName": return "Arial";
          case "Family": return m_values["Family"] = new FontFamily("Arial");
        }
      }
      if (type == typeof(int) && name.StartsWith("Selected", StringComparison.Ordinal)) return -1;
      if (type == typeof(string)) return string.Empty;
      if (type == typeof(Color) && Implements(typeof(SystemColors.IHandler)) && s_systemColors.TryGetValue(name, out var sysColor)) return sysColor;
      if (type == typeof(bool?) && name == "Checked") return false;
      if (type == typeof(DateTime?) && name == "Value") return DateTime.Today;
      if (type == typeof(double) && name == "Opacity") return 1.0;
      if (type == typeof(float) && name == "LogicalPixelSize") return 1f;
      if (type == typeof(Size) && name == "Size" && m_widget is Window) return new Size(800, 600);
      return DefaultOfType(type);
    }

    static object DefaultOfType(Type type)
    {
      if (type == typeof(void)) return null;
      if (type == typeof(string)) return string.Empty;
      if (type == typeof(Task)) return Task.FromResult(0);
      if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
      {
        var arg = type.GetGenericArguments()[0];
        var fromResult = typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(arg);
        return fromResult.Invoke(null, new[] { DefaultOfType(arg) });
      }
      if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
      if (type.IsValueType) return Activator.CreateInstance(type);
      if (type.IsInterface)
      {
        if (type.IsGenericType)
        {
          var args = type.GetGenericArguments();
          if (args.Length == 1)
          {
            var list = typeof(List<>).MakeGenericType(args[0]);
            if (type.IsAssignableFrom(list)) return Activator.CreateInstance(list);
          }
          if (args.Length == 2)
          {
            var dict = typeof(Dictionary<,>).MakeGenericType(args);
            if (type.IsAssignableFrom(dict)) return Activator.CreateInstance(dict);
          }
        }
        if (type == typeof(IEnumerable) || type == typeof(IList) || type == typeof(ICollection)) return new List<object>();
        if (type.Assembly == typeof(Platform).Assembly && !type.ContainsGenericParameters)
          return CreateFor(type);
        return null;
      }
      if (type == typeof(Font)) return new Font(SystemFont.Default);
      return null;
    }

    // ---- selection of grids (rows) ----

    readonly List<int> m_selectedRows = new List<int>();
    List<int> SelectedRows => m_selectedRows;

    /// <summary>The items of a tree grid row by row: each item followed by the items under it when expanded.</summary>
    List<ITreeGridItem> TreeRows()
    {
      var rows = new List<ITreeGridItem>();
      void Add(IDataStore<ITreeGridItem> store)
      {
        for (int i = 0; i < (store?.Count ?? 0); i++)
        {
          rows.Add(store[i]);
          if (store[i].Expanded) Add(store[i] as IDataStore<ITreeGridItem>);
        }
      }
      Add(m_values.TryGetValue("DataStore", out var data) ? data as IDataStore<ITreeGridItem> : null);
      return rows;
    }

    /// <summary>Selects the rows; when that changes the selection, raises its change (and a tree's item change) and gives true.</summary>
    bool SetSelection(IEnumerable<int> rows)
    {
      var next = rows.Distinct().OrderBy(r => r).ToList();
      if (next.SequenceEqual(m_selectedRows)) return false;
      m_selectedRows.Clear();
      m_selectedRows.AddRange(next);
      RaiseChanged("Selection");
      if (Implements(typeof(TreeGridView.IHandler))) RaiseChanged("SelectedItem");
      return true;
    }

    int RowCount => (GetProperty("DataStore", typeof(IEnumerable<object>)) as IEnumerable)?.Cast<object>().Count() ?? 0;

    // ---- the screen ----

    static Screen s_primaryScreen;

    static Screen PrimaryScreen
    {
      get
      {
        if (s_primaryScreen == null)
        {
          var handler = Create<Screen.IHandler>();
          var proxy = (HeadlessEtoHandler)(object)handler;
          // The only screen has fixed bounds of 1920 by 1080, a working area of 1920 by 1040 and a
          // scale of 1 in this stub, whatever displays the machine has. Eto reports the machine's
          // real displays.
          proxy.m_values["Bounds"] = new RectangleF(0, 0, 1920, 1080);
          proxy.m_values["WorkingArea"] = new RectangleF(0, 0, 1920, 1040);
          proxy.m_values["Scale"] = 1f;
          proxy.m_values["RealScale"] = 1f;
          proxy.m_values["BitsPerPixel"] = 32;
          proxy.m_values["IsPrimary"] = true;
          s_primaryScreen = new Screen(handler);
        }
        return s_primaryScreen;
      }
    }

    // ---- timers: a started UITimer fires each time its interval has passed, when the UI loop runs ----

    static readonly Dictionary<HeadlessEtoHandler, DateTime> s_timers = new Dictionary<HeadlessEtoHandler, DateTime>();

    DateTime NextTick => DateTime.UtcNow.AddSeconds((double)GetProperty("Interval", typeof(double)));

    /// <summary>One turn of the UI loop (Application.RunIteration): the timers that are due fire, on the calling thread.</summary>
    static void RunDueTimers()
    {
      List<HeadlessEtoHandler> due;
      lock (s_timers) due = s_timers.Where(t => t.Value <= DateTime.UtcNow).Select(t => t.Key).ToList();
      foreach (var timer in due)
      {
        lock (s_timers)
        {
          if (!s_timers.ContainsKey(timer)) continue;
          s_timers[timer] = timer.NextTick;
        }
        ((UITimer.ICallback)((ICallbackSource)timer.m_widget).Callback).OnElapsed((UITimer)timer.m_widget, EventArgs.Empty);
      }
    }

    // ---- methods ----

    object CallMethod(MethodInfo method, object[] args)
    {
      string name = method.Name;
      var ps = method.GetParameters();
      switch (name)
      {
        case "Initialize":
        // HandleEvent is ignored in this stub, so events that a real Eto platform wires to native
        // input (mouse, keys, focus and the like) never fire. Only what this handler raises itself
        // through the widget's callbacks reaches the widget: change callbacks, shown, paint,
        // closing, closed and timer ticks.
        case "HandleEvent":
        case "UnhandleEvent":
        case "Dispose":
          return null;
        case "Create":
        case "CreateFromImage":
          OnCreate(ps, args);
          return null;
        // Eto's AsyncInvoke only queues the action for the UI thread and returns before it runs.
        // In this stub the action has finished by the time either call returns, so code that
        // follows AsyncInvoke already sees its effects.
        case "Invoke":
        case "AsyncInvoke":
          // No UI loop: the action runs at once on the calling thread.
          if (args.Length == 1 && args[0] is Action action) { action(); return null; }
          break;
        case "Show":
          if (m_widget is Window w && ps.Length == 0)
          {
            m_closed = false;
            HeadlessEto.ShowControl(w);
            return null;
          }
          break;
        case "ShowModal":
          // In Eto, ShowModal blocks until the user or the code closes the dialog. In this stub it
          // returns as soon as the dialog has been shown and, if it was still open, closed.
          if (m_widget is Window dlg)
          {
            ShowModal(dlg);
            return null;
          }
          break;
        // In this stub the task is already complete when returned, because the dialog has already
        // been shown and closed. In Eto the task completes only when the dialog closes.
        case "ShowModalAsync":
          if (m_widget is Window adlg)
          {
            ShowModal(adlg);
            return Task.FromResult(0);
          }
          break;
        case "Close":
          if (m_widget is Window cw && ps.Length == 0)
          {
            CloseWindow(cw);
            return null;
          }
          break;
        case "Start":
          if (m_widget is UITimer)
          {
            lock (s_timers) s_timers[this] = NextTick;
            return null;
          }
          break;
        case "Stop":
          if (m_widget is UITimer)
          {
            lock (s_timers) s_timers.Remove(this);
            return null;
          }
          break;
        case "RunIteration":
          RunDueTimers();
          return null;
        case "ShowDialog":
          return ShowDialog(method.ReturnType);
        case "Clone":
          if (Implements(typeof(Bitmap.IHandler)))
          {
            var rect = args.Length == 1 ? args[0] as Rectangle? : null;
            var r = rect ?? new Rectangle((Size)GetProperty("Size", typeof(Size)));
            return CopyTo(r, r.Width, r.Height);
          }
          break;
        case "Lock":
          if (Implements(typeof(ILockableImage))) return Lock();
          break;
        case "Unlock":
          return null;
        case "GetPixel":
          if (args.Length == 2 && args[0] is int px && args[1] is int py)
            return Color.FromArgb(ReadPixel(px, py));
          break;
        case "Save":
          if (Implements(typeof(Bitmap.IHandler)) && args.Length == 2)
          {
            SaveImage(args[0], (ImageFormat)args[1]);
            return null;
          }
          break;
        case "GetCellAt":
          // No layout: a grid's rows lie one under the other from the top, RowHeight apart (20 when
          // unset), and a point is in the first column.
          if (Implements(typeof(GridView.IHandler)) && args.Length == 1 && args[0] is PointF at)
          {
            int rowHeight = GetProperty("RowHeight", typeof(int)) is int rh && rh > 0 ? rh : 20;
            var items = (GetProperty("DataStore", typeof(IEnumerable<object>)) as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
            int atRow = at.Y < 0 ? -1 : (int)(at.Y / rowHeight);
            var columns = ((GridView)m_widget).Columns;
            if (atRow >= items.Count || columns.Count == 0) atRow = -1;
            return new GridCell(columns.FirstOrDefault(), columns.Count == 0 ? -1 : 0, atRow, atRow < 0 ? GridCellType.None : GridCellType.Data, atRow < 0 ? null : items[atRow]);
          }
          break;
        case "SelectRow":
          if (args.Length == 1 && args[0] is int row)
          {
            bool multi = GetProperty("AllowMultipleSelection", typeof(bool)) is bool b && b;
            SetSelection(multi ? SelectedRows.Concat(new[] { row }) : new[] { row });
            return null;
          }
          break;
        case "UnselectRow":
          if (args.Length == 1 && args[0] is int urow)
          {
            SetSelection(SelectedRows.Where(r => r != urow));
            return null;
          }
          break;
        case "SelectAll":
          if (Implements(typeof(Grid.IHandler)))
          {
            SetSelection(Enumerable.Range(0, RowCount));
            return null;
          }
          break;
        case "UnselectAll":
          if (Implements(typeof(Grid.IHandler)))
          {
            SetSelection(Enumerable.Empty<int>());
            return null;
          }
          break;
        case "InsertTab":
          // A tab control shows its first page once it has one.
          if ((int)GetProperty("SelectedIndex", typeof(int)) < 0)
            SetProperty("SelectedIndex", 0, typeof(int));
          return null;
        case "ClearTabs":
          SetProperty("SelectedIndex", -1, typeof(int));
          return null;
        case "RemoveTab":
          if (m_widget is TabControl tabs && args.Length == 2 && args[0] is int removed)
          {
            int sel = (int)GetProperty("SelectedIndex", typeof(int));
            int remaining = tabs.Pages.Count; // the page is already gone from Pages
            if (sel >= remaining || sel > removed) SetProperty("SelectedIndex", Math.Min(remaining - 1, sel > removed ? sel - 1 : sel), typeof(int));
          }
          return null;
        case "MeasureString":
          return MeasureString(args);
        case "Default":
        case "Bold":
        case "Label":
        case "TitleBar":
        case "ToolTip":
        case "StatusBar":
        case "MenuBar":
        case "Menu":
        case "Message":
        case "Palette":
        case "User":
        case "Cached":
          if (method.ReturnType == typeof(Font) && Enum.TryParse(name, out SystemFont systemFont))
          {
            float? size = args.OfType<float?>().FirstOrDefault() ?? args.OfType<float>().Cast<float?>().FirstOrDefault();
            return new Font(systemFont, size);
          }
          break;
        // In this stub the point comes back unchanged. Eto converts it between the control's
        // coordinates and screen coordinates, so results differ whenever the control is not at the
        // screen's origin.
        case "PointToScreen":
        case "PointFromScreen":
          if (args.Length == 1 && method.ReturnType.IsInstanceOfType(args[0])) return args[0];
          break;
        // This stub gives the control's current size, 0 by 0 when nothing set one. It is not a
        // size measured from the control's content, as Eto platforms give.
        case "GetPreferredSize":
          { var ps2 = (Size)GetProperty("Size", typeof(Size)); return new SizeF(ps2.Width, ps2.Height); }
      }
      return DefaultOfType(method.ReturnType);
    }

    /// <summary>Keeps what a Create call says about the object (its size, font size, image data).</summary>
    void OnCreate(ParameterInfo[] ps, object[] args)
    {
      int? width = null, height = null;
      for (int i = 0; i < ps.Length; i++)
      {
        var pname = ps[i].Name;
        var arg = args[i];
        if (pname == "width" && arg is int wi) width = wi;
        else if (pname == "height" && arg is int hi) height = hi;
        else if (arg is Stream stream) ReadImage(stream);
        else if (pname == "fileName" && arg is string file && File.Exists(file))
          using (var fs = File.OpenRead(file)) ReadImage(fs);
        else if (arg is Image image && Implements(typeof(Graphics.IHandler)))
          m_values["Image"] = image;
        else if (pname == "size" && arg is float fs2) m_values["Size"] = fs2;
        else if (pname == "family" && arg is FontFamily family) { m_values["Family"] = family; m_values["FamilyName"] = family.Name; }
        else if (pname == "style" && arg is FontStyle style) m_values["FontStyle"] = style;
        else if (arg is SystemFont systemFont && systemFont == SystemFont.Bold) m_values["FontStyle"] = FontStyle.Bold;
        else if (pname == "decoration" && arg is FontDecoration deco) m_values["FontDecoration"] = deco;
        else if (pname == "image" && arg is Image src0 && !width.HasValue) m_values["Size"] = src0.Size;
        else if (arg is IEnumerable<IconFrame> frames && frames.FirstOrDefault() is IconFrame frame) m_values["Size"] = frame.Size;
        else if (arg != null)
        {
          // A parameter named as a property of the handler (familyName -> Name) gives that property.
          var prop = AllProperties().FirstOrDefault(p => pname.EndsWith(p.Name, StringComparison.OrdinalIgnoreCase) && p.PropertyType.IsInstanceOfType(arg));
          if (prop != null) m_values[prop.Name] = arg;
        }
      }
      if (width.HasValue && height.HasValue)
      {
        var format = args.OfType<PixelFormat>().Cast<PixelFormat?>().FirstOrDefault() ?? PixelFormat.Format32bppRgba;
        var sourceImage = args.OfType<Image>().FirstOrDefault();
        if (Implements(typeof(Bitmap.IHandler)))
        {
          Allocate(width.Value, height.Value, format);
          var src = (sourceImage as IHandlerSource)?.Handler as HeadlessEtoHandler;
          if (src != null) FillFrom(src, new Rectangle((Size)src.GetProperty("Size", typeof(Size))));
        }
        else
          m_values["Size"] = new Size(width.Value, height.Value);
      }
    }

    // ---- pixels of bitmaps: BGRA (or BGR for 24 bpp) rows, as GDI keeps them ----

    byte[] m_pixels;
    int m_stride, m_bitsPerPixel = 32;
    bool m_hasAlpha = true;

    void Allocate(int width, int height, PixelFormat format)
    {
      width = Math.Max(0, width);
      height = Math.Max(0, height);
      m_bitsPerPixel = format == PixelFormat.Format24bppRgb ? 24 : 32;
      m_hasAlpha = format == PixelFormat.Format32bppRgba;
      m_stride = ((width * m_bitsPerPixel / 8) + 3) / 4 * 4;
      m_pixels = new byte[m_stride * height];
      m_values["Size"] = new Size(width, height);
    }

    /// <summary>Decodes an encoded image (PNG, BMP, JPEG, ICO...) into the pixel store.</summary>
    void ReadImage(Stream stream)
    {
      var ms = new MemoryStream();
      stream.CopyTo(ms);
      ms.Position = 0;
      try
      {
        System.Drawing.Bitmap bmp;
        if (Implements(typeof(Icon.IHandler)))
          using (var icon = new System.Drawing.Icon(ms)) bmp = icon.ToBitmap();
        else
          bmp = new System.Drawing.Bitmap(ms);
        using (bmp) FromSystemDrawing(bmp);
      }
      catch (ArgumentException) { }
      catch (ExternalException) { }
      catch (DllNotFoundException) { }
      catch (TypeInitializationException) { }
    }

    void FromSystemDrawing(System.Drawing.Bitmap bmp)
    {
      Allocate(bmp.Width, bmp.Height, PixelFormat.Format32bppRgba);
      var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
        System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      try
      {
        for (int y = 0; y < bmp.Height; y++)
          Marshal.Copy(data.Scan0 + y * data.Stride, m_pixels, y * m_stride, Math.Min(m_stride, Math.Abs(data.Stride)));
      }
      finally { bmp.UnlockBits(data); }
    }

    System.Drawing.Bitmap ToSystemDrawingBitmap()
    {
      var size = (Size)GetProperty("Size", typeof(Size));
      int w = Math.Max(1, size.Width), h = Math.Max(1, size.Height);
      var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      if (m_pixels == null) return bmp;
      var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
        System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      try
      {
        var row = new byte[w * 4];
        for (int y = 0; y < Math.Min(h, size.Height); y++)
        {
          for (int x = 0; x < Math.Min(w, size.Width); x++)
          {
            int argb = ReadPixel(x, y);
            row[x * 4] = (byte)argb; row[x * 4 + 1] = (byte)(argb >> 8); row[x * 4 + 2] = (byte)(argb >> 16); row[x * 4 + 3] = (byte)(argb >> 24);
          }
          Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
        }
      }
      finally { bmp.UnlockBits(data); }
      return bmp;
    }

    /// <summary>The image encoded as PNG (null when the handler is no image).</summary>
    internal byte[] ImageData
    {
      get
      {
        if (m_pixels == null) return null;
        using (var bmp = ToSystemDrawingBitmap())
        using (var ms = new MemoryStream())
        {
          bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
          return ms.ToArray();
        }
      }
    }

    int ReadPixel(int x, int y)
    {
      var size = (Size)GetProperty("Size", typeof(Size));
      if (m_pixels == null || x < 0 || y < 0 || x >= size.Width || y >= size.Height) return 0;
      int i = y * m_stride + x * (m_bitsPerPixel / 8);
      int argb = m_pixels[i] | m_pixels[i + 1] << 8 | m_pixels[i + 2] << 16;
      argb |= m_bitsPerPixel == 32 && m_hasAlpha ? m_pixels[i + 3] << 24 : unchecked((int)0xFF000000);
      return argb;
    }

    void SaveImage(object target, ImageFormat format)
    {
      byte[] data;
      using (var bmp = ToSystemDrawingBitmap())
      using (var ms = new MemoryStream())
      {
        bmp.Save(ms, ToSystemDrawingFormat(format));
        data = ms.ToArray();
      }
      if (target is Stream stream) stream.Write(data, 0, data.Length);
      else if (target is string file) File.WriteAllBytes(file, data);
    }

    /// <summary>Pixels of a locked bitmap, in unmanaged memory while locked; written back when disposed.</summary>
    sealed class HeadlessBitmapData : BitmapData
    {
      readonly HeadlessEtoHandler m_owner;
      IntPtr m_memory;

      public HeadlessBitmapData(Image image, HeadlessEtoHandler owner, IntPtr memory)
        : base(image, memory, owner.m_stride, owner.m_bitsPerPixel, null, false)
      {
        m_owner = owner;
        m_memory = memory;
      }

      public override int TranslateArgbToData(int argb) => argb;

      public override int TranslateDataToArgb(int bitmapData)
        => BitsPerPixel == 32 && m_owner.m_hasAlpha ? bitmapData : bitmapData | unchecked((int)0xFF000000);

      public override Color GetPixel(int x, int y)
      {
        int i = y * ScanWidth + x * BytesPerPixel;
        int v = BitsPerPixel == 32 ? Marshal.ReadInt32(Data, i)
          : Marshal.ReadByte(Data, i) | Marshal.ReadByte(Data, i + 1) << 8 | Marshal.ReadByte(Data, i + 2) << 16;
        return Color.FromArgb(TranslateDataToArgb(v));
      }

      public override void SetPixel(int x, int y, Color color)
      {
        int i = y * ScanWidth + x * BytesPerPixel;
        int v = TranslateArgbToData(color.ToArgb());
        if (BitsPerPixel == 32) Marshal.WriteInt32(Data, i, v);
        else
        {
          Marshal.WriteByte(Data, i, (byte)v);
          Marshal.WriteByte(Data, i + 1, (byte)(v >> 8));
          Marshal.WriteByte(Data, i + 2, (byte)(v >> 16));
        }
      }

      protected override void Dispose(bool disposing)
      {
        if (m_memory != IntPtr.Zero)
        {
          Marshal.Copy(m_memory, m_owner.m_pixels, 0, m_owner.m_pixels.Length);
          Marshal.FreeHGlobal(m_memory);
          m_memory = IntPtr.Zero;
        }
        base.Dispose(disposing);
      }
    }

    BitmapData Lock()
    {
      if (m_pixels == null)
      {
        var size = (Size)GetProperty("Size", typeof(Size));
        Allocate(size.Width, size.Height, PixelFormat.Format32bppRgba);
      }
      var memory = Marshal.AllocHGlobal(Math.Max(1, m_pixels.Length));
      Marshal.Copy(m_pixels, 0, memory, m_pixels.Length);
      return new HeadlessBitmapData(m_widget as Image, this, memory);
    }

    /// <summary>A new bitmap with a part of this one (nearest pixel when scaled).</summary>
    Bitmap CopyTo(Rectangle source, int width, int height)
    {
      var copy = new Bitmap(Math.Max(1, width), Math.Max(1, height), PixelFormat.Format32bppRgba);
      var target = (HeadlessEtoHandler)((IHandlerSource)copy).Handler;
      target.FillFrom(this, source);
      return copy;
    }

    void FillFrom(HeadlessEtoHandler source, Rectangle rect)
    {
      var size = (Size)GetProperty("Size", typeof(Size));
      if (m_pixels == null) Allocate(size.Width, size.Height, PixelFormat.Format32bppRgba);
      if (source.m_pixels == null || rect.Width <= 0 || rect.Height <= 0) return;
      for (int y = 0; y < size.Height; y++)
        for (int x = 0; x < size.Width; x++)
        {
          int sx = rect.X + x * rect.Width / Math.Max(1, size.Width);
          int sy = rect.Y + y * rect.Height / Math.Max(1, size.Height);
          int argb = source.ReadPixel(sx, sy);
          int i = y * m_stride + x * 4;
          m_pixels[i] = (byte)argb; m_pixels[i + 1] = (byte)(argb >> 8); m_pixels[i + 2] = (byte)(argb >> 16); m_pixels[i + 3] = (byte)(argb >> 24);
        }
    }

    static System.Drawing.Imaging.ImageFormat ToSystemDrawingFormat(ImageFormat format)
    {
      switch (format)
      {
        case ImageFormat.Jpeg: return System.Drawing.Imaging.ImageFormat.Jpeg;
        case ImageFormat.Bitmap: return System.Drawing.Imaging.ImageFormat.Bmp;
        case ImageFormat.Gif: return System.Drawing.Imaging.ImageFormat.Gif;
        case ImageFormat.Tiff: return System.Drawing.Imaging.ImageFormat.Tiff;
        default: return System.Drawing.Imaging.ImageFormat.Png;
      }
    }

    /// <summary>Size of a text in a font: about 0.6 of the font size per character, 1.2 per line.</summary>
    object MeasureString(object[] args)
    {
      Font font = null;
      string text = null;
      foreach (var a in args)
      {
        if (a is Font f) font = f;
        else if (a is string s) text = s;
      }
      float size = font != null ? font.Size : (m_values.TryGetValue("Size", out var sz) && sz is float fz ? fz : 9f);
      if (string.IsNullOrEmpty(text)) return new SizeF(0, size * 1.2f);
      var lines = text.Replace("\r\n", "\n").Split('\n');
      return new SizeF(lines.Max(l => l.Length) * size * 0.6f, lines.Length * size * 1.2f);
    }

    /// <summary>
    /// A file dialog takes the user's next answer on the typed line (the file; an open dialog only a file that exists,
    /// else it is cancelled), other common dialogs are answered
    /// Cancel; a message box is written to the console and answered with the button the next answer names, else its first.
    /// </summary>
    object ShowDialog(Type returnType)
    {
      if (Implements(typeof(MessageBox.IHandler)))
      {
        var caption = GetProperty("Caption", typeof(string)) as string;
        var text = GetProperty("Text", typeof(string)) as string;
        Console.WriteLine("[" + (string.IsNullOrEmpty(caption) ? "Message" : caption) + "] " + text);
        var buttons = (MessageBoxButtons)GetProperty("Buttons", typeof(MessageBoxButtons));
        if (Rhino.UI.Dialogs.TakeButton(buttons.ToString(), out string button)) return Enum.Parse(typeof(DialogResult), button, true);
        switch (buttons)
        {
          case MessageBoxButtons.YesNo:
          case MessageBoxButtons.YesNoCancel: return DialogResult.Yes;
          default: return DialogResult.Ok;
        }
      }
      if (Implements(typeof(FileDialog.IHandler)) && Rhino.Commands.ScriptRunner.NextToken(out string path) && path.Length > 0 && (!Implements(typeof(OpenFileDialog.IHandler)) || File.Exists(path)))
      {
        m_values["FileName"] = path;
        m_values["Filenames"] = new[] { path };
        return DialogResult.Ok;
      }
      if (returnType == typeof(DialogResult)) return DialogResult.Cancel;
      return DefaultOfType(returnType);
    }

    bool m_closed, m_closing;

    /// <summary>
    /// A modal dialog with no user: it is shown (load, shown, paint) and, unless the code closed
    /// it meanwhile, closed at once as by its close box, so ShowModal returns its default result.
    /// </summary>
    void ShowModal(Window dialog)
    {
      m_closed = false;
      m_values["Visible"] = true;
      HeadlessEto.ShowControl(dialog);
      if (!m_closed)
        CloseWindow(dialog);
    }

    /// <summary>Closes a window: Closing (which may cancel), Closed, then the window is unloaded.</summary>
    void CloseWindow(Window window)
    {
      // Closing handlers may call Close again: that call is part of this closing.
      if (m_closing || m_closed) return;
      var cb = ((ICallbackSource)window).Callback as Window.ICallback;
      var closing = new CancelEventArgs();
      m_closing = true;
      try { cb?.OnClosing(window, closing); }
      finally { m_closing = false; }
      if (closing.Cancel) return;
      m_closed = true;
      m_values["Visible"] = false;
      cb?.OnClosed(window, EventArgs.Empty);
      HeadlessEto.UnloadControl(window);
    }
  }
}
