/*
 * Builds a graded copy of each pinned pattern part for each pinned size. For every size and part
 * name, it redraws the part's curves as that size's graded curves and duplicates the dependent
 * nodes onto them, producing a part named "partname_size". Each curve or dependent node's
 * old-to-new id pair goes into a lookup that later dependents use to rewire their ancestors. The
 * created parts are recorded for undo: undo removes them by name, and redo rebuilds them from
 * stored node ids.
 */
using System;
using System.Collections.Generic;
using IxdeTo.Parts;
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using IxdeTo;
using Rhino.Geometry;

namespace FenreRio
{
  [System.Runtime.InteropServices.Guid("8cea2a2c-8372-49b2-b5d7-2f4dd8949928")]
  public class AddGradingPartsCmd : GenericGradeCommand
  {
    /// <summary>
    /// Set by the constructor, so it holds the most recently constructed instance.
    /// </summary>
    public static AddGradingPartsCmd Instance { get; private set; }

    public AddGradingPartsCmd()
    {
      Instance = this;
    }

    public override string EnglishName => "J_AddGradingParts";

    protected override string CommandContextHelpUrl => System.IO.Path.Combine(Utility.DocPath, "Grade", "gradeutils.html#addparts");

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      // Fails without registering undo when nothing is pinned.
      var curveIds = GradedLinePinningConduit.Acquire(doc);
      if (!curveIds.HasCurves)
      {
        RhinoApp.WriteLine(I18n.Tr("There are no pinned curves to add"));
        return Result.Failure;
      }

      var pm = PartManager.AcquireFromDoc(doc);

      // Each entry maps a size (Key) to the part names pinned for that size (Value).
      var sizePartnames = curveIds.GetSizesAndParts();

      // Store undo info
      var partInfos = new List<GradingPartData>();

      foreach (var sizePartname in sizePartnames)
      {
        var size = sizePartname.Key;
        var partnames = sizePartname.Value;

        for (var i = 0; i < partnames.Count; i++)
        {
          var part = AddGradedPart(doc, size, partnames[i], pm);
          // Names that do not resolve to a PatternPart are skipped and leave no undo record.
          if (part == null)
          {
            continue;
          }

          var partInfo = new GradingPartData(part);
          partInfos.Add(partInfo);
        }
      }

      this.RegisterUndo(doc, "AddGradingParts", partInfos);
      return Result.Success;
    }

