/*
 * Unpins all graded curves of a document. It resets the grade processor's stack offset, then has
 * the pinning conduit re-evaluate the pinned curves and restore their visibility before it is
 * cleared and the views are redrawn.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;
using IxdeTo.Grade;
using FenreRio.UX;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("0ab9ce3b-5b70-4f3e-aa80-ffadf3fb74fa")]
    public class UnpinGradedCurvesCmd : ExceptionSafeCommand
    {
	private static UnpinGradedCurvesCmd _instance;
	public UnpinGradedCurvesCmd()
	{
	    _instance = this;
	}

	///<summary>The only instance of this command.</summary>
	public static UnpinGradedCurvesCmd Instance => _instance;

	public override string EnglishName => "J_UnpinGradedCurves";

	protected override string CommandContextHelpUrl => System.IO.Path.Combine(Utility.DocPath, "Grade", "showgradecurves.html#unpin");

	protected override Result SafeRun(RhinoDoc doc, RunMode mode)
	{
	    // A document without a grade processor has nothing to unpin, so the command cancels.
	    if (!GradeProcessor.ExistsForDoc(doc))
	    {
		return Result.Cancel;
	    }

	    var proc = GradeProcessor.FromDoc(doc);
	    proc.ResetStackOffset();

	    var pinConduit = GradedLinePinningConduit.Acquire(doc);
	    // Re-evaluation and visibility restore run before Clear, which comes last.
	    pinConduit.ReevaluatePinnedCurves();
	    pinConduit.RestoreVisibility(doc);
	    pinConduit.Clear();
	    doc.Views.Redraw();

	    return Result.Success;
	}

	protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
	{
	    if (!isRedo)
	    {
		// Undo unpins everything before the base undo runs.
		GradedLinePinningConduit.UnpinAll(doc);
	    }
	    base.UndoRedo(isRedo, doc, tag);
	}
    }
}
