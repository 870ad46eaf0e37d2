/*
 * Builds a margin node on a parent curve whose offset follows a second, existing curve, then puts
 * that node in place of the second curve's node. After both curves are picked and checked, each
 * offset is measured by casting a ray from a parent-curve point along its offset direction (or the
 * reverse) and taking the closest hit on the second curve; the result is stored as a normalized
 * parameter and a signed distance. An option prompt then adds evenly spaced samples (Smooth or
 * Stiff) or switches to picking points by hand with undo, while a display conduit previews the
 * offset curve, the measuring lines and the offset labels. MatchConfig carries the curves, domains
 * and end parameters that every helper shares, and Exec fills it step by step because later
 * helpers read what earlier ones wrote. Finally the node is evaluated, registered, dependants are
 * moved over to it, undo and redo snapshots surround the change, and the second curve object may
 * be deleted.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

// ReSharper disable once CheckNamespace
namespace FenreRio
{
    /// <summary>
    /// Rhino command whose Exec runs the whole interaction; the private helpers share state only
    /// through a MatchConfig instance passed to them.
    /// </summary>
    public class MarginMatchCmd : NodeEditCommand
    {
        /// <summary>
        /// Settings key whose stored value, when present, is passed to MarginNode.Create instead of
        /// the measured start distance.
        /// </summary>
        private const string OffsetValueKey = "offset-value";
        private const string FlipKey = "flip";

        public MarginMatchCmd()
        {
            _instance = this;
        }

        /// <summary>
        /// Each construction overwrites this static field, so Instance returns the most recently
        /// constructed command object.
        /// </summary>
        static MarginMatchCmd _instance;
        public static MarginMatchCmd Instance => _instance;

        public override string EnglishName => "J_MarginMatch";

        protected override string CommandContextHelpUrl => Path.Combine(IxdeTo.Utility.DocPath, "Pattern", "margin.html#match");

        /// <summary>
        /// Returns Cancel on a failed pick, invalid curves, failed tangency or a user cancel; only
        /// a node that evaluates successfully reaches the registry and the dependency replacement.
        /// </summary>
        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            bool flipToChange;
            double paramPtCurr;   //param of the mouse pos in the original curve   
            double paramBPtCurr;  //param of the mouse pos in the premargin curve   
            Curve marginCurve;
            Color color;
            // Undo stacks for the point-picking phase; the three are pushed and popped together,
            // so their tops describe the same picked point.
            Stack<MarginNode.OffsetPoint> stackOff = new Stack<MarginNode.OffsetPoint>();
            Stack<Line> stackLines = new Stack<Line>();
            Stack<Point3d> stackPoints = new Stack<Point3d>();

            // Shared state for all helpers: the domains must be set before CheckCurves, and the
            // end parameters and points before CheckTangency and the previews.
            MatchConfig config = new MatchConfig();
            config.Doc = doc;
            // Input
            using (var go0 = new CustomGetObject(doc, mode))
            {
                go0.SetCommandPrompt(I18n.Tr("Please select the parent curve"));
               
                if (go0.Get() != GetResult.Object)
                    return Result.Cancel;

                // The cast yields null when the picked object is not a curve, which the check
                // below reports.
                config.OriginCurveObj = go0.Obj as CurveObject;
            }

             if (config.OriginCurveObj == null)
             {
                 RhinoApp.WriteLine(I18n.Tr("Selected line is not a curve"));
                 return Result.Cancel;
             }

             // Node of the parent curve, used later as the parent of the new margin node.
             var parentCurvePN = NodeRegistry.AcquireNode(doc, config.OriginCurveObj, false); 

            using (var go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Please select the margin curve"));
                // Preselected objects are ignored, so the margin curve has to be picked in this
                // prompt.
                go.DisablePreSelect();

                if (go.Get() != GetResult.Object)
                    return Result.Cancel;

                config.PremarginCurveObj = go.Obj as CurveObject;
            }
            config.PremarginCurve = config.PremarginCurveObj.CurveGeometry;
            // These domain values are read again inside CheckVerse, because reversing the
            // premargin curve can change its domain.
            config.MinB = config.PremarginCurve.Domain.Min;
            config.MaxB = config.PremarginCurve.Domain.Max;


            config.OriginCurve = config.OriginCurveObj.CurveGeometry;
            config.Min = config.OriginCurve.Domain.Min;
            config.Max = config.OriginCurve.Domain.Max;

            // Get premargin node
            PatternNode marginNode = NodeRegistry.AcquireNode(doc, config.PremarginCurveObj, false);
             
            // Check curves and if premargin needs to be flipped
            string s = CheckCurves(config, config.TolTan, out flipToChange);
            // CheckCurves returns null when both curves pass and message text otherwise; its flip
            // output is always false, so the first rays below are cast on the unflipped side.
            if (s != null)
            {
                RhinoApp.WriteLine(s);
                return Result.Cancel;
            }

            // Process tangency and get the params Apoint and Bpoint
            config.StartAparam = config.Min;
            config.EndAparam = config.Max;
            config.StartBparam = config.MinB;
            config.EndBparam = config.MaxB;
         
            bool cuttedStart = false;
            bool cuttedEnd = false;
            

            // Measures the premargin hit at both ends of the parent curve. The end call starts
            // from the side found at the start, so flipto differs from flipStart only when the end
            // needed the reverse ray; a miss returns MinB - 1, which the tests below catch.
            double offStart = GetNormalPoint(config, config.Min, flipToChange,out var flipStart, out var lineStart, out var distStart, out var ptAstart,out var ptBStart);
            double offEnd = GetNormalPoint(config, config.Max, flipStart, out var flipto, out var lineEnd, out var distEnd, out var ptAend, out var ptBend);

            config.StartBparam = offStart;
            config.EndBparam = offEnd;

            // The start normal missed, so the match starts at the premargin's own start point:
            // StartAparam becomes the parent parameter closest to it and that end is measured
            // again. The return value is not kept, so StartBparam stays at MinB.
            if (config.StartBparam < config.MinB)
            {
                config.StartBparam = config.MinB;
                config.OriginCurve.ClosestPoint(config.PremarginCurve.PointAt(config.MinB), out config.StartAparam);
                GetNormalPoint(config, config.StartAparam, flipToChange, out flipStart, out lineStart, out distStart, out ptAstart, out ptBStart);
                cuttedStart = true;
            }
            // Same sentinel test for the end: a miss pins EndBparam to MaxB and moves EndAparam to
            // the parent parameter closest to the premargin's end point.
            if (config.EndBparam < config.MinB)
            {
                config.EndBparam = config.MaxB;
                config.OriginCurve.ClosestPoint(config.PremarginCurve.PointAt(config.MaxB), out config.EndAparam);
                   GetNormalPoint(config, config.EndAparam, flipToChange, out flipto, out lineEnd, out distEnd, out ptAend, out ptBend);          
                   cuttedEnd = true;
            }

            //Assign points from Tangency processing

            config.StartApoint = ptAstart;
            // The points come from the last measurement of each end, so a cut end uses its
            // remeasured points.
            config.StartBpoint = ptBStart;
            config.EndApoint = ptAend;
            config.EndBpoint = ptBend;

            // Runs after the cuts so the tangents are compared at the parameters actually used as
            // match ends.
            if (!CheckTangency(config, config.TolTan, out s))
            {
                RhinoApp.WriteLine(s);
                return Result.Cancel;
            }

         
            //undo info
            FillUndoSnapshot(marginNode);
            // The old node and each dependant that still resolves are snapshotted before anything
            // changes, so the command can be undone.
            foreach (Guid guid in marginNode.Dependant)
            {
                PatternNode depNode= NodeRegistry.Get(doc, guid);                             
                if (depNode != null)  FillUndoSnapshot(depNode);
            }

            // The offset comes from the stored setting when one exists, otherwise from the
            // measured start distance.
            MarginNode margin = MarginNode.Create(parentCurvePN, base.Settings.GetDouble(OffsetValueKey, distStart));

            bool flip = flipStart;

            margin.OffsetPoints.Clear();
            margin.Flip = flip;

            // Measured distances are never negative, so the sign carries the side: an end found on
            // the other side from the start is stored negative, e.g. distEnd 4 becomes -4.
            if (flipStart != flipto)
            {
                distEnd = -distEnd;
            }

            // Offset points use the parent parameter normalized to 0..1, so these two sit at the
            // ends of the parent curve.
            var startPoff = new MarginNode.OffsetPoint(0.0, distStart);
            margin.OffsetPoints.Add(startPoff);

            var endPoff = new MarginNode.OffsetPoint(1.0, distEnd);
            margin.OffsetPoints.Add(endPoff);

            MarginNode.OffsetPoint startopoff;
            // A cut start also pins its distance at the cut parameter, e.g. StartAparam 2 on a
            // 0..10 domain gives 0.2.
            if (cuttedStart)
            {
                startopoff = new MarginNode.OffsetPoint((config.StartAparam-config.Min)/(config.Max - config.Min),
                    distStart);
                margin.OffsetPoints.Add(startopoff);
            }

            MarginNode.OffsetPoint endopoff;
            if (cuttedEnd)
            {
                endopoff = new MarginNode.OffsetPoint((config.EndAparam - config.Min) / (config.Max - config.Min),
                    distEnd);
                margin.OffsetPoints.Add(endopoff);
            }

            // Create geometry with least nodes available and improve it
            int selectedMode = 0;
            // Order matters: selectedMode 0, 1 and 2 are tested below as Smooth, Stiff and
            // PickPoints.
            var methModes = new List<string> {"Smooth", "Stiff", "PickPoints"};
            // The false state carries the Yes label, and it is the false state that deletes the
            // premargin curve object at the end.
            var deleteInput = new OptionToggle(false, "Yes", "No");
            
          
            // Adjust
            List<Point3d> pointBList = new List<Point3d>();
            List<Line> lineList = new List<Line>();

            // paramStartgeo and paramEndgeo keep the range of the most recent preview and are used
            // for partialization after the prompts.
            var geo = CreateGeometryPreview(config, margin, cuttedStart, cuttedEnd, out var paramStartgeo, out var paramEndgeo);

            // The conduit is enabled on construction and disabled by Dispose, so its preview goes
            // away on every path out of this block.
            using (CustomPreview nuevoDrawer = new CustomPreview(doc))
            {
                if (geo != null)
                {
                    nuevoDrawer.OffsetList.AddRange(margin.OffsetPoints);
                    pointBList.Add(config.StartBpoint);
                    pointBList.Add(config.EndBpoint);
                    nuevoDrawer.Point3dList.AddRange(pointBList);
                    Line sl = new Line(config.StartApoint, config.StartBpoint);
                    Line el = new Line(config.EndApoint, config.EndBpoint);
                    nuevoDrawer.NormalLineList.Add(sl);
                    lineList.Add(sl);
                    nuevoDrawer.NormalLineList.Add(el);
                    lineList.Add(el);
                
                    // The conduit pairs OffsetList and Point3dList by index; dropping the end
                    // points replaced by cut points keeps the drawn offset count equal to the two
                    // B points.
                    if(cuttedStart)nuevoDrawer.OffsetList.Remove(startPoff);
                    if (cuttedEnd) nuevoDrawer.OffsetList.Remove(endPoff);
                    nuevoDrawer.OffCurve = geo;
                    nuevoDrawer.ToggleCurve = true;
                    nuevoDrawer.OriginCurve = config.OriginCurve;
                    config.Doc.Views.Redraw();
                }

                var smooth = new OptionToggle(margin.Smooth, I18n.Tr("No"), I18n.Tr("Yes"));
                using (var go0 = new GetOption())
                {
                    // Options are numbered from 1 in the order they are added, so Mode is 1,
                    // DeleteInput 2 and MarginSmooth 3, which is what OptionIndex is compared
                    // against below.
                    go0.AddOptionList("Mode", methModes, 0);
                    go0.AddOptionToggle("DeleteInput", ref deleteInput);
                    go0.AddOptionToggle("MarginSmooth", ref smooth);
                    go0.AcceptNothing(true);
                    bool cont = false; //This allows to verify when user is done adding points and the option does not remains in the Method mode
                    var isOption=go0.Get();

                    // Baseline copies taken before any sampling; every Mode choice restores them,
                    // so samples from an earlier choice do not pile up.
                    var tempoffset=new List<MarginNode.OffsetPoint>(margin.OffsetPoints);
                    var templines = new List<Line>(lineList);
                    var temppts = new List<Point3d>(pointBList);
                    while (isOption == GetResult.Option && !cont)
                    {
                        int numOfPoints = 0;
                        int index = go0.OptionIndex();
                        selectedMode = go0.Option().CurrentListOptionIndex;
                        // Index 1 is the Mode list added first; this branch rebuilds the samples
                        // for the chosen mode.
                        if (index == 1) //delete input
                        {
                            lineList = new List<Line>(templines);
                            nuevoDrawer.NormalLineList = new List<Line>(lineList);
                            pointBList = new List<Point3d>(temppts);
                            nuevoDrawer.Point3dList = new List<Point3d>(pointBList);
                            margin.OffsetPoints = new List<MarginNode.OffsetPoint>(tempoffset);
                            nuevoDrawer.OffsetList = new List<MarginNode.OffsetPoint>(margin.OffsetPoints);
                            if (cuttedStart) nuevoDrawer.OffsetList.Remove(startPoff);
                            if (cuttedEnd) nuevoDrawer.OffsetList.Remove(endPoff);

                            
                            // PickPoints leaves numOfPoints at 0, so the sampling loop runs no
                            // iterations and only the baseline points remain.
                            switch (selectedMode)
                            {
                                case 0:
                                    numOfPoints = config.SmoothNmbr;
                                    break;
                                case 1:
                                    numOfPoints = config.StiffNmbr;
                                    break;
                            }

                            

                            // Process
                            double faP = (config.EndAparam - config.StartAparam) / (numOfPoints); // param step on origin curve

                            // Sampling starts one step after the parent domain start; with
                            // StartAparam 0, EndAparam 10 and Smooth (3) the step is 10/3 and
                            // samples fall at about 3.33 and 6.67, while Stiff (10) gives 1
                            // through 9.
                            double facurrA = config.Min;
                            
                            double facurrB = config.StartBparam;
                            facurrA += faP;
                            double offset;

                            for (int i = 1; i < numOfPoints; i++)
                            {
                                if (facurrA > config.Max) break;
                                facurrB = GetNormalPoint(config, facurrA, flip, out Boolean flipp, out Line line,
                                    out double dist, out Point3d ptB,
                                    out Point3d ptOrA);
                                
                                

                                // Where the normal misses the premargin, the sample moves forward
                                // one step at a time until it hits or leaves the parent domain; in
                                // the second case no more points are added.
                                while (facurrB < config.MinB && facurrA <= config.Max)
                                {
                                    facurrA += faP;
                                     facurrB = GetNormalPoint(config, facurrA, flip, out flipp, out line,
                                         out dist, out ptB,
                                         out ptOrA);                          
                                }
                                if (facurrB < config.MinB || facurrA > config.Max) break;
                                var ptOrigin = config.OriginCurve.PointAt(facurrA);
                                var ptBB = config.PremarginCurve.PointAt(facurrB);
                                offset = ptOrigin.DistanceTo(ptBB);
                                // Same sign rule as at the ends: a hit found by the reverse ray is
                                // stored negative.
                                if (flip != flipp) offset = -offset;

                                // Normalized parent parameter, e.g. 3.33 on a 0..10 domain gives
                                // 0.333.
                                var opoint = new MarginNode.OffsetPoint((facurrA - config.Min) / (config.Max - config.Min), offset);
                                margin.OffsetPoints.Add(opoint);
                                nuevoDrawer.OffsetList.Add(opoint);
                                // ptOrA receives the pointB output of GetNormalPoint, the hit on
                                // the premargin curve, so it is the point drawn and stored as the
                                // B point.
                                nuevoDrawer.Point3dList.Add(ptOrA);
                                pointBList.Add(ptOrA);
                                var iLine = new Line(config.OriginCurve.PointAt(facurrA), ptOrA);
                                lineList.Add(iLine);
                                nuevoDrawer.NormalLineList.Add(iLine);
                                facurrA += faP;
                            }


                            //Start and End Output
                            geo = CreateGeometryPreview(config, margin, cuttedStart, cuttedEnd, out paramStartgeo,
                                out paramEndgeo);
                            nuevoDrawer.ToggleCurve = true;
                            if (geo != null)
                            {
                                nuevoDrawer.OffCurve = geo;
                                nuevoDrawer.OriginCurve = config.OriginCurve;
                            }

                            // Smooth and Stiff prompt again so options can still change;
                            // PickPoints leaves the loop and moves on to the picking phase.
                            if (selectedMode != 2)
                            {
                                isOption = go0.Get();
                                
                            }
                            else
                            {
                                cont = true;
                            }
                        }

                        // The DeleteInput toggle updates itself through its ref binding, so only a
                        // new prompt is needed.
                        if (index == 2)
                        {
                            isOption = go0.Get();

                        }

                        // Toggling smoothing rebuilds the preview with the new setting.
                        if (index == 3)//Smooth
                        {
                            margin.Smooth = smooth.CurrentValue;
                            geo = CreateGeometryPreview(config, margin, cuttedStart, cuttedEnd, out paramStartgeo,
                                out paramEndgeo);
                            nuevoDrawer.ToggleCurve = true;

                            if (geo != null)
                            {
                                nuevoDrawer.OffCurve = geo;
                                nuevoDrawer.OriginCurve = config.OriginCurve;
                            }
                            isOption = go0.Get();
                        }

                        doc.Views.Redraw();
                       

                    }

                   


                    // Cancel discards the unregistered node; Enter or any other result goes on
                    // with the current offset points.
                    if (isOption == GetResult.Cancel)
                    {
                        margin.LostObjectConnection(doc);
                        return Result.Cancel;
                    }

                }
            }

            // Manual picking: each accepted point on the parent curve between the match ends adds
            // an offset point, and undo steps back through the stacks.
            if (selectedMode == 2)
                {
                    var smooth = new OptionToggle(margin.Smooth, I18n.Tr("No"), I18n.Tr("Yes"));
                    doc.Views.Redraw();
                    using (CustomPreview nuevoDrawer=new CustomPreview(doc))
                    {
                        nuevoDrawer.OffsetList = new List<MarginNode.OffsetPoint>(margin.OffsetPoints);
                        if (cuttedStart) nuevoDrawer.OffsetList.Remove(startPoff);
                        if (cuttedEnd) nuevoDrawer.OffsetList.Remove(endPoff);
                        nuevoDrawer.Point3dList = new List<Point3d>(pointBList);
                        nuevoDrawer.NormalLineList = new List<Line>(lineList);

                        // The static curve is hidden here; DynamicDraw draws the curve that
                        // includes the point under the cursor.
                        nuevoDrawer.ToggleCurve = false;
                        
                        geo = CreateGeometryPreview(config, margin, cuttedStart, cuttedEnd, out paramStartgeo,
                            out paramEndgeo);

                        nuevoDrawer.OffCurve = geo;
                        nuevoDrawer.OriginCurve = config.OriginCurve;

                        config.Doc.Views.Redraw();

                        config.Doc.Objects.UnselectAll();

                        GetPoint gp = new GetPoint();
                        gp.AcceptNothing(true);
                        gp.AddOptionToggle("MarginSmooth", ref smooth);
                        gp.AcceptUndo(true);
                        // Picks are limited to the parent curve between the match ends.
                        gp.Constrain(config.OriginCurve.Trim(config.StartAparam, config.EndAparam), true);
                        
                        // The stacks are seeded from the current lists; a List built from a Stack
                        // enumerates from the top, so lists rebuilt below hold the same items in
                        // reverse push order.
                        stackOff = new Stack<MarginNode.OffsetPoint>(margin.OffsetPoints);
                        stackLines = new Stack<Line>(lineList);
                        stackPoints = new Stack<Point3d>(pointBList);
                        gp.SetCommandPrompt(I18n.Tr("Please select an offset point to add"));
                      



                        //Dynamic Draw TargetAction
                        //==============================================================
                        color = IxdeTo.NodeSettings.PreviewColor;
                        // On every cursor move this measures the offset at the parent point
                        // nearest the cursor, adds it for a moment, draws the resulting curve,
                        // then restores margin.OffsetPoints and the lists from the stacks, so the
                        // trial point is never kept.
                        gp.DynamicDraw += (sender, e) =>
                        {
                            Point3d currPoint = e.CurrentPoint;
                            config.OriginCurve.ClosestPoint(currPoint, out paramPtCurr);
                            // Here ptB receives pointA and ptOrA receives pointB; only the
                            // returned parameter and the side flag are used.
                            paramBPtCurr = GetNormalPoint(config, paramPtCurr, flip, out Boolean newsidenIndicator, out Line line, out double dist, out Point3d ptB,
                                out Point3d ptOrA);
                            //Measure Offset
                            Point3d ptOrigin = config.OriginCurve.PointAt(paramPtCurr);
                            Point3d ptBB = config.PremarginCurve.PointAt(paramBPtCurr);
                            var offset = ptOrigin.DistanceTo(ptBB);
                            if (flip != newsidenIndicator) offset = -offset;
                            var opoint = new MarginNode.OffsetPoint((paramPtCurr - config.Min) / (config.Max - config.Min),
                                offset);
                            margin.OffsetPoints.Add(opoint);
                            geo = CreateGeometryPreview(config, margin, cuttedStart, cuttedEnd, out paramStartgeo,
                                out paramEndgeo);
                            
                            if (geo != null)
                            {
                                marginCurve = geo;
                                e.Display.DrawCurve(marginCurve, color);
                            }
                            margin.OffsetPoints = new List<MarginNode.OffsetPoint>(stackOff);
                            lineList = new List<Line>(stackLines);
                            pointBList = new List<Point3d>(stackPoints);
                        };
                        //===============================================================

                        bool cond = true;
                        // The outer loop refreshes the preview after each accepted point or undo
                        // and ends only on Enter.
                        while (cond)
                        {
                            geo = CreateGeometryPreview(config, margin, cuttedStart, cuttedEnd, out paramStartgeo,
                                out paramEndgeo);

                            if (geo != null)
                            {
                                // Rebuilding from the stacks drops any trial point and reflects
                                // pops made by undo.
                                margin.OffsetPoints = new List<MarginNode.OffsetPoint>(stackOff);
                                lineList = new List<Line>(stackLines);
                                pointBList = new List<Point3d>(stackPoints);

                                GetResult gr;
                                bool cond2 = true;
                                while (cond2)
                                {
                                    gr = gp.Get();
                                    if (gr == GetResult.Cancel)
                                    {
                                        return Result.Cancel;
                                    }
                                    if (gr == GetResult.Nothing)
                                    {
                                        cond = false;
                                        cond2 = false;
                                    }

                                    // Undo pops the last pushed entry from all three stacks but
                                    // keeps at least two offset points; the outer loop then
                                    // rebuilds the node's points from the stacks.
                                    if (gr == GetResult.Undo && stackOff.Count > 2)
                                    {
                                        cond = true;
                                        cond2 = false;
                                        stackOff.Pop();
                                        stackLines.Pop();
                                        stackPoints.Pop();
                                        
                                    }

                                    // The smooth toggle only updates the node; the next cursor
                                    // move draws with the new setting.
                                    if (gr == GetResult.Option)
                                    {
                                        margin.Smooth = smooth.CurrentValue;
                                    }

                                    // CheckPosition returns false for an accepted pick, so cond2
                                    // false both ends the inner loop and leads to the point being
                                    // recorded; a rejected pick keeps prompting.
                                    if (gr == GetResult.Point)
                                    {
                                        cond2 = CheckPosition(config, gp, config.StartAparam, config.EndAparam,
                                            ref flip,
                                            out var paramPt, out Boolean newsidenIndicator, out Line line,
                                            out double dist,
                                            out Point3d pointB);

                                        if (!cond2)
                                        {

                                            if (flip != newsidenIndicator) dist = -dist;

                                            UpdateBackUp(line, pointB, paramPt, config.Min, config.Max, dist,
                                                ref stackOff,
                                                ref stackLines, ref stackPoints, ref margin);
                                        }
                                    }
                                }

                                // Conduit lists are rebuilt from the stacks, again dropping the
                                // base points replaced by cut points so the counts line up.
                                nuevoDrawer.OffsetList.Clear();
                                nuevoDrawer.NormalLineList.Clear();
                                nuevoDrawer.Point3dList.Clear();

                                nuevoDrawer.OffsetList = new List<MarginNode.OffsetPoint>(stackOff);
                                if (cuttedStart) nuevoDrawer.OffsetList.Remove(startPoff);
                                if (cuttedEnd) nuevoDrawer.OffsetList.Remove(endPoff);
                                nuevoDrawer.Point3dList = new List<Point3d>(stackPoints);
                                nuevoDrawer.NormalLineList = new List<Line>(stackLines);

                                geo = CreateGeometryPreview(config, margin, cuttedStart, cuttedEnd, out paramStartgeo,
                                    out paramEndgeo);
                                nuevoDrawer.OffCurve = geo;
                                nuevoDrawer.OriginCurve = config.OriginCurve;
                                nuevoDrawer.ToggleCurve = false;

                                doc.Views.Redraw();
                            }
                        }
                    }
                }

            // The range from the last preview limits the node to the trimmed part when an end was
            // cut.
            margin.SetPartialization(paramStartgeo, paramEndgeo);
            // Create geometry

             if (!margin.EvaluateNode(""))
             {
                 // Delete malformed path
                 return IxdeTo.Utility.DeleteNodeAndReturnFailure(margin, config.Doc);
             }

             // Only a node that evaluated successfully is registered.
             NodeRegistry.RegisterNode(margin, true);

             // Dependacy replacement
             var replaceErrors = new List<DependantNode>();
             const DependantNode.ReplacementType replacementPolicy = DependantNode.ReplacementType.Transform;
             // Iterates over a copy, so the loop does not depend on marginNode.Dependant staying
             // unchanged while ancestors are replaced.
             var dependantGuids = new List<Guid>(marginNode.Dependant);
             foreach (Guid guid in dependantGuids)
             {
                 var node = NodeRegistry.Get(config.Doc, guid) as DependantNode;

                 // Guids that resolve to no dependant node are skipped.
                 if (node == null) continue;
                 if (!node.ReplaceAncestorNode(marginNode, margin, replacementPolicy))
                     replaceErrors.Add(node);
             }
             var replaceErrorCount = replaceErrors.Count;
             // Failed replacements are only reported as a count; the command still succeeds.
             if (replaceErrorCount > 0)
             {
                 RhinoApp.WriteLine(I18n.Tr("The dependency replacement of {0} objects failed.", replaceErrorCount));
             }
             // Redo snapshots mirror the undo snapshots but take the dependants from the new node.
             FillRedoSnapshot(marginNode);
             foreach (Guid guid in margin.Dependant)
             {
                 PatternNode depNode = NodeRegistry.Get(config.Doc, guid);
                 if (depNode != null)
                     FillRedoSnapshot(depNode);
             }

             config.Doc.Objects.UnselectAll();
             config.Doc.Objects.Select(margin.RhinoId);
             config.Doc.Views.Redraw();

             // Runs when the toggle is left in its false state, which is labelled Yes.
             if (!deleteInput.CurrentValue)
             {  // Delete input curve
                 config.Doc.Objects.Delete(config.PremarginCurveObj);
             }                           
             return Result.Success;
        }

        


        // Checks validity of both curves
        internal string CheckCurves(MatchConfig config, double tolTan, out Boolean flipTochange)
        {
            // flipTochange is always false on return, and the message stays null when the
            // self-intersection test passes, because CheckVerse never sets one.
            Boolean flip = false;
            flipTochange = flip;
            string ret = null;
            //  Check that selected curves are valid
            if (config.OriginCurveObj == null)
            {
                ret = I18n.Tr("Selected line is not a curve");
                return ret;
            }
            var nodeA = NodeRegistry.AcquireNode(config.Doc, config.OriginCurveObj, false);


            if (config.PremarginCurveObj == null)
            {
                ret = I18n.Tr("Selected line is not a curve");
                return ret;
            }

           
            
            config.Doc.Objects.UnselectAll();
            config.Doc.Views.Redraw();

            // Self-intersections are searched with a 0.01 tolerance; either curve crossing itself
            // rejects the pair.
            CurveIntersections origicx = Rhino.Geometry.Intersect.Intersection.CurveSelf(config.OriginCurve, 0.01);
            CurveIntersections prexcx = Rhino.Geometry.Intersect.Intersection.CurveSelf(config.PremarginCurve, 0.01);

           CurveIntersections intersect=Intersection.CurveCurve(config.OriginCurve, config.PremarginCurve, 0.01, 0.01);

           if (origicx.Count > 0 || prexcx.Count > 0)
           {
               ret = I18n.Tr("Selected curves are not valid. The curves can't intersect themselves.");
               return ret;
           }

            // Check the orientation of both curves and reverse the premargin if needed
            CheckVerse(config, tolTan, out ret);
            
            return ret;
        }

        //Module for getting the point in the premargin, colliding with the ray, starting at the
        //point in a given param of the original curve. Can manage curves flipped 
        double GetNormalPoint(MatchConfig config, double paramA, Boolean flip, out Boolean flipNew, out Line line, out double distance, out Point3d pointA, out Point3d pointB)
        {
            // Defaults for a miss: pointB is evaluated at paramA on the premargin curve, the
            // distance is 0 and the side is unchanged.
            pointA = config.OriginCurve.PointAt(paramA);
            pointB = config.PremarginCurve.PointAt(paramA);
            distance = 0.0;
            flipNew = flip;

            
            

            Point3d ptA = config.OriginCurve.PointAt(paramA);

            // A ray of length 1000 runs from the parent point along its offset direction for the
            // current side; hits farther away are not found.
            Vector3d dis = MathHelper.GetOffsetVector(config.OriginCurve, paramA, flip);

            line = new Line(ptA, dis, 1000);

            CurveIntersections intersect = Rhino.Geometry.Intersect.Intersection.CurveCurve(line.ToNurbsCurve(),
                config.PremarginCurve, 0.01, 0.01);

            // No hit on the offset side, so the reverse ray is tried; a hit there reports the
            // flipped side.
            if (intersect == null || intersect.Count == 0)
            {
                Line line2 = new Line(ptA, -dis, 1000);

                intersect = Rhino.Geometry.Intersect.Intersection.CurveCurve(line2.ToNurbsCurve(), config.PremarginCurve,
                    0.01, 0.01);

                if (intersect == null || intersect.Count == 0)
                {
                    // Both rays missed: a parameter one below the premargin domain marks the miss,
                    // e.g. -1 for a 0..1 domain, and callers test it against MinB.
                    return config.PremarginCurve.Domain.Min - 1.0;
                }
                flipNew = !flip;
            }

            int closestIndex = 0;
            // With several hits, the one chosen by FindClosestIntersectionIndex relative to ptA is
            // used.
            if (intersect.Count > 1)

            {
                closestIndex = FastIntersection.FindClosestIntersectionIndex(intersect, ptA);
            }

            double paramB = intersect[closestIndex].ParameterB;
            pointA = config.OriginCurve.PointAt(paramA);
            pointB = config.PremarginCurve.PointAt(paramB);
            
            // The distance is never negative; callers apply the sign from the side flag.
            distance = config.OriginCurve.PointAt(paramA).DistanceTo(config.PremarginCurve.PointAt(paramB));
            
            // The returned line is cut down to run from the parent point to the hit, in whichever
            // direction found it.
            if (flip == flipNew) line = new Line(ptA, dis, distance);
            else line = new Line(ptA, -dis, distance);

            return paramB;
        }
        /// <summary>
        /// Overload that discards every output except the premargin parameter.
        /// </summary>
        double GetNormalPoint(MatchConfig config, double paramA, Boolean flip) 
        { return GetNormalPoint(config, paramA, flip,out var flipn, out var line, out var dist ,out var ptA, out var ptB); }

        


        //Updates Backup Stack for undo
        private void UpdateBackUp(Line line, Point3d ptB, double paramPt, double min, double max, double distance,
            ref Stack<MarginNode.OffsetPoint> stackOff, ref Stack<Line> stackLines, ref Stack<Point3d> stackPoints,
            ref MarginNode margin)
        {
            // Records an accepted pick in the node and on all three stacks at once, so undo can
            // pop them in step; e.g. paramPt 7.5 on a 5..15 domain becomes 0.25.
            MarginNode.OffsetPoint offp = new MarginNode.OffsetPoint((paramPt - min)/(max - min), distance);
            margin.OffsetPoints.Add(offp);
            stackOff.Push(offp);
            stackLines.Push(line);
            stackPoints.Push(ptB);

        }

        //Checks that the selected point is in the appropriate side of the start and end points
        private bool CheckPosition(MatchConfig config, GetPoint getPointAction, double paramAStartPost, double paramAEndPost,ref Boolean flip,
                                    out double paramPt, out bool flipToChange,
                                    out Line line, out double distance, out Point3d ptB)
        {
            // Returns false when the pick is accepted, meaning its nearest parent parameter lies
            // between the match ends and its normal hits the premargin; true means pick again. The
            // measurements are output in both cases.
            Point3d pt = getPointAction.Point();
            config.OriginCurve.ClosestPoint(pt, out double paramPts);
          

            double param = GetNormalPoint(config, paramPts, flip,out flipToChange, out line, out distance, out Point3d ptA,out ptB);
            paramPt = paramPts;

            if (paramPt >= paramAStartPost && paramPt <= paramAEndPost && param >= config.PremarginCurve.Domain.Min)
                
                return false;
            return true;
            
        }
        private Curve CreateGeometryPreview(MatchConfig config, MarginNode margin, Boolean cuttedStart, Boolean cuttedEnd, out double paramStartgeo, out double paramEndgeo)
        {
            // Builds the full margin from the parent curve, then trims away whatever lies before
            // StartBpoint or after EndBpoint at a cut end; the output parameters give the kept
            // range, or the full domain when no end was cut.
            Curve tempMargin = margin.CreateGeometry(config.OriginCurve, "");
            paramStartgeo = tempMargin.Domain.Min;
            paramEndgeo = tempMargin.Domain.Max;
            if (cuttedStart)
            {
                tempMargin.ClosestPoint(config.StartBpoint, out double startParam);
                tempMargin = tempMargin.Trim(startParam,tempMargin.Domain.Max);
                paramStartgeo = startParam;
            }
            if (cuttedEnd)
            {
                // The end trim works on the curve already trimmed at the start.
                tempMargin.ClosestPoint(config.EndBpoint, out double endParam);
                tempMargin = tempMargin.Trim(tempMargin.Domain.Min,endParam);
                paramEndgeo = endParam;
            }

            return tempMargin;
        }

        private Boolean CheckTangency(MatchConfig config, double tolTan, out string explanation)
        {
            var ret = true;
            explanation = null;
            //  Check verification of Tangency criteria for points A
            var originTangA = config.OriginCurve.TangentAt(config.StartAparam);
            var premargTangA = config.PremarginCurve.TangentAt(config.StartBparam);

            // TangentAt gives unit vectors, so this is the absolute cosine of the angle between
            // them; with TolTan 0.7 the tangents may differ by up to about 45.6 degrees, and
            // opposite directions pass as well.
            var dotA = Math.Abs(Vector3d.Multiply(originTangA, premargTangA));
            if (dotA < tolTan)
            {
                explanation = I18n.Tr("Selected curves are not valid. The inclination at extreme points needs to be the same.");
                return ret = false;
            }

            var originTangB = config.OriginCurve.TangentAt(config.EndAparam);
            var premargTangB = config.PremarginCurve.TangentAt(config.EndBparam);

            var dotB = Math.Abs(Vector3d.Multiply(originTangB, premargTangB));
            if (dotB < tolTan)
            {
                explanation = I18n.Tr("Selected curves are not valid. The inclination at extreme points needs to be the same.");
                return ret = false;
            }
            return ret;

        }
        private bool CheckVerse(MatchConfig config, double tolTan, out string explanation)
        {
            // Always returns true and never sets a message.
            var ret = true;
            explanation = null;
            
            // Only the start tangents are compared; a negative dot product means opposite
            // directions, and the premargin curve is then reversed in place.
            var originTangA = config.OriginCurve.TangentAt(config.Min);
            var preTangA = config.PremarginCurve.TangentAt(config.MinB);

            var constprodA = Vector3d.Multiply(originTangA, preTangA);
            if (constprodA < 0.0) config.PremarginCurve.Reverse();
            // Reversing can change the domain, so MinB and MaxB are read again.
            config.MinB = config.PremarginCurve.Domain.Min;
            config.MaxB = config.PremarginCurve.Domain.Max;

            
            return ret;
        }

        /// <summary>
        /// Mutable state passed to every helper, filled in step by Exec.
        /// </summary>
        internal class MatchConfig
        {
            public CurveObject OriginCurveObj;
            public CurveObject PremarginCurveObj;
            public Curve OriginCurve;
            public Curve PremarginCurve;
           
            /// <summary>
            /// Min and Max hold the parent domain, MinB and MaxB the premargin domain; MinB also
            /// anchors the miss sentinel returned by GetNormalPoint.
            /// </summary>
            public double Min;
            public double MinB;
            public double Max;
            public double MaxB;

            /// <summary>
            /// Match end parameters on each curve; the A parameters move inward when an end is cut.
            /// </summary>
            public double StartAparam;
            public double EndAparam;
            public double StartBparam;
            public double EndBparam;

            /// <summary>
            /// Divisions of the match range for Smooth and Stiff sampling, and the minimum absolute
            /// tangent dot product allowed at the ends.
            /// </summary>
            public int SmoothNmbr = 3;
            public int StiffNmbr = 10;
            public double TolTan = 0.7;

            public RhinoDoc Doc;

            /// <summary>
            /// Unset until Exec copies in the measured end points; CreateGeometryPreview trims
            /// toward the B points.
            /// </summary>
            public Point3d StartApoint = Point3d.Unset;
            public Point3d EndApoint = Point3d.Unset;
            public Point3d StartBpoint = Point3d.Unset;
            public Point3d EndBpoint = Point3d.Unset;

        }

        /// <summary>
        /// Display conduit for the match preview; Exec replaces its public lists freely while it is
        /// enabled.
        /// </summary>
        class CustomPreview : ZalmedexDisplayConduit,IDisposable
        {
            
            public Boolean ToggleCurve;
            public Curve OriginCurve;
            public Curve OffCurve;
            public List<Line> NormalLineList = new List<Line>();
            /// <summary>
            /// Added to each label position so the text sits beside its point.
            /// </summary>
            public Vector3d Direction = new Vector3d(0.5,0.5,0.5);
            public List<MarginNode.OffsetPoint> OffsetList = new List<MarginNode.OffsetPoint>();
            public List<Point3d> Point3dList = new List<Point3d>();

            public CustomPreview(Rhino.RhinoDoc doc) : base(doc)
            {
                Enabled = true;
              
            }

            protected override void PostDrawObjects(Rhino.Display.DrawEventArgs e)
            {
                if (!IsValidDoc(e)) return;

                base.PostDrawObjects(e);

                var color = IxdeTo.NodeSettings.PreviewColor;

                // The offset curve is drawn only while ToggleCurve is set, which the picking phase
                // turns off in favour of the dynamic draw.
                if (OffCurve != null && ToggleCurve) e.Display.DrawCurve(OffCurve, Color.Yellow, 1);

                foreach (Line line in NormalLineList)
                {
                    e.Display.DrawLine(line, Color.DarkRed);
                }
                // Expects Point3dList to hold at least as many entries as OffsetList, paired by
                // index; each label shows the signed offset to two decimals.
                for (var i = 0; i < OffsetList.Count; i++)
                {
                    e.Display.DrawPoint(OffsetList[i].GetPoint3d(OriginCurve), Rhino.Display.PointStyle.Square,
                        2, Color.DarkRed);
                    
                    e.Display.DrawPoint(Point3dList[i], Rhino.Display.PointStyle.Square, 2, Color.DarkRed);

                    e.Display.DrawDot(OffsetList[i].GetPoint3d(OriginCurve) + Direction, OffsetList[i].Offset.ToString("F2"));
                   
                }
            }

            /// <summary>
            /// Disabling the conduit removes the preview when a using block ends.
            /// </summary>
            public void Dispose()
            {
                Enabled = false;
            }

            /// <summary>
            /// Only the normal lines are cleared; the offset and point lists are left as they are.
            /// </summary>
            public void ClearLists()
            {
                NormalLineList.Clear();
            }
        }
        
    }
}
