/*
 * Reverses the natural ordering, so sorts with this comparer place the largest elements first.
 */
using System;
using System.Collections.Generic;

namespace DeepNestLib
{
    public class DescendingComparer<T> : IComparer<T> where T : IComparable<T>
    {
        public int Compare(T x, T y)
        {
            return y.CompareTo(x);
        }
    }
}
