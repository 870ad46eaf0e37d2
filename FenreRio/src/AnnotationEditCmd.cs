/*
 * Edits an existing annotation node. While the user picks, every node except annotations is
 * locked, and the pick is then resolved to an AnnotationNode. An undo snapshot is recorded, and
 * the same dialog or macro options as creation are shown. On cancel the snapshot is restored and
 * re-evaluated. On success Utility.EvaluateEdit checks the edit against the snapshot, a redo
 * snapshot is taken, and the values become the create command's defaults.
 */
using System;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("2e5b8763-0ab7-4695-8dac-b1a53d04d4ac")]
  public class AnnotationEditCmd : NodeEditCommand
  {
    static AnnotationEditCmd _instance;

    public AnnotationEditCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the AnnotationEdit command.</summary>
    public static AnnotationEditCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName => "J_AnnotationEdit";

    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\annotation.html";

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      AnnotationNode node = null;
      // The lock scope closes once the node is resolved, so other nodes stay locked only during
      // selection.
      using (NodeLocker.AllExcept<AnnotationNode>(doc))
      {
        using (CustomGetObject go = new CustomGetObject(doc, mode))
        {
          go.SetCommandPrompt(I18n.Tr("Please select the Annotation to edit"));
          go.ChangeGeometryFilter(ObjectType.Annotation | ObjectType.Curve);
          // At least one object must be picked. The cast below yields null when the resolved node
          // is not an annotation.
          if (go.GetMultiple(1, -1) != GetResult.Object)
            return Result.Cancel;
          node = go.GetNode(true) as AnnotationNode;
        }
      }

      if (node == null)
      {
        RhinoApp.WriteLine(I18n.Tr("Selected object is not an annotation"));
        return Result.Cancel;
      }
      ShowNode(doc, node);
      // This snapshot is taken before any change, so UndoSnapshot[0] holds the original state used
      // by both cancel paths and EvaluateEdit.
      FillUndoSnapshot(node);

      if (mode == RunMode.Interactive)
      {
        // The node is hidden while the dialog is open and shown again before the result is
        // checked, so it is visible on every exit path.
        node.SetVisibility(false);
        using (AnnotationDialog dialog = new AnnotationDialog(node))
        {
          EtoUtils.ShowSemiModalEto(dialog, doc, null);
          node.SetVisibility(true);

          if (dialog.DialogResult != Eto.Forms.DialogResult.Ok)
          {
            Utility.RestoreAndEvaluate(UndoSnapshot[0], node, doc);
            return Result.Cancel;
          }
        }
      }
      else
      {
        if (!AnnotationCreateCmd.RunAsMacro(ref node, doc))
        {
          Utility.RestoreAndEvaluate(UndoSnapshot[0], node, doc);
          return Result.Cancel;
        }
      }

      if (!Utility.EvaluateEdit(doc, node, UndoSnapshot[0]))
        return Result.Failure;
      FillRedoSnapshot(node);
      // This goes through AnnotationCreateCmd.Instance, so the create command must already have
      // been constructed.
      AnnotationCreateCmd.Instance.StoreAnnotationProperty(node);
      doc.Views.Redraw();

      return Result.Success;
    }
  }
}
