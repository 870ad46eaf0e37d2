using System;
using System.Collections.Generic;

namespace IxdeTo
{
    /// <summary>
    /// Reverses the natural ordering of comparable values
    /// </summary>
    public class InverseComparer<T> : IComparer<T> where T : IComparable
    {
        /// <summary>
        /// Negating the result flips the order. x must not be null, since CompareTo is called on
        /// it.
        /// </summary>
        public int Compare(T x, T y) => -x.CompareTo(y);
    }
}
