/*
 * Transfers the dependants of one pattern curve node to another through ReparentNodeDialog, and
 * records undo and redo data for the change. The two nodes come either from a two-curve
 * preselection or from two prompts. Before the dialog opens, the command snapshots both nodes,
 * their dependants and, when the document has a GradeProcessor, its serialized state. Cancelling
 * the dialog deletes the objects of cloned nodes and restores those snapshots. Accepting captures
 * redo snapshots and the grading state after the edit, then hands the before and after buffers to
 * AdditionalUndo through FillAdditionalUndoInfo.
 */
using System;

using Eto.Forms;

using IxdeTo;
using IxdeTo.Grade;

using FenreRio.UX;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

using static IxdeTo.Persistency;

namespace FenreRio;

[System.Runtime.InteropServices.Guid("cbf2874c-c1e7-4652-b09f-ca210211afec")]
public class TransferDependantsCmd : NodeEditCommand
{
//\\\\\\\\\\\\\\\\\\\\\\\\
    private static TransferDependantsCmd _instance;
    public TransferDependantsCmd()
    { _instance = this; }
///<summary>The only instance of the TransferDependantsCmd command.</summary>
    public static TransferDependantsCmd Instance => _instance;
//\\\\\\\\\\\\\\\\\\\\\\\\

    public override string EnglishName => "J_TransferDependants";
    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Utility\\transferdepends.html";

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
        // can we start this command from a selction?
        PatternNode leftNode = null;
        PatternNode rightNode = null;

        var enumSettings = new ObjectEnumeratorSettings
        {
            SelectedObjectsFilter = true,
        };

