/*
 * A 2D point that doubles as a vector, with arithmetic, length, angle and distance helpers, plus
 * PointF and JSON conversion.
 */
using System;
using System.Drawing;
using SimpleJSON;

namespace DeepNestLib
{
    public class SvgPoint
    {
        public bool Marked;
        public double X;
        public double Y;
        internal bool Exact = true;

        public SvgPoint(double _x, double _y)
        {
            X = _x;
            Y = _y;
        }

        public SvgPoint(PointF p)
        {
            X = p.X;
            Y = p.Y;
        }

        public override string ToString()
        {
            return "x: " + X.ToString() + "; y: " + Y.ToString();
        }

        public PointF ToPointF()
        {
            // Casting to float loses precision beyond about seven significant digits.
            return new PointF((float)X, (float)Y);
        }

        public double Length
        {
            get { return Math.Sqrt(X * X + Y * Y); }
        }

        public JSONNode ToJSON()
        {
            // Writes X and Y under the keys that FromJSON reads back; Marked and Exact are not
            // stored.
            return new JSONObject
            {
                ["svgPointX"] = X,
                ["svgPointY"] = Y
            };
        }

        public static SvgPoint FromJSON(JSONNode node)
        {
            double x = node["svgPointX"];
            double y = node["svgPointY"];
            return new SvgPoint(x, y);
        }

        public static double CosAngleBetween(SvgPoint fst, SvgPoint snd)
        {
            // Divides by both lengths, so a zero-length vector gives NaN rather than an error; for
            // example, (1,0) and (0,2) give 0.
            return DotProduct(fst, snd) / (fst.Length * snd.Length);
        }

        public static double DotProduct(SvgPoint fst, SvgPoint snd)
        {
            return fst.X * snd.X + fst.Y * snd.Y;
        }

        public static SvgPoint operator +(SvgPoint fst, SvgPoint snd)
        {
            return new SvgPoint(fst.X + snd.X, fst.Y + snd.Y);
        }

        public static SvgPoint operator -(SvgPoint fst, SvgPoint snd)
        {
            // Gives the vector from snd to fst, so (3,4) minus (1,1) is (2,3).
            return new SvgPoint(fst.X - snd.X, fst.Y - snd.Y);
        }

        public static double Distance(SvgPoint fst, SvgPoint snd)
        {
            return Math.Sqrt(SquaredDist(fst, snd));
        }

        /// <summary>
        /// Skips the square root; comparing against a squared threshold gives the same result as
        /// comparing distances.
        /// </summary>
        public static double SquaredDist(SvgPoint fst, SvgPoint snd)
        {
            double dx = fst.X - snd.X;
            double dy = fst.Y - snd.Y;
            return dx * dx + dy * dy;
        }
    }
}
