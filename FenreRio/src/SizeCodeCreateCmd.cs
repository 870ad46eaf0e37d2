/*
 * Places a size code node on a boundary. SafeRun has the user pick a boundary, with every other
 * node type locked, then a point constrained to its curve while a preview of the size code follows
 * the cursor. The point is resolved to the boundary's child node under it, and the length along
 * that node's curve up to the point becomes the size code's Distance. Interactive runs finish in
 * SizeCodeDialog; scripted runs use RunAsMacro, which SizeCodeEditCmd shares. An evaluated node is
 * registered, hinted into the boundary, and the boundary is re-evaluated.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;
using Eto.Forms;
using FenreRio.UX;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("9e849607-f099-47df-b093-cbfc48f1381d")]
    public class SizeCodeCreateCmd : ExceptionSafeCommand
    {
	private static SizeCodeCreateCmd _instance;
	public SizeCodeCreateCmd()
	{
	    _instance = this;
	}

	///<summary>The only instance of this command.</summary>
	public static SizeCodeCreateCmd Instance => _instance;

	public override string EnglishName => "J_SizeCodeCreate";

	protected override string CommandContextHelpUrl => System.IO.Path.Combine(Utility.DocPath, "Grade", "sizecode.html");

	protected override Result SafeRun(RhinoDoc doc, RunMode mode)
	{
	    RhinoObject boundary;
	    using (var go = new CustomGetObject(doc, mode))
	    {
		using (var locker = NodeLocker.AllExcept<BoundaryNode>(doc))
		{
		    go.SetCommandPrompt(I18n.Tr("Choose the boundary where to add the size code"));
		    if (go.Get() != GetResult.Object)
			return Result.Cancel;
		    boundary = go.Obj;
		}
	    }
	    if (boundary == null || !(boundary.Geometry is Curve))
	    {
		Logger.Error("Invalid object selected!");
		return Result.Cancel;
	    }
	    Curve targetCrv = boundary.Geometry as Curve;
	    // Curve geometry alone is not enough: the object must be registered as a BoundaryNode.
	    BoundaryNode bnode = NodeRegistry.Get<BoundaryNode>(doc, boundary.Id);
	    if (bnode == null)
	    {
		Logger.Error("Selected object isn't a boundary");
		return Result.Cancel;
	    }
	    bnode.WriteBackLinks(doc);
	    Point3d clickpt;
	    SizeCodeNode tempNode;
	    using (GetPoint gp = new GetPoint())
	    {
		gp.Constrain(targetCrv, false);
		gp.SetCommandPrompt(I18n.Tr("Select the point where to place the size code"));
		// The preview node is anchored to the boundary itself, so its Distance is measured along
		// the whole boundary curve from Domain.Min to the cursor's closest parameter.
		tempNode = SizeCodeNode.Create(bnode, bnode.RhinoId);
		gp.DynamicDraw += delegate (System.Object sender, GetPointDrawEventArgs evt)
		{
		    double t;
		    targetCrv.ClosestPoint(evt.CurrentPoint, out t);
		    tempNode.Distance = targetCrv.GetLength(new Interval(targetCrv.Domain.Min, t));
		    Curve crv = tempNode.CreateGeometry(targetCrv);
		    evt.Display.DrawCurve(crv, NodeSettings.PreviewColor);
		};
		GetResult getPoint = gp.Get();
		// Option results re-prompt; any result other than a point releases the preview node and
		// cancels.
		while (getPoint == GetResult.Option)
		    getPoint = gp.Get();
		if (getPoint != GetResult.Point)
		{
		    tempNode.LostObjectConnection(doc);
		    return Result.Cancel;
		}
		clickpt = gp.Point();
		// The preview node is released once the point is known; the real node below is built on
		// the child curve, not the whole boundary.
		tempNode.LostObjectConnection(doc);
	    }

	    double param;
	    // GetNodeForPoint yields the child node under the point and the parameter on that node's
	    // curve. A point 30 units along its segment gives Distance 30.
	    PatternNode node = bnode.GetNodeForPoint(clickpt, out param);
	    if (node == null)
	    {
		Logger.Error("Couldn't find hint");
		return Result.Cancel;
	    }
	    Curve curve = Utility.FindObject(doc, node.RhinoId).Geometry as Curve;
	    if (curve == null)
	    {
		Logger.Error("Couldn't find curve for hint");
		return Result.Cancel;
	    }
	    var hintedNode = NodeRegistry.Get(doc, node.RhinoId);
	    if (hintedNode == null)
	    {
		Logger.Error("Couldn't find node for hint");
		return Result.Cancel;
	    }
	    var SCNode = SizeCodeNode.Create(hintedNode, bnode.RhinoId);
	    SCNode.Distance = curve.GetLength(new Interval(curve.Domain.Min, param));
	    if (mode == RunMode.Interactive)
	    {
		using (var dialog = new SizeCodeDialog(SCNode))
		{
		    EtoUtils.ShowSemiModalEto(dialog, doc, null);
		    if (dialog.DialogResult != DialogResult.Ok)
		    {
			Utility.DeleteNodeAndReturnFailure(SCNode, doc);
			return Result.Cancel;
		    }
		}
	    }
	    else if (!RunAsMacro(ref SCNode, doc))
	    {
		// A cancelled macro deletes the not yet registered node.
		Utility.DeleteNodeAndReturnFailure(SCNode, doc);
		return Result.Cancel;
	    }

	    if (SCNode.EvaluateNode())
	    {
		NodeRegistry.RegisterNode(SCNode);
		// After registration the boundary gets a hint on the size code's curve at its mid-domain
		// and is evaluated again.
		bnode.PushHint(SCNode.RhinoId, SCNode.GetCachedCurve().Domain.Mid);
		bnode.EvaluateNode();
		doc.Views.Redraw();
		return Result.Success;
	    }
	    else
	    {
		// If evaluation failed we need to cleanup
		return Utility.DeleteNodeAndReturnFailure(SCNode, doc);
	    }
	}

	/// <summary>
	/// Reads size code options from the command line for scripted runs. Options only change local
	/// values; each picked point re-targets the node immediately by finding the child node under
	/// it, moving the hint ancestor if that node differs from the current parent, and resetting
	/// Distance. Any result other than a point or option ends the loop. On Cancel it returns false
	/// and the option values are not copied, though changes made by picked points stay on the node.
	/// </summary>
	internal static bool RunAsMacro(ref SizeCodeNode node, RhinoDoc doc)
	{
	    OptionDouble scaleFactor = new OptionDouble(node.ScaleFactor);
	    OptionToggle flip = new OptionToggle(node.Flip, "No", "Yes");
	    OptionToggle mirror = new OptionToggle(node.Mirror, "No", "Yes");

	    using (var gp = new GetPoint())
	    {
		gp.SetCommandPrompt(I18n.Tr("Please set the option of size code"));
		gp.AddOptionDouble("ScaleFactor", ref scaleFactor);
		gp.AddOptionToggle("Flip", ref flip);
		gp.AddOptionToggle("Mirror", ref mirror);
		gp.AcceptNothing(true);

		bool getOption = true;
		Point3d clickpt;
		// The boundary is looked up from the node's BoundaryId, so the node must already reference
		// a registered boundary.
		var bnode = NodeRegistry.Get<BoundaryNode>(doc, node.BoundaryId);
		while (getOption)
		{
		    GetResult opt = gp.Get();
		    if (opt == GetResult.Point)
		    {
			clickpt = gp.Point();

			double param;
			PatternNode node2 = bnode.GetNodeForPoint(clickpt, out param);
			if (node2 == null)
			{
			    Logger.Error("Couldn't find hint");
			    return false;
			}
			Curve curve = Utility.FindObject(doc, node2.RhinoId).Geometry as Curve;
			if (curve == null)
			{
			    Logger.Error("Couldn't find curve for hint");
			    return false;
			}
			var hintedNode = NodeRegistry.Get(doc, node2.RhinoId);
			if (hintedNode == null)
			{
			    Logger.Error("Couldn't find node for hint");
			    return false;
			}
			var nodeParent = node.GetParentNode();
			if (nodeParent.RhinoId != hintedNode.RhinoId)
			{
			    // Re-parenting failure aborts the macro with false.
			    if (!node.ReplaceHintAncestor(nodeParent, hintedNode))
				return false;
			}
			node.Distance = curve.GetLength(new Interval(curve.Domain.T0, param));
		    }
		    else if (opt != GetResult.Option)
		    {
			getOption = false;
		    }
		}
		// AcceptNothing lets Enter end the loop and keep the options; only Cancel discards them.
		if (gp.Result() == GetResult.Cancel)
		{
		    return false;
		}
		else
		{
		    node.ScaleFactor = scaleFactor.CurrentValue;
		    node.Flip = flip.CurrentValue;
		    node.Mirror = mirror.CurrentValue;
		}
		return true;
	    }
	}

	protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
	{
	    // Undo unpins every pinned graded line before the base undo runs.
	    if (!isRedo)
	    {
		GradedLinePinningConduit.UnpinAll(doc);
	    }
	    base.UndoRedo(isRedo, doc, tag);
	}
    }
}
