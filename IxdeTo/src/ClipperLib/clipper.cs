namespace ClipperLib
{
  /// <summary>
  /// These enums belong to the older Clipper API; Clipper2Lib declares its own versions of the same
  /// names.
  /// </summary>
  public enum ClipType { ctIntersection, ctUnion, ctDifference, ctXor };
  public enum PolyType { ptSubject, ptClip };
  //By far the most widely used winding rules for polygon filling are EvenOdd
  //and NonZero (GDI, GDI+, XLib, OpenGL, Cairo, AGG, Quartz, SVG, Gr32)
  //Others rules include Positive, Negative and ABS_GTR_EQ_TWO (only in OpenGL)
  //see http://glprogramming.com/red/chapter11.html
  public enum PolyFillType { pftEvenOdd, pftNonZero, pftPositive, pftNegative };

  public enum JoinType { jtSquare, jtRound, jtMiter };

  public enum EndType { etClosedPolygon, etClosedLine, etOpenButt, etOpenSquare, etOpenRound};

  internal enum EdgeSide { esLeft, esRight };

  internal enum Direction { dRightToLeft, dLeftToRight };

} //end ClipperLib namespace
