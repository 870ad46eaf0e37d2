/*
 * Edits one existing print box. The user picks it while every other node type is locked, and it
 * must have a curve object as its parent. The current state is stored as an undo snapshot before
 * the dialog or command-line options change it. Either cancel path restores that snapshot; a
 * confirmed edit is evaluated through EvaluateEdit and then stored as the redo snapshot.
 */
using System;
using System.Runtime.InteropServices;
using Eto.Forms;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;

namespace FenreRio
{
  [Guid("1584e53a-8216-4017-a633-5c707ed4e8c4")]
  public class PrintBoxEditCmd : NodeEditCommand
  {
    static PrintBoxEditCmd _instance;

    public PrintBoxEditCmd()
    {
      _instance = this;
    }

    public static PrintBoxEditCmd Instance => _instance;

    public override string EnglishName => "J_PrintBoxEdit";

    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\printbox.html";

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      PrintBoxNode nodeToEdit = null;
      CurveObject parentObject;

      using (var go = new CustomGetObject(doc, mode))
      {
        using (NodeLocker.AllExcept<PrintBoxNode>(doc))
        {
          // get print box to edit
          go.SetCommandPrompt(I18n.Tr("Select print box to edit"));
          var result = go.Get();
          if (result != GetResult.Object)
          {
            return Result.Cancel;
          }

          nodeToEdit = go.GetNode(true) as PrintBoxNode;
        }
      }

      if (nodeToEdit == null)
      {
        RhinoApp.WriteLine(I18n.Tr("Select curve is not a print box"));
        return Result.Cancel;
      }

      // A print box whose parent cannot be read as a curve object is rejected before anything is
      // changed.
      parentObject = nodeToEdit.GetParentObject(doc) as CurveObject;
      if (parentObject == null)
      {
        RhinoApp.WriteLine(I18n.Tr("Cannot retrieve base line for print box"));
        return Result.Cancel;
      }

      ShowNode(doc, nodeToEdit);
      // Taken before any change, so UndoSnapshot[0] holds the pre-edit state used by both cancel
      // paths and by EvaluateEdit.
      FillUndoSnapshot(nodeToEdit);

      // show Eto dialog
      if (mode == RunMode.Interactive)
      {
        using (var dlg = new PrintBoxDialog(nodeToEdit, true))
        {
          if (!dlg.ShowSemiModalEto(doc))
          {
            Utility.RestoreAndEvaluate(UndoSnapshot[0], nodeToEdit, doc);
            return Result.Cancel;
          }
        }
      }
      else
      {
        // Reuses the create command's option prompt, prefilled from this box's current values.
        if (!PrintBoxCreateCmd.RunAsMacro(nodeToEdit))
        {
          Utility.RestoreAndEvaluate(UndoSnapshot[0], nodeToEdit, doc);
          return Result.Cancel;
        }
      }

      if (!Utility.EvaluateEdit(doc, nodeToEdit, UndoSnapshot[0]))
      {
        return Result.Failure;
      }
      // The redo snapshot is taken only after a successful evaluation.
      FillRedoSnapshot(nodeToEdit);
      
      doc.Views.Redraw();
      return Result.Success;
    }

  }

}
