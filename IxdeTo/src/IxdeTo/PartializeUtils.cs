/*
 * Helpers that work in the parameter space of a node's partialized curve, which is its full curve
 * trimmed to the node's partialization params when it has them. Brush hits are kept per node in
 * NodeMemo, where they can be deduplicated, range-checked against that curve's domain, and merged.
 * GetOppositeList and GetComplementaryIntervals turn a list of covered intervals into the
 * uncovered remainder of the domain.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace IxdeTo
{
    public static class PartializeUtils
    {
        #region public methods

        /// <summary>
        /// Returns the full curve when the node reports no partialization params, and null when it
        /// has no full curve.
        /// </summary>
        public static Curve GetPartializedCurve(PatternNode node)
        {
            var fullCurve = node.GetFullCurve();
            if (fullCurve == null)
            {
                return null;
            }

            if (node.GetPartializationParams(out var startParam, out var endParam))
            {
                fullCurve = GeometryUtility.GetPartializedCurve(fullCurve, startParam, endParam);
            }

            return fullCurve;
        }

        /// <summary>
        /// Removes exact duplicates only, so values that differ by any rounding stay separate; the
        /// resulting order follows the HashSet rather than the input.
        /// </summary>
        public static void RemoveDuplicates(NodeMemo nodeMemo)
        {
            var startsHash = new HashSet<double>(nodeMemo.SingleStarts);
            var endsHash = new HashSet<double>(nodeMemo.SingleEnds);
            var intervalsHash = new HashSet<Interval>(nodeMemo.Intervals);

            nodeMemo.Intervals = new List<Interval>(intervalsHash);
            nodeMemo.SingleStarts = new List<double>(startsHash);
            nodeMemo.SingleEnds = new List<double>(endsHash);
        }

        /// <summary>
        /// True only when the memo holds at least one hit, its curve exists, and every single
        /// parameter lies within the domain; for intervals, only T0 is checked against Min and T1
        /// against Max.
        /// </summary>
        public static bool CheckIntervals(NodeMemo nodeMemo)
        {
            if (nodeMemo.Intervals.Count < 1 && nodeMemo.SingleStarts.Count < 1 && nodeMemo.SingleEnds.Count < 1)
            {
                return false;
            }

            var partializedCurve = nodeMemo.GetPartializedCurve();
            if (partializedCurve == null)
            {
                return false;
            }

            var fullInterval = partializedCurve.Domain;

            var min = fullInterval.Min;
            var max = fullInterval.Max;

            foreach (var start in nodeMemo.SingleStarts)
            {
                if (start < min || start > max)
                {
                    return false;
                }
            }

            foreach (var end in nodeMemo.SingleEnds)
            {
                if (end < min || end > max)
                {
                    return false;
                }
            }

            foreach (var interval in nodeMemo.Intervals)
            {
                if (interval.T0 < min || interval.T1 > max)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sorts, then sweeps with a stack whose top is the merged interval being grown. A next
        /// interval starting after the top's end opens a new one; otherwise it extends the top's
        /// end. Example: [0,2], [1,4], [5,6] become [0,4], [5,6]. Touching intervals such as [0,2]
        /// and [2,3] also merge, since the test is strict.
        /// </summary>
        public static void MergeIntervals(ref List<Interval> intervals)
        {
            if (intervals.Count <= 0)
            {
                return;
            }

            intervals.Sort();

            var stack = new Stack<Interval>();
            stack.Push(intervals[0]);

            for (var i = 1; i < intervals.Count; i++)
            {
                var top = stack.Peek();
                if (top.T1 < intervals[i].T0)
                {
                    stack.Push(intervals[i]);
                }
                else if (top.T1 < intervals[i].T1)
                {
                    // Interval is a struct, so top is a copy; it must be popped and pushed back
                    // for the new end to be kept.
                    top.T1 = intervals[i].T1;
                    stack.Pop();
                    stack.Push(top);
                }
            }

            // A stack enumerates from the top down, so the result is sorted again into ascending
            // order.
            intervals = new List<Interval>(stack);
            intervals.Sort();
        }

        /// <summary>
        /// Returns the parts of the node's partialized domain not covered by intervals, or null
        /// when the node has no curve; intervals are read as sorted and non-overlapping. Between
        /// intervals the gaps are emitted and t0 moves past the next interval, so the last interval
        /// closes the list. Example: domain [0,10] with [2,4], [6,8] gives [0,2] and [4,6]; then t0
        /// is 8 and the last step adds [8,10].
        /// </summary>
        public static List<Interval> GetOppositeList(PatternNode node, List<Interval> intervals)
        {
            var curve = GetPartializedCurve(node);
            if (curve == null)
            {
                return null;
            }

            var result = new List<Interval>();

            var t0 = curve.Domain.T0;
            var t1 = curve.Domain.T1;

            var paramA = new double();
            paramA = t0;
            var paramB = new double();
            paramB = t1;

            var count = intervals.Count;

            if (count == 0)
            {
                result.Add(new Interval(t0, t1));
                return result;
            }

            if (count == 1)
            {
                if (intervals[0].T0 <= t0 && intervals[0].T1 >= t1)
                {
                    return result;
                }

                // A single interval that starts inside the domain and runs past its end leaves
                // only the head; the next check mirrors this for one that starts before the
                // domain.
                if (intervals[0].T0 > t0 && intervals[0].T1 > t1)
                {
                    result.Add(new Interval(t0, intervals[0].T0));
                    return result;
                }

                if (intervals[0].T0 < t0 && intervals[0].T1 < t1)
                {
                    result.Add(new Interval(intervals[0].T1, t1));
                    return result;
                }
            }

            for (var i = 0; i < count; i++)
            {
                if (i == count - 1)
                {
                    if (t0 >= t1)
                    {
                        continue;
                    }
                    if (intervals[i].T1 != t1 && intervals[i].T1 == t0)
                    {
                        paramA = t0;
                        paramB = t1;
                        result.Add(new Interval(paramA, paramB));
                    }
                    else if (intervals[i].T1 == t1)
                    {
                        paramA = t0;
                        paramB = intervals[i].T0;
                        result.Add(new Interval(paramA, paramB));
                    }
                    else if (intervals[i].T0 == t0)
                    {
                        paramA = intervals[i].T1;
                        paramB = t1;
                        result.Add(new Interval(paramA, paramB));
                    }
                    else
                    {
                        // One interval strictly inside a closed curve's domain leaves a single
                        // reversed interval from its end back to its start, which is the span
                        // across the seam; on an open curve the head and tail are kept separately.
                        // Example: [2,4] in [0,10] gives [4,2] when closed, or [0,2] and [4,10]
                        // when open.
                        if (curve.IsClosed && intervals[i].T1 >= intervals[i].T0)
                        {
                            result.Add(new Interval(intervals[i].T1, intervals[i].T0));
                        }
                        else
                        {
                            result.Add(new Interval(t0, intervals[i].T0));
                            result.Add(new Interval(intervals[i].T1, t1));
                        }
                    }
                }
                else if (intervals[i].T0 == t0 || intervals[i].T1 == t0)
                {
                    paramA = intervals[i].T1;
                    paramB = intervals[i + 1].T0;
                    result.Add(new Interval(paramA, paramB));
                    t0 = intervals[i + 1].T1;
                }
                else
                {
                    paramA = t0;
                    paramB = intervals[i].T0;
                    result.Add(new Interval(paramA, paramB));
                    paramA = intervals[i].T1;
                    paramB = intervals[i + 1].T0;
                    result.Add(new Interval(paramA, paramB));
                    t0 = intervals[i + 1].T1;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the complement by swapping roles: every interval end becomes a complement start
        /// and every interval start becomes a complement end. The domain bounds are then added or
        /// cancelled, and the sorted lists are paired index by index. Returns null when the two
        /// lists end up with different lengths.
        /// </summary>
        public static List<Interval> GetComplementaryIntervals(List<Interval> intervals, Interval domain, bool isClosed)
        {
            var max = domain.Max;
            var min = domain.Min;

            var starts = new List<double>();
            var ends = new List<double>();

            foreach (var itv in intervals)
            {
                starts.Add(itv.T0);
                ends.Add(itv.T1);
            }

            var x = starts;
            starts = ends;
            ends = x;

            // Open curve: the domain Min starts the first gap unless an interval already starts
            // there, in which case that start is dropped; the same applies to Max. Example: [0,4],
            // [6,10] on [0,10] leave starts [4] and ends [6], giving [4,6].
            if (!isClosed)
            {
                if (!ends.Contains(min))
                {
                    starts.Add(min);
                }
                else
                {
                    ends.Remove(min);
                }

                if (!starts.Contains(max))
                {
                    ends.Add(max);
                }
                else
                {
                    starts.Remove(max);
                }

                starts.Sort();
                ends.Sort();
            }

            starts.Sort();
            ends.Sort();

            // Closed curve: a domain bound touched by an interval is dropped, and when only one
            // bound is touched the other is added so the remaining starts and ends still pair.
            // Example: [2,4] on [0,10] gives starts [0,4] and ends [2,10], so [0,2] and [4,10];
            // [0,4] alone gives [4,10].
            if (isClosed)
            {
                if (ends.Contains(min) && starts.Contains(max))
                {
                    ends.Remove(min);
                    starts.Remove(max);
                }
                else if (ends.Contains(min))
                {
                    ends.Remove(min);
                    ends.Add(max);
                }
                else if (starts.Contains(max))
                {
                    starts.Remove(max);
                    starts.Add(min);
                }
                else
                {
                    ends.Add(max);
                    starts.Add(min);
                }

                starts.Sort();
                ends.Sort();
            }

            if (starts.Count != ends.Count)
            {
                return null;
            }

            var complementary = new List<Interval>();
            for (int i = 0; i < starts.Count; i++)
            {
                complementary.Add(new Interval(starts[i], ends[i]));
            }

            return complementary;
        }
        #endregion

        /// <summary>
        /// Per-node brush record holding covered intervals, one-sided starts and ends, and the
        /// partialization params the node had when it was first touched.
        /// </summary>
        public class NodeMemo
        {
            public PatternNode Node;

            public double PartNodeStartParam;
            public double PartNodeEndParam;

            public List<Interval> Intervals = new List<Interval>();
            public List<double> SingleStarts = new List<double>();
            public List<double> SingleEnds = new List<double>();

            public NodeMemo(PatternNode node, List<Interval> coupled = null, List<double> singleStarts = null, List<double> singleEnds = null)
            {
                Node = node;
                // Passed lists are stored as they are, not copied; a null argument keeps the fresh
                // empty list.
                Intervals = coupled ?? Intervals;
                SingleStarts = singleStarts ?? SingleStarts;
                SingleEnds = singleEnds ?? SingleEnds;
            }

            public Curve GetPartializedCurve()
            {
                var curve = Node.GetFullCurve();

                // Equal params, including both left at 0, mean no partialization, so the full
                // curve is returned.
                if(curve == null || PartNodeStartParam == PartNodeEndParam)
                {
                    return curve;
                }

                return GeometryUtility.GetPartializedCurve(curve, PartNodeStartParam, PartNodeEndParam);
            }
        }
    }

}
