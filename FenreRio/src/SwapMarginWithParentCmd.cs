/*
 * Makes a margin curve take the place of the base curve it depends on. Exec picks one margin, adds
 * a copy of its full curve as a new document curve (optionally rebuilt by a scripted command),
 * registers that as a node and clones the old base into it. The margin's dependants move to the
 * new base; the margin is flipped, reset to its full range and attached to the new base; and the
 * old base's other dependants move onto the margin. The old base is then deleted and the new one
 * evaluated. Undo snapshots are taken before each node changes and redo snapshots after, and
 * AdditionalUndo restores ancestor links on redo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;
using IxdeTo;

namespace FenreRio
{
  /// <summary>
  /// ScriptRunner style is needed for the RhinoApp.RunScript call used for rebuilding.
  /// </summary>
  [Rhino.Commands.CommandStyle(Rhino.Commands.Style.ScriptRunner)]
  public class SwapMarginWithParentCmd : NodeEditCommand
  {
    private static SwapMarginWithParentCmd _instance;
    const string RebuildOptKey = "rebuild-crv";
    public SwapMarginWithParentCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the SwapMarginWithParentCmd command.</summary>
    public static SwapMarginWithParentCmd Instance => _instance;

    public override string EnglishName => "J_SwapMarginWithParent";

    protected override string CommandContextHelpUrl =>
      System.IO.Path.Combine(Utility.DocPath, "Pattern", "marginbase.html#swap");

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      MarginNode marginNode = null;
      var docId = Utility.GetIdFromDoc(doc);

      {
        bool swap = false;
        Settings.TryGetBool(RebuildOptKey, out swap);

        var rebuildCrv = new OptionToggle(swap, "No", "Yes");

        using (NodeLocker.AllExcept<MarginNode>(doc))
        {
          using (var go = new CustomGetObject(doc, mode))
          {
            go.SetCommandPrompt(I18n.Tr("Select the margin to swap with its parent"));
            go.AddOptionToggle("RebuildCurve", ref rebuildCrv);
            var res = go.GetMultiple(1, 1);
            // Toggling the option re-prompts until an object is picked or the pick ends.
            while (res == GetResult.Option)
              res = go.GetMultiple(1, 1);

            if (res != GetResult.Object)
              return Result.Cancel;

            marginNode = NodeRegistry.Get<MarginNode>(docId, go.Obj.Id);
            if (marginNode == null)
              return Result.Cancel; 
          }
        }
        BaseCurveNode ancestor = NodeRegistry.Get<BaseCurveNode>(docId, marginNode.ParentObjectId);

        if (ancestor == null)
        {
          RhinoApp.WriteLine(I18n.Tr("The selected margin doesn't depend on a base curve"));
          return Result.Nothing;
        }

        Settings.SetBool(RebuildOptKey, rebuildCrv.CurrentValue);

        // Only interactive runs ask; a scripted run resets a partial margin without asking.
        if (mode == RunMode.Interactive && marginNode.IsPartialized() && Rhino.UI.Dialogs.ShowMessage(I18n.Tr("The selected margin was partial, this will be reset"), I18n.Tr("Margin was partial"), Rhino.UI.ShowMessageButton.OKCancel, Rhino.UI.ShowMessageIcon.Information) != Rhino.UI.ShowMessageResult.OK)
        {
          return Result.Nothing;
        }

        // The full curve is used, so the new base covers the margin's whole length, and the
        // partialization below is set to that curve's entire domain.
        var newCrvDup = marginNode.GetFullCurve().DuplicateCurve();
        var newId = doc.Objects.AddCurve(newCrvDup);
        var newDoc = doc.Objects.Find(newId);

        if (rebuildCrv.CurrentValue)
        {
          doc.Objects.UnselectAll();
          doc.Objects.Select(newId);
          RhinoApp.RunScript("_-RebuildCrvNonUniform DeleteInput=Yes", false);
        }
        var newAncestor = NodeRegistry.AcquireNode(doc, newDoc, false) as BaseCurveNode;

        FillUndoSnapshot(newAncestor);
        FillUndoSnapshot(ancestor);
        FillUndoSnapshot(marginNode);

        ancestor.CloneInto(newAncestor);

        // Iterating a copy means changes to marginNode.Dependant during the loop cannot change
        // which ids are visited.
        List<Guid> dependants = new List<Guid>(marginNode.Dependant);
        for (int i=dependants.Count-1; i >= 0; i--)
        {
          var depId = dependants[i];
          var dep = NodeRegistry.Get<DependantNode>(doc, depId);
          FillUndoSnapshot(dep);
          if(!dep.ReplaceAncestorWithoutEvaluation(marginNode, newAncestor, DependantNode.ReplacementType.Simple))
          {
            RhinoApp.WriteLine(I18n.Tr("Failed to move some dependants of parent curve"));
          }
          FillRedoSnapshot(dep);
        }

        marginNode.Flip = !marginNode.Flip;        
        marginNode.SetPartialization(newCrvDup.Domain.T0, newCrvDup.Domain.T1);

        // Before this, the margin's own link is moved from the old base to the new one.
        if (!marginNode.ReplaceAncestorNode(ancestor, newAncestor, DependantNode.ReplacementType.Simple))
        {
          RhinoApp.WriteLine(I18n.Tr("Failed to swap selected margin with parent line"));
          return Result.Failure;
        }

        // Goes backward over the live list, skipping the margin, which is already attached to the
        // new base.
        for (int i=ancestor.Dependant.Count-1; i>=0; --i)
        {
          var depId = ancestor.Dependant[i];
          if (depId == marginNode.RhinoId)
            continue;
          var dep = NodeRegistry.Get<DependantNode>(doc, depId);
          FillUndoSnapshot(dep);
          if (!dep.ReplaceAncestorWithoutEvaluation(ancestor, marginNode, DependantNode.ReplacementType.Simple))
          {
            RhinoApp.WriteLine(I18n.Tr("Failed to move some dependants of parent curve"));
          }
          FillRedoSnapshot(dep);
        }

        FillRedoSnapshot(ancestor);

        // The old base is deleted only after every dependant has been moved off it.
        Utility.DeleteRhinoObject(doc, ancestor.RhinoId);

        if (!newAncestor.EvaluateNode(""))
        {
          RhinoApp.WriteLine(I18n.Tr("Failed to swap this margin with parent line"));
          return Result.Failure;
        }

        FillRedoSnapshot(newAncestor);
        FillRedoSnapshot(marginNode);

        FillAdditionalUndoInfo(marginNode);
      }

      return Result.Success;
    }

    protected override void AdditionalUndo(bool isRedo, object tag)
    {
      // The tag is the margin passed to FillAdditionalUndoInfo; only redo acts on it.
      var marginNode = tag as MarginNode;
      if (isRedo)
      {
        PatternUtility.RestoreAncestorLinks(marginNode);
      }
    }
  }
}
