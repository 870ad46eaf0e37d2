using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace IxdeTo
{
  /// <summary>
  /// Static helpers over the node registry for finding mirrored nodes, checking and pruning
  /// dependencies, ordering nodes and swapping a node for plain base curves.
  /// </summary>
  public static class PatternUtility
  {
    /// <summary>
    /// Retrieves a list of PatternNodes representing mirrored stab nodes from the current Rhino document.
    /// </summary>
    /// <param name="doc">The Rhino document to search within.</param>
    /// <returns>A list of PatternNodes that are mirrored stab nodes.</returns>
    public static List<PatternNode> GetMirroredStabNode(RhinoDoc doc)
    {
      List<PatternNode> stabNodes = new List<PatternNode>();

      // Both mirror kinds are gathered because a stab can be mirrored by either; the result lists
      // single mirrors first, then multi-object mirrors.
      List<PatternNode> mirrorNodes = NodeRegistry.GetAllActiveSpecific(doc, typeof(MirrorNode));
      List<PatternNode> multiMirrorNodes = NodeRegistry.GetAllActiveSpecific(doc, typeof(MultiObjectMirrorNode));
      foreach (var node in mirrorNodes)
      {
        MirrorNode mirrorNode = node as MirrorNode;
        if (mirrorNode != null && mirrorNode.SupportSemantic(NodeSemantic.Stab))
        {
          stabNodes.Add(node);
        }
      }
      foreach (var node in multiMirrorNodes)
      {
        MultiObjectMirrorNode mirrorNode = node as MultiObjectMirrorNode;
        if (mirrorNode != null && mirrorNode.SupportSemantic(NodeSemantic.Stab))
        {
          stabNodes.Add(node);
        }
      }
      return stabNodes;
    }
    public static List<PatternNode> GetMirroredMarkerNode(RhinoDoc doc)
    {
      List<PatternNode> markerNodes = new List<PatternNode>();
      // Only single-object mirrors are searched here, so markers mirrored by a
      // MultiObjectMirrorNode are not returned.
      List<PatternNode> mirrorNodes = NodeRegistry.GetAllActiveSpecific(doc, typeof(MirrorNode));
      foreach (var node in mirrorNodes)
      {
        MirrorNode mirrorNode = node as MirrorNode;
        if (mirrorNode != null && mirrorNode.SupportSemantic(NodeSemantic.Marker))
        {
          markerNodes.Add(node);
        }
      }
      return markerNodes;
    }

    /// <summary>
    /// Checks the validity of guids. First by evaluatating nodes are not dirty, then by looking for null nodes or invalid rhino objects
    /// </summary>
    /// <param name="doc"></param>
    /// <param name="guids"></param>
    /// <returns>True if all nodes are valid, false if one or more nodes are not valid</returns>
    public static bool CheckValidity(RhinoDoc doc, List<Guid> guids)
    {
      // Depencency validation
      foreach (Guid guid in guids)
      {
        // Guids with no registered node are skipped, so an unknown id never makes the check fail.
        PatternNode node = NodeRegistry.Get(doc, guid);
        if(node != null)
        {
          // EvaluateNode runs first, so IsValid is read after evaluation; the first failing node
          // stops the loop and later nodes are not evaluated.
          if(!node.EvaluateNode("") || !node.IsValid)
          {
            return false;
          }
        }
      }
      return true;
    }
    /// <summary>
    /// Removes customDependencies that are  reverse ancestors 
    /// </summary>
    /// <param name="doc"></param>
    /// <param name="guids"></param>
    public static void RemoveInvalidDependencies(RhinoDoc doc, List<Guid> guids)
    {
      foreach (Guid guid in guids)
      {
        PatternNode node = NodeRegistry.Get(doc, guid);
        if(node != null)
        {
          // Any dependant whose id is outside the given guid list is unlinked, so after this call
          // nodes in the list only keep dependants that are also in the list.
          foreach (DependantNode dependantNode in node.GetDependants<DependantNode>(true))
          {
            if(!guids.Contains(dependantNode.RhinoId))
            {
              node.RemoveDependent(dependantNode);
            }
          }
        }
      }
    }

    public static HashSet<Guid> GetCommonDirectDependant(List<PatternNode> nodes)
    {
      // An empty input yields an empty set rather than throwing on nodes[0].
      if(nodes.Count < 1)
      {
        return new HashSet<Guid>();
      }
      List<Guid> ids = nodes[0].Dependant;
      HashSet<Guid> commonIds = new HashSet<Guid>(ids); // New HashSet              
      
      // If the nodes are multireference, we won't always store the  dependant guids of the common node, so this would return empty
      
      for (int i = 1; i < nodes.Count; i++)
      {
        ids = nodes[i].Dependant;
        
        // Intersection shrinks the set with each node, so one node with no dependants makes the
        // result empty.
        commonIds.IntersectWith(ids);
      }
      return commonIds;
    }
    public static HashSet<Guid> GetCommonAncestor<T>(List<T> nodes) where T : DependantNode
    {
      if (nodes.Count < 1)
      {
        return new HashSet<Guid>();
      }
      // The list will always have at least one item
      IEnumerable<Guid> guids = nodes[0].GatherAncestors().Select(x => x.RhinoId);

      HashSet<Guid> commonGuids = new HashSet<Guid>(guids); // New HashSet

      for (int i = 1; i < nodes.Count; i++)
      {
        // The list will always have a common parent
        guids = nodes[i].GatherAncestors().Select(x => x.RhinoId);

        // Once the set is empty it stays empty for the rest of the loop.
        commonGuids.IntersectWith(guids);
      }
      return commonGuids;
    }

    /// <summary>
    /// Recurses through every DependantNode ancestor; the HashSet removes ancestors reached by more
    /// than one path.
    /// </summary>
    public static HashSet<PatternNode> GetAllAncestors(DependantNode node)
    {
      HashSet<PatternNode> allAncestors = new HashSet<PatternNode>();
      List<PatternNode> ancestors = node.GatherAncestors();
      foreach (PatternNode ancestor in ancestors)
      {
        allAncestors.Add(ancestor);
        if (ancestor is DependantNode dependant)
        {
          allAncestors.UnionWith(GetAllAncestors(dependant));
        }
      }
      return allAncestors;
    }
    /// <summary>
    /// Batching matters, a customDependency that are already sorted will be quick to sort.  
    /// This will sort customDependencies in breadth-first order.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="nodes"></param>
    public static void SortBreadthFirst<T>(List<T> nodes) where T : PatternNode
    {
      if (nodes == null || nodes.Count <= 1)
      {
        return;
      }
      Dictionary<PatternNode, int> indexDict = new Dictionary<PatternNode, int>(nodes.Count);
      int indicesUsed = 0;
      uint docId = nodes[0].DocId;
      // Compute indexes, starting in breadth-first order
      List<PatternNode> searchQueue = new List<PatternNode>(nodes);
      for(int i = 0; i < nodes.Count; ++i)
      {
        searchQueue.AddRange(nodes[i].GetDependants<DependantNode>(true));
      }
      foreach (PatternNode node in searchQueue)
      {
        // Only nodes from the input list get an index; dependants outside the list are ignored.
        if(nodes.Contains<PatternNode>(node))
        {
          // A node seen twice is reassigned the later index, so a node that depends on another
          // input node is placed after it. The earlier index is then left unused, which is why the
          // loop below skips null slots via the type test.
          indexDict[node] = indicesUsed;
          ++indicesUsed;
        }
      }
      // Now reorganize to be in breadth-first topological order     
      PatternNode[] sortedNodes = new PatternNode[indicesUsed];
      foreach (var entry in indexDict)
      {
        int index = entry.Value;
        sortedNodes[index] = entry.Key;
      }
      nodes.Clear();
      foreach (PatternNode node in sortedNodes)
      {
        // The type test also drops the null slots left by reassigned indices.
        if(node is T tNode)
        {
          nodes.Add(tNode);
        }
      }
    }
    /// <summary>
    /// Check for any dependencies on the node's curve, not the ancestor.
    /// </summary>
    /// <param name="node"></param>
    /// <returns></returns>
    public static bool HasAnyDependant(PatternNode node)
    {
      if (node == null)
      {
        // A null node is logged and treated as having no dependants.
        Logger.Warning("Checking dependancies on a null node", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
        return false;
      }
      // Direct dependants are checked first; the grade processor is only consulted when there are
      // none.
      if (node.Dependant.Count != 0)
      {
        return true;
      }
      IxdeTo.Grade.GradeProcessor processor = IxdeTo.Grade.GradeProcessor.FromDocId(node.DocId);
      // Grade-like dependants only apply to BaseCurveNode, so other node types skip this check.
      if(node is BaseCurveNode bNode && NodeRegistry.GetDependentGradeLike(bNode.DocId, bNode).Count > 0)
      {
        return true;
      }
      if (processor.GetDependantIntersectionCenter(node.RhinoId, true).Count > 0)
      {
        return true;
      }
      if(processor.GetDependantLikeMarginCenters(node.RhinoId).Count > 0)
      {
        return true;
      }
      return false;
    }

    public static void SortBreadthFirst(RhinoDoc doc, List<AncestorRef> refs)
    {
      if(refs == null || refs.Count == 0)
      {
        return;
      }
      Dictionary<Guid, AncestorRef> mapIdToRef = new Dictionary<Guid, AncestorRef>();
      Dictionary<Guid, int> indexDict = new Dictionary<Guid, int>(refs.Count);
      int indicesUsed = 0;
      List<PatternNode> searchQueue = [];
      List<AncestorRef> unresolved = [];
      // Hook an index to every ancestor first so we can map back to the ancestor after sorting
      foreach (AncestorRef refItem in refs)
      {
        Guid ancestorId = refItem.Get();
        // Duplicate ancestor ids are logged and dropped, so the sorted list can be shorter than
        // the input.
        if (mapIdToRef.ContainsKey(ancestorId))
        {
          Logger.Warning("Duplicate ancestor id found sorting ancestors", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
          continue;
        }
        PatternNode ancestorNode = NodeRegistry.Get(doc, ancestorId);
        if (ancestorNode == null)
        {
          Logger.Warning("Ancestor id has no registered node sorting ancestors", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
          unresolved.Add(refItem);
          continue;
        }
        mapIdToRef.Add(ancestorId, refItem);
        searchQueue.Add(ancestorNode);
      }
      if (searchQueue.Count == 0)
      {
        return;
      }
      // Compute indexes, starting in breadth-first order
      int initElems = searchQueue.Count;
      // refs is non-empty here, but if every ref was a duplicate after the first this still has
      // one entry.
      uint docId = searchQueue[0].DocId;
      for (int i = 0; i < initElems; ++i)
      {
        searchQueue.AddRange(searchQueue[i].GetDependants<DependantNode>(true));
      }
      foreach (PatternNode node in searchQueue)
      {
        if (refs.FindIndex(x => x.Get() == node.RhinoId) > -1)
        {
          // As in the other overload, a later sighting overwrites the index, moving the ref after
          // the node it depends on and leaving a null gap skipped below.
          indexDict[node.RhinoId] = indicesUsed;
          ++indicesUsed;
        }
      }
      // Now reorganize to be in breadth-first topological order     
      AncestorRef[] sortedRefList = new AncestorRef[indicesUsed];
      foreach (var entry in indexDict)
      {
        int index = entry.Value;
        Guid id = entry.Key;
        sortedRefList[index] = mapIdToRef[id];
      }
      refs.Clear();
      foreach (AncestorRef node in sortedRefList)
      {
        if (node != null)
        {
          refs.Add(node);
        }
      }
      // Refs without a registered node are kept, unsorted, after the sorted ones.
      refs.AddRange(unresolved);
    }
    /// <summary>
    /// Method to replace a node with a BaseCurveNode, which is used in some exceptional cases.
    /// </summary>
    /// <param name="nodeToReplace"></param>
    /// <returns>The nodes that are replacing the node to replace.</returns>
    public static List<BaseCurveNode> ReplaceWithBaseNode(DependantNode nodeToReplace)
    {
      // The part manager is fetched before any change so the replacement curves can be added to
      // every part that held the old node.
      RhinoDoc doc = nodeToReplace.GetDoc();
      Parts.PartManager manager = Parts.PartManager.AcquireFromDoc(doc);
      List<BaseCurveNode> breplaceWith = PatternUtility.GetEquivalentBaseCurves(nodeToReplace);
      // For anything like the check out dependencies and check validity anything we wish to maintain only valid curves
      foreach (string part in nodeToReplace.GetPartNames())
      {
        Parts.PatternPart partRef = manager.Get(part) as Parts.PatternPart;
        foreach (BaseCurveNode breplace in breplaceWith)
        {
          // New base curves are added to the part before the old node is removed, so the part
          // never lacks the geometry.
          partRef.AddNode(breplace);
        }
        partRef.RemoveNode(nodeToReplace);
      }
      List<PatternNode> all = new List<PatternNode>();
      all.AddRange(nodeToReplace.GetDependants<DependantNode>(true));
      all.AddRange(nodeToReplace.GatherAncestors());
      foreach (PatternNode node in all)
      {
        // Dependants are relinked when exactly one base curve replaces the node. With several
        // curves a multi-object dependant that can be split (a mirror or transform of the whole
        // set) becomes one node per curve, added to its parts, and its own objects are deleted like
        // the replaced node's; other dependants keep their link to the old node.
        if (nodeToReplace.Dependant.Contains(node.RhinoId))
        {
          // A simple replacement won't work if this is an ancestor through a link, as the link must be changed
          if (breplaceWith.Count == 1)
          {
            (node as DependantNode).ReplaceAncestorNode(nodeToReplace, breplaceWith[0], DependantNode.ReplacementType.Simple);
          }
          else if (node is MultiObjectNode multiDependant)
          {
            List<DependantNode> splitNodes = multiDependant.GenerateForParentList(new List<PatternNode>(breplaceWith));
            if (splitNodes.Count > 0)
            {
              foreach (string part in multiDependant.GetPartNames())
              {
                foreach (DependantNode split in splitNodes)
                {
                  (manager.Get(part) as Parts.PatternPart).AddNode(split);
                }
              }
              for (int i = multiDependant.ObjectIdList.Count - 1; i >= 0; --i)
              {
                Utility.DeleteRhinoObject(doc, multiDependant.ObjectIdList[i]);
              }
            }
          }

          continue;
        }
        if (nodeToReplace.GatherAncestors().Contains(node))
        {
          // Ancestors drop the replaced node from their dependant lists so nothing points at the
          // deleted object.
          node.RemoveDependent(nodeToReplace);
          continue;
        }
      }
      if (nodeToReplace is MultiObjectNode multiNode)
      {
        // All objects of a multi-object node are deleted, walking the list from the end.
        for (int i = multiNode.ObjectIdList.Count - 1; i >= 0; --i)
        {
          Utility.DeleteRhinoObject(doc, multiNode.ObjectIdList[i]);
        }
      }
      else
      {
        Utility.DeleteRhinoObject(doc, nodeToReplace.RhinoId);
      }
      return breplaceWith;
    }
    /// <summary>
    /// Get the appropriate BaseCurveNodes for the node we've removed.
    /// </summary>
    /// <param name="node"></param>
    /// <returns></returns>
    public static List<BaseCurveNode> GetEquivalentBaseCurves(DependantNode node)
    {
      RhinoDoc doc = node.GetDoc();
      List<BaseCurveNode> result = new List<BaseCurveNode>();
      if (node is MultiObjectNode multiNode)
      {
        // One new document curve and registered BaseCurveNode is made per cached curve, in the
        // cached order.
        foreach (Curve multiCachedCurve in multiNode.GetMultiCachedCurve(""))
        {
          Guid id = doc.Objects.Add(multiCachedCurve);
          BaseCurveNode newBaseCurve = new BaseCurveNode(doc, id);
          NodeRegistry.RegisterNode(newBaseCurve, true);
          result.Add(newBaseCurve);
        }
      }
      else
      {
        Curve curve = node.GetCachedCurve("");
        Guid id = doc.Objects.Add(curve);
        BaseCurveNode newBaseCurve = new BaseCurveNode(doc, id);
        NodeRegistry.RegisterNode(newBaseCurve, true);
        result.Add(newBaseCurve);
      }
      return result;
    }
    /// <summary>
    /// Relinks the node to each ancestor it currently gathers, restoring the ancestor links.
    /// </summary>
    public static void RestoreAncestorLinks(DependantNode node)
    {
      foreach (PatternNode ancestor in node.GatherAncestors())
      {
        node.RelinkAncestor(ancestor);
      }
    }
    /// <summary>
    /// Clears the graded cache on every active base curve so graded geometry is rebuilt on next
    /// use.
    /// </summary>
    public static void ClearAllGradedCaches(RhinoDoc doc)
    {
      foreach (BaseCurveNode node in NodeRegistry.GetAllActive<BaseCurveNode>(doc))
      {
        node.ClearGradedCache();
      }
    }
  }
}
