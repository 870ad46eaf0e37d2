/*
 * Renames a grading group, chosen from a list in interactive runs or typed in scripted runs. The
 * new name is made unique within the group table by appending a counter, then applied through the
 * group's Rename with the document id. The group object and both names are stored as the undo
 * record, and the grade table panel is refreshed after the rename and after each undo or redo.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using Eto.Forms;

using IxdeTo;
using IxdeTo.Grade;

using FenreRio.UX;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;
using static System.Collections.Specialized.BitVector32;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("ae9d03b6-64c8-41d0-b5c3-fc7498fd49cc")]
  public class GradeGroupRenameCmd : GenericGradeCommand
  {
    static GradeGroupRenameCmd _instance;

    public GradeGroupRenameCmd()
    {
      _instance = this;
    }

    public static GradeGroupRenameCmd Instance => _instance;

    public override string EnglishName => "J_GradeGroupRename";

    protected override string CommandContextHelpUrl => Path.Combine (Utility.DocPath, "Grade", "gradegroup.html");

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      GradeProcessor processor = GradeProcessor.FromDoc(doc);

      string groupName = "";
      if (mode == RunMode.Interactive)
      {
        var nameList = processor.Table.Groups.Select(x => x.Name).ToList();
        groupName = (string)Rhino.UI.Dialogs.ShowComboListBox(I18n.Tr("Rename group"), I18n.Tr("Please select which group to rename"), nameList);
      }
      else
      {
        var result = RhinoGet.GetString(I18n.Tr("Type the name of the group to rename"), false, ref groupName);
        if (result != Result.Success)
          return Result.Cancel;
      }

      if (string.IsNullOrEmpty(groupName))
        return Result.Cancel;

      // A typed name must equal an existing group name exactly; otherwise the command cancels.
      var group = processor.Table.Groups.Find(x => x.Name == groupName);
      if (group == null)
        return Result.Cancel;

      if (mode == RunMode.Interactive)
      {
        // The edit box starts filled with the current name, and its result replaces groupName.
        if (!Utility.ShowEditBox(I18n.Tr("Group name"), I18n.Tr("Rename group"), groupName, false, out groupName))
          return Result.Cancel;
      }
      else
      {
        var result = RhinoGet.GetString(I18n.Tr("Type in the new name"), false, ref groupName);
        if (result != Result.Success)
          return Result.Cancel;
      }

      string originalName = group.Name;

      // Example: asking for "Back" while "Back" and "Back 0" exist yields "Back 1". The group
      // being renamed is still in the table, so keeping its own current name also gets a suffix.
      string targetGroupName = groupName;
      int suffix = 0;
      while (processor.Table.Groups.FindIndex(x => x.Name == targetGroupName) != -1)
      {
        targetGroupName = groupName + " " + suffix.ToString();
        ++suffix;
      }

      uint docId = Utility.GetIdFromDoc(doc);
      group.Rename(docId, targetGroupName);

      // The record holds the group object itself plus the original and final suffixed names, so
      // undo and redo act on that same group.
      this.RegisterUndo(doc, "Grade group rename", Tuple.Create(group, originalName, targetGroupName));
      GradeTablePanel.Refresh();

      return Result.Success;
    }

    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      base.UndoRedo(isRedo, doc, tag);

      var data = tag as Tuple<GradeGroup, string, string>;
      var group = data.Item1;
      var originalName = data.Item2;
      var targetGroupName = data.Item3;

      uint docId = Utility.GetIdFromDoc(doc);
      // Undo restores the original name and redo the final suffixed one, both through the same
      // Rename call used by Exec.
      if (!isRedo)
        group.Rename(docId, originalName);
      else
        group.Rename(docId, targetGroupName);

      GradeTablePanel.Refresh();
    }
  }
}
