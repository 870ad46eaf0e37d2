/*
 * Edits an existing constrained chain node, either through ConstrainedChainDialog in interactive
 * mode or through scripted prompts that re-pick the chain's start and end intersecting curves.
 * Exec holds a NodeLocker.AllExcept for ConstrainedChainNode while the user picks. It then records
 * an undo snapshot, locks chains and shows a preview conduit during the edit, and disposes both in
 * a finally block. Afterwards the node must drop unused up-nodes and re-evaluate. A chain left
 * with no hints is restored and deleted, and any other failure rolls back to the snapshot.
 * RunAsMacro gathers the two curves and stores them as start and end constraints, ordered by where
 * they cross the chain.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;
using FenreRio.UX;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("29373de1-18f5-4fb9-b202-fd334dd796d1")]
    public class ConstrainedChainEditCmd : NodeEditCommand
    {
        static ConstrainedChainEditCmd _instance;
        /// <summary>
        /// Every construction overwrites the static field, so Instance returns the most recently
        /// constructed command.
        /// </summary>
        public ConstrainedChainEditCmd()
        {
            _instance = this;
        }
        public static ConstrainedChainEditCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_ConstrainedChainEdit"; }
        }

        protected override string CommandContextHelpUrl
        {
            get { return (Utility.DocPath + "\\Pattern\\constrainedchain.html#edit"); }
        }

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            Curve guideCurve = null;
            // Pick the object to be edited.
            ConstrainedChainNode chainNode;
            using (CustomGetObject gs = new CustomGetObject(doc, mode))
            using (NodeLocker hold = NodeLocker.AllExcept<ConstrainedChainNode>(doc))
            {
                gs.SetCommandPrompt(I18n.Tr("Please select the constrained chain to edit"));
                // Anything other than an object pick, including Enter or Escape, cancels before
                // any state is touched.
                if (gs.Get() != GetResult.Object) return Result.Cancel;
                // A picked object that does not resolve to a ConstrainedChainNode becomes null
                // through the as cast and is rejected below.
                chainNode = gs.GetNode(true) as ConstrainedChainNode;
                if(chainNode == null)
                {
                    RhinoApp.WriteLine(I18n.Tr("Selected item is not a constrained chain"));
                    return Result.Cancel;
                }
            }

            // RunAsMacro receives this curve but replaces its own copy of the parameter with
            // geometry rebuilt from the node before intersecting, so the value read here does not
            // affect the constraints.
            guideCurve = chainNode.GetCachedCurve("");
            ShowNode(doc, chainNode);
            chainNode.WriteBackLinks(doc);
            // Taken before any change so that UndoSnapshot[0] holds the pre-edit state used by
            // every rollback path below.
            FillUndoSnapshot(chainNode);

            // The chain lock is taken only after picking has finished, and it is released in the
            // finally block whatever path the edit takes.
            NodeLocker lk = NodeLocker.LockChains(doc);
            PreviewConduit vis = new PreviewConduit(doc) { CurveThickness = 3 };
            RegisterConduit(vis);
            try
            {
                // The edited chain itself is unlocked so it stays editable while other chains are
                // held locked.
                doc.Objects.Unlock(chainNode.RhinoId, true);
                if (mode == RunMode.Interactive)
                {
                    // The preview stays off while the dialog is shown.
                    vis.Enabled = false;
                    using (ConstrainedChainDialog modify = new ConstrainedChainDialog(chainNode))
                    {
                        // Interactive mode. It means that we should not run the script
                        // from the command line, but instead just use the dialog.
                        EtoUtils.ShowSemiModalEto(modify, doc, null);
                        // Any dialog result other than Ok restores the snapshot and re-evaluates
                        // the node before cancelling.
                        if (modify.DialogResult != Eto.Forms.DialogResult.Ok)
                        {
                            Utility.RestoreAndEvaluate(UndoSnapshot[0], chainNode, doc);
                            return Result.Cancel;
                        }
                    }
                }
                else
                {
                    RunAsMacro(chainNode, guideCurve, doc);
                }
            }
            finally
            {
                // Hide the conduit and release the locks.
                vis.Dispose();
                lk.Dispose();
            }

            // Both calls must return true; because of &&, evaluation is skipped when
            // RemoveUnusedUpNodes fails, and the code falls through to the checks below.
            if (chainNode.RemoveUnusedUpNodes() && chainNode.EvaluateNode(""))
            {
                FillRedoSnapshot(chainNode);
                doc.Views.Redraw();
                return Result.Success;
            }

            // The single restriction left for the chain is to not be completely isolated
            if (chainNode.Hints.Count == 0)
            {
                // The chain is deleted
                UndoSnapshot[0].Restore();
                // The snapshot is restored first, then the list is cleared and the Rhino object
                // removed; the command still reports Success.
                UndoSnapshot.Clear();
                Utility.DeleteRhinoObject(doc, chainNode.RhinoId);
                return Result.Success;
            }

            // Every other failure rolls the node back to its pre-edit state and reports Failure.
            Utility.RestoreAndEvaluate(UndoSnapshot[0], chainNode, doc);

            return Result.Failure;
        }

        /// <summary>
        /// Asks for chain hints, then prompts in turn for the start and end intersecting curves and
        /// rewrites both constraints on the node. For each prompt, picking a new curve takes its id
        /// and click parameter. Picking the stored curve again keeps the stored parameter, and
        /// cancelling keeps the stored reference. A stored id that no longer exists in the document
        /// makes the method return early.
        /// </summary>
        internal static void RunAsMacro(ConstrainedChainNode chainNode, Curve target, RhinoDoc doc)
        {
            using (CustomGetObject hints = new CustomGetObject(doc, RunMode.Scripted))
            {
                // A cancelled hint prompt only triggers the unlock; execution still continues to
                // the curve prompts.
                if(hints.GetChainHints(chainNode, null) == GetResult.Cancel)
                    // Cancelled. Release the unlocking of the object.
                    doc.Objects.Unlock(chainNode.RhinoId, true);
            }

            // Geometry is rebuilt from the node after the hints are gathered; intersections below
            // are measured along this curve.
            target = chainNode.CreateGeometry(null, "", false, ChainCurveNode.Include.Nothing);

            // Now it's about processing this guide curve and
            // creating the appropriate upnodes and constraints.
            // Retrieve the line and initial isect.
            Curve line = null;
            Guid lastLine = Guid.Empty;
            // These defaults, Guid.Empty and 0, become the constraint when nothing is picked and
            // nothing was stored.
            double lastParam = 0;
            using (CustomGetObject getline = new CustomGetObject(doc, RunMode.Scripted))
            {
                getline.DisablePreSelect();
                // First piece of data then the line.
                Guid cliRef = chainNode.StartIsectObj;
                // If it's null, no need to check that it's actually there.
                if (cliRef != Guid.Empty && Utility.FindObject(doc, cliRef) == null)
                    return;
                GetResult getResult = getline.Get();
                if (getResult == GetResult.Object && getline.Obj.Id != cliRef)
                {
                    RhinoObject obj = getline.Obj;
                    lastLine = obj.Id;
                    lastParam = getline.SelectionParam;
                    line = obj.Geometry as Curve;
                }
                else if (getResult == GetResult.Object && getline.Obj.Id == cliRef)
                {
                    // use the old one.
                    lastLine = cliRef;
                    // Re-picking the same curve keeps the stored intersection parameter rather
                    // than the new click position.
                    lastParam = chainNode.StartIsectParam;
                    line = getline.Obj.Geometry as Curve;
                }
                else if (getResult == GetResult.Cancel)
                {
                    // On cancel the stored reference is kept; if it is empty, line stays null and
                    // the start constraint ends up empty.
                    lastLine = cliRef;
                    if (cliRef != Guid.Empty)
                    {
                        Rhino.DocObjects.RhinoObject obj = Utility.FindObject(doc, cliRef);
                        lastParam = chainNode.StartIsectParam;
                        // FindObject cannot return null here, because a missing stored object
                        // already caused the early return above.
                        line = obj.Geometry as Curve;
                    }
                }
            }

            Curve line2 = null;
            Guid lastLine2 = Guid.Empty;
            double lastParam2 = 0;
            using (CustomGetObject getline = new CustomGetObject(doc, RunMode.Scripted))
            {
                getline.DisablePreSelect();
                // First piece of data then the line.
                Guid cliRef = chainNode.EndIsectObj;
                // If it's null, no need to check that it's actually there.
                if (cliRef != Guid.Empty && Utility.FindObject(doc, cliRef) == null)
                    return;
                GetResult getResult = getline.Get();
                if (getResult == GetResult.Object && getline.Obj.Id != cliRef)
                {
                    RhinoObject obj = getline.Obj;
                    lastLine2 = obj.Id;
                    lastParam2 = getline.SelectionParam;
                    line2 = obj.Geometry as Curve;
                }
                else if (getResult == GetResult.Object && getline.Obj.Id == cliRef)
                {
                    // use the old one.
                    lastLine2 = cliRef;
                    // Mirrors the start case: re-picking the stored end curve keeps its stored
                    // parameter.
                    lastParam2 = chainNode.EndIsectParam;
                    line2 = getline.Obj.Geometry as Curve;
                }
                else if (getResult == GetResult.Cancel)
                {
                    lastLine2 = cliRef;
                    if (cliRef != Guid.Empty)
                    {
                        lastParam2 = chainNode.EndIsectParam;
                        // Not null for the same reason as the start case, since a missing object
                        // returned earlier.
                        line2 = (Utility.FindObject(doc, cliRef) as RhinoObject).Geometry as Curve;
                    }
                }
            }

            // Both constraints are cleared so that StartIsectObj is still empty at the check below
            // unless the swap branch has set it.
            chainNode.SetStartConstraint(Guid.Empty, 0);
            chainNode.SetEndConstraint(Guid.Empty, 0);
            if (line != null && line2 != null)
            {
                // Process in the right order, inverting if needed.
                CurveIntersections ci1 = Intersection.CurveCurve(target, line, 0.01, 0.01);
                CurveIntersections ci2 = Intersection.CurveCurve(target, line2, 0.01, 0.01);
                if (ci1.Count != 0 && ci2.Count != 0)
                {
                    // ParameterA is the position along the chain's own curve; for example, param1
                    // = 5.0 and param2 = 2.0 make the second picked curve the start.
                    double param1 = ci1[0].ParameterA;
                    double param2 = ci2[0].ParameterA;
                    // Smallest first.
                    if (param1 > param2)
                    {
                        chainNode.SetStartConstraint(lastLine2, lastParam2);
                        chainNode.SetEndConstraint(lastLine, lastParam);
                    }
                }
            }

            // StartIsectObj is still empty when either curve is missing, either curve misses the
            // chain, or param1 <= param2, so the picked order is used. A swap always leaves it
            // non-empty, since lastLine2 is set whenever line2 is.
            if (chainNode.StartIsectObj == Guid.Empty)
            {
                // At least the first one is defined, use this.
                chainNode.SetStartConstraint(lastLine, lastParam);
                chainNode.SetEndConstraint(lastLine2, lastParam2);
            }

            // We're done.
            doc.Objects.Unlock(chainNode.RhinoId, true);
        }
    }
}
