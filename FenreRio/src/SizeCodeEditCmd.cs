/*
 * Edits an existing size code node through the same dialog or macro options used at creation. It
 * picks a size code, resolves its boundary, and snapshots the code's parent node, the code and the
 * boundary in that order. A cancelled dialog, a cancelled macro or a failed evaluation restores
 * all three from those snapshots. Redo snapshots are taken only after the edit evaluates.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using IxdeTo;
using Eto.Forms;
using FenreRio.UX;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("35d277bf-acd9-4f79-a62e-4025f5e7ef51")]
    public class SizeCodeEditCmd : NodeEditCommand
    {
	private static SizeCodeEditCmd _instance;
	public SizeCodeEditCmd()
	{
	    _instance = this;
	}

	///<summary>The only instance of this command.</summary>
	public static SizeCodeEditCmd Instance => _instance;

	public override string EnglishName => "J_SizeCodeEdit";

	protected override string CommandContextHelpUrl => System.IO.Path.Combine(Utility.DocPath, "Grade", "sizecode.html");

	protected internal override Result Exec(RhinoDoc doc, RunMode mode)
	{
	    SizeCodeNode SCNode;
	    using (var locker = NodeLocker.AllExcept<SizeCodeNode>(doc))
	    {
		using (var node = new CustomGetObject(doc, mode))
		{
		    node.SetCommandPrompt(I18n.Tr("Select the size code to edit"));
		    if (node.Get() != GetResult.Object)
			return Result.Cancel;

		    var scObject = node.Obj;
		    SCNode = NodeRegistry.Get<SizeCodeNode>(doc, scObject.Id);
		    if (SCNode == null)
		    {
			Logger.Error("Invalid object selected");
			return Result.Cancel;
		    }
		    scObject.Select(false);
		}
	    }

	    var hintedNode = SCNode.GetParentNode();
	    var bNode = NodeRegistry.Get<BoundaryNode>(doc, SCNode.BoundaryId);
	    if (bNode == null)
	    {
		// If the stored boundary is gone, the first valid boundary among the parent node's
		// dependants is used and becomes the code's new BoundaryId.
		foreach (var id in hintedNode.Dependant)
		{
		    bNode = NodeRegistry.Get<BoundaryNode>(SCNode.DocId, id);
		    if (bNode != null && bNode.IsValid)
		    {
			SCNode.BoundaryId = id;
			break;
		    }
		}
	    }
	    if (bNode == null || !bNode.IsValid)
	    {
		Logger.Error("Size code is missing a valid boundary reference");
		return Result.Failure;
	    }

	    bNode.WriteBackLinks(doc);

	    // The order here fixes the indices 0, 1 and 2 that the restore calls below rely on.
	    FillUndoSnapshot(hintedNode);
	    FillUndoSnapshot(SCNode);
	    FillUndoSnapshot(bNode);

	    if (mode == RunMode.Interactive)
	    {
		using (var dialog = new SizeCodeDialog(SCNode))
		{
		    EtoUtils.ShowSemiModalEto(dialog, doc, null);

		    if (dialog.DialogResult != DialogResult.Ok)
		    {
			Utility.RestoreAndEvaluate(UndoSnapshot[0], hintedNode, doc);
			Utility.RestoreAndEvaluate(UndoSnapshot[1], SCNode, doc);
			Utility.RestoreAndEvaluate(UndoSnapshot[2], bNode, doc);
			return Result.Cancel;
		    }
		}
	    }
	    else if (!SizeCodeCreateCmd.RunAsMacro(ref SCNode, doc))
	    {
		Utility.RestoreAndEvaluate(UndoSnapshot[0], hintedNode, doc);
		Utility.RestoreAndEvaluate(UndoSnapshot[1], SCNode, doc);
		Utility.RestoreAndEvaluate(UndoSnapshot[2], bNode, doc);
		return Result.Cancel;
	    }

	    // Failed evaluation restores the three nodes and cancels instead of leaving a broken size
	    // code.
	    if (!SCNode.EvaluateNode())
	    {
		Utility.RestoreAndEvaluate(UndoSnapshot[0], hintedNode, doc);
		Utility.RestoreAndEvaluate(UndoSnapshot[1], SCNode, doc);
		Utility.RestoreAndEvaluate(UndoSnapshot[2], bNode, doc);
		return Result.Cancel;
	    }

	    FillRedoSnapshot(hintedNode);
	    FillRedoSnapshot(SCNode);
	    FillRedoSnapshot(bNode);

	    doc.Views.Redraw();
	    return Result.Success;
	}

	protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
	{
	    if (!isRedo)
	    {
		GradedLinePinningConduit.UnpinAll(doc);
	    }
	    base.UndoRedo(isRedo, doc, tag);
	}
    }
}
