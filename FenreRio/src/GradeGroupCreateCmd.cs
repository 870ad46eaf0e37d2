/*
 * Adds a new grade group to the document's grade table. The name comes from an edit box in
 * interactive mode or a command-line string otherwise. A name already in use gets a numeric suffix
 * until it is unique. The table and the new group form the undo record: undo removes that group
 * instance and redo adds it back, refreshing the grade table panel each time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

using IxdeTo;
using IxdeTo.Grade;
using FenreRio.UX;

namespace FenreRio
{
    [Guid("a936a23b-4c56-45aa-b825-f5b5b4099229")]
	public class GradeGroupCreateCmd : GenericGradeCommand
    {
        /// <summary>
        /// Set by the constructor to the most recently created instance and returned by Instance.
        /// </summary>
        private static GradeGroupCreateCmd _instance;

        public GradeGroupCreateCmd()
        {
            _instance = this;
        }

        public static GradeGroupCreateCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get
            {
                return "J_GradeGroupCreate";
            }
        }

        protected override string CommandContextHelpUrl
        {
            get { return Path.Combine(Utility.DocPath, "Grade", "gradegroup.html"); }
        }

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            GradeTable table = GradeProcessor.FromDoc(doc).Table;
            string groupName = string.Empty;

            if (mode == RunMode.Interactive)
            {
                // The edit box suggests "Group"; closing it without confirming cancels the
                // command.
                if (!Utility.ShowEditBox(
                    I18n.Tr("Select group name"),
                    I18n.Tr("Group name"),
                    "Group",
                    false,
                    out groupName))
                    return Result.Cancel;
            }
            else
            {
                using (GetString getString = new GetString())
                {
                    if (getString.Get() != GetResult.String)
                        return Result.Cancel;
                    groupName = getString.StringResult();
                }
            }

            // An empty name adds nothing and ends with Cancel.
            if (!string.IsNullOrEmpty(groupName))
            {
                string targetGroupName = groupName;
                int i = 0;

                // The suffix is always appended to the entered name. If "Group" exists, the next
                // candidate is "Group 0"; if that exists too, "Group 1", and so on. Matching is an
                // exact string comparison.
                while (table.Groups.FindIndex(x => x.Name == targetGroupName) != -1)
                {
                    targetGroupName = groupName + " " + i;
                    i++;
                }

                GradeGroup gradeGr = new GradeGroup(targetGroupName, table);
                table.Groups.Add(gradeGr);

                // The group object itself is stored, so undo and redo remove and re-add this same
                // instance.
                RegisterUndo(doc, "Grade group create", Tuple.Create(table, gradeGr));
                GradeTablePanel.Refresh();
                return Result.Success;
            }

            return Result.Cancel;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);
            var tuple = tag as Tuple<GradeTable, GradeGroup>;
            GradeTable table = tuple.Item1;
            GradeGroup group = tuple.Item2;
            if (!isRedo)
            {
                table.Groups.Remove(group);
            }
            else
            {
                table.Groups.Add(group);
            }
            GradeTablePanel.Refresh();
        }
	}
}
