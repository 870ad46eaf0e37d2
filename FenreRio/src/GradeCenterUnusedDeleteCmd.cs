/*
 * Deletes every grade center the processor reports as unused. A center with a grade point node is
 * removed by deleting that point's Rhino object and notifying the node, and the curves assigned to
 * it are collected. A center without such a node is removed from the processor by name. If fewer
 * centers are removed than were found, the removed ones are added back and the command fails.
 * Otherwise a single undo record keeps the processor, the removed centers, the collected curves
 * and their anchor rules.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Rhino;
using Rhino.Commands;
using Rhino.UI;

using IxdeTo;
using IxdeTo.Grade;

namespace FenreRio
{
    public class GradeCenterUnusedDeleteCmd : GenericGradeCommand
    {
        /// <summary>
        /// Set by the constructor to the most recently created instance and returned by Instance.
        /// </summary>
        private static GradeCenterUnusedDeleteCmd _instance;

        public GradeCenterUnusedDeleteCmd()
        {
            _instance = this;
        }

        public static GradeCenterUnusedDeleteCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get
            {
                return "J_GradeCenterUnusedDelete";
            }
        }

        protected override string CommandContextHelpUrl
        {
            get { return Path.Combine(Utility.DocPath, "Grade", "gradecenter.html#delete_unused"); }
        }

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            GradeProcessor gradeProc = GradeProcessor.FromDoc(doc);

            List<GradeCenter> unusedCenter = gradeProc.GetUnusedCenter();

            // With nothing to delete the command reports Success and registers no undo.
            if (unusedCenter.Count == 0)
            {
                RhinoApp.WriteLine(I18n.Tr("There are no unused grading centers"));
                return Result.Success;
            }

            List<BaseCurveNode> curves = new List<BaseCurveNode>();
            List<GradeCenter> deletedCenters = new List<GradeCenter>();

            // The meter runs from 0 to the number of unused centers and advances by one per
            // center, whichever branch handled it.
            StatusBar.ShowProgressMeter(0, unusedCenter.Count, I18n.Tr("Removing centers"), true, true);

            foreach (GradeCenter gc in unusedCenter)
            {
                // try removing associated point
                GradePointNode pointNode = NodeRegistry.Get<GradePointNode>(doc, gc.PointId);
                // On this branch the center always counts as deleted. The other branch counts a
                // center only when RemoveCenter reports true.
                if (pointNode != null)
                {
                    // accumulate associated curves
                    curves.AddRange(gradeProc.GetAssignedCurve(gc.Name, true));

                    // remove the associated point/gc
                    Utility.DeleteRhinoObject(doc, pointNode.RhinoId);
                    // The node is told its Rhino object is gone right after the object is deleted.
                    pointNode.LostObjectConnection(doc);
                    deletedCenters.Add(gc);
                }
                else
                {
                    if (gradeProc.RemoveCenter(gc.Name))
                    {
                        deletedCenters.Add(gc);
                    }
                }

                StatusBar.UpdateProgressMeter(1, false);
            }

            StatusBar.HideProgressMeter();

            // Example: 3 unused centers with 2 removed gives 2 to restore, a Failure result and no
            // undo record.
            if (deletedCenters.Count != unusedCenter.Count)
            {
                RhinoApp.WriteLine(I18n.Tr("Not every unused grading center have been deleted"));
                RestoreCenters(gradeProc, deletedCenters);
                return Result.Failure;
            }

            List<GradeAnchorRule> rules = new List<GradeAnchorRule>();
            // rules[i] is the anchor rule of curves[i]; undo relies on this index pairing.
            foreach (BaseCurveNode c in curves)
            {
                rules.Add(c.AnchorRule);
            }

            RegisterUndo(doc, "Unused grade center delete", Tuple.Create(gradeProc, deletedCenters, curves, rules));

            RhinoApp.WriteLine(I18n.Tr("All unused grading center have been deleted"));

            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            var tuple = tag as Tuple<GradeProcessor, List<GradeCenter>, List<BaseCurveNode>, List<GradeAnchorRule>>;
            GradeProcessor gradeProc = tuple.Item1;
            List<GradeCenter> deletedCenters = tuple.Item2;
            List<BaseCurveNode> curves = tuple.Item3;
            List<GradeAnchorRule> rules = tuple.Item4;
            if (isRedo)
            {
                // detach anchor rule from curve
                foreach (BaseCurveNode c in curves)
                {
                    // Redo gives each collected curve a fresh SimpleAnchorRule before the centers
                    // are removed again by name.
                    c.AssignGradeAnchorRule(gradeProc, new SimpleAnchorRule());
                }

                // remove the centers
                foreach (GradeCenter gc in deletedCenters)
                {
                    gradeProc.RemoveCenter(gc.Name);
                }
            }
            else
            {
                // restore centers
                RestoreCenters(gradeProc, deletedCenters);

                // reassign anchor rule
                for (int i = 0; i < curves.Count; i++)
                {
                    curves[i].AssignGradeAnchorRule(gradeProc, rules[i]);
                }
            }
        }

        /// <summary>
        /// Adds each center back to the processor in list order. Used both to roll back a partial
        /// delete and to undo.
        /// </summary>
        private void RestoreCenters(GradeProcessor proc, List<GradeCenter> centerDelete)
        {
            foreach (GradeCenter c in centerDelete)
            {
                proc.AddCenter(c);
            }
        }
    }
}
