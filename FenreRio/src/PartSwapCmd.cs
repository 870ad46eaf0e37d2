/*
 * Asks for a number of swaps, then for each swap two part indices, and calls the manager's
 * MoveItem on each pair in order. The pairs form the undo tag: undo replays them backwards with
 * the two indices exchanged, redo replays them forwards. Cancelling any prompt ends the command
 * without registering undo, even after some moves already ran.
 */
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("6993bbd8-e473-4962-aaa1-2554006e5b5c")]
  public class PartSwapCmd : ExceptionSafeCommand
  {
    public PartSwapCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the PartSwapCmd command.</summary>
    public static PartSwapCmd Instance { get { return _instance; } }
    static PartSwapCmd _instance;
    public override string EnglishName { get { return "J_PartSwap"; } }
    protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + "\\Parts\\partmove.html#swap";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      if (!PartManager.ExistsForDoc(IxdeTo.Utility.GetIdFromDoc(doc)))
        return Result.Cancel;

      // A count of zero or less skips the loop, and the empty list is still registered for undo.
      int partCount = 0;

      using (Rhino.Input.Custom.GetInteger gi = new Rhino.Input.Custom.GetInteger())
      {
        gi.SetCommandPrompt("Part count");
        if (gi.Get() != GetResult.Number)
        {
          return Result.Cancel;
        }
        partCount = gi.Number();
      }

      // Each pair is stored as (first, second) in the order the moves were made.
      List<Tuple<int, int>> swappedParts = new List<Tuple<int, int>>();

      PartManager manager = PartManager.AcquireFromDocId(IxdeTo.Utility.GetIdFromDoc(doc));
      for (int i = 0; i < partCount; i++)
      {
        int part0 = -1;
        int part1 = -1;
        using (Rhino.Input.Custom.GetInteger gi = new Rhino.Input.Custom.GetInteger())
        {
          gi.SetCommandPrompt(I18n.Tr("Select first part to swap"));
          if (gi.Get() != GetResult.Number)
          {
            return Result.Cancel;
          }
          part0 = gi.Number();
        }

        using (Rhino.Input.Custom.GetInteger gi = new Rhino.Input.Custom.GetInteger())
        {
          gi.SetCommandPrompt(I18n.Tr("Select second part to swap"));
          if (gi.Get() != GetResult.Number)
          {
            return Result.Cancel;
          }
          part1 = gi.Number();
        }

        // The entered indices go straight to MoveItem without any range check here.
        manager.MoveItem(part0, part1);
        swappedParts.Add(Tuple.Create(part0, part1));
      }

      RegisterUndo(doc, "Part swapping", swappedParts);

      return Result.Success;
    }

    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      var items = tag as List<Tuple<int, int>>;
      PartManager manager = PartManager.AcquireFromDoc(doc);
      if (!isRedo)
      {
        // Going backwards matters when moves affect each other's positions: for pairs (0,2) then
        // (1,3), undo runs MoveItem(3,1) first and then MoveItem(2,0).
        for (int i = items.Count - 1; i > -1; i--)
        {
          var item = items[i];
          int item1 = item.Item1;
          int item2 = item.Item2;

          manager.MoveItem(item2, item1);
        }
      }
      else
      {
        for (int i = 0; i < items.Count; i++)
        {
          var item = items[i];
          int item1 = item.Item1;
          int item2 = item.Item2;

          manager.MoveItem(item1, item2);
        }
      }
    }
  }
}
