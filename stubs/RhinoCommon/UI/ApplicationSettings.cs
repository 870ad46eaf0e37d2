// Stand-in of the CAD host's library (RhinoCommon): Rhino.ApplicationSettings (the host's settings, kept in memory).
using System;
using System.Drawing;

namespace Rhino.ApplicationSettings
{
  [Flags]
  public enum OsnapModes
  {
    None = 0,
    Near = 2,
    Focus = 8,
    Center = 0x20,
    Vertex = 0x40,
    Knot = 0x80,
    Quadrant = 0x200,
    Midpoint = 0x400,
    Intersection = 0x800,
    End = 0x20000,
    Perpendicular = 0x40000,
    Tangent = 0x80000,
    Point = 0x8000000,
  }

  /// <summary>Appearance settings of the host, with the host's defaults (English, US: 1033).</summary>
  public static class AppearanceSettings
  {
    public static int LanguageIdentifier { get; set; } = 1033;
    public static string DefaultFontFaceName { get; set; } = "Arial";
    public static Color ViewportBackgroundColor { get; set; } = Color.FromArgb(190, 190, 190);
    public static Color GridXAxisLineColor { get; set; } = Color.FromArgb(150, 75, 75);
    public static Color GridYAxisLineColor { get; set; } = Color.FromArgb(75, 150, 75);
    public static Color GridZAxisLineColor { get; set; } = Color.FromArgb(0, 0, 150);
    public static Color SelectedObjectColor { get; set; } = Color.FromArgb(255, 255, 0);
    public static Color LockedObjectColor { get; set; } = Color.FromArgb(100, 100, 100);
    public static Color DefaultLayerColor { get; set; } = Color.Black;
  }

  /// <summary>Modelling aids of the host: object snap on/off and the active snap modes.</summary>
  public static class ModelAidSettings
  {
    public static bool Osnap { get; set; } = true;
    public static OsnapModes OsnapModes { get; set; } = OsnapModes.End | OsnapModes.Near | OsnapModes.Point | OsnapModes.Midpoint | OsnapModes.Center | OsnapModes.Intersection;
    public static bool Ortho { get; set; }
    public static bool GridSnap { get; set; }
    public static bool Planar { get; set; }
  }
}
