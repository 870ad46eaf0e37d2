/*
 * Duplicates pattern parts named on the command line, and runs only in scripted mode. For each
 * part it finds the first name of the form "Name (n)" whose acquired part has no nodes, then moves
 * that part directly after the original. Boundary nodes are duplicated together with the first
 * print box among their dependants, while other nodes are shared with the original. The semantic
 * and five listed properties are copied. Undo removes the new parts by name, and redo adds them
 * back.
 */
using System;
using System.Collections.Generic;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
  public class PartDuplicateCmd : ExceptionSafeCommand
  {
    private static PartDuplicateCmd _instance;
    public PartDuplicateCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the PartDuplicateCmd command.</summary>
    public static PartDuplicateCmd Instance => _instance;

    public override string EnglishName => "J_PartDuplicate";
    protected override string CommandContextHelpUrl => System.IO.Path.Combine(Utility.DocPath, "Parts", "partcreate.html#duplicate");

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // Interactive runs are refused; the names must be supplied by a script.
      if (mode == RunMode.Interactive)
      {
        RhinoApp.WriteLine(I18n.Tr("This command can only be used from parts context menu"));
        return Result.Cancel;
      }

      var uid = Utility.GetIdFromDoc(doc);
      if (!PartManager.ExistsForDoc(uid))
      {
        return Result.Cancel;
      }

      var partManager = PartManager.AcquireFromDocId(uid);

      var parts = new List<PatternPart>();
      using (var gs = new GetString())
      {
        gs.SetCommandPrompt("Enter the part names");
        // Names are read until a non-string result; names that are unknown or not pattern parts
        // are skipped.
        while (gs.Get() == GetResult.String)
        {
          var p = partManager.Get(gs.StringResult()) as PatternPart;
          if (p != null)
          {
            parts.Add(p);
          }
        }
      }

      var undoRedo = new List<PatternPart>();
      foreach (var part in parts)
      {
        // The number n is incremented until the acquired part is empty. For example, if "Front
        // (1)" already has nodes and "Front (2)" does not, the copy becomes "Front (2)".
        var newPartIndex = 1;
        var duplName = part.Name + $" ({newPartIndex})";
        var newPart = partManager.Acquire(duplName);
        while (newPart.Nodes.Count != 0)
        {
          newPartIndex++;
          duplName = part.Name + $" ({newPartIndex})";
          newPart = partManager.Acquire(duplName);
        }

        // Moves the copy to the index just after the original in the manager's order.
        partManager.MoveItem(partManager.FindIndex(newPart.Name), partManager.FindIndex(part.Name) + 1);

        foreach (var node in part.Nodes)
        {
          if (node is BoundaryNode)
          {
            var dupNode = (node as DependantNode).DuplicateNode();
            PrintBoxNode pbx = null;
            // Takes the first print box found among the node's dependants.
            foreach (var id in node.Dependant)
            {
              pbx = NodeRegistry.Get<PrintBoxNode>(uid, id);
              if (pbx != null)
                break;
            }

            if (dupNode.EvaluateNode(""))
            {
              NodeRegistry.RegisterNode(dupNode, false);
              newPart.AddNode(dupNode);
            }

            if (pbx != null)
            {
              var newPbx = PrintBoxNode.Create(dupNode);
              newPbx.CopyFrom(pbx);
              if (newPbx.EvaluateNode(""))
              {
                NodeRegistry.RegisterNode(newPbx);
                newPart.AddNode(newPbx);
              }
            }
          }
          else
          {
            // Non-boundary nodes are added as the same objects, not as copies.
            newPart.AddNode(node);
          }
        }
        newPart.SetSemantic(part.PartSemantic);
        var propsNames = new string[] {
             PatternPart.AllowancePropName,
             PatternPart.MaterialGuidPropName,
             PatternPart.MaterialPropName,
             PatternPart.RotationPropName,
             PatternPart.PerPairPropName
          };
        // Only properties that the original part has are copied.
        foreach (var key in propsNames)
        {
          if (part.Properties.HasProperty(key))
          {
            newPart.Properties.Set(key, part.Properties[key]);
          }
        }
        undoRedo.Add(newPart);
      }

      RegisterUndo(doc, "Duplicate part undo", undoRedo);

      return Result.Success;
    }

    /// <summary>
    /// The tag holds the new part objects themselves, so redo adds back the same instances that
    /// undo removed by name.
    /// </summary>
    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      var partManager = PartManager.AcquireFromDoc(doc);
      var undoRedo = tag as List<PatternPart>;
      if (isRedo)
      {
        foreach (var part in undoRedo)
        {
          partManager.Add(part);
        }
      }
      else
      {
        foreach (var part in undoRedo)
        {
          partManager.Remove(part.Name);
        }
      }
    }
  }
}
