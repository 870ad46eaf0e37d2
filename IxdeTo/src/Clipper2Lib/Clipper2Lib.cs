using System;
using System.Linq.Expressions;

using System.Runtime.CompilerServices;

namespace Clipper2Lib
{
  /// <summary>
  /// Marked Flags, but IsOn is zero, so it cannot be tested with HasFlag.
  /// </summary>
  [System.Flags]
  public enum PointInPolygonResult
  {
    IsOn = 0,
    IsInside = 1,
    IsOutside = 2
  };

  public enum ClipType
  {
    None,
    Intersection,
    Union,
    Difference,
    Xor
  };

  public enum PathType
  {
    Subject,
    Clip
  };

  public enum JoinType
  {
    Miter,
    Square,
    Bevel,
    Round
  };

  public enum EndType
  {
    /// <summary>
    /// Polygon and Joined are closed-path offsets; the other three apply to open paths.
    /// </summary>
    Polygon,
    Joined,
    Butt,     // offsets open path with no end adjustment
    Square,   // offsets open path with a fixed length square extension
    Round     // offsets open path with a fixed length round extension
  };

  public enum FillRule
  {
    // By far the most widely used winding rules for polygon filling are
    // EvenOdd & NonZero (GDI, GDI+, XLib, OpenGL, Cairo, AGG, Quartz, SVG, Gr32)
    // Others rules include Positive, Negative and ABS_GTR_EQ_TWO (only in OpenGL)
    // see http://glprogramming.com/red/chapter11.html
    EvenOdd,
    NonZero,
    Positive,
    Negative
  };

  /// <summary>
  /// These values are powers of two, so a vertex can be both local min and open start.
  /// </summary>
  [System.Flags]
  enum VertexFlags
  {
    None = 0,
    OpenStart = 1,
    OpenEnd = 2,
    LocalMax = 4,
    LocalMin = 8,
  };

  enum PipResult { Inside, Outside, OnEdge };

  enum HorzPosition { Bottom, Middle, Top };

  enum JoinWith { None, Left, Right };
}
