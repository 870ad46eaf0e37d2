/*
 * Builds a grading anchor rule for one base curve from pairs of grade center and anchor point on
 * that curve. Exec picks the curve while only base curves are pickable, and clones the existing
 * rule for undo. Depending on the current rule, it then starts fresh, keeps the existing
 * multiple-center pairs, or asks before overwriting. A loop then picks a center and an anchor on
 * the curve, and each pair goes into a SortedList keyed by anchor. The mode is taken from a dialog
 * when interactive or an option when scripted. One pair becomes a SimpleAnchorRule and several
 * become a MultipleCenterRule. The old and new rules are kept as the undo tag.
 */
using IxdeTo;
using System;
using System.Collections.Generic;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo.Grade;
using System.Linq;
using FenreRio.UX;
using System.IO;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("c0bd6cb5-b378-4d2b-bd40-4e2dcf276319")]
    public class MultipleCentersAnchorCmd : GenericGradeCommand
    {
        static MultipleCentersAnchorCmd _instance;
        public MultipleCentersAnchorCmd()
        {
            _instance = this;
        }


        public static MultipleCentersAnchorCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_MultipleCentersAnchor"; }
        }

        protected override string CommandContextHelpUrl
        {
            get
            {
                return Path.Combine(Utility.DocPath, "Grade", "graderules.html#anchor_multi");
            }
        }

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            var processor = GradeProcessor.FromDoc(doc);
            CenterHideShowRedraw(doc, true);
            var anchorPairs = new SortedList<GradeAnchorPoint, string>();
            bool pickAnchor = true;
            BaseCurveNode node = null;
            Curve crv = null;

            using (NodeLocker.LockNodesExceptBaseCurves(doc))
            using (var go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Select the target curve"));

                if (go.Get() != GetResult.Object)
                {
                    CenterHideShowRedraw(doc, false);
                    return Result.Cancel;
                }


                node = go.GetNode() as BaseCurveNode;
                if (node == null)
                {
                    RhinoApp.WriteLine(I18n.Tr("Selected curve is not a base curve"));
                    CenterHideShowRedraw(doc, false);
                    return Result.Cancel;
                }
            }

            // Prepare undo/redo
            var undoSnapshot = Snapshot.Create(node);
            // Cloned before anything changes, so undo can reassign the earlier rule.
            var undoRule = node.AnchorRule.CloneRule(processor);
            
            crv = node.GetCachedCurve();
            var rule = node.AnchorRule;
            var multipleRule = rule as MultipleCenterRule;
            var isector = rule as AnchorToTwoCenterRule;
            var simpleRule = rule as SimpleAnchorRule;

            // Check if the curve contains other rule
            if (simpleRule != null && string.IsNullOrEmpty(simpleRule.Center))
            {
                // First set anchor
                pickAnchor = true;
            }
            else if (multipleRule != null && isector == null)
            {
                // Append new pairs
                pickAnchor = false;
                // With pickAnchor false the pick loop below is skipped, and the existing pairs go
                // straight to the mode step.
                anchorPairs = multipleRule.AnchorCenterPairs;
            }
            else if (mode == RunMode.Interactive && MessageBox.Show(I18n.Tr("Lines selected have other anchor rule, do you want overwrite?"),
                I18n.Tr("Warning"), MessageBoxButtons.YesNo, MessageBoxType.Warning) == DialogResult.No)
            {
                CenterHideShowRedraw(doc, false);
                return Result.Cancel;
            }

            // Get all GC points
            var snapPoints = new List<Point3d>();
            // Every center position becomes a snap point, so a click can land exactly on a center
            // that GetCenter can then find.
            foreach (var center in processor.Centers)
            {
                snapPoints.Add(center.Position);
            }

            ToggleSnapPoint(true);
            // Start pick process
            using (var pc = new PreviewConduit(doc))
            {
                while (pickAnchor)
                {
                    // Pick grade center location
                    GradeCenter center = null;

                    using (var gp = new GetPoint())
                    {
                        // Enter ends picking only once at least one pair exists; with no pairs it
                        // cancels the command.
                        gp.AcceptNothing(true);
                        gp.SetCommandPrompt("Select a grade center");
                        gp.AddSnapPoints(snapPoints.ToArray());

                        var rc = gp.Get();

                        if (rc == GetResult.Point)
                        {
                            var p = gp.Point();
                            center = processor.GetCenter(gp.Point());
                            // A point with no center logs an error and restarts the loop,
                            // prompting for a center again.
                            if (center == null)
                            {
                                Logger.Error("No GC in this point: " + gp.Point().X + "," + gp.Point().Y);
                                continue;
                            }
                        }
                        else if (rc == GetResult.Nothing && anchorPairs.Count > 0)
                        {
                            ToggleSnapPoint(false);
                            pickAnchor = false;
                            break;
                        }
                        else
                        {
                            ToggleSnapPoint(false);
                            CenterHideShowRedraw(doc, false);
                            return Result.Cancel;
                        }
                    }
                    if (!pickAnchor)
                        break;

                    // Pick anchor location
                    GradeAnchorPoint anchor = null;

                    using (var gp = new GetPoint())
                    {
                        // The anchor pick is held to the target curve.
                        gp.Constrain(crv, false);
                        gp.SetCommandPrompt(I18n.Tr("Pick an anchor point on the curve"));
                        gp.AcceptNothing(true);
                        // A live arrow from the chosen center to the cursor previews the pair.
                        gp.DynamicDraw += (s, e) =>
                        {
                            var arrow = new Line(center.Position, e.CurrentPoint);
                            e.Display.DrawArrow(arrow, System.Drawing.Color.ForestGreen, Utility.ScalePixels(30), 0);
                        };

                        var rc = gp.Get();

                        if (rc == GetResult.Point)
                        {
                            var p = gp.Point();
                            // The conduit keeps an arrow for each confirmed pair while picking
                            // continues.
                            pc.ArrowToDraw.Add(new Line(center.Position, p));
                            crv.ClosestPoint(p, out double t, 0.1);
                            // The curve parameter is normalized to the domain, e.g. domain [2,6]
                            // and t = 3 give 0.25.
                            var normalT = crv.Domain.NormalizedParameterAt(t);
                            anchor = new GradeAnchorPoint
                            {
                                ScaleAmount = 1,
                                NormalParam = normalT,
                            };
                        }
                        else if (rc == GetResult.Nothing && anchorPairs.Count > 0)
                        {
                            // Enter here leaves anchor null, so nothing is added and the loop
                            // ends.
                            pickAnchor = false;
                        }
                        else
                        {
                            CenterHideShowRedraw(doc, false);
                            return Result.Cancel;
                        }
                    }

                    // Only scripted runs read a scale amount, clamped to [0,1]: 1.4 becomes 1 and
                    // -0.2 becomes 0. Interactive anchors keep 1.
                    if (mode == RunMode.Scripted)
                    {
                        // Check if anchor should be scaled
                        using (var gn = new GetNumber())
                        {
                            gn.SetCommandPrompt("Scale amount");
                            if (gn.Get() == GetResult.Number)
                            {
                                var num = gn.Number();

                                if (num > 1)
                                    num = 1;
                                else if (num < 0)
                                    num = 0;

                                if (anchor != null)
                                    anchor.ScaleAmount = num;
                            }
                        }
                    }
                    
                    if (anchor != null)
                    {
                        // SortedList.Add throws on a key that compares equal to an existing one.
                        // An anchor at an existing parameter is moved, e.g. 0.5 becomes 0.5001, so
                        // its NormalParam differs.
                        foreach (var pair in anchorPairs)
                        {
                            // Move the same point forward by 0.0001
                            if (pair.Key.NormalParam == anchor.NormalParam)
                                anchor.NormalParam += 0.0001;
                        }

                        anchorPairs.Add(anchor, center.Name);
                    }
                }
            }

            if (mode == RunMode.Interactive)
            {
                // Select mode
                using (var md = new MultiCenterAnchorDialog(processor, node, anchorPairs))
                {
                    if (!EtoUtils.ShowSemiModalEto(md, doc, null) || md.DialogResult != DialogResult.Ok)
                    {
                        CenterHideShowRedraw(doc, false);
                        return Result.Cancel;
                    }

                    var anchorMode = md.AnchorMode;
                }
            }
            else
            {
                using (var go = new GetOption())
                {
                    // The mode defaults to AnchorXY and is written to every anchor only when the
                    // option is actually chosen.
                    var idx = go.AddOptionEnumList("Mode", AnchorMode.AnchorXY);
                    if (go.Get() == GetResult.Option && go.OptionIndex() == idx)
                    {
                        var anchorMode = go.GetSelectedEnumValue<AnchorMode>();
                        foreach (var anchor in anchorPairs.Keys)
                            anchor.Mode = anchorMode;
                    }
                }
            }

            // No pairs means no rule can be built.
            if (anchorPairs.Count == 0)
            {
                return Result.Failure;
            }
            else if (anchorPairs.Count == 1)
            {
                // Simple anchor rule for 1 anchor
                var first = processor.GetCenter(node, anchorPairs.Values[0]);
                // A single pair is looked up by center name and wrapped as a one-anchor
                // SimpleAnchorRule.
                var firstList = new List<GradeAnchorPoint>(anchorPairs.Keys);

                rule = new SimpleAnchorRule(first, firstList);
            }
            else
            {
                // Multiple anchor rule
                rule = new MultipleCenterRule(anchorPairs);
            }

            // If assignment fails, the command returns before undo is registered, so no undo entry
            // references a rule that was not applied.
            if (!node.AssignGradeAnchorRule(processor, rule))
            {
                if (mode == RunMode.Interactive)
                    MessageBox.Show(I18n.Tr("Couldn't assign rule to some curves"), I18n.Tr("Error"), MessageBoxType.Error);

                return Result.Failure;
            }

            // Register undo
            var undoData = Tuple.Create(node, undoRule, rule);
            // The tag shape must match the cast in UndoRedo: node, previous rule, new rule.
            RegisterUndo(doc, "Multi centers anchor", undoData);

            var glpc = GradedLinePinningConduit.Acquire(doc);
            // Re-evaluation runs only when the conduit holds pinned curves.
            if (glpc.HasCurves)
                glpc.ReevaluatePinnedCurves();

            CenterHideShowRedraw(doc, false);
            return Result.Success;
        }

        /// <summary>
        /// Reassigns the stored previous or new rule to the node, using the same rule objects on
        /// each undo or redo.
        /// </summary>
        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            var data = tag as Tuple<BaseCurveNode, GradeAnchorRule, GradeAnchorRule>;
            var processor = GradeProcessor.FromDoc(doc);
            var node = data.Item1;
            var undo_rule = data.Item2;
            var redo_rule = data.Item3;

            if (!isRedo)
            {
                node.AssignGradeAnchorRule(processor, undo_rule);
            }
            else
            {
                node.AssignGradeAnchorRule(processor, redo_rule);
            }
        }
    }
}
