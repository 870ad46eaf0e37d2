/*
 * Lets the user pick a chain and then add or remove items with GetChainHints over a preview of the
 * untrimmed chain. Cancel replays the undo snapshots in order, success records a redo snapshot,
 * and failure either deletes a chain left with no hints or restores the state from before the
 * command.
 */
namespace FenreRio;

using System;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

[System.Runtime.InteropServices.Guid("85a8ffee-f89b-4a26-81e0-eb8c31ee9f8f")]
public class ChainEditCmd : NodeEditCommand
{
  static ChainEditCmd _instance;

  public ChainEditCmd() { _instance = this; }

  /// <summary>The only instance of the ChainEditCmd command. </summary>
  public static ChainEditCmd Instance => _instance;

  public override string EnglishName => "J_ChainEdit";
  protected override string CommandContextHelpUrl { get => Utility.DocPath + @"\Pattern\chain.html"; }

  protected internal override Result Exec(RhinoDoc doc, RunMode mode)
  {
    ChainCurveNode node;

    // Every node type except chains is locked, so the first pick can only hit a chain.
    using(var go = new CustomGetObject(doc, mode))
    using(NodeLocker.AllExcept<ChainCurveNode>(doc))
    {
      go.SetCommandPrompt(I18n.Tr("Please select the chain to edit"));

      if(go.Get() != GetResult.Object)
        return Result.Cancel;

      node = go.GetNode(true) as ChainCurveNode;
    }

    if(node == null)
    {
      RhinoApp.WriteLine(I18n.Tr("Selected item is not a chain"));
      return Result.Cancel;
    }


    NodeEditCommand.ShowNode(doc, node);

    // The undo snapshot is taken after WriteBackLinks, so it captures the chain in that
    // written-back state.
    node.WriteBackLinks(doc);
    FillUndoSnapshot(node);

    // The lock applied during editing depends on whether the chain is a boundary.
    using(NodeLocker allow = node is BoundaryNode ? NodeLocker.ThisType(doc, typeof(BoundaryNode)) : NodeLocker.LockChains(doc))
    using(PreviewConduit untrimmedPreview = new PreviewConduit(doc))
    {
      untrimmedPreview.CurveThickness = 3;
      RegisterConduit(untrimmedPreview);

      untrimmedPreview.CurveToDraw = node.CreateGeometry(untrimmedPreview.PointsToDraw, upNodesToInclude: ChainCurveNode.Include.Nothing);
      doc.Views.Redraw();

      using(var go = new CustomGetObject(doc, mode))
      {
        go.SetCommandPrompt(I18n.Tr("Please select the item to add/remove to the chain"));
        GetResult get = go.GetChainHints(node, untrimmedPreview);

        // The chain is unlocked before the snapshots are replayed.
        if(get == GetResult.Cancel)
        {
          doc.Objects.Unlock(node.RhinoId, true);
          // first snapshot is the state at the moment BEFORE the exec.
          // The current state is final as it's guaranteed to be
          // evaluated and in the document at this point.
          for(int i = 0; i < UndoSnapshot.Count; ++i)
            Utility.RestoreAndEvaluate(UndoSnapshot[i], node, doc);

          return Result.Cancel;
        }
      }
    }

    // Short-circuit: if RemoveUnusedUpNodes returns false, EvaluateNode is not called and the
    // failure paths below run.
    if(node.RemoveUnusedUpNodes() && node.EvaluateNode())
    {
      FillRedoSnapshot(node);
      doc.Views.Redraw();
      return Result.Success;
    }

    // A chain left with no hints is deleted after restoring the first snapshot; the command still
    // reports Success.
    if(node.Hints.Count == 0)
    {
      // Adding nodes failed
      UndoSnapshot[0].Restore();
      UndoSnapshot.Clear();
      Utility.DeleteRhinoObject(doc, node.RhinoId);

      doc.Views.Redraw();
      return Result.Success;
    }

    Utility.RestoreAndEvaluate(UndoSnapshot[0], node, doc);

    return Result.Failure;
  }
}