        RhinoObject[] selRhObjects = doc.Objects.FindByFilter(enumSettings);
        // Preselection is used only when exactly two objects are selected. Curves among them fill
        // the left node and then the right, in the order FindByFilter returns them.
        if (selRhObjects.Length == 2)
        {
            foreach (var rhObj in selRhObjects)
            {
                if (rhObj.ObjectType == ObjectType.Curve)
                {
                    if (leftNode == null)
                        leftNode = NodeRegistry.AcquireNode(doc, rhObj);
                    else if (rightNode == null)
                        rightNode = NodeRegistry.AcquireNode(doc, rhObj);
                }
            }
        }
        // If either node is still missing, both curves are prompted for, and any node taken from
        // the selection is replaced.
        if (leftNode == null || rightNode == null)
        {
            using (var go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Select first curve"));
                if (go.Get() != GetResult.Object)
                    return Result.Cancel;

                // A node already resolved by GetNode is preferred. AcquireNode on the picked Rhino
                // object is the fallback.
                leftNode = go.GetNode();
                if (leftNode == null)
                    leftNode = NodeRegistry.AcquireNode(doc, go.Obj);
                if (!leftNode.IsValid)
                {
                    RhinoApp.WriteLine(I18n.Tr("Selected dependent entity looks invalid"));
                    return Result.Failure;
                }
            }
            using (var go = new CustomGetObject(doc, mode))
            {
                // Preselection is off for the second pick so that an already selected first curve
                // is not taken again.
                go.DisablePreSelect();
                go.SetCommandPrompt(I18n.Tr("Select second curve"));


                var tryAgain = true;
                while (tryAgain)
                {
                    tryAgain = false;
                    if (go.Get() != GetResult.Object)
                        return Result.Cancel;

                    rightNode = go.GetNode();
                    if (rightNode == null)
                        rightNode = NodeRegistry.AcquireNode(doc, go.Obj);
                    if (!rightNode.IsValid)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Selected dependent entity looks invalid"));
                        return Result.Failure;
                    }
                    // Picking the same node twice does not end the command. It prints a message
                    // and loops back to the prompt, with equality judged by reference.
                    if (rightNode == leftNode)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Cannot transfer dependencies to itself!"));
                        tryAgain = true;
                    }
                }
            }
        }

        // Undo snapshots are taken before the dialog edits anything. The restore delegate below
        // replays the UndoSnapshot collection built here.
        FillUndoSnapshot(leftNode);
        FillUndoSnapshot(rightNode);

        var storeGradingInfo = GradeProcessor.ExistsForDoc(doc);
        GradeProcessor gradeProc = null;
        // The grading state is written into a fixed 100 KB buffer. The buffer is allocated even
        // when no GradeProcessor exists for the document, in which case it stays unused.
        var gradeProcBefore = new byte[KB(100)];
        if (storeGradingInfo)
        {
            gradeProc = GradeProcessor.FromDoc(doc);

            using var wr = PatternWriter.FromMemory(gradeProcBefore);
            gradeProc.Write(wr);
        }

        // Dependants of both nodes are snapshotted as well, because the transfer changes them.
        // Dependant ids with no registered node are skipped.
        foreach (var dependant in leftNode.Dependant)
        {
            var node = NodeRegistry.Get(doc, dependant);
            if (node != null)
                FillUndoSnapshot(node);
        }
        foreach (var dependant in rightNode.Dependant)
        {
            var node = NodeRegistry.Get(doc, dependant);
            if (node != null)
                FillUndoSnapshot(node);
        }

        // Undoes the dialog's work. It deletes the Rhino objects of every cloned node, including
        // each object of a multi-object node, and restores every undo snapshot. It then reloads
        // the grading state from the before buffer, and when eval is true it re-evaluates both
        // nodes and redraws.
        Action<bool, System.Collections.Generic.List<DependantNode>> restoreEditSnapshot = delegate(bool eval, System.Collections.Generic.List<DependantNode> clonedNodes)
        {
            foreach (var clnNode in clonedNodes)
            {
                if (clnNode is MultiObjectNode multiNode)
                {
                    foreach (var objId in multiNode.ObjectIdList)
                    {
                        Utility.DeleteRhinoObject(doc, objId);
                    }
                }
                Utility.DeleteRhinoObject(doc, clnNode.RhinoId);
            }
            foreach (var snapshot in UndoSnapshot)
            {
                snapshot.Restore();
            }
            if (storeGradingInfo)
            {
                using var rd = PatternReader.FromMemory(gradeProcBefore);
                // ReSharper disable once PossibleNullReferenceException
                gradeProc.Read(rd, true);

            }
            if (eval)
            {
                leftNode.EvaluateNode();
                rightNode.EvaluateNode();
                doc.Views.Redraw();
            }
        };

        using (var erd = new ReparentNodeDialog(leftNode, rightNode))
        {
            // A false result means the dialog was cancelled. The nodes the dialog cloned are
            // collected from its ClonedNodes map so they can be deleted.
            if (EtoUtils.ShowSemiModalEto(erd, doc, null) == false)
            {
                // dlg canceled; restore shapes
                restoreEditSnapshot(true, new System.Collections.Generic.List<DependantNode>(erd.ClonedNodes.Values));
                return Result.Cancel;
            }
        }

        // Redo snapshots are taken only after the dialog was accepted. The Dependant lists are
        // read again here, so they reflect the transfer.
        FillRedoSnapshot(leftNode);
        FillRedoSnapshot(rightNode);


        // A second buffer captures the grading state after the edit, so redo can reload it.
        var gradeProcAfter = new byte[KB(100)];
        if (storeGradingInfo)
        {
            using var wr = PatternWriter.FromMemory(gradeProcAfter);
            // ReSharper disable once PossibleNullReferenceException
            gradeProc.Write(wr);
        }

        foreach (var dependant in leftNode.Dependant)
        {
            var node = NodeRegistry.Get(doc, dependant);
            if (node != null)
                FillRedoSnapshot(node);
        }
        foreach (var dependant in rightNode.Dependant)
        {
            var node = NodeRegistry.Get(doc, dependant);
            if (node != null)
                FillRedoSnapshot(node);
        }

        // The processor and both buffers travel as one tuple tag, which AdditionalUndo casts back.
        if (storeGradingInfo)
            FillAdditionalUndoInfo(Tuple.Create(gradeProc, gradeProcBefore, gradeProcAfter));

        return Result.Success;
    }
    /// <summary>
    /// Undo reloads the before buffer into the same GradeProcessor, and redo reloads the after
    /// buffer. The tag is the tuple built at the end of Exec.
    /// </summary>
    protected override void AdditionalUndo(bool isRedo, object tag)
    {
        var tpl = tag as Tuple<GradeProcessor, byte[], byte[]>;
        var gradeProc = tpl.Item1;
        var gradeProcBefore = tpl.Item2;
        var gradeProcAfter = tpl.Item3;

        if (isRedo)
        {
            using (var rd = PatternReader.FromMemory(gradeProcAfter))
            {
                gradeProc.Read(rd, true);
            }
        }
        else
        {
            using (var rd = PatternReader.FromMemory(gradeProcBefore))
            {
                gradeProc.Read(rd, true);
            }
        }
    }
}
