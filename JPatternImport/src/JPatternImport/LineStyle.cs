namespace JPatternImport
{
  /// <summary>
  /// Utility class for PLF Importer
  /// </summary>
  public class LineStyle
  {
    /// <summary>
    /// Color and mark spacing start at zero until a PLF import sets them.
    /// </summary>
    public int ColorRef;
    public double MarkSpace;
    /// <summary>
    /// Simple ctor, set default value
    /// </summary>
    public LineStyle()
    {
      ColorRef = 0;
      MarkSpace = 0;
    }
  }
}
