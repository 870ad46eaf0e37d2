/*
 * A grid row extending SizeGridItem with four increment values, copied from UpperIncrement and
 * SoleIncrement, with X as length and Y as width.
 */
using IxdeTo;
using IxdeTo.Grade;

namespace FenreRio.UX
{
  internal class IncrementsGridItem : IxdeTo.SizeGridItem
  {
    public double UpperLength { get; set; }
    public double UpperWidth { get; set; }
    public double SoleLength { get; set; }
    public double SoleWidth { get; set; }

    public IncrementsGridItem(SizeItem size, bool isSampleSize, int index) : base(size, isSampleSize, index)
    {
      UpperLength = size.UpperIncrement.X;
      UpperWidth = size.UpperIncrement.Y;
      SoleLength = size.SoleIncrement.X;
      SoleWidth = size.SoleIncrement.Y;
    }
  }
}
