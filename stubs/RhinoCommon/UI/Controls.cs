// Stand-in of the CAD host's library (RhinoCommon UI part): Rhino.UI.Controls, the host's own Eto controls.
using System;
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI.Controls
{
  /// <summary>A horizontal separator line, with an optional caption, drawn on a Drawable.</summary>
  public class Divider : Drawable
  {
    public Divider()
    {
      Height = 8;
      Color = SystemColors.ControlText;
    }

    public string Text { get; set; } = string.Empty;
    public Color Color { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      float y = Height / 2f;
      e.Graphics.DrawLine(Color, 0, y, Width, y);
      if (!string.IsNullOrEmpty(Text))
        e.Graphics.DrawText(SystemFonts.Default(), Color, 0, 0, Text);
    }
  }

  /// <summary>A flat button showing an image.</summary>
  public class ImageButton : Button
  {
    public ImageButton() { }
  }

  /// <summary>A numeric stepper whose text may carry a unit suffix (" px", " %"...).</summary>
  public class NumericUpDownWithUnitParsing : NumericStepper
  {
    public NumericUpDownWithUnitParsing() : this(false) { }

    public NumericUpDownWithUnitParsing(bool allowUnits)
    {
      AllowUnits = allowUnits;
    }

    public bool AllowUnits { get; }

    public string Suffix { get; set; } = string.Empty;

    /// <summary>Value and suffix as the control shows them.</summary>
    public string ValueText => Value.ToString("F" + Math.Max(0, DecimalPlaces), CultureInfo.CurrentCulture) + (Suffix ?? string.Empty);

    /// <summary>Parses a typed text (with or without the suffix) and sets Value; false when it is not a number.</summary>
    public bool ParseText(string text)
    {
      if (text == null) return false;
      string s = text.Trim();
      if (!string.IsNullOrEmpty(Suffix) && s.EndsWith(Suffix.Trim(), StringComparison.OrdinalIgnoreCase))
        s = s.Substring(0, s.Length - Suffix.Trim().Length).Trim();
      if (!double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out double v) &&
          !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
        return false;
      Value = Math.Max(MinValue, Math.Min(MaxValue, v));
      return true;
    }
  }

  /// <summary>The host's slider: one to three values between a minimum and a maximum.</summary>
  public class Slider : Drawable
  {
    double m_min = 0, m_max = 100;
    double m_value1, m_value2, m_value3;

    public Slider() : this(null, false) { }

    public Slider(Control parent, bool multipleValues)
    {
      ParentControl = parent;
      MultipleValues = multipleValues;
      MarkerPointColor1 = SystemColors.Highlight;
      MarkerPointColor2 = SystemColors.Highlight;
      MarkerPointColor3 = SystemColors.Highlight;
    }

    public Control ParentControl { get; }
    public bool MultipleValues { get; set; }
    public bool DrawTextOnTop { get; set; }
    public int Decimals { get; set; }
    public Color MarkerPointColor1 { get; set; }
    public Color MarkerPointColor2 { get; set; }
    public Color MarkerPointColor3 { get; set; }
    public double Minimum => m_min;
    public double Maximum => m_max;

    public event EventHandler ValueChanged;

    public void SetMinMax(double min, double max)
    {
      m_min = Math.Min(min, max);
      m_max = Math.Max(min, max);
      Value1 = m_value1;
      Value2 = m_value2;
      Value3 = m_value3;
    }

    double Clamp(double v) => Math.Round(Math.Max(m_min, Math.Min(m_max, v)), Math.Max(0, Math.Min(15, Decimals)));

    void Set(ref double field, double value)
    {
      double v = Clamp(value);
      if (v == field) return;
      field = v;
      ValueChanged?.Invoke(this, EventArgs.Empty);
      Invalidate();
    }

    public double Value1 { get { return m_value1; } set { Set(ref m_value1, value); } }
    public double Value2 { get { return m_value2; } set { Set(ref m_value2, value); } }
    public double Value3 { get { return m_value3; } set { Set(ref m_value3, value); } }
  }
}

namespace Rhino.UI.Gumball
{
  /// <summary>Gumball display mode: the project only names the namespace.</summary>
  public enum GumballMode
  {
    None = 0,
    Menu = 1,
    TranslateFree = 2,
  }
}

namespace Rhino.UI.StandardCommandControls
{
  /// <summary>Standard command controls of the host: the project only names the namespace.</summary>
  public static class CommandControlNames { }
}