    /// <summary>
    /// Returns the new graded part, or null when the name is not a PatternPart.
    /// </summary>
    private PatternPart AddGradedPart(RhinoDoc doc, string size, string partname, PartManager partManager)
    {
      // Verify that this part exists
      if (!(partManager.Get(partname) is PatternPart part))
      {
        return null;
      }

      // Store the node dependencies so we can preserve the tree hierarchy.
      var dependencies = new HashSet<PatternNode>();

      // Gather unique dependencies.
      var partNodes = part.Nodes;

      // Store the RhinoIds of the nodes, we'll need to know if they should be added to the part.
      var existingPartNodeIds = new HashSet<Guid>();
      // Ancestors are gathered so the whole dependency tree can be rebuilt, but only ids in
      // existingPartNodeIds are added to the graded part. Ancestors from outside the part are
      // copied only to support their dependents.
      foreach (var node in partNodes)
      {
        dependencies.Add(node);
        existingPartNodeIds.Add(node.RhinoId);

        if (node is DependantNode dependantNode)
        {
          dependencies.UnionWith(PatternUtility.GetAllAncestors(dependantNode));
        }
      }

      // Split the nodes into dependant and non-dependant types
      var curveNodes = new List<BaseCurveNode>();
      var dependantNodes = new List<DependantNode>();
      // Nodes that are neither DependantNode nor BaseCurveNode are not copied.
      foreach (var node in dependencies)
      {
        if (node is DependantNode position)
        {
          dependantNodes.Add(position);
          continue;
        }

        if (node is BaseCurveNode curveNode)
        {
          curveNodes.Add(curveNode);
        }
      }

      // Make the graded part
      var gradedPart = partManager.Acquire($"{partname}_{size}");
      // Maps each original RhinoId to its copy's id, so duplicated dependents can point at copies
      // rather than originals.
      var newIdLookup = new Dictionary<Guid, Guid>();

      // Add graded curve node geometry to the part
      for (var i = 0; i < curveNodes.Count; i++)
      {
        var curve = curveNodes[i].GetCachedCurve(size);

        var guid = doc.Objects.Add(curve);
        var newObj = Utility.FindObject(doc, guid);

        // If the new object cannot be found, no lookup entry is made, and dependents of that curve
        // later log a warning.
        if (newObj != null)
        {
          var nn = NodeRegistry.AcquireNode(doc, newObj, false);

          if (existingPartNodeIds.Contains(curveNodes[i].RhinoId))
          {
            gradedPart.AddNode(nn);
          }

          newIdLookup[curveNodes[i].RhinoId] = newObj.Id;
        }
      }

      // Breadth-first order puts ancestors before their descendants. A dependent of a dependent
      // then finds its parent's copy, which was added to newIdLookup during an earlier pass.
      PatternUtility.SortBreadthFirst(dependantNodes);

      // Update position nodes
      for (var i = 0; i < dependantNodes.Count; i++)
      {
        var dependantNode = dependantNodes[i];
        var duplicate = dependantNode.DuplicateNode();

        var ancestors = duplicate.GatherAncestors();
        for (var z = 0; z < ancestors.Count; z++)
        {
          if (newIdLookup.TryGetValue(ancestors[z].RhinoId, out var newId) == true)
          {
            var newAncestor = NodeRegistry.Get(doc, newId);
            duplicate.ReplaceAncestorWithoutEvaluation(ancestors[z], newAncestor);
          }
          else
          {
            // Without a replacement, the duplicate keeps its original ancestor.
            Logger.Warning("Cannot find replacement for: " + ancestors[z].RhinoId);
          }
        }

        // A duplicate that fails to evaluate is not registered, added or recorded in the lookup,
        // so its own descendants will warn.
        if (duplicate.EvaluateNode())
        {
          NodeRegistry.RegisterNode(duplicate, true);

          part.RemoveNode(duplicate);

          if (existingPartNodeIds.Contains(dependantNode.RhinoId))
          {
            gradedPart.AddNode(duplicate);
          }

          newIdLookup[dependantNode.RhinoId] = duplicate.RhinoId;
        }
      }

      return gradedPart;
    }

    /// <summary>
    /// Undo removes each part from the manager by name. Redo re-adds the recorded nodes to the
    /// stored part object and then returns it to the manager.
    /// </summary>
    protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
    {
      var pm = PartManager.AcquireFromDoc(doc);
      var partInfos = (List<GradingPartData>)tag;

      foreach (var partInfo in partInfos)
      {
        var part = partInfo.Part;
        if (!isRedo)
        {
          pm.Remove(part.Name);
        }
        else
        {
          foreach (var nodeId in partInfo.NodeIds)
          {
            var node = NodeRegistry.Get(doc, nodeId);
            part.AddNode(node);
          }

          pm.Add(part);
        }
      }
    }

    /// <summary>
    /// Snapshots the part's node ids at creation, so redo can look the nodes up again in the
    /// registry.
    /// </summary>
    internal class GradingPartData
    {
      /// <summary>
      ///   The graded part created for one size
      /// </summary>
      public PatternPart Part;

      public List<Guid> NodeIds;

      public GradingPartData(PatternPart part)
      {
        Part = part;
        NodeIds = new List<Guid>();

        var nodes = part.Nodes;
        foreach (var node in nodes)
        {
          NodeIds.Add(node.RhinoId);
        }
      }
    }
  }
}
