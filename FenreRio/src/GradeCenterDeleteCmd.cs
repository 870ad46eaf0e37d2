/*
 * Deletes a grade center picked by snapping to center positions. Center points are shown and
 * snapping is enabled for the pick, and every exit path calls CenterHideShowRedraw with false to
 * reverse that. Before the center is removed, the nodes assigned to it are snapshotted, and the
 * undo record keeps the center plus those snapshots. Undo re-adds the center and restores the
 * nodes, while redo only removes the center from the processor again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace FenreRio
{
    [Guid("234ef786-a238-4eda-8c17-0b3df7c15bab")]
    public class GradeCenterDeleteCmd : GenericGradeCommand
    {
        static GradeCenterDeleteCmd _instance;

        public GradeCenterDeleteCmd()
        {
            _instance = this;
        }

        public static GradeCenterDeleteCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "J_GradeCenterDelete";

        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Grade", "gradecenter.html");

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            var proc = GradeProcessor.FromDoc(doc);

            GradeCenter center = null;

            CenterHideShowRedraw(doc, true);
            ToggleSnapPoint(true);

            using (var getPoint = new GetPoint())
            {
                // Each existing center position becomes a snap point, so the picked point can land
                // exactly on a center.
                foreach (var gradeCenter in proc.Centers)
                {
                    getPoint.AddSnapPoint(gradeCenter.Position);
                }

                getPoint.SetCommandPrompt(I18n.Tr("Please select the point to delete"));

                var getResult = getPoint.Get();
                if (getResult != GetResult.Point)
                {
                    ToggleSnapPoint(false);
                    CenterHideShowRedraw(doc, false);
                    return Result.Cancel;
                }

                var point = getPoint.Point();

                center = proc.GetCenter(point, true);
            }

            ToggleSnapPoint(false);
            // A point that matches no center ends the command quietly, with no deletion.
            if (center == null)
            {
                CenterHideShowRedraw(doc, false);
                return Result.Cancel;
            }

            // If curves are anchored to the center, ask before proceeding
            if (proc.GetAssignedCurve(center.Name, false).Count > 0 && mode == RunMode.Interactive)
            {
                if (Rhino.UI.Dialogs.ShowMessage(I18n.Tr("You are about to delete a center with anchored lines, do you want to proceed?"), I18n.Tr("Grade center delete"), ShowMessageButton.YesNo, ShowMessageIcon.Information) == ShowMessageResult.No)
                {
                    CenterHideShowRedraw(doc, false);
                    return Result.Cancel;
                }
            }

            // Create snapshots of aplicable nodes
            var affectedNodes = proc.GetAssignedCurve(center.Name, true);
            var snapshots = new List<Snapshot>();
            foreach (var node in affectedNodes)
            {
                snapshots.Add(Snapshot.Create(node));
            }

            // Remove the center from the grading center list
            if (!proc.RemoveCenter(center.Name))
            {
                CenterHideShowRedraw(doc, false);
                return Result.Failure;
            }

            // Get the physical point and remove it if it exists
            var node1 = NodeRegistry.Get<GradePointNode>(doc, center.PointId);
            if (node1 != null)
            {
                // The Rhino object is deleted first, and then the node is told it has lost its
                // object connection.
                Utility.DeleteRhinoObject(node1.GetDoc(), node1.RhinoId);
                node1.LostObjectConnection(doc);
            }

            // Register the undo
            this.RegisterUndo(doc, "Grade center delete", Tuple.Create(center, snapshots));

            CenterHideShowRedraw(doc, false);
            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);

            Tuple<GradeCenter, List<Snapshot>> tuple = tag as Tuple<GradeCenter, List<Snapshot>>;

            GradeProcessor proc = GradeProcessor.FromDoc(doc);
            GradeCenter center = tuple.Item1;
            List<Snapshot> snaps = tuple.Item2;

            if (!isRedo)
            {
                proc.AddCenter(center);
                // After each node is restored, its list entry is replaced with a fresh snapshot of
                // the node as it now stands.
                for (int i = 0; i < snaps.Count; i++)
                {
                    snaps[i].Restore();
                    snaps[i] = Snapshot.Create(snaps[i].Node);
                }
            }
            else proc.RemoveCenter(center.Name);
        }
    }
}
