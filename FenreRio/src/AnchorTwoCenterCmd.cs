/*
 * Gives a base curve an anchor rule that ties it to two grade centers, each with its own anchor
 * point on the curve. Exec picks the base curve. If the curve already has a two-center rule, its
 * centers and points are reused. Otherwise the user picks first center, point on curve, second
 * center and second point in order. Interactive runs then edit these values in
 * AnchorToTwoCenterDialog, while scripted runs edit them from the command line in RunAsMacro.
 * Clones of the rule taken before and after assignment form the undo record, which UndoRedo
 * reapplies. CenterHideShowRedraw(doc, true) at the start is matched by a false call on the exit
 * paths.
 */
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("cd6eb72f-1016-454f-903f-7ecc61e6b609")]
    public class AnchorTwoCenterCmd : GenericGradeCommand
    {
        /// <summary>
        /// Set by each construction, so Instance returns the most recently constructed command
        /// object.
        /// </summary>
        private static AnchorTwoCenterCmd _instance;

        public AnchorTwoCenterCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the AnchorTwoCenterCmd command.</summary>
        public static AnchorTwoCenterCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "J_AnchorTwoCenter";
        protected override string CommandContextHelpUrl => System.IO.Path.Combine(Utility.DocPath, "Grade", "graderules.html#anchor_two_center");

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            GradeProcessor proc = GradeProcessor.FromDoc(doc);
            BaseCurveNode anchorLine = null;
            CenterHideShowRedraw(doc, true);
            // Only base curves can be picked while this lock is held. It is released before the
            // center picking that follows.
            using (var nlock = NodeLocker.LockNodesExceptBaseCurves(doc))
            using (var go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Please select a base curve to anchor"));
                if (go.Get() != GetResult.Object)
                {
                    CenterHideShowRedraw(doc, false);
                    return Result.Cancel;
                }
                // The cast gives null for a picked node that is not a base curve, which is
                // rejected just below.
                anchorLine = go.GetNode(true) as BaseCurveNode;
            }
            if (anchorLine == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Selected curve is not a base curve"));
                CenterHideShowRedraw(doc, false);
                return Result.Cancel;
            }

            GradeCenter fstCenter = null;
            GradeCenter sndCenter = null;
            List<GradeAnchorPoint> anchorPoints = new List<GradeAnchorPoint>();
            Curve curve = anchorLine.GetCachedCurve();
            // An existing two-center rule skips all picking. Its centers and two points become the
            // starting values, and the later code reads anchorPoints[0] and anchorPoints[1].
            if (anchorLine.AnchorRule is AnchorToTwoCenterRule rule)
            {
                fstCenter = proc.GetCenter(rule.Center);
                sndCenter = proc.GetCenter(rule.SecondCenter);
                anchorPoints.Add(rule.FirstPoint);
                anchorPoints.Add(rule.SecondPoint);
            }
            else
            {
                // A curve that already has anchor points from another rule needs confirmation
                // before it is overwritten. Scripted runs cancel instead of asking.
                if (anchorLine.AnchorPoints.Count != 0)
                {
                    if (mode == RunMode.Interactive)
                    {
                        var opt = MessageBox.Show(I18n.Tr("Lines selected have other anchor rule, do you want overwrite?"), I18n.Tr("Warning"), MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
                        if (opt == DialogResult.No)
                        {
                            CenterHideShowRedraw(doc, false);
                            return Result.Cancel;
                        }
                    }
                    else
                    {
                        CenterHideShowRedraw(doc, false);
                        return Result.Cancel;
                    }
                }
                ToggleSnapPoint(true);
                using (GetPoint getPoint = new GetPoint())
                {
                    foreach (var center in proc.Centers)
                    {
                        getPoint.AddSnapPoint(center.Position);
                    }
                    getPoint.SetCommandPrompt(I18n.Tr("Please select first grade center to anchor"));
                    // Clicks that miss every center are logged and the prompt repeats. Any result
                    // other than a point cancels the command.
                    while (fstCenter == null)
                    {
                        if (getPoint.Get() != GetResult.Point)
                        {
                            ToggleSnapPoint(false);
                            CenterHideShowRedraw(doc, false);
                            return Result.Cancel;
                        }

                        var point = getPoint.Point();
                        fstCenter = proc.GetCenter(point, true);
                        if (fstCenter == null)
                        {
                            Logger.Error($"No GC in this point: {point.X},{point.Y}");
                        }
                    }
                }
                // Stays a default zero-length line if ClosestPoint fails. It is drawn in green as
                // a guide while the second center and second point are picked.
                Line fstArrow = default;
                // Snapping is turned off so the point follows the curve constraint rather than
                // jumping to center positions.
                ToggleSnapPoint(false);
                using (GetPoint getPoint = new GetPoint())
                {
                    getPoint.SetCommandPrompt(I18n.Tr("Please select the point to anchor to the first grading center"));
                    // Picks are held on the curve, because false disallows points off the object.
                    getPoint.Constrain(anchorLine.GetCachedCurve(), false);
                    getPoint.DynamicDraw += (object s, GetPointDrawEventArgs e) =>
                    {
                        Line currentLine = new Line(fstCenter.Position, e.CurrentPoint);
                        e.Display.DrawArrow(currentLine, NodeSettings.PreviewColor);
                    };
                    if (getPoint.Get() != GetResult.Point)
                    {
                        CenterHideShowRedraw(doc, false);
                        return Result.Cancel;
                    }

                    var point = getPoint.Point();
                    if (curve.ClosestPoint(point, out double anchor))
                    {
                        // The anchor is stored as a normalized parameter on the curve domain. For
                        // example, a domain of 0 to 50 and a closest parameter of 20 give 0.4.
                        // ScaleAmount starts at 1.
                        var physicalAnchor = curve.Domain.NormalizedParameterAt(anchor);

                        GradeAnchorPoint gradeAnchor = new GradeAnchorPoint
                        {
                            NormalParam = physicalAnchor,
                            ScaleAmount = 1
                        };
                        anchorPoints.Add(gradeAnchor);
                        fstArrow = new Line(fstCenter.Position, point);
                    }
                }
                ToggleSnapPoint(false);
                using (GetPoint getPoint = new GetPoint())
                {
                    // Center positions are registered as snap targets again so the second center
                    // can be clicked precisely.
                    foreach (var center in proc.Centers)
                    {
                        getPoint.AddSnapPoint(center.Position);
                    }
                    getPoint.DynamicDraw += (object s, GetPointDrawEventArgs e) =>
                    {
                        e.Display.DrawArrow(fstArrow, Color.LawnGreen);
                    };
                    getPoint.SetCommandPrompt(I18n.Tr("Please select second grade center to anchor"));
                    while (sndCenter == null)
                    {
                        if (getPoint.Get() != GetResult.Point)
                        {
                            ToggleSnapPoint(false);
                            CenterHideShowRedraw(doc, false);
                            return Result.Cancel;
                        }

                        var middlePoint = getPoint.Point();
                        sndCenter = proc.GetCenter(getPoint.Point(), true);
                        if (sndCenter == null)
                        {
                            Logger.Error($"No GC in this point: {getPoint.Point().X},{getPoint.Point().Y}");
                        }
                        else if (sndCenter.Name == fstCenter.Name)
                        {
                            // Picking the first center again resets sndCenter, so the loop asks
                            // once more. Anchoring to a single center is left to the simple anchor
                            // command.
                            RhinoApp.WriteLine(I18n.Tr("Cannot select the same center twice. Please use simple anchor command"));
                            sndCenter = null;
                        }
                    }
                }
                ToggleSnapPoint(false);
                using (GetPoint getPoint = new GetPoint())
                {
                    getPoint.SetCommandPrompt(I18n.Tr("Please select the point to anchor to the second grading center"));
                    getPoint.Constrain(curve, false);
                    getPoint.DynamicDraw += (object s, GetPointDrawEventArgs e) =>
                    {
                        e.Display.DrawArrow(fstArrow, Color.LawnGreen);
                        Line currentLine = new Line(sndCenter.Position, e.CurrentPoint);
                        e.Display.DrawArrow(currentLine, NodeSettings.PreviewColor);
                    };
                    // Cancelling here returns after centers are hidden again. No rule has been
                    // assigned yet.
                    if (getPoint.Get() != GetResult.Point)
                    {
                        CenterHideShowRedraw(doc, false);
                        return Result.Cancel;
                    }

                    var point = getPoint.Point();
                    // If no closest point is found, no second anchor point is added.
                    if (curve.ClosestPoint(point, out double anchor))
                    {
                        var physicalAnchor = curve.Domain.NormalizedParameterAt(anchor);
                        GradeAnchorPoint gradeAnchor = new GradeAnchorPoint
                        {
                            NormalParam = physicalAnchor,
                            ScaleAmount = 1,
                        };
                        anchorPoints.Add(gradeAnchor);
                    }
                }
            }
            // For undo
            Snapshot snap = Snapshot.Create(anchorLine);
            // Prev anchor
            var grAnchorPrev = anchorLine.AnchorRule.CloneRule(proc);
            if (mode == RunMode.Interactive)
            {
                using (var wnd = new AnchorToTwoCenterDialog(anchorLine, fstCenter, sndCenter, anchorPoints))
                {
                    // A dialog that fails to show and one closed without Ok are both treated as
                    // cancel.
                    if (!wnd.ShowSemiModalEto(doc, null) || wnd.DialogResult != DialogResult.Ok)
                    {
                        snap.Restore();
                        CenterHideShowRedraw(doc, false);
                        return Result.Cancel;
                    }
                    // Values edited in the dialog replace the picked ones. The rule is rebuilt
                    // from them so edits to centers are also kept.
                    anchorPoints[0] = wnd.FirstPoint;
                    anchorPoints[1] = wnd.SecondPoint;
                    fstCenter = wnd.FirstCenter;
                    sndCenter = wnd.SecondCenter;
                    AnchorToTwoCenterRule grAnchor = new AnchorToTwoCenterRule(fstCenter, sndCenter, anchorPoints[0], anchorPoints[1]);
                    // On failure the command returns before any undo record is registered.
                    if (!anchorLine.AssignGradeAnchorRule(proc, grAnchor))
                    {
                        MessageBox.Show(I18n.Tr("Couldn't assign rule"), I18n.Tr("Error"), MessageBoxButtons.OK, MessageBoxType.Error);
                        return Result.Failure;
                    }
                }
            }
            else
            {
                // The macro path builds and assigns the rule itself from command-line input.
                RunAsMacro(anchorLine, fstCenter, sndCenter, anchorPoints, proc);
            }
            // After
            var grAnchorAfter = anchorLine.AnchorRule.CloneRule(proc);
            // The tag is the node with both rule clones, and UndoRedo casts it back to this exact
            // tuple type.
            RegisterUndo(doc, "Anchor two center", Tuple.Create(anchorLine, grAnchorPrev, grAnchorAfter));
            CenterHideShowRedraw(doc, false);
            return Result.Success;
        }

        /// <summary>
        /// Loops on a GetNumber prompt until Enter, then assigns a two-center rule built from the
        /// two points and centers. Cancel returns without assigning anything. The 1-based Index
        /// option chooses which of the two entries later inputs change. A typed number replaces
        /// that anchor point, a typed string names its center, and a Mode choice applies to it at
        /// once.
        /// </summary>
        public static void RunAsMacro(BaseCurveNode anchorLine, GradeCenter fstCenter, GradeCenter sndCenter, List<GradeAnchorPoint> anchorPoint, GradeProcessor processor)
        {
            var anchorPoints = anchorPoint;
            OptionInteger indxOpt = new OptionInteger(1);
            OptionDouble scaleOpt = new OptionDouble(1.0);
            var fstCenterName = fstCenter;
            var sndCenterName = sndCenter;
            int indx = 0;
            AnchorMode mode = AnchorMode.AnchorXY;
            using (GetNumber getNum = new GetNumber())
            {
                getNum.AcceptString(true);
                getNum.AddOptionInteger("Index", ref indxOpt);
                int idxMode = getNum.AddOptionEnumList("Mode", AnchorMode.AnchorXY);
                getNum.AddOptionDouble("ScaleAmount", ref scaleOpt);
                getNum.AcceptNothing(true);
                var res = GetResult.Option;
                while (res != GetResult.Nothing)
                {
                    res = getNum.Get();
                    if (res == GetResult.Cancel)
                        return;
                    if (res == GetResult.Option)
                    {
                        // Maps any integer Index to 0 or 1: 1 gives 0, 2 gives 1, 3 gives 0, 0
                        // gives 1 and -1 gives 0. The adding of 2 keeps negative remainders in
                        // range. This is recomputed after every option result, not only after
                        // Index changes.
                        indx = ((indxOpt.CurrentValue - 1) % 2 + 2) % 2;
                        var modeIdx = getNum.OptionIndex();
                        if (modeIdx == idxMode)
                        {
                            // The chosen mode is applied to the current point now and is also kept
                            // for points built from later numbers.
                            mode = getNum.GetSelectedEnumValue<AnchorMode>();
                            anchorPoints[indx].Mode = mode;
                        }
                    }
                    if (res == GetResult.Number)
                    {
                        double number = getNum.Number();
                        // Builds a fresh point from the typed number, the current ScaleAmount
                        // option and the last chosen mode. A ScaleAmount entered afterwards does
                        // not change this point.
                        anchorPoints[indx] = new GradeAnchorPoint
                        {
                            NormalParam = number,
                            ScaleAmount = scaleOpt.CurrentValue,
                            Mode = mode,
                        };
                    }
                    if (res == GetResult.String)
                    {
                        // Sets the center for the current index by name. The two-center rule is
                        // built from these values after the loop.
                        var gstr = getNum.StringResult() as string;
                        if (indx == 0)
                            fstCenterName = processor.GetCenter(gstr);
                        else
                            sndCenterName = processor.GetCenter(gstr);
                    }
                }
            }

            AnchorToTwoCenterRule anchorRule = new AnchorToTwoCenterRule(fstCenterName, sndCenterName, anchorPoints[0], anchorPoints[1]);
            anchorLine.AssignGradeAnchorRule(processor, anchorRule);
        }

        /// <summary>
        /// Lets the base class run first, then reassigns the saved clone: the rule from before for
        /// undo, the rule from after for redo.
        /// </summary>
        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            var data = tag as Tuple<BaseCurveNode, GradeAnchorRule, GradeAnchorRule>;
            GradeProcessor proc = GradeProcessor.FromDoc(doc);
            var node = data.Item1;
            var before = data.Item2;
            var after = data.Item3;
            if (!isRedo)
            {
                node.AssignGradeAnchorRule(proc, before);
            }
            else
            {
                node.AssignGradeAnchorRule(proc, after);
            }
        }
    }
}
