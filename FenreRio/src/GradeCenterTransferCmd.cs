/*
 * Transfers the grading of one grade center onto another. The user picks a source center and a
 * target center. Each curve anchored to the source gets a cloned anchor rule that names the target
 * instead. The target then takes over the source's group, override flag, sample size dimension,
 * increment and per-size increments. Snapshots of the curves and of the target are taken before
 * and after each change, and the four lists form one undo record that UndoRedo restores in either
 * direction. After the edit, and after each undo or redo, graded caches are cleared and pinned
 * curves are reevaluated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;

using IxdeTo;
using IxdeTo.Grade;

namespace FenreRio
{
    [Guid("58cabeb3-7faa-43d2-9c42-9768b8481c99")]
	public class GradeCenterTransferCmd : GenericGradeCommand
	{
        /// <summary>
        /// Set by the constructor to the most recently created instance and returned by Instance.
        /// </summary>
        private static GradeCenterTransferCmd _instance;

        public GradeCenterTransferCmd()
        {
            _instance = this;
        }

        public static GradeCenterTransferCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get
            {
                return "J_GradeCenterTransfer";
            }
        }

        protected override string CommandContextHelpUrl
        {
            get { return Path.Combine(Utility.DocPath, "Grade", "copygrading.html#transfer"); }
        }

        /// <summary>
        /// Centers are shown and point snapping is enabled for the picks; every exit switches both
        /// off again.
        /// </summary>
        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            // The processor supplies the centers to snap to, the lookup from a picked point to a
            // center, and the curves assigned to a center.
            GradeProcessor gradeProc = GradeProcessor.FromDoc(doc);
            GradeCenter source = null;
            GradeCenter target = null;

            CenterHideShowRedraw(doc, true);
            ToggleSnapPoint(true);

            // Select source grade center
            using (GetPoint getPoint = new GetPoint())
            {
                // Add snap points for all grading centers to make easier to select
                foreach (GradeCenter gc in gradeProc.Centers)
                {
                    getPoint.AddSnapPoint(gc.Position);
                }

                getPoint.SetCommandPrompt(I18n.Tr("Please select the source grade center"));

                // Escape case
                if (getPoint.Get() != Rhino.Input.GetResult.Point)
                {
                    ToggleSnapPoint(false);
                    CenterHideShowRedraw(doc, false);
                    return Result.Cancel;
                }

                // Retrive the closest GC
                source = gradeProc.GetCenter(getPoint.Point(), true);
                if (source == null)
                {
                    Logger.Error("No GC in this point: " + getPoint.Point().X + "," + getPoint.Point().Y);
                    ToggleSnapPoint(false);
                    CenterHideShowRedraw(doc, false);
                    return Result.Failure;
                }
            }

            // Select target grade center
            using (GetPoint getPoint = new GetPoint())
            {
                // Add snap points for all grading centers to make easier to select
                foreach (GradeCenter gc in gradeProc.Centers)
                {
                    getPoint.AddSnapPoint(gc.Position);
                }

                getPoint.SetCommandPrompt(I18n.Tr("Please select the target grade center"));

                // Escape case
                if (getPoint.Get() != Rhino.Input.GetResult.Point)
                {
                    ToggleSnapPoint(false);
                    CenterHideShowRedraw(doc, false);
                    return Result.Cancel;
                }

                // Retrive the closest GC
                target = gradeProc.GetCenter(getPoint.Point(), true);
                if (target == null)
                {
                    Logger.Error("No GC in this point: " + getPoint.Point().X + "," + getPoint.Point().Y);
                    ToggleSnapPoint(false);
                    CenterHideShowRedraw(doc, false);
                    return Result.Failure;
                }
            }

            Dictionary<BaseCurveNode, GradeAnchorRule> rules = new Dictionary<BaseCurveNode, GradeAnchorRule>();
            // Only curves currently assigned to the source center are moved. The second argument
            // is passed as false.
            List<BaseCurveNode> curves = gradeProc.GetAssignedCurve(source.Name, false);
            // Curve snapshots are paired by index, so curvesOldState[k] and curvesNewState[k]
            // describe the same curve before and after its rule was replaced.
            List<Snapshot> curvesOldState = new List<Snapshot>();
            List<Snapshot> curvesNewState = new List<Snapshot>();
            List<Snapshot> targetOldState = new List<Snapshot>();
            List<Snapshot> targetNewState = new List<Snapshot>();

            bool assignFailed = false;
            for (int i = curves.Count - 1; i >= 0; i--)
            {
                BaseCurveNode curve = curves[i];
                curvesOldState.Add(Snapshot.Create(curve));
                rules.Add(curve, curve.AnchorRule);

                // The replacement is made on a clone, not on the rule object the curve currently
                // holds; ReplaceCenter swaps references to the source name for the target name.
                GradeAnchorRule rule = curve.AnchorRule.CloneRule(gradeProc);
                rule.ReplaceCenter(source.Name, target.Name);
                // A failed assignment does not stop the loop. It only raises the warning flag, and
                // the after-snapshot is still taken, so undo covers every curve.
                if (!curve.AssignGradeAnchorRule(gradeProc, rule))
                    assignFailed = true;

                curvesNewState.Add(Snapshot.Create(curve));
            }

            // In scripted mode the failure is not reported, and the command still returns Success.
            if (assignFailed && mode == RunMode.Interactive)
            {
                Dialogs.ShowMessage(
                    I18n.Tr("Couldn't assign some curves to the new center"),
                    I18n.Tr("Warning"),
                    ShowMessageButton.OK,
                    ShowMessageIcon.Warning
                );
            }

            // Taken before any target setting is copied, so undo brings back the target's own
            // group and increments.
            targetOldState.Add(Snapshot.Create(doc, target));

            // The group goes through SetGradeLike with the processor; the other settings are plain
            // property copies.
            target.SetGradeLike(gradeProc, source.GradeLike);
            target.IsOverride = source.IsOverride;
            target.SampleSizeDimension = source.SampleSizeDimension;
            target.Increment = source.Increment;
            // Increments are copied per size name across every size in the table. For sizes S, M
            // and L, three X/Y vectors are read from the source and written to the target.
            foreach (SizeItem size in gradeProc.Table.Sizes)
            {
                string sizeName = size.Name;
                Vector2d dir = source.GetIncrementForSize(sizeName);
                target.SetIncrementForSize(sizeName, dir.X, dir.Y);
            }

            targetNewState.Add(Snapshot.Create(doc, target));

            // Cleared so graded geometry is rebuilt from the new rules and increments. Pinned
            // curves are reevaluated only when the conduit holds some.
            PatternUtility.ClearAllGradedCaches(doc);
            // Init pinning and evaluate it
            GradedLinePinningConduit pinningConduit = GradedLinePinningConduit.Acquire(doc);
            if (pinningConduit.HasCurves)
            {
                pinningConduit.ReevaluatePinnedCurves();
            }

            ToggleSnapPoint(false);
            CenterHideShowRedraw(doc, false);
            // The tuple order is target old, target new, curves old, curves new; UndoRedo unpacks
            // it by this position.
            RegisterUndo(doc, "Grade center transfer", Tuple.Create(targetOldState, targetNewState, curvesOldState, curvesNewState));
            return Result.Success;
        }

        /// <summary>
        /// Undo restores the old snapshots and redo the new ones, target first and then curves.
        /// After each restore, the list entry is replaced by a fresh snapshot of the same object,
        /// taken just after the restore.
        /// </summary>
        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            // The tag must be the four-list tuple registered by Exec; any other tag makes the cast
            // yield null.
            var tuple = tag as Tuple<List<Snapshot>, List<Snapshot>, List<Snapshot>, List<Snapshot>>;
            List<Snapshot> targetOldState = tuple.Item1;
            List<Snapshot> targetNewState = tuple.Item2;
            List<Snapshot> curvesOldState = tuple.Item3;
            List<Snapshot> curvesNewState = tuple.Item4;
            if (!isRedo)
            {
                for (int i = 0; i < targetOldState.Count; i++)
                {
                    targetOldState[i].Restore();
                    targetOldState[i] = Snapshot.Create(doc, targetOldState[i].GradeCenter);
                }
                for (int i = 0; i < curvesOldState.Count; i++)
                {
                    curvesOldState[i].Restore();
                    curvesOldState[i] = Snapshot.Create(curvesOldState[i].Node);
                }
            }
            else
            {
                for (int i = 0; i < targetNewState.Count; i++)
                {
                    targetNewState[i].Restore();
                    targetNewState[i] = Snapshot.Create(doc, targetNewState[i].GradeCenter);
                }
                for (int i = 0; i < curvesNewState.Count; i++)
                {
                    curvesNewState[i].Restore();
                    curvesNewState[i] = Snapshot.Create(curvesNewState[i].Node);
                }
            }

            PatternUtility.ClearAllGradedCaches(doc);
            // Init pinning and evaluate it
            GradedLinePinningConduit pinningConduit = GradedLinePinningConduit.Acquire(doc);
            if (pinningConduit.HasCurves)
            {
                pinningConduit.ReevaluatePinnedCurves();
            }

            // Redraws so the restored centers and curves appear, after the caches were cleared and
            // pins reevaluated the same way as in Exec.
            doc.Views.Redraw();
        }
	}
}
