/*
 * Finds selected pattern nodes whose Rhino geometry is identical and merges each such group into
 * its first node. Each later duplicate's dependants are repointed to the kept node. When a grade
 * processor exists, intersection centres are reparented as well. Part membership is copied to the
 * kept node, and the duplicate's objects are deleted. Dependant groups are always merged, while
 * base-curve groups are merged only when MergeBaseCurves is set. Only scripted runs merge;
 * interactive runs open an analyser panel tab instead. Undo snapshots bracket every node change,
 * and part additions are recorded so AdditionalUndo can remove or restore them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Eto.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using IxdeTo;
using FenreRio.UX;
using IxdeTo.Grade;
using IxdeTo.Parts;

namespace FenreRio {
  [CommandStyle(Style.ScriptRunner)]
  public class MergeDuplicateDependantsCmd : NodeEditCommand
  {
    public MergeDuplicateDependantsCmd()
    {
      Instance = this;
    }

    /// <summary>
    /// Off by default, so base-curve duplicates are found but left alone unless a caller sets this.
    /// </summary>
    public bool MergeBaseCurves { get; set; } = false;

    ///<summary>The only instance of the MergeDuplicateDependantsCmd command.</summary>
    public static MergeDuplicateDependantsCmd Instance { get; private set; }

    public override string EnglishName
    {
      get { return "J_MergeDuplicateDependants"; }
    }

    protected override string CommandContextHelpUrl { get { return Path.Combine(Utility.DocPath, "Utility", "mergeduplicatedependants.html"); } }

    protected internal override Result Exec(RhinoDoc doc, RunMode mode)
    {
      // in scriptRunner mode we will retain the old implementation with the status bar display
      if (mode == RunMode.Scripted)
      {
        // Captured before the selection is cleared further down.
        var selectedObjects = new List<RhinoObject>(doc.Objects.GetSelectedObjects(false, false));
        if(selectedObjects.Count == 0)
        {
          // we attributed select duplicates all here
          // as we need this if user runs in automateMode from PaternHubTab
          RhinoApp.RunScript("_-SelDupAll", false);
          // Re-read because the script changes the selection. If it finds nothing, the list stays
          // empty and the command reports no duplicates.
          selectedObjects = new List<RhinoObject>(doc.Objects.GetSelectedObjects(false, false));
        }
        var docId = IxdeTo.Utility.GetIdFromDoc(doc);
        // Stays null when the document has no grade processor. That also disables the
        // grade-like-group check and the reparenting of intersection centres.
        GradeProcessor processor = null;
        if (GradeProcessor.ExistsForDocId(docId))
        {
          processor = GradeProcessor.FromDocId(docId);
        }
        doc.Objects.UnselectAll();
        // Identify duplicate groups
        var dependantsAndFittingsDuplicateGroups =
            RetrieveDuplicateGroups(doc, processor, selectedObjects);
        if (dependantsAndFittingsDuplicateGroups.Item1.Count == 0 &&
            dependantsAndFittingsDuplicateGroups.Item2.Count == 0)
        {
          RhinoApp.WriteLine(I18n.Tr("No duplicate nodes found."));
          doc.Objects.UnselectAll();
          return Rhino.Commands.Result.Cancel;
        }

        // Both kinds of group are copied into PatternNode lists because PerformDeletion takes the
        // base type.
        var duplicateGroups = new List<List<PatternNode>>();

        // Convert Dependants duplicate groups
        foreach (var group in dependantsAndFittingsDuplicateGroups.Item1)
        {
          var patternNodeGroup = new List<PatternNode>();
          foreach (var node in group)
            patternNodeGroup.Add(node);
          duplicateGroups.Add(patternNodeGroup);
        }
        PerformDeletion(doc, duplicateGroups, processor);

        // Convert Fittings duplicate groups
        if (MergeBaseCurves)
        {
          // Cleared so the second pass sees only base-curve groups and does not repeat the
          // dependant merge.
          duplicateGroups.Clear();
          foreach (var group in dependantsAndFittingsDuplicateGroups.Item2)
          {
            var patternNodeGroup = new List<PatternNode>();
            foreach (var node in group)
              patternNodeGroup.Add(node);
            // The list is emptied of the dependant groups first, so the second call walks only
            // the base-curve groups.
            duplicateGroups.Add(patternNodeGroup);
          }
          PerformDeletion(doc, duplicateGroups, processor);
        }
      }
      else
      {
        Panels.OpenPanel(typeof(ModelQualityAnalyserPanel));
        Panels.GetPanel<ModelQualityAnalyserPanel>(doc).SetActiveTab(2);
        return Result.Success;
      }

      doc.Objects.UnselectAll();
      return Result.Success;
    }

    /// <summary>
    /// Keeps the first node of each group and folds the others into it. A duplicate is deleted only
    /// if every dependant and intersection centre could be moved to the kept node; otherwise it
    /// stays in the document.
    /// </summary>
    private void PerformDeletion(RhinoDoc doc, List<List<PatternNode>> duplicateGroups, GradeProcessor proc)
    {
      var uuid = IxdeTo.Utility.GetIdFromDoc(doc);
      PartManager partManager = PartManager.ExistsForDoc(uuid) ? PartManager.AcquireFromDocId(uuid) : null;
      // A set, so an object id gathered from more than one group is deleted only once.
      var deletionSet = new HashSet<Guid>();
      var partUndoDict = new Dictionary<PatternPart, List<PatternNode>>();
      int totalDuplicateInstances = duplicateGroups.Count;
      StatusBar.ShowProgressMeter(0, totalDuplicateInstances, I18n.Tr("Merging duplicates"), true, true);
      for (int g = 0; g < duplicateGroups.Count; ++g)
      {
        var duplicateGroup = duplicateGroups[g];
        var fstDependant = duplicateGroup[0];
        // Snapshot before any change, paired with the redo snapshot taken after all duplicates of
        // the group are handled.
        FillUndoSnapshot(fstDependant);

        for (int d = 1; d < duplicateGroup.Count; ++d)
        {
          var nextDependant = duplicateGroup[d];
          bool allParentsReplaced = true;
          FillUndoSnapshot(nextDependant);

          // Replace dependants
          for (int p = nextDependant.Dependant.Count - 1; p >= 0; --p)
          {
            var dependantId = nextDependant.Dependant[p];
            var dependant = NodeRegistry.Get<DependantNode>(uuid, dependantId);
            // A missing dependant is logged and skipped, and it does not stop the duplicate from
            // being deleted.
            if (dependant == null)
            {
              IxdeTo.Logger.Error("Found null dependant with id " + dependantId.ToString());
              continue;
            }
            FillUndoSnapshot(dependant);
            // A single failed replacement keeps the duplicate, because its remaining dependants
            // would otherwise lose their parent.
            if (!dependant.ReplaceAncestorNode(nextDependant, fstDependant, DependantNode.ReplacementType.Simple))
              allParentsReplaced = false;
            FillRedoSnapshot(dependant);
          }

          // Make nodes not to be dependants of intersection grading center children
          if (proc != null)
          {
            var intersectionCenterList = proc.GetDependantIntersectionCenter(nextDependant.RhinoId, false);
            foreach (var intersectionCenter in intersectionCenterList)
              allParentsReplaced &= proc.ReparentIntersectionCenter(intersectionCenter,
                  nextDependant, fstDependant);
          }

          // Replace node id within the list for rhino objects
          if (allParentsReplaced)
          {
            // A multi-object node owns several Rhino objects, and all of them are queued for
            // deletion.
            if (nextDependant is MultiObjectNode)
            {
              foreach (var id in ((MultiObjectNode)nextDependant).ObjectIdList)
                deletionSet.Add(id);
            }
            else
              deletionSet.Add(nextDependant.RhinoId);
            // Part membership is transferred only for duplicates that will actually be deleted.
            if (partManager != null)
              UpdateParts(partManager, fstDependant, nextDependant, ref partUndoDict);
          }
          FillRedoSnapshot(nextDependant);
        }

        FillRedoSnapshot(fstDependant);

        StatusBar.UpdateProgressMeter(1, false);
      }
      // Part additions collected over all groups are recorded once as the extra undo data that
      // AdditionalUndo reads back as its tag.
      FillAdditionalUndoInfo(partUndoDict);
      StatusBar.HideProgressMeter();
      // Delete all the collected objects
      StatusBar.ShowProgressMeter(0, duplicateGroups.Count, I18n.Tr("Deleting objects"), true, true);
      foreach (var id in deletionSet)
      {
        IxdeTo.Utility.DeleteRhinoObject(doc, id);
        StatusBar.UpdateProgressMeter(1, false);
      }
      StatusBar.HideProgressMeter();
    }

    /// <summary>
    /// Compares every pair of selected objects, O(n²). A group is formed from equal geometry, the
    /// exact same node type, a matching object count for multi-object nodes, and, when grading
    /// exists, the same GradeLikeGroup. An object is looked up as a dependant first and as a base
    /// curve only if that fails; objects that are neither are skipped. The index sets mark objects
    /// already placed, so each joins at most one group. Example: if objects 0 and 2 match, group
    /// [0,2] is formed and index 2 is skipped as an outer object later.
    /// </summary>
    public Tuple<List<List<DependantNode>>, List<List<BaseCurveNode>>> RetrieveDuplicateGroups(RhinoDoc doc, GradeProcessor proc, List<RhinoObject> dupObjects)
    {
      // Build duplicate groups
      var dupObjIdx = new HashSet<int>();
      var duplicateDepGroups = new List<List<DependantNode>>();

      var dupFittingsIdx = new HashSet<int>();
      var duplicateFitGroups = new List<List<BaseCurveNode>>();

      for (int outIdx = 0; outIdx < dupObjects.Count; ++outIdx)
      {
        var outDupObj = dupObjects[outIdx];

        bool isFittings = false;

        PatternNode tmpNode = NodeRegistry.Get<DependantNode>(doc, outDupObj.Id);
        if (tmpNode == null)
        {
          var baseCrv = NodeRegistry.Get<BaseCurveNode>(doc, outDupObj.Id);
          if (baseCrv == null)
            continue;
          else
          {
            tmpNode = baseCrv;
            isFittings = true;
          }
        }

        if (!isFittings && dupObjIdx.Contains(outIdx))
          continue;

        if (isFittings && dupFittingsIdx.Contains(outIdx))
          continue;

        var tmpType = tmpNode.GetType();
        var muNode = tmpNode as MultiObjectNode;
        List<BaseCurveNode> fittingsGroup = new List<BaseCurveNode>();
        List<DependantNode> depGroup = new List<DependantNode>();
        if (isFittings)
          fittingsGroup.Add((BaseCurveNode)tmpNode);
        else
          depGroup.Add((DependantNode)tmpNode);

        for (var inIdx = outIdx + 1; inIdx < dupObjects.Count; ++inIdx)
        {
          if (!isFittings && dupObjIdx.Contains(inIdx))
            continue;

          if (isFittings && dupFittingsIdx.Contains(inIdx))
            continue;

          var dupObj = dupObjects[inIdx];

          if (!GeometryBase.GeometryEquals(outDupObj.Geometry, dupObj.Geometry))
            continue;

          var nextNode = NodeRegistry.Get<PatternNode>(doc, dupObj.Id);
          // Node types must match exactly, so a dependant never groups with a base curve even when
          // the geometry is equal.
          if (nextNode == null || nextNode.GetType() != tmpType)
            continue;


          if (muNode != null)
          {
            var muNextNode = nextNode as MultiObjectNode;
            if (muNextNode != null && muNextNode.ObjectCount != muNode.ObjectCount)
              continue;
          }

          // If there is grading information, check if the intersection kind is the same.
          if (proc != null && tmpNode.GradeLikeGroup != nextNode.GradeLikeGroup)
            continue;

          if (isFittings)
          {
            fittingsGroup.Add((BaseCurveNode)nextNode);
            dupFittingsIdx.Add(inIdx);
            continue;
          }
          depGroup.Add((DependantNode)nextNode);
          dupObjIdx.Add(inIdx);
        }
        // A group holding only its outer object has no duplicate and is dropped.
        if (depGroup.Count > 1)
          duplicateDepGroups.Add(depGroup);
        if (fittingsGroup.Count > 1)
          duplicateFitGroups.Add(fittingsGroup);
      }
      return Tuple.Create(duplicateDepGroups, duplicateFitGroups);
    }

    /// <summary>
    /// Adds the kept node to every part that holds the duplicate. The kept node is recorded for
    /// undo only when the part did not already contain it, so undo never removes membership it had
    /// before the merge.
    /// </summary>
    private static void UpdateParts(PartManager partManager, PatternNode iNode, PatternNode jNode, ref Dictionary<PatternPart, List<PatternNode>> partsUndoDict)
    {
      foreach (var partName in jNode.GetPartNames())
      {
        var part = partManager.Get(partName) as PatternPart;
        if (part == null)
          continue;
        // Create the list of undoable changes
        if (!part.ContainsNode(iNode.RhinoId))
        {
          if(!partsUndoDict.ContainsKey(part))
            partsUndoDict[part] = new List<PatternNode>() { iNode };
          else
            partsUndoDict[part].Add(iNode);
        }
        // Add current node replacement
        part.AddNode(iNode);
      }
    }

    /// <summary>
    /// Undo removes the nodes that the merge added to parts, and redo adds them back. With no
    /// recorded changes it does nothing.
    /// </summary>
    protected override void AdditionalUndo(bool isRedo, object tag)
    {
      var partUndoDict = tag as Dictionary<PatternPart, List<PatternNode>>;
      if (partUndoDict == null || partUndoDict.Count == 0)
        return;
      foreach(var partKVPair in partUndoDict)
      {
        var part = partKVPair.Key;
        if (!isRedo)
        {
          // remove the nodes
          foreach (var node in partKVPair.Value)
            part.RemoveNode(node);
          continue;
        }
        // redo the nodes
        foreach (var node in partKVPair.Value)
          part.AddNode(node);
      }
    }
  }
}
