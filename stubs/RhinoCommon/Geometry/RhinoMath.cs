// Stand-in of the CAD host's library (RhinoCommon): RhinoMath and IndexPair.
using System;

namespace Rhino
{
  /// <summary>Numeric helpers of the host.</summary>
  public static class RhinoMath
  {
    public const double UnsetValue = -1.23432101234321e+308;
    public const float UnsetSingle = -1.234321e+38f;
    public const double ZeroTolerance = 2.3283064365386963e-10;
    public const double SqrtEpsilon = 1.490116119385e-8;
    public const double DefaultAngleTolerance = Math.PI / 180.0;

    public static double ToRadians(double degrees) => degrees * (Math.PI / 180.0);
    public static double ToDegrees(double radians) => radians * (180.0 / Math.PI);

    public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsInfinity(x) && !double.IsNaN(x);

    public static bool EpsilonEquals(double x, double y, double epsilon)
    {
      if (double.IsNaN(x) || double.IsNaN(y)) return false;
      if (double.IsPositiveInfinity(x)) return double.IsPositiveInfinity(y);
      if (double.IsNegativeInfinity(x)) return double.IsNegativeInfinity(y);
      if (Math.Abs(x) < epsilon && Math.Abs(y) < epsilon) return Math.Abs(x - y) < epsilon;
      if (x >= y - epsilon && x <= y + epsilon) return true;
      return false;
    }

    public static bool EpsilonEquals(float x, float y, float epsilon) => EpsilonEquals((double)x, (double)y, (double)epsilon);

    public static int Clamp(int value, int bound1, int bound2)
    {
      int min = Math.Min(bound1, bound2), max = Math.Max(bound1, bound2);
      return value < min ? min : (value > max ? max : value);
    }

    public static double Clamp(double value, double bound1, double bound2)
    {
      double min = Math.Min(bound1, bound2), max = Math.Max(bound1, bound2);
      return value < min ? min : (value > max ? max : value);
    }

    /// <summary>Scale factor from one unit system to another (a length in 'from' times this is the length in 'to').</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to)
    {
      // Any unit not named in this switch, such as Nanometers or NauticalMiles, counts as one
      // meter in this stub, unlike RhinoCommon, which scales such units by their real length.
      double a = MetersPerUnit(from), b = MetersPerUnit(to);
      if (a <= 0 || b <= 0) return 1.0;
      return a / b;
    }

    internal static double MetersPerUnit(UnitSystem u)
    {
      switch (u.ToString())
      {
        case "Microns": return 1e-6;
        case "Millimeters": return 1e-3;
        case "Centimeters": return 1e-2;
        case "Decimeters": return 1e-1;
        case "Meters": return 1.0;
        case "Kilometers": return 1e3;
        case "Inches": return 0.0254;
        case "Feet": return 0.3048;
        case "Yards": return 0.9144;
        case "Miles": return 1609.344;
        case "Mils": return 0.0000254;
        case "Microinches": return 0.0000000254;
        case "Points": return 0.0254 / 72.0;
        case "Picas": return 0.0254 / 6.0;
        default: return 1.0;
      }
    }
  }

  /// <summary>A pair of indices.</summary>
  public struct IndexPair : IEquatable<IndexPair>
  {
    public IndexPair(int i, int j) { I = i; J = j; }
    public int I { get; set; }
    public int J { get; set; }
    public int this[int index]
    {
      get { return index == 0 ? I : J; }
      set { if (index == 0) I = value; else J = value; }
    }
    public bool Equals(IndexPair other) => I == other.I && J == other.J;
    public override bool Equals(object obj) => obj is IndexPair p && Equals(p);
    public override int GetHashCode() => I.GetHashCode() ^ (J.GetHashCode() * 397);
    public override string ToString() => I + "," + J;
  }
}
