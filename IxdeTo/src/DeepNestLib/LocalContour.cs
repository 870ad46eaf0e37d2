/*
 * Treats a point list as a closed contour, measuring its perimeter and testing whether its ends
 * are near enough to join.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace DeepNestLib
{
    public class LocalContour
    {
        public List<PointF> Points = new List<PointF>();
        public bool Enable = true;

        /// <summary>
        /// Gets the length of the closed contour.
        /// </summary>
        public float Len
        {
            get
            {
                float length = 0f;
                int count = Points.Count;
                for (int i = 0; i < count; i++)
                {
                    PointF start = Points[i];
                    // The modulo wraps the last point back to the first, so the closing edge is
                    // counted.
                    PointF end = Points[(i + 1) % count];
                    length += (float)Math.Sqrt(Math.Pow(start.X - end.X, 2) + Math.Pow(start.Y - end.Y, 2));
                }
                return length;
            }
        }

        public bool IsClosable()
        {
            // True when the end gap is below the average edge length, which is the perimeter
            // divided by the point count.
            return GeometryUtil.Distance(Points[0], Points[Points.Count - 1]) < Len / Points.Count;
        }
    }
}
