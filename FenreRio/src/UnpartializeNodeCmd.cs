/*
 * Variant of PartializeNodeCmd constructed with PartializationMode.Remove, which customises the
 * base command's hooks. Before trimming, it merges the node's intervals and swaps them for their
 * complement over the curve domain. It previews curves in purple and also records the closing span
 * for closed curves. Its default interval is drawn from the complement of the trimmed domain.
 */
using System.Collections.Generic;

using IxdeTo;

using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Runtime;

using static IxdeTo.PartializeUtils;

using Color = System.Drawing.Color;

namespace FenreRio;

public class UnpartializeNodeCmd : PartializeNodeCmd
{
    //\\\\\\\\\\\\\\\\\\\\\\\\
    private static UnpartializeNodeCmd _instance;
    public UnpartializeNodeCmd()
    : base(PartializationMode.Remove)
    { _instance = this; }
///<summary>The only instance of the UnpartializeCmd command.</summary>
    public static UnpartializeNodeCmd Instance => _instance;
//\\\\\\\\\\\\\\\\\\\\\\\\
    
    public override string EnglishName => "J_UnpartializeNode";
    
    protected override string CommandContextHelpUrl => System.IO.Path.Combine(Utility.DocPath, "Utility", "partialization.html#unpartialize");

    protected override Color SelectedColor => Color.Purple;

    protected override void FixUpIntervalsBeforeTrim(NodeMemo nodeMemo, Interval domain, bool isClosed)
    {
        // Merging first gives disjoint intervals, so the complement is computed from clean pieces.
        // The complement then replaces the node's stored intervals.
        MergeIntervals(ref nodeMemo.Intervals);
        nodeMemo.Intervals = GetComplementaryIntervals(nodeMemo.Intervals, domain, isClosed);
    }
    protected override void DynamicDrawFirstPoint(PartializationData data, GetPointDrawEventArgs evt)
    {
        data.SelNode.GetNodeColor();

        foreach (var curve in data.PartialCurves)
        {
            evt.Display.DrawCurve(curve, SelectedColor, Thickness);
        }
    }

    protected override void DyanamicDrawEndPoint(PartializationData data, double domainStart, GetPointDrawEventArgs evt)
    {
        data.SelNode.GetNodeColor();

        DrawPartialCurves(data, domainStart, SelectedColor, evt);
    }

    protected override Interval GetInterval(PartializationData data, List<Interval> intervalList)
    {
        var interval = base.GetInterval(data, intervalList);
        // On a closed curve, the span from the picked start parameter to the domain end is added
        // to the list alongside the interval the base returns.
        if (data.CurveToPart.IsClosed)
        {
            intervalList.Add(new Interval(data.StartT, data.CurveToPart.Domain.T1));
        }
        return interval;
    }
    protected override Interval GetDefaultInterval(PartializationData data, Interval trimmedDomain)
    {
        // This applies when neither end has been picked. The first complementary interval of the
        // trimmed domain becomes the default, or the trimmed domain itself if the complement is
        // empty. Otherwise the base default applies.
        if (data.StartT == RhinoMath.UnsetValue && data.EndT == RhinoMath.UnsetValue)
        {
            var interval = new Interval(trimmedDomain.T0, trimmedDomain.T1);
            var complementaryIntervals = GetComplementaryIntervals(new List<Interval> { interval }, data.CurveToPart.Domain, data.CurveToPart.IsClosed);
            if (complementaryIntervals.Count == 0)
                return interval;
            return complementaryIntervals[0];
        }
        return base.GetDefaultInterval(data, trimmedDomain);
    }
}
