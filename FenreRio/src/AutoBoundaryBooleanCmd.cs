/*
 * Splits picked curves into regions with Rhino's CurveBoolean and makes each resulting curve a
 * boundary node on a new part. Curves are picked while NodeLocker limits which node semantics can
 * be selected, then reselected so the scripted CurveBoolean acts on them. The curves selected
 * after the script are treated as its output. Each one that evaluates as a BoundaryNode is
 * registered and placed on a newly named part; each failure is deleted together with its curve.
 * The part-to-boundary map is the undo tag that UndoRedo uses to remove or restore the parts.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;

namespace FenreRio
{
    [Rhino.Commands.CommandStyle(Style.ScriptRunner)]
    public class AutoBoundaryBooleanCmd : ExceptionSafeCommand
    {
	private static AutoBoundaryBooleanCmd _instance;
	public AutoBoundaryBooleanCmd()
	{
	    _instance = this;
	}

	///<summary>The only instance of this command.</summary>
	public static AutoBoundaryBooleanCmd Instance => _instance;

	public override string EnglishName => "J_AutoBoundaryBoolean";

	protected override string CommandContextHelpUrl => System.IO.Path.Combine(Utility.DocPath, "Pattern", "chain.html#boundary_bool");

	protected override Result SafeRun(RhinoDoc doc, RunMode mode)
	{
	    var semantics = NodeSemantic.ChainCurve | NodeSemantic.CutBoundary | NodeSemantic.ChainCurve;
	    List<CurveObject> inputObjects = new List<CurveObject>();
	    using (var locker = NodeLocker.TheseSemantics(doc, semantics))
	    {
		using (var go = new CustomGetObject(doc, mode))
		{
		    go.SetCommandPrompt(I18n.Tr("Select the objects you want to use to identify areas"));
		    if (go.GetMultiple(2, 0) != GetResult.Object)
			return Result.Cancel;

		    inputObjects = new List<CurveObject>(go.ObjectList);
		}

		// The picked curves are made the only selection before the CurveBoolean script runs.
		doc.Objects.UnselectAll();
		foreach (var curve in inputObjects)
		{
		    doc.Objects.Select(curve.Id, true);
		}
	    }

	    RhinoApp.RunScript("-_CurveBoolean _Output=_Curves _DeleteInput=_None _CombineRegions=_No _All _Enter", true);

	    var pm = PartManager.AcquireFromDoc(doc);
	    // The objects selected when the script returns are taken as the new region curves.
	    List<RhinoObject> curves = new List<RhinoObject>(doc.Objects.GetSelectedObjects(false, false));
	    Dictionary<PatternPart, BoundaryNode> parts = new Dictionary<PatternPart, BoundaryNode>();

	    doc.Objects.UnselectAll();
	    foreach (var curveObj in curves)
	    {
		var crv = curveObj.Geometry as Curve;
		if (crv != null)
		{
		    var newBoundary = BoundaryNode.Create(doc);
		    // The boundary is hinted at the middle of the curve's domain.
		    newBoundary.PushHint(curveObj.Id, crv.Domain.Mid);
		    if (!newBoundary.EvaluateNode())
		    {
			// A region that fails to evaluate leaves nothing behind: the node's object link is
			// dropped and both its object and the region curve are deleted.
			newBoundary.LostObjectConnection(doc);
			doc.Objects.Delete(newBoundary.RhinoId, true);
			doc.Objects.Delete(curveObj, true);
		    }
		    else
		    {
			NodeRegistry.RegisterNode(newBoundary);
			doc.Objects.Select(newBoundary.RhinoId);
			// Each successful region gets its own part under the next free part name.
			var part = pm.Acquire(pm.NextAvailablePartName);
			part.AddNode(newBoundary);
			parts.Add(part, newBoundary);
		    }
		}
	    }
	    RegisterUndo(doc, "Boundary boolean automatic undo", parts);
	    return Result.Success;
	}

	protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
	{
	    Dictionary<PatternPart, BoundaryNode> partList = tag as Dictionary<PatternPart, BoundaryNode>;
	    PartManager pm = PartManager.AcquireFromDoc(doc);
	    // Undo removes every created part by name; redo reattaches each stored boundary to its
	    // part and adds the part back.
	    if (!isRedo)
	    {
		foreach (var pp in partList.Keys)
		    pm.Remove(pp.Name);
	    }
	    else
	    {
		foreach (var pp in partList.Keys)
		{
		    pp.AddNode(partList[pp]);
		    pm.Add(pp);
		}
	    }
	}
    }
}
