/*
 * Simplifies a polygon in two passes: it first drops vertices within one unit of the previous one,
 * then keeps interior vertices only at sharp turns or beyond a distance tolerance.
 */
using System;

namespace DeepNestLib
{
	public class Simplify
    {
        private const double CosAngleThreshold = 0.9;

        public static NFP SimplifyPolygon(NFP input, double lengthTolerance)
        {
            // STEP 1 remove points at the same place

            int index = 0;
            while (index < input.Length - 1)
            {
                // The input is changed in place, and the index stays put after a removal, so runs
                // of near-duplicate points collapse.
                if ((input[index + 1] - input[index]).Length < 1.0)
                {
                    input.RemovePointAt(index+1);
                }
                else
                {
                    index++;
                }
            }


            // STEP 2
            var output = new NFP();
            output.Id = input.Id;
            output.Source = input.Source;
            output.Children = input.Children;

            output.AddPoint(input[0]);
            var prevSlope = input[1] - input[0];
            var squareLength = lengthTolerance * lengthTolerance;
            for (int i = 1; i < input.Length - 1; i++)
            {
                var newSlope = input[i + 1] - input[i];

                // An absolute cosine below 0.9 means a turn of roughly 26 to 154 degrees, and that
                // vertex is kept.
                if (Math.Abs(SvgPoint.CosAngleBetween(prevSlope, newSlope)) < CosAngleThreshold)
                {
                    output.AddPoint(input[i]);
                    prevSlope = newSlope;
                    continue;
                }

                var outPutLast = output[output.Length - 1];
                // On near-straight runs a vertex is still kept once it or its successor lies
                // beyond lengthTolerance from the last kept point.
                if (SvgPoint.SquaredDist(input[i], outPutLast) > squareLength || SvgPoint.SquaredDist(input[i + 1], outPutLast) > squareLength)
                {
                    output.AddPoint(input[i]);
                    prevSlope = newSlope;
                    continue;
                }
            }

            output.AddPoint(input[input.Length - 1]);
            return output;
        }
    } // end of the class
}
