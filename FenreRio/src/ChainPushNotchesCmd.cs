/*
 * Adds to a chosen chain every notch that depends on one of its hint nodes and is not yet among
 * its up-nodes, then evaluates and cleans up the chain between undo and redo snapshots.
 */
namespace FenreRio;

using System.Collections.Generic;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

[System.Runtime.InteropServices.Guid("77c7a5b9-a095-4e51-896a-42926c221cbb")]
public class ChainPushNotchesCmd : NodeEditCommand
{
  static ChainPushNotchesCmd _instance;

  public ChainPushNotchesCmd() { _instance = this; }

  /// <summary>The only instance of the ChainPushNotchesCmd command. </summary>
  public static ChainPushNotchesCmd Instance => _instance;

  public override string EnglishName => "J_ChainPushAllNotches";
  protected override string CommandContextHelpUrl { get => Utility.DocPath + @"\Pattern\chainutils.html"; }

  protected internal override Result Exec(RhinoDoc doc, RunMode mode)
  {
    ChainCurveNode targetNode;

    using(NodeLocker.AllExcept<ChainCurveNode>(doc))
    using(var go = new CustomGetObject(doc, mode))
    {
      go.SetCommandPrompt(I18n.Tr("Select target chain"));
      GetResult get = go.Get();

      if(get != GetResult.Object)
        return Result.Cancel;

      targetNode = go.GetNode(true) as ChainCurveNode;

      // A non-chain pick logs an error and returns Failure, not Cancel.
      if(targetNode == null)
      {
        Logger.Error("Selected object isn\'t a chain");
        return Result.Failure;
      }
    }

    FillUndoSnapshot(targetNode);

    // The up-node list is read once before the loop, so notches pushed inside it are not added to
    // it.
    List<PatternNode> upNodes = targetNode.GetUpNodes();

    foreach(var hint in targetNode.Hints)
    {
      foreach(var dependant in NodeRegistry.Get(doc, hint.RhinoId)!.Dependant)
      {
        // Get<NotchNode> yields null for dependants that are not notches, and those are skipped.
        NotchNode? notch = NodeRegistry.Get<NotchNode>(doc, dependant);

        if(notch != null && upNodes.FindIndex(x => x.RhinoId == notch.RhinoId) == -1)
          targetNode.PushHint(dependant, 1.0);
      }
    }

    // A failed evaluation returns before CleanUp and before the redo snapshot is taken.
    if(!targetNode.EvaluateNode())
      return Result.Failure;

    targetNode.CleanUp();

    FillRedoSnapshot(targetNode);

    return Result.Success;
  }
}
