/*
 * Converts polygon points into scaled integer coordinates, and removes a run of array elements by
 * building a new array.
 */
using System;
using System.Collections.Generic;

namespace DeepNestLib
{
    public class _Clipper
    {
        internal static long[] ScaleUpPaths(NFP p, decimal scale = 1)
        {
            var Points = new List<long>();
            for (int i = 0; i < p.Length; i++)
            {
                // The output interleaves X and Y, each scaled and rounded, so 1.23456 at scale
                // 10000 becomes 12346.
                Points.Add((long)Math.Round((decimal)p[i].X * scale));
                Points.Add((long)Math.Round((decimal)p[i].Y * scale));
            }

            return Points.ToArray();
        }
    }



    public static class Extensions
    {

        /// <summary>
        /// For [a,b,c,d] with index 1 and count 2 the result is [a,d]; p itself is left unchanged.
        /// </summary>
        public static T[] splice<T>(this T[] p, int index, int count)
        {
            var res = new T[p.Length - count];
            for (int i = 0; i < res.Length; i++)
            {
                if (i < index)
                    res[i] = p[i];
                else
                    res[i] = p[i + count];
            }

            return res;
        }
    }
}
