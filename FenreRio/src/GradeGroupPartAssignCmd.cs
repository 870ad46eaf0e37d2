/*
 * Assigns pattern parts to grading groups by writing a group name onto every node of each part.
 * Exec first gathers the document's group names, then gets a part-to-group map from a dialog in
 * interactive runs or from RunAsMacro in scripted runs. For each node it keeps a triple of the
 * node, its old group and its new group. These triples are used to roll back if the user refuses
 * an overwrite, and they become the undo record that UndoRedo replays. Once the names are written,
 * graded caches are cleared and pinned curves re-evaluated so the display follows the new groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Eto.Forms;

using FenreRio.UX;

using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;

using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  public class GradeGroupPartAssignCmd : GenericGradeCommand
  {
    static GradeGroupPartAssignCmd _instance;

    public GradeGroupPartAssignCmd()
    {
      _instance = this;
    }

    public static GradeGroupPartAssignCmd Instance => _instance;

    public override string EnglishName => "J_GradeGroupPartAssign";

    protected override string CommandContextHelpUrl => Path.Combine (Utility.DocPath, "Grade", "gradegroup.html#partassign");

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      GradeProcessor processor = GradeProcessor.FromDoc(doc);

      // Without a part manager for this document there are no parts to assign, so the command
      // stops before any dialog or prompt appears.
      if (!PartManager.ExistsForDoc (Utility.GetIdFromDoc(doc)))
        return Result.Cancel;

      PartManager pMan = PartManager.AcquireFromDoc(doc);

      List<string> groupNames = new List<string>();
      foreach (var x in processor.Table.Groups)
        groupNames.Add(x.Name);

      // With no groups there is nothing to assign to, and the dialog would have an empty group
      // list.
      if (groupNames.Count == 0)
      {
        RhinoApp.WriteLine(I18n.Tr("There is no grading group in current model. Please create one first"));
        return Result.Failure;
      }

      Dictionary<PatternPart, string> assignments;
      if (mode == RunMode.Interactive)
      {
        using (var gcd = new GradeGroupPartAssignmentDialog(pMan, groupNames))
        {
          if(EtoUtils.ShowSemiModalEto(gcd, doc) && gcd.DialogResult == DialogResult.Ok)
          {
            assignments = gcd.GetAssignments();
          }
          else
          {
            return Result.Cancel;
          }
        }
      }
      else
      {
        assignments = this.RunAsMacro (pMan);
      }

      // RunAsMacro returns an empty map both when cancelled and when input ended before a complete
      // part and group pair was given.
      if (assignments.Count == 0)
      {
        // no failure indicator for dialog cancel
        return Result.Cancel;
      }

      // Each triple holds the node, the group it had before this run and the group written to it;
      // UndoRedo picks Item2 or Item3 from these.
      List<Tuple<PatternNode, string, string>> undoData = new List<Tuple<PatternNode, string, string>>();
      // Once the user agrees to overwrite, the question is not asked again for the rest of this
      // run.
      bool sureOverwrite = false;

      foreach (KeyValuePair<PatternPart, string> kv in assignments)
      {
        string targetGroup = kv.Value;
        // An unknown name is only reported and is still written to the nodes below; an empty
        // target skips the check and is written as it is.
        if (!string.IsNullOrEmpty(targetGroup) && !groupNames.Contains(targetGroup))
          RhinoApp.WriteLine(I18n.Tr("Cannot find a grading group with name") + " " + targetGroup);

        foreach (var node in kv.Key.Nodes)
        {
          // The old value is recorded before the prompt below, so if the user answers No, nodes of
          // earlier parts are restored from it before the command stops.
          undoData.Add(Tuple.Create(node, node.GradeLikeGroup, targetGroup));

          // The question is asked only in interactive runs and only for a node that already has a
          // different, non-empty group; scripted runs overwrite without asking.
          if (!sureOverwrite && mode == RunMode.Interactive && !string.IsNullOrEmpty(node.GradeLikeGroup) && targetGroup != node.GradeLikeGroup)
          {
            var msgResult = MessageBox.Show(I18n.Tr("Some entities in selected parts have already a grading group assigned. Do you want to overwrite it?"),
              I18n.Tr("Grading group overwrite"),
              MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default);
            if (msgResult == DialogResult.No)
            {
              // Walking backwards restores nodes in reverse write order, so a node recorded twice
              // ends with its earliest old value.
              for (int i = undoData.Count - 1; i >= 0; i--)
                undoData[i].Item1.GradeLikeGroup = undoData[i].Item2;
              return Result.Cancel;
            }

            sureOverwrite = true;
          }

          node.GradeLikeGroup = targetGroup;
        }
      }

      // Cached graded results depend on group membership, so they are dropped before the pinned
      // curves are re-evaluated from the new assignments.
      PatternUtility.ClearAllGradedCaches(doc);
      GradedLinePinningConduit.Acquire(doc).ReevaluatePinnedCurves();
      // Reached only when no overwrite was refused, so the undo record matches exactly what was
      // written.
      RegisterUndo(doc, "Grade group part assign", undoData);

      doc.Objects.UnselectAll();
      doc.Views.Redraw();
      return Result.Success;
    }

    /// <summary>
    /// Reads part and group names alternately from the command line, starting with a part name. For
    /// example, typing "Front", "A", "Back", "B" and then Enter gives two entries: Front to A and
    /// Back to B. A group name is not checked here.
    /// </summary>
    Dictionary<PatternPart, string> RunAsMacro(PartManager pMan)
    {
      Dictionary<PatternPart, string> assignments = new Dictionary<PatternPart, string>();

      using (GetString gs = new GetString())
      {
        gs.AcceptNothing(true);

        PatternPart part = null;
        string groupName = null;

        bool toGetPart = true;

        if (toGetPart)
          gs.SetCommandPrompt("Enter part name");
        else
          gs.SetCommandPrompt("Enter grading group name");

        var result = gs.Get();
        while (result == GetResult.String)
        {
          if (toGetPart)
          {
            // A name that matches no pattern part ends input, keeping the pairs gathered so far.
            part = pMan.Get(gs.StringResult()) as PatternPart;
            if (part == null)
              break;
          }
          else
          {
            groupName = gs.StringResult();
            // A part and a group name together form one entry; both are then reset for the next
            // pair.
            if (part != null)
            {
              assignments.Add(part, groupName);
              part = null;
              groupName = null;
            }
          }

          toGetPart = !toGetPart;
          if (toGetPart)
            gs.SetCommandPrompt("Enter part name");
          else
            gs.SetCommandPrompt("Enter grading group name");

          result = gs.Get();
        }

        // Enter on an empty prompt (allowed by AcceptNothing) ends the loop and keeps the pairs,
        // while Escape discards them all.
        if (result == GetResult.Cancel)
          assignments.Clear(); // cancel was requested
      }

      return assignments;
    }

    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      base.UndoRedo(isRedo, doc, tag);

      List<Tuple<PatternNode, string, string>> undoData = tag as List<Tuple<PatternNode, string, string>>;
      foreach(var trip in undoData)
      {
        // Redo writes the new group (Item3) and undo the old one (Item2), node by node.
        string destGroup = isRedo ? trip.Item3 : trip.Item2;
        trip.Item1.GradeLikeGroup = destGroup;
      }
    }
  }
}
