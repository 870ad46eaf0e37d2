/*
 * Edits existing mirror nodes, with undo support from the NodeEditCommand base. Only MirrorNode
 * objects can be picked, and each one is shown and snapshotted before any change. A single mirror
 * is edited in MirrorDialog, or in scripted runs by picking a new mirror line and running
 * MirrorCreateCmd.RunAsMacro; cancelling restores the snapshot. When several mirrors are selected,
 * they all get one newly picked mirror line and each is re-evaluated and snapshotted for redo.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Eto.Forms;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  [Guid("33b5024f-aeb5-48b7-96b2-c6ad8cb1a454")]
  public class MirrorEditCmd : NodeEditCommand
  {
    private static MirrorEditCmd _instance;
    public MirrorEditCmd()
    {
      _instance = this;
    }

    public static MirrorEditCmd Instance => _instance;

    public override string EnglishName => "J_MirrorEdit";

    protected override string CommandContextHelpUrl => Utility.DocPath + @"\Pattern\mirror.html";

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      var selectedMirrors = new List<MirrorNode>();

      using (var go = new CustomGetObject(doc, mode))
      using (NodeLocker.AllExcept<MirrorNode>(doc))
      {
        go.SetCommandPrompt(I18n.Tr("Please select the mirrored line to edit"));
        if (go.GetMultiple(1, -1) != GetResult.Object)
          return Result.Cancel;

        foreach (var node in go.GetNodes(true))
        {
          if (node is MirrorNode obj)
            selectedMirrors.Add(obj);
        }
      }

      if (selectedMirrors.Count == 0)
      {
        RhinoApp.WriteLine(I18n.Tr("Selected objects are not a mirror line"));
        return Result.Cancel;
      }

      // Snapshots are taken in selection order, so UndoSnapshot[0] belongs to the first node.
      foreach (var selectedMirror in selectedMirrors)
      {
        ShowNode(doc, selectedMirror);
        FillUndoSnapshot(selectedMirror);
      }

      if (selectedMirrors.Count == 1)
      {
        MirrorNode pn = selectedMirrors[0];
        var selectedMirroredLine = Utility.FindObject(doc, pn.RhinoId) as CurveObject;
        var lineToMirror = pn.GetParentObject(doc) as CurveObject;
        // The edit needs the original line the mirror was built from.
        if (lineToMirror == null)
        {
          RhinoApp.WriteLine(I18n.Tr("Cannot find base object for the given mirror line"));
          return Result.Failure;
        }
        if (mode == RunMode.Interactive)
        {
          // The mirrored curve is hidden while the dialog is open and shown again on both the
          // cancel and the accept path.
          selectedMirroredLine.Attributes.Visible = false;
          selectedMirroredLine.CommitChanges();

          using (var dialog = new MirrorDialog(pn))
          {
            EtoUtils.ShowSemiModalEto(dialog, doc, null);

            if (dialog.DialogResult != DialogResult.Ok)
            {
              selectedMirroredLine.Attributes.Visible = true;
              selectedMirroredLine.CommitChanges();
              // Cancel rolls the node back to its pre-edit state and evaluates it again.
              Utility.RestoreAndEvaluate(UndoSnapshot[0], pn, doc);
              return Result.Cancel;
            }
          }
          selectedMirroredLine.Attributes.Visible = true;
          selectedMirroredLine.CommitChanges();
        }
        else
        {
          using (var go = new CustomGetObject(doc, mode))
          {
            go.SetCommandPrompt(I18n.Tr("Please select new mirror line" ));
            go.DisablePreSelect();
            // Picking nothing keeps the existing mirror line and moves on to the partial options.
            if (go.Get() == GetResult.Object)
              pn.MirrorLine = go.GetNode(true).RhinoId;
          }
          if (!MirrorCreateCmd.RunAsMacro(ref pn, lineToMirror))
          {
            Utility.RestoreAndEvaluate(UndoSnapshot[0], pn, doc);
            return Result.Cancel;
          }
        }

        // A failed evaluation returns Failure before any redo snapshot is taken.
        if (!Utility.EvaluateEdit(doc, pn, UndoSnapshot[0]))
          return Result.Failure;

        FillRedoSnapshot(pn);
      }
      else
      {
        CurveObject newMirrorLine;

        //Editing multi mirror line
        using (var go = new CustomGetObject(doc, mode))
        {
          go.SetCommandPrompt(I18n.Tr("Please select new mirror line" ));
          if (go.Get() != GetResult.Object)
            return Result.Cancel;

          newMirrorLine = go.Obj as CurveObject;
        }

        // A pick that is not a curve leaves all mirrors unchanged.
        if (newMirrorLine != null)
        {
          foreach (var mirrorLine in selectedMirrors)
          {
            // Every selected mirror is pointed at the same new line, re-evaluated and then
            // snapshotted for redo.
            mirrorLine.MirrorLine = newMirrorLine.Id;
            mirrorLine.EvaluateNode();
            FillRedoSnapshot(mirrorLine);
          }
        }
      }

      doc.Views.Redraw();
      return Result.Success;
    }
  }
}
