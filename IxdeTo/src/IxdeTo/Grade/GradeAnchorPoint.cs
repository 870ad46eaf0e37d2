/*
 * One anchor: a parameter that orders anchors through CompareTo, a scale amount defaulting to 1,
 * and a mode defaulting to AnchorXY.
 */
using System;

namespace IxdeTo.Grade
{
    public class GradeAnchorPoint : IComparable<GradeAnchorPoint>
    {
        public double NormalParam { get; set; }
        public double ScaleAmount { get; set; } = 1.0;
        public AnchorMode Mode { get; set; } = AnchorMode.AnchorXY;

        public int CompareTo(GradeAnchorPoint other)
        {
            return NormalParam.CompareTo(other.NormalParam);
        }
    }
}
