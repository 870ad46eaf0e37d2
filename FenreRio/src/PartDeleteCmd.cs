/*
 * Deletes named parts and records enough to restore them. Names are read in a loop and kept in a
 * set only if the manager knows them. Pattern parts are emptied, the Rhino objects of their print
 * box nodes are deleted, and the parts are removed. Auto parts are removed only after a second
 * confirmation in interactive mode. The undo tag pairs the removed nodes with each part's index at
 * removal, and auto part settings are stored after the command and after every undo or redo.
 */
using System;
using System.Collections.Generic;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("14477c97-7eb0-4375-9ab1-5f67094f006d")]
  public class PartDeleteCmd : ExceptionSafeCommand
  {
    private static PartDeleteCmd _instance;
    public PartDeleteCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the PartDeleteCmd command.</summary>
    public static PartDeleteCmd Instance => _instance;

    public override string EnglishName => "J_PartDelete";
    protected override string CommandContextHelpUrl => Utility.DocPath + "\\Parts\\partcreate.html#delete";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // Without a manager for this document there is nothing to delete.
      if (!PartManager.ExistsForDoc(Utility.GetIdFromDoc(doc)))
      {
        return Result.Cancel;
      }

      var partManager = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc));
      bool looping = true;
      // A set, so a name typed twice is deleted once.
      var deletedParts = new HashSet<String>();
      while (looping)
      {
        string partName;
        using (var gs = new GetString())
        {
          gs.SetCommandPrompt(I18n.Tr("Name of the part to delete"));
          // Enter, Escape or any other non-string result ends the name loop.
          if (gs.Get() != GetResult.String)
          {
            looping = false;
            break;
          }
          partName = gs.StringResult();
        }

        // Unknown names are ignored, except that typing _cancel in any case also ends the loop.
        if (partManager.FindIndex(partName) != -1)
        {
          deletedParts.Add(partName);
        }
        else if (partName.ToLower() == "_cancel")
        {
          looping = false;
        }
      }

      if (deletedParts.Count == 0)
      {
        return Result.Cancel;
      }

      // The confirmation is shown only when the setting asks for it and the run is interactive;
      // answering No deletes nothing.
      if (NodeSettings.ConfirmPartDeletion && mode == RunMode.Interactive)
      {
        if (Dialogs.ShowMessage(I18n.Tr("You are about to delete parts") + " " +
          String.Join(", ", deletedParts) + ", " +
          I18n.Tr("do you want to proceed?"), I18n.Tr("Part delete"), ShowMessageButton.YesNo, ShowMessageIcon.Question) == ShowMessageResult.No)
        {
          return Result.Cancel;
        }
      }

      var autoParts = new List<PartLike>();

      var deletedObjects = new List<Tuple<int, PartLike>>();
      var removedNodes = new Dictionary<string, List<PatternNode>>();
      foreach (var partName in deletedParts)
      {
        // The index is looked up again here because each RemoveAt shifts the parts that come after
        // it.
        var idx = partManager.FindIndex(partName);

        var partLike = partManager[idx];
        if (partLike != null)
        {
          var patternPart = partLike as PatternPart;
          if (patternPart != null)
          {
            // Nodes are copied before Clear so they can be re-added on undo.
            var nodes = new List<PatternNode>(partLike.Nodes);
            partLike.Clear();

            foreach (var node in nodes)
            {
              // Only print box nodes have their Rhino object deleted; other nodes keep their
              // geometry in the document.
              if (node is PrintBoxNode pbx)
              {
                var rhObj = Utility.FindObject(doc, pbx.RhinoId);
                doc.Objects.Delete(rhObj, true);
              }
            }

            removedNodes.Add(partLike.Name, nodes);
            partManager.RemoveAt(idx);
            // The recorded index is the part's position at removal time, after any earlier
            // removals.
            deletedObjects.Add(Tuple.Create(idx, partLike));
          }
          else
          {
            autoParts.Add(partLike);
          }
        }
      }

      if (autoParts.Count != 0)
      {
        var deleteAuto = true;
        if (mode == RunMode.Interactive)
        {
          // Declining keeps every auto part, while the pattern parts removed above stay removed.
          if (Dialogs.ShowMessage($"{I18n.Tr("You are about to delete")} {autoParts.Count} {I18n.Tr("autopart(s), do you want to proceed? ")}",
                                I18n.Tr("Auto part delete"), ShowMessageButton.YesNo, ShowMessageIcon.Question) != ShowMessageResult.Yes)
          {
            deleteAuto = false;
          }
        }

        if (deleteAuto)
        {
          foreach (var autoPart in autoParts)
          {
            var idx = partManager.FindIndex(autoPart.Name);
            partManager.RemoveAt(idx);
            deletedObjects.Add(Tuple.Create(idx, autoPart));
          }
        }
      }

      PartManager.StoreAutoPart(FenreRio.Instance.Settings);
      var undoTag = Tuple.Create(removedNodes, deletedObjects);
      RegisterUndo(doc, "Undo delete part", undoTag);
      return Result.Success;
    }

    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      var partManager = PartManager.AcquireFromDoc(doc);
      var undoTag = tag as Tuple<Dictionary<string, List<PatternNode>>, List<Tuple<int, PartLike>>>;
      var removedNodes = undoTag.Item1;
      var deletedObjects = undoTag.Item2;

      if (!isRedo)
      {
        // Reinserting in reverse order puts each part back at its original index. For example,
        // parts at 2 and 3 removed in that order are both recorded at index 2; adding the second
        // and then the first at 2 restores them at 2 and 3.
        for (int i = deletedObjects.Count - 1; i >= 0; --i)
        {
          var del = deletedObjects[i];
          var patternPart = del.Item2 as PatternPart;
          if (patternPart != null)
          {
            foreach (var node in removedNodes[patternPart.Name])
            {
              patternPart.AddNode(node);
            }
          }
          partManager.AddAt(del.Item2, del.Item1);
        }
      }
      else
      {
        // Redo replays the removals in their original order using the recorded indices. Pattern
        // parts are cleared again, but their print box objects are not deleted here.
        foreach (var del in deletedObjects)
        {
          if (del.Item2 is PatternPart)
          {
            del.Item2.Clear();
          }
          partManager.RemoveAt(del.Item1);
        }
      }

      PartManager.StoreAutoPart(FenreRio.Instance.Settings);
    }
  }
}
