/*
 * Edits an existing decoration. The user selects it and an undo snapshot is taken. Its options are
 * then changed through the same dialog or through the creation command's command-line prompts.
 * Finally the node is re-evaluated against the snapshot, and a redo snapshot is recorded on
 * success.
 */
using System;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using System.Runtime.InteropServices;
using Eto.Forms;

namespace FenreRio
{
    [Guid("cceba4bb-347a-4396-b547-9e95a8d178ba")]
  public class DecorationEditCmd : NodeEditCommand
  {
    private static DecorationEditCmd _instance;

    public DecorationEditCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of this command.</summary>
    public static DecorationEditCmd Instance => _instance;

    public override string EnglishName => "J_DecorationEdit";

    protected override string CommandContextHelpUrl =>
      Utility.DocPath + @"\Pattern\decoration.html";

    /// <returns>
    /// Success: if succesful edit of pattern node.<br/>
    /// Cancel: if user cancel command.<br/>
    /// Failure: if input not allowed, or error on node evaluation.
    /// </returns>
    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      DecorationNode decorationNode = null;
      using (var getObj = new CustomGetObject(doc, mode))
      {
        // avoid the selection confusion (otherwise underlying curve is taken)
        using (NodeLocker.AllExcept<DecorationNode>(doc))
        {
          getObj.SetCommandPrompt(I18n.Tr("Please select the decoration to edit"));
          if (getObj.GetMultiple(1, -1) != GetResult.Object)
            return Result.Cancel;
          // Resolves the pick to its node; a node that is not a DecorationNode becomes null and
          // ends the command below.
          decorationNode = getObj.GetNode(true) as DecorationNode;
        }
        if (decorationNode == null)
        {
          RhinoApp.WriteLine(I18n.Tr("Selected object is not a decoration"));
          return Result.Cancel;
        }
      }

      ShowNode(doc, decorationNode);
      // Must come before the dialog: UndoSnapshot[0] holds the state used by the cancel path and
      // by EvaluateEdit.
      FillUndoSnapshot(decorationNode);

      if (mode == RunMode.Interactive)
      {
        using (var dialog = new DecorationDialog(decorationNode))
        {
          bool dialogResult = EtoUtils.ShowSemiModalEto(dialog, doc, null);
          if (!dialogResult)
          {
            // The dialog is given the live node, so a cancel puts back the snapshot state and
            // evaluates it again.
            Utility.RestoreAndEvaluate(UndoSnapshot[0], decorationNode, doc);
            return Result.Cancel;
          }
        }
      }
      else
      {
        if (!DecorationCreateCmd.RunAsMacro(ref decorationNode, doc))
          return Result.Cancel;
      }

      if (!Utility.EvaluateEdit(doc, decorationNode, UndoSnapshot[0]))
        return Result.Failure;

      // Recorded only after EvaluateEdit succeeded; every earlier exit returns without a redo
      // snapshot.
      FillRedoSnapshot(decorationNode);

      doc.Objects.UnselectAll();
      return Result.Success;
    }
  }
}
