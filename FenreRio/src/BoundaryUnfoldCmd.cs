/*
 * Unfolds a boundary about an axis curve the user picks. During the first pick, every node except
 * boundaries is locked. During the second pick, everything except the boundary's ancestors is
 * locked, and ancestors whose type is a chain up-node are left out too, so the axis must be one of
 * the remaining ancestors. An undo snapshot is taken before Unfold, and a redo snapshot is taken
 * only when Unfold succeeds.
 */
using System;
using System.Linq;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Runtime.InProcess;
using Command = Rhino.Commands.Command;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("70DCD2D3-AB13-4839-BA1A-2256C7D8DD65")]
  public class BoundaryUnfoldCmd : NodeEditCommand
  {
    private static BoundaryUnfoldCmd _instance;
    public BoundaryUnfoldCmd()
    {
      _instance = this;
    }

    public static BoundaryUnfoldCmd Instance => _instance;

    protected override string CommandContextHelpUrl
    {
      get { return Utility.DocPath + @"\Pattern\chainutils.html#unfold"; }
    }
    
    public override string EnglishName => "J_BoundaryUnfold";

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      BoundaryNode boundary = null;
      // Disposing the locker at the end of this block unlocks the other nodes before the result is
      // checked.
      using (NodeLocker.AllExcept<BoundaryNode>(doc))
      {
        using (CustomGetObject go = new CustomGetObject(doc, mode))
        {
          go.SetCommandPrompt(I18n.Tr("Please select the boundary to unfold"));

          GetResult rc = go.Get();

          if (rc != GetResult.Object)
            return Result.Failure;

          // Any pick that does not resolve to a BoundaryNode yields null and is rejected below.
          boundary = go.GetNode(true) as BoundaryNode;
        }
      }

      if (boundary == null)
      {
        Logger.Warning("Invalid boundary for unfolding");
        return Result.Failure;
      }

      // These ids are the only objects left selectable for the axis pick.
      var ancestorIds = boundary.GatherAncestors()
        .Where(x => !x.IsChainUpNodeType)
        .Select(x => x.RhinoId).ToList();

      Rhino.DocObjects.CurveObject crv = null;
      using (NodeLocker.AllExceptList(doc, ancestorIds))
      {
        using (CustomGetObject goo = new CustomGetObject(doc, mode))
        {
          goo.SetCommandPrompt(I18n.Tr("Select the mirror axis"));

          GetResult gorc = goo.Get();
          if (gorc != GetResult.Object)
            return Result.Failure;

          // The pick becomes null if the object is not a curve object, and the null check below
          // rejects it.
          crv = goo.Obj as Rhino.DocObjects.CurveObject;
        }
      }

      if (crv == null)
      {
        Logger.Warning("Selected object is null");
        return Result.Failure;
      }

      FillUndoSnapshot(boundary);
      if (!boundary.Unfold(doc, crv))
      {
        return Result.Failure;
      }

      FillRedoSnapshot(boundary);
      return Result.Success;
    }
  }
}
