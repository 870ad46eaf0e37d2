/*
 * Builds one PartCombiner for each requested size of a single part and runs them one after
 * another. Each size's combined curves are collected under its size key, and an optional progress
 * bar steps once per finished size.
 */
using System.Collections.Generic;
using System.Threading;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;

namespace IxdeTo.Parts
{
    public class MultipleSizesCombiner
    {
        private Dictionary<string, PartCombiner> m_combiners = new Dictionary<string, PartCombiner>();

        public MultipleSizesCombiner(RhinoDoc doc, PatternPart part, List<string> sizes, bool mirrored, double externalAllowance, double internalAllowance)
        {
            foreach (var size in sizes)
            {
                PartCombiner combiner = new PartCombiner(doc, part, size, mirrored, externalAllowance, internalAllowance);
                // If a size is listed twice, the later combiner replaces the earlier one.
                m_combiners[size] = combiner;
            }
        }

        public Dictionary<string, List<Curve>> CombineAll(CancellationTokenSource tokenSource = null, ProgressBar bar = null)
        {
            var curvesBySize = new Dictionary<string, List<Curve>>();
            foreach (var combiner in m_combiners)
            {
                // Cancellation is only checked between sizes; it returns null and drops the sizes
                // already done.
                if (tokenSource != null && tokenSource.IsCancellationRequested)
                    return null;
                curvesBySize[combiner.Key] = combiner.Value.CombinePart(tokenSource);
                // Called through InvokeAndWait so the Eto bar is changed on Rhino's UI thread.
                RhinoApp.InvokeAndWait(()=> { if (bar != null) bar.Value += 1; });
            }
            return curvesBySize;
        }
    }
}
