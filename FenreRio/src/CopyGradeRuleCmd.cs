/*
 * Copies the grading anchor rule and grade-like group from one picked base curve to another. Exec
 * takes both picks inside a NodeLocker scope, clones the target's current rule for undo, assigns a
 * clone of the source's rule, copies the group, and reevaluates pinned graded lines. The undo tag
 * bundles the target node, both rule clones and a closure that sets the group, and UndoRedo
 * replays them in that order.
 */
using System;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Command = Rhino.Commands.Command;
using Result = Rhino.Commands.Result;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("63123399-eb9a-4ba8-9333-e0d5b870da71")]
    public class CopyGradeRuleCmd : GenericGradeCommand
    {
        static CopyGradeRuleCmd _instance;
        public CopyGradeRuleCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the CopyGradeRuleCmd command.</summary>
        public static CopyGradeRuleCmd Instance => _instance;

        public override string EnglishName => "J_CopyGradeRule";

        protected override string CommandContextHelpUrl
        {
            get
            {
                return System.IO.Path.Combine(Utility.DocPath, "Grade", "copygrading.html");
            }
        }

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            BaseCurveNode baseCurveFrom;
            BaseCurveNode baseCurveTo = null;
            var gradeProcessor = GradeProcessor.FromDoc(doc);
            // Both picks run inside this using block, so whatever the locker set up is released
            // after the second pick or on any cancel.
            using (NodeLocker.LockNodesExceptBaseCurves(doc))
            {
                using (var go = new CustomGetObject(doc, mode))
                {
                    go.SetCommandPrompt(I18n.Tr("Select the curve you want to copy the grading info from"));
                    if (go.Get() != GetResult.Object)
                        return Result.Cancel;
                   
                    // A pick that is not a base curve cancels with a message rather than falling
                    // back to another object.
                    baseCurveFrom = go.GetNode(true) as BaseCurveNode;
                    if (baseCurveFrom == null)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Selected object isn't a base curve"));
                        return Result.Cancel;
                    }
                }

                // The first pick is unselected so it does not stay selected while the target is
                // picked.
                doc.Objects.UnselectAll();
                doc.Views.Redraw();

                using (var go = new CustomGetObject(doc, mode))
                {
                    go.SetCommandPrompt(I18n.Tr("Select the curve you want to copy the grading info to"));
                    if (go.Get() != GetResult.Object)
                        return Result.Cancel;
                    
                    baseCurveTo = go.GetNode(true) as BaseCurveNode;
                    if (baseCurveTo == null)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Selected object isn't a base curve"));
                        return Result.Cancel;
                    }
                }
            }

            // The target's rule is cloned before reassignment so undo holds its old rule, and the
            // source's rule is cloned so the target receives its own instance.
            var gradeRuleBefore = baseCurveTo.AnchorRule.CloneRule(gradeProcessor);
            // On a failed assignment the group is left alone and nothing is registered for undo;
            // the message box appears only in interactive runs.
            if (!baseCurveTo.AssignGradeAnchorRule(gradeProcessor, baseCurveFrom.AnchorRule.CloneRule(gradeProcessor)))
            {
                if (mode == RunMode.Interactive)
                    Dialogs.ShowMessage(I18n.Tr("Couldn't assign rule"), I18n.Tr("Error"), ShowMessageButton.OK, ShowMessageIcon.Error);
                return Result.Failure;
            }
            var groupBefore = baseCurveTo.GradeLikeGroup;
            baseCurveTo.GradeLikeGroup = baseCurveFrom.GradeLikeGroup;
            var groupAfter = baseCurveTo.GradeLikeGroup;
            // The closure captures both group values: restoreGroup(true) sets the copied group,
            // and restoreGroup(false) sets the target's original.
            Action<bool> restoreGroup = redo => baseCurveTo.GradeLikeGroup = redo ? groupAfter : groupBefore;

            var undoneGradedLines = GradedLinePinningConduit.Acquire(doc);
            if (undoneGradedLines.HasCurves)
                undoneGradedLines.ReevaluatePinnedCurves();
            doc.Views.Redraw();
            RhinoApp.WriteLine(I18n.Tr("Grade rule has been successfully copied"));
            // Cloned from what the target holds after assignment, so redo reassigns the rule as it
            // stood then.
            var gradeRuleAfter = baseCurveTo.AnchorRule.CloneRule(gradeProcessor);
            RegisterUndo(doc, "Copy grade rule", new Tuple<BaseCurveNode, GradeAnchorRule, GradeAnchorRule, Action<bool>>(baseCurveTo, gradeRuleBefore, gradeRuleAfter, restoreGroup));

            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            var tuple = tag as Tuple<BaseCurveNode, GradeAnchorRule, GradeAnchorRule, Action<bool>>;
            var gradeProcessor = GradeProcessor.FromDoc(doc);
            var node = tuple.Item1;
            var before = tuple.Item2;
            var after = tuple.Item3;
            if (!isRedo)
                node.AssignGradeAnchorRule(gradeProcessor, before);
            else
                node.AssignGradeAnchorRule(gradeProcessor, after);
            // The group is reset after the rule, matching the order Exec used.
            tuple.Item4(isRedo);

            var undoneGradedLines = GradedLinePinningConduit.Acquire(doc);
            if (undoneGradedLines.HasCurves)
                undoneGradedLines.ReevaluatePinnedCurves();
        }
    }
}
