/*
 * Deletes a named grade group chosen from a list box in interactive mode or typed at the command
 * line otherwise. Before deleting, it gathers the centers that use the group and the pattern nodes
 * that reference it. In interactive mode it asks for confirmation when any exist. These lists go
 * to group.Delete and are stored with the group for undo, which re-adds the group and sets each
 * gathered item back to the group's name; redo calls Delete again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;

using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.UI;

using IxdeTo;
using IxdeTo.Grade;
using FenreRio.UX;

namespace FenreRio
{
    [Guid("e7731c38-97bd-493e-88ba-d1e4c001ec0c")]
	public class GradeGroupDeleteCmd : GenericGradeCommand
	{
        /// <summary>
        /// Set by the constructor to the most recently created instance and returned by Instance.
        /// </summary>
        private static GradeGroupDeleteCmd _instance;

        public GradeGroupDeleteCmd()
        {
            _instance = this;
        }

        public static GradeGroupDeleteCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get
            {
                return "J_GradeGroupDelete";
            }
        }

        protected override string CommandContextHelpUrl
        {
            get { return Path.Combine(Utility.DocPath, "Grade", "gradegroup.html"); }
        }

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            var gradeProc = GradeProcessor.FromDoc(doc);
            string groupName = "";

            // Select the deleted group
            if (mode == RunMode.Interactive)
            {
                // The list box result is cast to string; a null result stays null and is caught by
                // the empty-name check below.
                groupName = (string)Dialogs.ShowListBox(
                    I18n.Tr("Delete group"),
                    I18n.Tr("Please select which group to delete"),
                    gradeProc.Table.Groups.Select((GradeGroup x) => x.Name).ToList());
            }
            else if (RhinoGet.GetString(I18n.Tr("Type the name of the group to rename"), false, ref groupName) != Result.Success)
            {
                return Result.Cancel;
            }

            // Check for no string
            if (string.IsNullOrEmpty(groupName))
            {
                return Result.Cancel;
            }

            // Get the grade group from the grade processor
            GradeGroup group = gradeProc.Table.Groups.Find((GradeGroup x) => x.Name == groupName);
            if (group == null)
            {
                return Result.Cancel;
            }

            // Get assignements
            List<GradeCenter> centersAssigned = gradeProc.GetGradeLikeCenters(groupName);
            // Gathered before the delete so undo can reassign exactly these items. The third
            // argument is passed as false.
            List<PatternNode> curvesAssigned = NodeRegistry.GetGradeLike(doc.GetIdFromDoc(), group, false);

            if (mode == RunMode.Interactive)
            {
                // Confirmation is asked only when the group has assignments; answering No cancels
                // with nothing changed. Scripted runs delete without asking.
                if ((centersAssigned.Count > 0 || curvesAssigned.Count > 0) &&
                    Dialogs.ShowMessage(
                        I18n.Tr("The group has some assignement, do you want to delete it?"),
                        I18n.Tr("Delete group"),
                        ShowMessageButton.YesNo,
                        ShowMessageIcon.Information) == ShowMessageResult.No)
                {
                    return Result.Cancel;
                }
            }

            group.Delete(doc.GetIdFromDoc(), centersAssigned, curvesAssigned);

            RegisterUndo(doc, "Grade group delete", Tuple.Create(group, centersAssigned, curvesAssigned));
            GradeTablePanel.Refresh();
            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            var tuple = tag as Tuple<GradeGroup, List<GradeCenter>, List<PatternNode>>;
            var gradeProc = GradeProcessor.FromDoc(doc);
            GradeGroup group = tuple.Item1;
            List<GradeCenter> centersAssigned = tuple.Item2;
            List<PatternNode> curvesAssigned = tuple.Item3;
            if (!isRedo)
            {
                // The group is appended to the end of the list, which may not be the position it
                // held before.
                gradeProc.Table.Groups.Add(group);
                foreach (GradeCenter gc in centersAssigned)
                {
                    gc.SetGradeLike(gradeProc, group.Name);
                }
                foreach (PatternNode node in curvesAssigned)
                {
                    node.GradeLikeGroup = group.Name;
                }
            }
            else
            {
                group.Delete(doc.GetIdFromDoc(), centersAssigned, curvesAssigned);
            }
            GradeTablePanel.Refresh();
        }
	}

}
