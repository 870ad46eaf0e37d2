/*
 * Replaces a run of links in an existing chain with a new run. The user first picks links of the
 * chain as the source, then builds a target run with the pick loop shared with the legacy create
 * command. ReplaceLinks swaps them, ownership is reset and the chain is re-evaluated. Both runs
 * are sorted and validated first, and chains with creation errors are refused.
 */
namespace FenreRio;

using System.Collections.Generic;
using System.Windows.Forms;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

[System.Runtime.InteropServices.Guid("8b335542-e17d-4ebf-8a2a-489ec3ca517d")]
public class ChainMultiReplaceCmd : NodeEditCommand
{
  static ChainMultiReplaceCmd _instance;

  public ChainMultiReplaceCmd() { _instance = this; }

  /// <summary>The only instance of the ChainMultiReplaceCmd command. </summary>
  public static ChainMultiReplaceCmd Instance => _instance;

  public override string EnglishName => "J_ChainReplaceSub";
  protected override string CommandContextHelpUrl { get => Utility.DocPath + @"\Pattern\chain.html"; }

  protected internal override Result Exec(RhinoDoc doc, RunMode mode)
  {
    ChainCurveNode node;

    using(var go = new CustomGetObject(doc, mode))
    using(NodeLocker.AllExcept<ChainCurveNode>(doc))
    {
      go.SetCommandPrompt(I18n.Tr("Please select the chain to edit"));

      if(go.Get() != GetResult.Object)
        return Result.Cancel;

      node = go.GetNode(true) as ChainCurveNode;
    }

    if (node == null)
    {
      RhinoApp.WriteLine(I18n.Tr("Selected item is not a chain"));
      return Result.Cancel;
    }

    // The error goes to the command line in scripted mode and to a dialog otherwise.
    if(node.HasCreationErrors)
    {
      string errorMsg = I18n.Tr("Cannot edit broken chains, please fix the problem before editing");

      if(mode == RunMode.Scripted)
      {
        RhinoApp.WriteLine(errorMsg);
      }
      else
      {
        Dialogs.ShowMessage(errorMsg, I18n.Tr("Replace error"), ShowMessageButton.OK, ShowMessageIcon.Error);
      }

      return Result.Failure;
    }

    // Taken before any change, so every later failure can restore UndoSnapshot[0].
    FillUndoSnapshot(node);

    /* Select input sequence */

    PreviewConduit preview = new PreviewConduit(doc);
    preview.CurveThickness = 3;
    // The whole chain is drawn as context, while the picked spans are highlighted separately.
    preview.CurveList.Add(node.GetCachedCurve());
    RegisterConduit(preview);

    List<ChainCore.Link> sourceSequence = GetSourceSequence(doc, mode, node, preview);

    // Nothing in the chain has changed yet, so an invalid source needs no restore.
    if(!ChainCore.Link.IsValidSequence(sourceSequence))
    {
      RhinoApp.WriteLine(I18n.Tr("Invalid input sequence"));
      return Result.Failure;
    }

    /* Select target sequence */
    List<ChainCore.Link>? targetSequence = GetTargetSequence(doc, mode);

    // Null means the target pick loop was cancelled.
    if(targetSequence == null || !ChainCore.Link.IsValidSequence(targetSequence))
    {
      RhinoApp.WriteLine(I18n.Tr("Invalid target sequence"));
      return Result.Failure;
    }

    /* perform the replace */
    ChainCore core = node.GetCore();

    if(!core.ReplaceLinks(doc, node, sourceSequence, targetSequence))
    {
      RhinoApp.WriteLine(I18n.Tr("Impossible to edit the chain"));
      // The replace can fail after it has already relinked the neighbours, so the chain is put back.
      Utility.RestoreAndEvaluate(UndoSnapshot[0], node, doc);
      return Result.Failure;
    }

    // Runs only after a successful replace.
    core.ResetOwnership(node);

    // A chain that does not evaluate after the replace goes back to its state before the command.
    if(!Utility.EvaluateEdit(doc, node, UndoSnapshot[0]))
      return Result.Failure;

    FillRedoSnapshot(node);

    doc.Views.Redraw();
    return Result.Success;
  }

  /// <summary>
  /// Loops until a pick is not an object. Only picks that FindLinkIndex maps to a link (index zero
  /// or more) are kept, and each kept link's span between its two constraint parameters is trimmed
  /// and highlighted. The parameters are swapped when needed so Trim always gets them in ascending
  /// order.
  /// </summary>
  private List<ChainCore.Link> GetSourceSequence(RhinoDoc doc, RunMode mode, ChainCurveNode chain, PreviewConduit preview)
  {
    ChainCore core = chain.GetCore();
    List<ChainCore.Link> sourceSequence = new();

    preview.HighlightCurve = new List<Curve>();

    using(NodeLocker.List(doc, new List<System.Guid>{chain.RhinoId}))
    using(CustomGetObject go = new CustomGetObject(doc, mode))
    {
      go.SetCommandPrompt(I18n.Tr("Select which sequence to replace"));
      go.DisablePreSelect();

      while(go.Get() == GetResult.Object)
      {
        System.Guid id = go.Obj.Id;
        int linkIndex = core.FindLinkIndex(doc, id, go.SelectionParam);

        if(linkIndex >= 0)
        {
          ChainCore.Link link = core.Links[linkIndex];
          Curve curve = go.GetNode(acquire:true).GetCachedCurve();
          link.GetConstrainParam(doc, out double p0, out double p1);

          if(p0 < p1)
            preview.HighlightCurve.Add(curve.Trim(p0, p1));
          else
            preview.HighlightCurve.Add(curve.Trim(p1, p0));

          sourceSequence.Add(link);
          go.DisablePreSelect();
        }
      }
    }

    // Links are returned sorted, whatever order they were picked in.
    return ChainCore.Link.SortLinks(sourceSequence);
  }

  /// <summary>
  /// The up-nodes collected by the shared loop are discarded; only the sorted links of the new core
  /// are used.
  /// </summary>
  private List<ChainCore.Link>? GetTargetSequence(RhinoDoc doc, RunMode mode)
  {
    var upNodes = new List<DependantNode>();
    ChainCore? chainCore = ChainCreateLegacyCmd.GetChainCore(doc, mode, ref upNodes);

    if(chainCore == null)
      return null;

    return ChainCore.Link.SortLinks(chainCore.Links);
  }
}
