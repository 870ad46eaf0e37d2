/*
 * Turns one YAML entry into a pattern node for the importer's reading pass.
 * PatternNodeYamlVisitor.ReadNode handles the keys every entry shares (id, parent, parts, layer,
 * data) and defers to two hooks. CreateNode reuses the node NodeRegistry returns for the file's
 * id, or makes a new one. ReadNodeData snapshots that node and then writes each recognized field
 * of the data map onto it. Each subclass serves one node kind, with ChainYamlVisitor and
 * MultiObjectYamlVisitor supplying shared fields to their subclasses; BaseCurveYamlVisitor stands
 * apart, rebuilding curve geometry from NURBS, arc, line and polyline segments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using YamlDotNet.RepresentationModel;

namespace IxdeTo
{
    /// <summary>
    /// Base for the visitors of every dependant node kind; the importer keeps one instance per
    /// kind, keyed by the entry's name.
    /// </summary>
    internal abstract class PatternNodeYamlVisitor
    {
        /// <summary>
        /// Set once by the constructor; every registry lookup and every new node uses this
        /// document.
        /// </summary>
        protected RhinoDoc m_doc;
        public PatternNodeYamlVisitor(RhinoDoc doc)
        {
            m_doc = doc;
        }

        /// <summary>
        /// Returns a default YamlNodeData, whose null Node makes BuildNodes drop it, when the entry
        /// has no id key. Otherwise the id is returned as OldId even when it does not parse, since
        /// TryParse then leaves Guid.Empty. The node, snapshot, layer and parts gathered from the
        /// other keys come with it.
        /// </summary>
        public YamlImporter.YamlNodeData ReadNode(YamlMappingNode mapping)
        {
            DependantNode node = null;
            Snapshot state = null;

            Guid id = Guid.Empty;

            string layer = "";
            List<string> parts = new List<string>();
            // Only the presence of an id key is checked here; its text is parsed next.
            if(!mapping.Children.ContainsKey((YamlNode)"id"))
            {
                Logger.Error("[YAML] Error reading node layer");
                return new YamlImporter.YamlNodeData();
            }
            // With a readable id, CreateNode may return an already registered node, which the keys
            // below then update in place. An unreadable id leaves node null until a parent or data
            // key creates one.
            if(!Guid.TryParse(mapping[(YamlNode)"id"].ToString(), out id))
            {
                Logger.Error("[YAML] Couldn't parse node id");
            } else
            {
                node = CreateNode(id);
            }
            foreach (var pair in mapping.Children)
            {
                switch (pair.Key.ToString())
                {
                    // A parent id that parses and is not empty moves the node. It is taken off the
                    // node registered under its current ParentObjectId and added as child of the
                    // registered node with the new id. If no node has that id yet, the id is only
                    // stored, for UpdateAncestors to rewrite later through the importer's id map.
                    case "parent":
                        if(node==null)
                        {
                            node = CreateNode(Guid.Empty);
                        }
                        Guid parentId;
                        if(Guid.TryParse(pair.Value.ToString(), out parentId) && parentId!=Guid.Empty)
                        {
                            // The node is removed from its current parent before being added to
                            // the new one, so a reused node that the file moves ends under the new
                            // parent only.
                            var oldParent = NodeRegistry.Get(m_doc, node.ParentObjectId);
                            oldParent?.RemoveDependent(node);
                            PatternNode parent = NodeRegistry.Get(m_doc, parentId);
                            if (parent != null)
                            {
                                parent.AddChild(node);
                            } else
                            {
                                node.ParentObjectId = parentId;
                            }
                        }
                        break;
                    // Part names are taken as plain strings, duplicates included; a value that is
                    // not a sequence is logged and no names are read.
                    case "parts":
                        if (!(pair.Value is YamlSequenceNode))
                        {
                            Logger.Error("[YAML] Error reading node parts list");
                            break;
                        }
                        foreach (var part in pair.Value as YamlSequenceNode)
                        {
                            parts.Add(part.ToString());
                        }
                        break;
                    // An empty layer value is logged and the layer stays empty, which makes
                    // BuildNodes leave the node's layer alone.
                    case "layer":
                        if (String.IsNullOrEmpty(pair.Value.ToString()))
                        {
                            Logger.Error("[YAML] Error reading node layer");
                            break;
                        }
                        layer = pair.Value.ToString();
                        break;
                    // A data key on an entry whose id did not parse makes a node through
                    // CreateNode with Guid.Empty, so the values still have a node to land on.
                    case "data":
                        if (node==null)
                        {
                            node = CreateNode(Guid.Empty);
                        }
                        // ReadNodeData snapshots the node before applying any fields, so the
                        // snapshot holds the state prior to import. A "data" value that is not a
                        // map is logged and skipped.
                        if (!(pair.Value is YamlMappingNode))
                        {
                            Logger.Error("[YAML] Error reading node data");
                            break;
                        }
                        state = ReadNodeData(pair.Value as YamlMappingNode, node);
                        break;
                }
            }
            return new YamlImporter.YamlNodeData(id, node, state, layer, parts);
        }

        /// <summary>
        /// Returns the node NodeRegistry holds under oldId for this visitor's type, or a new node
        /// when there is none.
        /// </summary>
        protected abstract DependantNode CreateNode(Guid oldId);

        /// <summary>
        /// Must take the snapshot before changing node, so it records the state before import, and
        /// return null when node is not of the expected type.
        /// </summary>
        protected abstract Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node);

    }

    internal class AllowanceYamlVisitor : PatternNodeYamlVisitor
    {
        public AllowanceYamlVisitor(RhinoDoc doc) : base(doc) { }

        protected override DependantNode CreateNode(Guid oldId)
        {
            var node = NodeRegistry.Get<AllowanceNode>(m_doc, oldId);
            if (node==null)
            {
                // unknown id or new object to be created
                return new AllowanceNode(m_doc);
            }
            return node;
        }

        /// <summary>
        /// Recognizes offset, picked_normalized_length and smooth_corners; other keys are ignored.
        /// A value that does not parse is logged and the field keeps its current value, so partial
        /// data changes only what it can read.
        /// </summary>
        protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {
            var typedNode = node as AllowanceNode;
            if (typedNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found");
                return null;
            }
            // Taken before the loop so it records the values the loop is about to overwrite.
            var snap = Snapshot.Create(node);
            double val;
            foreach (var pair in yamlMap.Children)
            {
                string valStr = pair.Value.ToString();
                switch (pair.Key.ToString())
                {
                    case "offset":
                        val = valStr.ToDouble(double.NaN);
                        if(double.IsNaN(val))
                        {
                            Logger.Error("[YAML] Error parsing allowance offset");
                            break;
                        }
                        typedNode.Offset = val;
                        break;                    
                    case "picked_normalized_length":
                        val = valStr.ToDouble(double.NaN);
                        if (double.IsNaN(val))
                        {
                            Logger.Error("[YAML] Error parsing allowance picked length");
                            break;
                        }
                        typedNode.PickedNormalizedLength = val;
                        break;                    
                    // bool.TryParse accepts only true or false, in any letter case; values such as
                    // yes or 1 are refused and logged.
                    case "smooth_corners":
                        bool res;
                        if (!bool.TryParse(valStr, out res))
                        {
                            Logger.Error("[YAML] Error parsing allowance smooth flag");
                            break;
                        }
                        typedNode.SmoothCorners = res;
                        break;
                    default:
                        break;

                }
            }
            return snap;
        }
    }

    internal class AnnotationYamlVisitor : PatternNodeYamlVisitor
    {
        public AnnotationYamlVisitor(RhinoDoc doc) : base(doc) { }

        protected override DependantNode CreateNode(Guid oldId)
        {
            var node = NodeRegistry.Get<AnnotationNode>(m_doc, oldId);
            if (node == null)
            {
                // unknown id or new object to be created
                return new AnnotationNode(m_doc);
            }
            return node;
        }

        /// <summary>
        /// Sets frame height and width, text height, row and logo row counts, and position. Each
        /// unreadable value is logged and leaves that field as it was.
        /// </summary>
        protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {
            var typedNode = node as AnnotationNode;
            if (typedNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found");
                return null;
            }
            var snap = Snapshot.Create(node);
            double val;
            foreach (var pair in yamlMap)
            {
                string valStr = pair.Value.ToString();
                switch (pair.Key.ToString())
                {
                    case "height":
                        val = valStr.ToDouble(double.NaN);
                        if (double.IsNaN(val))
                        {
                            Logger.Error("[YAML] Error parsing annotation height");
                            break;
                        }
                        typedNode.Height = val;
                        break;
                    case "width":
                        val = valStr.ToDouble(double.NaN);
                        if (double.IsNaN(val))
                        {
                            Logger.Error("[YAML] Error parsing annotation width");
                            break;
                        }
                        typedNode.Width = val;
                        break;
                    case "text_height":
                        val = valStr.ToDouble(double.NaN);
                        if (double.IsNaN(val))
                        {
                            Logger.Error("[YAML] Error parsing annotation text height");
                            break;
                        }
                        typedNode.TextHeight = val;
                        break;
                    // int.TryParse takes whole numbers only, so a row count written as 3.0 is
                    // refused and logged.
                    case "row_count":
                        int res;
                        if (!int.TryParse(valStr, out res))
                        {
                            Logger.Error("[YAML] Error parsing annotation row count");
                            break;
                        }
                        typedNode.RowCount = res;
                        break;
                    case "logo_row_count":
                        int logoRes;
                        if (!int.TryParse(valStr, out logoRes))
                        {
                            Logger.Error("[YAML] Error parsing annotation logo row count");
                            break;
                        }
                        typedNode.LogoRowCount = logoRes;
                        break;
                    case "position":
                        var point=YamlImporter.ReadPointCoords(pair.Value);
                        // ReadPointCoords returns Unset, not Origin, on a bad shape.
                        if (!point.IsValid)
                        {
                            Logger.Error("[YAML] Error parsing annotation position");
                            break;
                        }
                        // The stored position has z set to 0, as ReadPointCoords builds it.
                        typedNode.Position = point;
                        break;
                    default:
                        break;

                }
            }
            return snap;
        }
    }

    internal class AverageYamlVisitor : PatternNodeYamlVisitor
    {
        public AverageYamlVisitor(RhinoDoc doc) : base(doc) { }
        protected override DependantNode CreateNode(Guid oldId)
        {
            var node = NodeRegistry.Get<AverageCurveNode>(m_doc, oldId);
            if (node == null)
            {
                // unknown id or new object to be created
                return new AverageCurveNode(m_doc);
            }
            return node;
        }

        /// <summary>
        /// Reads the target line id and the tween percentage. The target id is stored as read; no
        /// registry lookup is made here.
        /// </summary>
        protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {
            var typedNode = node as AverageCurveNode;
            if (typedNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found");
                return null;
            }
            var snap = Snapshot.Create(node);
            foreach (var pair in yamlMap.Children)
            {
                string valStr = pair.Value.ToString();
                switch (pair.Key.ToString())
                {
                    case "target_line":
                        Guid val;
                        if (!Guid.TryParse(valStr, out val))
                        {
                            Logger.Error("[YAML] Error parsing average target");
                            break;
                        }
                        typedNode.TargetLineId = val;
                        break;
                    // The tween value is taken as written, with no range check in this method.
                    case "tween_percent":
                        double res;
                        res = valStr.ToDouble(double.NaN);
                        if (double.IsNaN(res))
                        {
                            Logger.Error("[YAML] Error parsing average tween percentage");
                            break;
                        }
                        typedNode.TweenPercentage = res;
                        break;
                    default:
                        break;

                }
            }
            return snap;
        }
    }

  /// <summary>
  /// Reads a chain's links and the ids of its up nodes. ConstrainedChainYamlVisitor and
  /// BoundaryYamlVisitor extend it and call its ReadNodeData first.
  /// </summary>
  internal class ChainYamlVisitor : PatternNodeYamlVisitor
  {
    public ChainYamlVisitor(Rhino.RhinoDoc doc) : base(doc)
    {
    }

    protected override DependantNode CreateNode(Guid oldId)
    {
      var node = NodeRegistry.Get<ChainCurveNode>(m_doc, oldId);
      if (node != null)
      {
        return node;
      }

      return new ChainCurveNode(m_doc);
    }

    /// <summary>
    /// Takes the snapshot before emptying the chain, so undo sees the links the chain had before
    /// import. Every existing link and ancestor reference is then set to Guid.Empty and both lists
    /// are cleared. Links and up nodes come only from the data map, so a map without them leaves
    /// the chain with none.
    /// </summary>
    protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
    {
      ChainCurveNode chain = node as ChainCurveNode;
      if (chain == null)
      {
        // WTF
        Logger.Error("[YAML] Wrong type of PatternNode found");
        return null;
      }

      var upNodeIds = new List<Guid>();
      var snapshot  = Snapshot.Create(node);

      // Do a temorary cleanup. The links are not tracked by dependency tracker yet
      foreach (var link in chain.Core.Links)
      {
        link.SetNode(Guid.Empty, chain);
      }
      foreach (var anc in chain.UpNodes)
      {
        anc.Set(Guid.Empty, chain);
      }
      // The lists are cleared only after both loops have finished, since those loops walk these
      // same lists and a list must not change while it is enumerated.
      chain.Core.Links.Clear();
      chain.UpNodes.Clear();

      // The continue statements below move on to the next key of the data map, skipping a links or
      // up_nodes value that is not a sequence.
      foreach (var kvp in yamlMap.Children)
      {
        switch (kvp.Key.ToString())
        {
          case "links":
            {
              var linksSeq = kvp.Value as YamlSequenceNode;
              if (linksSeq == null)
              {
                Logger.Error("[YAML] ChainLinks sequence not found");
                continue;
              }
              // Each link entry is read on its own; ReadChainLink leaves out any link without a
              // usable link_this_node.
              foreach (var linkNode in linksSeq)
              {
                // Read the actual link info
                var linkMap = linkNode as YamlMappingNode;
                ReadChainLink(linkMap, chain);
              }
              break;
            }
          case "up_nodes":
            {
              var upListSeq = kvp.Value as YamlSequenceNode;
              if (upListSeq == null)
              {
                Logger.Error("[YAML] ChainLinks sequence not found");
                continue;
              }

              // We need to restore the upList nodes with dependency tracking, so store
              // the guids of the up nodes and assign the nodes at the end
              foreach (var upNode in upListSeq)
              {
                Guid nodeId;
                var str = upNode.ToString();
                // Unreadable up node ids are logged and skipped; the rest keep their file order.
                if (!Guid.TryParse(str, out nodeId))
                {
                  Logger.Error("[YAML] Error reading chain upNode");
                  continue;
                }

                upNodeIds.Add(nodeId);
              }
            }
            break;
        }
      }

      // Finally assign chain up nodes
      foreach (var id in upNodeIds)
      {
        // Up nodes are added only after the whole map is read, each as an AncestorRef owned by the
        // chain, so the order of the links and up_nodes keys does not matter.
        chain.UpNodes.Add(new AncestorRef(id, chain));
      }

      return snapshot;
    }

    /// <summary>
    /// Appends one link to owner.Core.Links. Missing ids stay Guid.Empty and missing intersection
    /// indices stay -1, but a failed parse overwrites the default. Guid.TryParse leaves Guid.Empty
    /// and int.TryParse leaves 0, so an unreadable index becomes 0, not -1.
    /// </summary>
    private void ReadChainLink(YamlMappingNode linkMap, ChainCurveNode owner)
    {
      var thisId        = Guid.Empty;
      var prevId        = Guid.Empty;
      var nextId        = Guid.Empty;
      int prevIsect     = -1;
      int nextIsect     = -1;

      // At first, parse it to all parameters
      foreach (var kvp in linkMap.Children)
      {
        var value = kvp.Value.ToString();
        switch (kvp.Key.ToString())
        {
          case "link_this_node":
            {
              if (!Guid.TryParse(value, out thisId))
              {
                Logger.Error("[YAML] Error parsing ChainLink.ThisNode");
              }
              break;
            }
          case "link_next_node":
            {
              if (!Guid.TryParse(value, out nextId))
              {
                Logger.Error("[YAML] Error parsing ChainLink.NextNode");
              }
              break;
            }
          case "link_prev_node":
            {
              if (!Guid.TryParse(value, out prevId))
              {
                Logger.Error("[YAML] Error parsing ChainLink.PrevNode");
              }
              break;
            }
          case "link_prev_isect_idx":
            {
              if (!int.TryParse(value, out prevIsect))
              {
                Logger.Error("[YAML] Error parsing ChainLink.PrevIsect");
              }
              break;
            }
          case "link_next_isect_idx":
            {
              if (!int.TryParse(value, out nextIsect))
              {
                Logger.Error("[YAML] Error parsing ChainLink.NextIsect");
              }
              break;
            }
        }
      }

      // A link without its own node id is dropped without a message; prev and next may stay empty.
      if (thisId == Guid.Empty)
      {
        return;
      }

      var link = new ChainCore.Link(thisId, owner);
      link.PrevNode = prevId;
      link.PrevIsect = prevIsect;
      link.NextNode = nextId;
      link.NextIsect = nextIsect;
      owner.Core.Links.Add(link);
    }
  }

  internal class ConstrainedChainYamlVisitor : ChainYamlVisitor
  {
    public ConstrainedChainYamlVisitor(Rhino.RhinoDoc doc) : base(doc)
    {
    }

    protected override DependantNode CreateNode(Guid oldId)
    {
      var node = NodeRegistry.Get<ConstrainedChainNode>(m_doc, oldId);
      if (node != null)
      {
        return node;
      }

      return new ConstrainedChainNode(m_doc);
    }

    /// <summary>
    /// Reads everything the chain visitor reads, whose snapshot is returned, then the start and end
    /// constraints. Both setters run on every read, so a missing object key sets Guid.Empty and a
    /// missing parameter sets 0.
    /// </summary>
    protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
    {
      ConstrainedChainNode chain = node as ConstrainedChainNode;
      if (chain == null)
      {
        // WTF
        Logger.Error("[YAML] Wrong type of PatternNode found");
        return null;
      }

      var snapshot = base.ReadNodeData(yamlMap, node);
      Guid startId  = Guid.Empty;
      Guid endId    = Guid.Empty;
      double startPar  = 0;
      double endPar    = 0;

      // At first, parse it to all parameters
      foreach (var kvp in yamlMap.Children)
      {
        string value = kvp.Value.ToString();
        switch (kvp.Key.ToString())
        {
          case "start_isect_obj":
            {
              if (!Guid.TryParse(value, out startId))
              {
                Logger.Error("[YAML] Error parsing StartIsectObj");
              }
              break;
            }
          case "end_isect_obj":
            {
              if (!Guid.TryParse(value, out endId))
              {
                Logger.Error("[YAML] Error parsing EndIsectObj");
              }
              break;
            }
          case "start_isect_param":
            {
              startPar = value.ToDouble(double.NaN);
              if (double.IsNaN(startPar))
              {
                Logger.Error("[YAML] Error parsing StartIsectParam");
              }
              break;
            }
          case "end_isect_param":
            {
              endPar = value.ToDouble(double.NaN);
              if (double.IsNaN(endPar))
              {
                Logger.Error("[YAML] Error parsing EndIsectParam");
              }
              break;
            }
        }
      }

      chain.SetStartConstraint(startId, startPar);
      chain.SetEndConstraint(endId, endPar);

      return snapshot;
    }
  }

  /// <summary>
  /// A boundary is read as a chain plus a list of cut starts.
  /// </summary>
  internal class BoundaryYamlVisitor : ChainYamlVisitor
  {
    public BoundaryYamlVisitor(Rhino.RhinoDoc doc) : base(doc)
    {
    }

    protected override DependantNode CreateNode(Guid oldId)
    {
      var node = NodeRegistry.Get<BoundaryNode>(m_doc, oldId);
      if (node != null)
      {
        return node;
      }

      return new BoundaryNode(m_doc);
    }

    protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
    {
      var boundary = node as BoundaryNode;
      if (boundary == null)
      {
        // WTF
        Logger.Error("[YAML] Wrong type of PatternNode found");
        return null;
      }

      // Read the base
      var snapshot = base.ReadNodeData(yamlMap, node);

      // At first, parse it to all parameters. The cut starts read replace the node's; the single
      // cut of the top-level keys is kept only when there is no "cut_starts" list, which holds it
      // again as its first entry.
      boundary.ClearCuttingStarts();
      ReadCutData(yamlMap, boundary);
      foreach (var kvp in yamlMap.Children)
      {
        string value = kvp.Value.ToString();
        switch (kvp.Key.ToString())
        {
          case "cut_starts":
            {
              var cutDataSeq = kvp.Value as YamlSequenceNode;
              if (cutDataSeq != null)
              {
                // The list replaces the top-level cut. E.g. top-level seam curves A and B plus
                // cut_starts [A/B, C/D] end with two cut starts, not three.
                boundary.ClearCuttingStarts();
                foreach (var cutData in cutDataSeq)
                {
                  var cutDataMap = cutData as YamlMappingNode;
                  ReadCutData(cutDataMap, boundary);
                }
              }
              break;
            }
        }
      }

      return snapshot;
    }

    /// <summary>
    /// Appends one cut start to boundary; the caller clears the boundary's cut starts first.
    /// </summary>
    private void ReadCutData(YamlMappingNode map, BoundaryNode boundary)
    {
      Guid startId = Guid.Empty;
      Guid endId = Guid.Empty;
      int isectIndex = -1;

      foreach (var kvp in map.Children)
      {
        string value = kvp.Value.ToString();
        switch (kvp.Key.ToString())
        {
          case "seam_curve_A":
            {
              if (!Guid.TryParse(value, out startId))
              {
                Logger.Error("[YAML] Error parsing SeamCurveA");
              }
              break;
            }
          case "seam_curve_B":
            {
              if (!Guid.TryParse(value, out endId))
              {
                Logger.Error("[YAML] Error parsing SeamCurveB");
              }
              break;
            }
          case "intersection_index":
            {
              if (!int.TryParse(value, out isectIndex))
              {
                Logger.Error("[YAML] Error parsing boundary isect idx");
              }
              break;
            }
        }
      }

      // Each cut start needs both seam curve ids; if either is missing or unreadable, nothing is
      // added. The index is -1 when absent and 0 when it fails to parse, as int.TryParse sets it.
      // The two ids and the index fill both halves of the CutStartData argument list.
      if (startId == Guid.Empty || endId == Guid.Empty)
      {
        return;
      }

      var cutData = new BoundaryNode.CutStartData(startId, endId, isectIndex, startId, endId, isectIndex);
      boundary.AddCuttingStart(cutData);
    }
  }

  internal class ConstructionYamlVisitor : PatternNodeYamlVisitor
  {
    public ConstructionYamlVisitor(Rhino.RhinoDoc doc) : base(doc)
    {
    }

    protected override DependantNode CreateNode(Guid oldId)
    {
      var node = NodeRegistry.Get<ConstructionLineNode>(m_doc, oldId);
      if (node != null)
      {
        return node;
      }

      // New construction lines start as Sort.Distance; a kind key below can change that.
      return new ConstructionLineNode(m_doc, ConstructionLineNode.Sort.Distance);
    }

    /// <summary>
    /// Applies angle, length, distance from start, both_sides, kind, intersection object,
    /// intersection hint and start_percentage, the last into PercentageFromStart. Each value is
    /// applied only when it parses; otherwise it is logged and the current value stays.
    /// </summary>
    protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
    {
      var construction = node as ConstructionLineNode;
      if (construction == null)
      {
        // WTF
        Logger.Error("[YAML] Wrong type of PatternNode found");
        return null;
      }

      var snapshot = Snapshot.Create(node);
      foreach (var kvp in yamlMap.Children)
      {
        var value = kvp.Value.ToString();
        switch (kvp.Key.ToString())
        {
          case "angle":
            {
              var val = value.ToDouble(double.NaN);
              if (double.IsNaN(val))
              {
                Logger.Error("[YAML] Error parsing construction line angle");
              }
              else
              {
                construction.Angle = val;
              }
              break;
            }
          case "length":
            {
              var val = value.ToDouble(double.NaN);
              if (double.IsNaN(val))
              {
                Logger.Error("[YAML] Error parsing construction length");
              }
              else
              {
                construction.Length = val;
              }
              break;
            }
          case "distance_from_start":
            {
              var val = value.ToDouble(double.NaN);
              if (double.IsNaN(val))
              {
                Logger.Error("[YAML] Error parsing construction distance from start");
              }
              else
              {
                construction.DistanceFromStart = val;
              }
              break;
            }
          case "both_sides":
            {
              bool val;
              if (!bool.TryParse(value, out val))
              {
                Logger.Error("[YAML] Error parsing construction both sides flag");
              }
              else
              {
                construction.BothSides = val;
              }
              break;
            }
          case "kind":
            {
              ConstructionLineNode.Sort val;
              // Enum.TryParse matches member names with case, and also accepts a numeric string,
              // even one that names no member.
              if (!Enum.TryParse(value, out val))
              {
                Logger.Error("[YAML] Error parsing construction kind");
              }
              else
              { 
                construction.Kind = val;
              }
              break;
            }
          case "intersection_object":
            {
              Guid val;
              if (!Guid.TryParse(value, out val))
              {
                Logger.Error("[YAML] Error parsing construction instersecting line id");
              }
              else
              {
                construction.IntersectingObject = val;
              }
              break;
            }
          case "intersection_hint":
            {
              var val = value.ToDouble(double.NaN);
              if (double.IsNaN(val))
              {
                Logger.Error("[YAML] Error parsing construction intersection hint");
              }
              else
              {
                construction.IntersectionHint = val;
              }
              break;
            }
          case "start_percentage":
            {
              var val = value.ToDouble(double.NaN);
              if (double.IsNaN(val))
              {
                Logger.Error("[YAML] Error parsing construction start percentage");
              }
              else
              {
                construction.PercentageFromStart = val;
              }
              break;
            }
        }
      }
      return snapshot;
    }
  }

  internal class GimpYamlVisitor : PatternNodeYamlVisitor
  {
    public GimpYamlVisitor(Rhino.RhinoDoc doc) : base(doc)
    {
    }

    protected override DependantNode CreateNode(Guid oldId)
    {
      var node = NodeRegistry.Get<GimpNode>(m_doc, oldId);
      if (node != null)
      {
        return node;
      }

      return new GimpNode(m_doc);
    }

    /// <summary>
    /// Scales, distances from start and end, flip, blend, pattern id and offset are each applied
    /// when they parse; blend goes into BlendPatterns and pattern_id into PatternGeometryId.
    /// </summary>
    protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
    {
      var gimp = node as GimpNode;
      if (gimp == null)
      {
        // WTF
        Logger.Error("[YAML] Wrong type of PatternNode found");
        return null;
      }

      var snapshot = Snapshot.Create(node);
      foreach (var kvp in yamlMap.Children)
      {
        var value = kvp.Value.ToString();
        switch (kvp.Key.ToString())
        {
          case "scale_x":
            {
              var val = value.ToDouble(double.NaN);
              if (double.IsNaN(val))
              {
                Logger.Error("[YAML] Error parsing gimp scaleX");
              }
              else
              {
                gimp.ScaleX = val;
              }
              break;
            }
          case "scale_y":
            {
              var val = value.ToDouble(double.NaN);
              if (double.IsNaN(val))
              {
                Logger.Error("[YAML] Error parsing gimp scaleY");
              }
              else
              {
                gimp.ScaleY = val;
              }
              break;
            }
          case "distance_from_end":
            {
              var val = value.ToDouble(double.NaN);
              if (double.IsNaN(val))
              {
                Logger.Error("[YAML] Error parsing gimp end distance");
              }
              else
              {
                gimp.DistanceFromEnd = val;
              }
              break;
            }
          case "distance_from_start":
            {
              var val = value.ToDouble(double.NaN);
              if (double.IsNaN(val))
              {
                Logger.Error("[YAML] Error parsing gimp start distance");
              }
              else
              {
                gimp.DistanceFromStart = val;
              }
              break;
            }
          case "flip":
            {
              bool val;
              if (!bool.TryParse(value, out val))
              {
                Logger.Error("[YAML] Error parsing gimp flip");
              }
              else
              {
                gimp.Flip = val;
              }
              break;
            }
          case "blend":
            {
              bool val;
              if (!bool.TryParse(value, out val))
              {
                Logger.Error("[YAML] Error parsing gimp blend flag");
              }
              else
              {
                gimp.BlendPatterns = val;
              }
              break;
            }
          // The pattern geometry id is stored as read, with no registry lookup.
          case "pattern_id":
            {
              Guid val;
              if (!Guid.TryParse(value, out val))
              {
                Logger.Error("[YAML] Error parsing gimp pattern id");
              }
              else
              {
                gimp.PatternGeometryId = val;
              }
              break;
            }
          case "offset":
            {
              var val = value.ToDouble(double.NaN);
              if (double.IsNaN(val))
              {
                Logger.Error("[YAML] Error parsing gimp offset");
              }
              else
              {
                gimp.Offset = val;
              }
              break;
            }
        }
      }
      return snapshot;
    }
  }

  internal class HatchYamlVisitor : PatternNodeYamlVisitor
  {
    internal HatchYamlVisitor(Rhino.RhinoDoc doc) : base(doc)
    {
    }

    protected override DependantNode CreateNode(Guid oldId)
    {
      var node = NodeRegistry.Get<HatchNode>(m_doc, oldId);
      if (node != null)
      {
        return node;
      }

      return new HatchNode(m_doc);
    }

    /// <summary>
    /// Only the node's type is checked and a snapshot taken; this visitor writes no value from the
    /// data map onto the node.
    /// </summary>
    protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
    {
      if (!(node is HatchNode))
      {
        // WTF
        Logger.Error("[YAML] Wrong type of PatternNode found");
        return null;
      }

      var snapshot = Snapshot.Create(node);
      foreach (var kvp in yamlMap.Children)
      {
        switch (kvp.Key.ToString())
        {
          case "color":
            {
              break;
            }
        }
      }
      return snapshot;
    }
  }

  internal class MarginYamlVisitor : PatternNodeYamlVisitor
  {
    internal MarginYamlVisitor(Rhino.RhinoDoc doc) : base(doc)
    {
    }

    protected override DependantNode CreateNode(Guid oldId)
    {
      var node = NodeRegistry.Get<MarginNode>(m_doc, oldId);
      if (node != null)
      {
        return node;
      }

      return new MarginNode(m_doc);
    }

    /// <summary>
    /// Reads flip, smooth and offset_points. The continue in the flag cases jumps to the next key,
    /// which has the same effect as break here.
    /// </summary>
    protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
    {
      var margin = node as MarginNode;
      if (margin == null)
      {
        // WTF
        Logger.Error("[YAML] Wrong type of PatternNode found");
        return null;
      }

      // The offset points read here replace any already on the node.
      var snapshot = Snapshot.Create(node);

      // Get the parameters
      foreach (var kvp in yamlMap.Children)
      {
        switch (kvp.Key.ToString())
        {
          case "flip":
            if (!bool.TryParse(kvp.Value.ToString(), out bool flip))
            {
              Logger.Error("[YAML] Error parsing margin flip");
              continue;
            }

            margin.Flip = flip;
            break;
          case "smooth":
            if (!bool.TryParse(kvp.Value.ToString(), out bool smooth))
            {
              Logger.Error("[YAML] Error parsing margin smooth");
              continue;
            }

            margin.Smooth = smooth;
            break;
          case "offset_points":

            // Each entry of the sequence adds one OffsetPoint in file order after the node's list
            // has been emptied.
            var offSeq = kvp.Value as YamlSequenceNode;
            margin.OffsetPoints.Clear();
            foreach (var offNode in offSeq)
            {
              var op = ReadOffsetPoint(offNode as YamlMappingNode);
              if (op != null)
              {
                margin.OffsetPoints.Add(op);
              }
            }
            break;
        }
      }

      return snapshot;
    }

    /// <summary>
    /// Missing or unreadable fields stay 0, so an empty map still yields an OffsetPoint at
    /// parameter 0 with offset 0; this method does not return null.
    /// </summary>
    private static MarginNode.OffsetPoint ReadOffsetPoint(YamlMappingNode offPointMap)
    {
      double param = 0, offset = 0;
      foreach (var kvp in offPointMap.Children)
      {
        switch (kvp.Key.ToString())
        {
          case "normalized_parameter":
            var par = kvp.Value.ToDouble(double.NaN);
            if (double.IsNaN(par))
            {
              Logger.Error("[YAML] Error parsing OffsetPoint param");
              continue;
            }

            param = par;
            break;
          case "offset":
            var off = kvp.Value.ToDouble(double.NaN);
            if (double.IsNaN(off))
            {
              Logger.Error("[YAML] Error parsing ChainLink.PrevNode");
              continue;
            }

            offset = off;
            break;
        }
      }

      return new MarginNode.OffsetPoint(param, offset);
    }
  }

    internal class MarkerYamlVisitor : PatternNodeYamlVisitor
    {
        internal MarkerYamlVisitor(RhinoDoc doc) : base(doc)
        {

        }

        override protected DependantNode CreateNode(Guid oldId)
        {
            // This node's snapshot doesn't have upstream objects, so we need to look for them in the cache
            var cached = NodeRegistry.Get<MarkerNode>(m_doc, oldId);
            if (cached != null) return cached;

            return new MarkerNode(m_doc);
        }

        override protected Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {
            var markerNode = node as MarkerNode;
            if (markerNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found");
                return null;
            }

            Snapshot snapshot = Snapshot.Create(node);
            foreach (var entry in yamlMap.Children)
            {
                var yamlVal = entry.Value;
                var valStr = yamlVal.ToString();
                switch (entry.Key.ToString())
                {
                    case "distance_from_start":
                        var distanceFromStart = valStr.ToDouble();
                        if (double.IsNaN(distanceFromStart))
                        {
                            Logger.Error("[YAML] Error parsing marker distance from start");
                            break;
                        }
                        else markerNode.DistanceFromStart = distanceFromStart;
                        break;
                    case "distance_from_end":
                        var distanceFromEnd = valStr.ToDouble();
                        if (double.IsNaN(distanceFromEnd))
                        {
                            Logger.Error("[YAML] Error parsing marker distance from end");
                            break;
                        }
                        else markerNode.DistanceFromEnd = distanceFromEnd;
                        break;
                    case "height":
                        var markerHeight = valStr.ToDouble();
                        if (double.IsNaN(markerHeight))
                        {
                            Logger.Error("[YAML] Error parsing marker height");
                            break;
                        }
                        else markerNode.MarkerHeight = markerHeight;
                        break;
                    case "offset":
                        var baselineOffset = valStr.ToDouble();
                        if (double.IsNaN(baselineOffset))
                        {
                            Logger.Error("[YAML] Error parsing marker offset");
                            break;
                        }
                        else markerNode.BaselineOffset = baselineOffset;
                        break;
                    case "cap_size":
                        var capSize = valStr.ToDouble();
                        if (double.IsNaN(capSize))
                        {
                            Logger.Error("[YAML] Error parsing marker cap size");
                            break;
                        }
                        else markerNode.CapSize = capSize;
                        break;
                    case "flip":
                        if (!bool.TryParse(valStr, out bool offsetFlip))
                        {
                            Logger.Error("[YAML] Error parsing marker offset flip");
                            break;
                        }
                        else markerNode.OffsetFlip = offsetFlip;
                        break;
                    case "cap_flip":
                        if (!bool.TryParse(valStr, out bool capFlip))
                        {
                            Logger.Error("[YAML] Error parsing marker cap flip");
                            break;
                        }
                        else markerNode.CapFlip = capFlip;
                        break;
                    case "shape":
                        // Shape names must match a MarkerNode.ShapeType member, case included; a
                        // numeric string is also accepted by Enum.TryParse.
                        if (!Enum.TryParse(valStr, out MarkerNode.ShapeType shape))
                        {
                            Logger.Error("[YAML] Error parsing marker shape");
                            break;
                        }
                        else markerNode.Shape = shape;
                        break;
                }
            }

            return snapshot;
        }
    }

    internal class MirrorYamlVisitor : PatternNodeYamlVisitor
    {
        public MirrorYamlVisitor(RhinoDoc doc) : base(doc)
        {
        }

        override protected DependantNode CreateNode(Guid oldId)
        {
            // This node's snapshot doesn't have upstream objects, so we need to look for them in the cache
            var cached = NodeRegistry.Get<MirrorNode>(m_doc, oldId);
            if (cached != null) return cached;

            return new MirrorNode(m_doc);
        }

        /// <summary>
        /// Reads the partial start and end percentages and the mirror line id. A field whose value
        /// does not parse keeps its current value.
        /// </summary>
        override protected Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {
            var mirrorNode = node as MirrorNode;
            if (mirrorNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found");
                return null;
            }

            Snapshot snapshot = Snapshot.Create(node);
            foreach (var entry in yamlMap.Children)
            {
                var yamlVal = entry.Value;
                var valStr = yamlVal.ToString();
                switch (entry.Key.ToString())
                {
                    case "start_percentage":
                        var percentPartialStart = valStr.ToDouble();
                        if (double.IsNaN(percentPartialStart))
                        {
                            Logger.Error("[YAML] Error parsing mirror start");
                            break;
                        }
                        else mirrorNode.PercentPartialStart = percentPartialStart;
                        break;
                    case "end_percentage":
                        var percentPartialEnd = valStr.ToDouble();
                        if (double.IsNaN(percentPartialEnd))
                        {
                            Logger.Error("[YAML] Error parsing mirror end");
                            break;
                        }
                        else mirrorNode.PercentPartialEnd = percentPartialEnd;
                        break;
                    case "mirror_line":
                        if (!Guid.TryParse(valStr, out Guid guid))
                        {
                            Logger.Error("[YAML] Error parsing mirror line id");
                            break;
                        }
                        else mirrorNode.MirrorLine = guid;
                        break;
                }
            }

            return snapshot;
        }
    }

    internal class NotchYamlVisitor : PatternNodeYamlVisitor
    {
        public NotchYamlVisitor(RhinoDoc doc) : base(doc)
        {
        }

        override protected DependantNode CreateNode(Guid oldId)
        {
            // This node's snapshot doesn't have upstream objects, so we need to look for them in the cache
            var cached = NodeRegistry.Get<NotchNode>(m_doc, oldId);
            if (cached != null) return cached;

            // New notches start as Sort.Distance until a kind key is read.
            return new NotchNode(m_doc, NotchNode.Sort.Distance);
        }

        /// <summary>
        /// Notch data mixes kinds: kind and shape are enum names, flip, is_distance_from_start and
        /// is_normal are flags, and the rest are numbers or an object id. Here
        /// is_distance_from_start is a flag stored in DistanceFromStart, and distance is the
        /// length, stored in ActualDistance.
        /// </summary>
        override protected Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {
            var notchNode = node as NotchNode;
            if (notchNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found");
                return null;
            }

            Snapshot snapshot = Snapshot.Create(node);
            foreach (var entry in yamlMap.Children)
            {
                var yamlVal = entry.Value;
                var valStr = yamlVal.ToString();
                switch (entry.Key.ToString())
                {
                    case "kind":
                        if (!Enum.TryParse(valStr, out NotchNode.Sort kind))
                        {
                            Logger.Error("[YAML] Error parsing notch kind");
                            break;
                        }
                        else notchNode.Kind = kind;
                        break;
                    case "shape":
                        if (!Enum.TryParse(valStr, out NotchNode.ShapeType shape))
                        {
                            Logger.Error("[YAML] Error parsing notch shape");
                            break;
                        }
                        else notchNode.Shape = shape;
                        break;
                    case "flip":
                        if (!bool.TryParse(valStr, out bool flip))
                        {
                            Logger.Error("[YAML] Error parsing notch flip");
                            break;
                        }
                        else notchNode.Flip = flip;
                        break;
                    case "width":
                        var width = valStr.ToDouble();
                        if (double.IsNaN(width))
                        {
                            Logger.Error("[YAML] Error parsing notch width");
                            break;
                        }
                        else notchNode.Width = width;
                        break;
                    case "height":
                        var height = valStr.ToDouble();
                        if (double.IsNaN(height))
                        {
                            Logger.Error("[YAML] Error parsing notch height");
                            break;
                        }
                        else notchNode.Height = height;
                        break;
                    case "is_distance_from_start":
                        if (!bool.TryParse(valStr, out bool isDistFomStart))
                        {
                            Logger.Error("[YAML] Error parsing notch from start flag");
                            break;
                        }
                        else notchNode.DistanceFromStart = isDistFomStart;
                        break;
                    case "distance":
                        var actualDistance = valStr.ToDouble();
                        if (double.IsNaN(actualDistance))
                        {
                            Logger.Error("[YAML] Error parsing notch distance");
                            break;
                        }
                        else notchNode.ActualDistance = actualDistance;
                        break;
                    case "intersection_object":
                        if (!Guid.TryParse(valStr, out Guid intersectId))
                        {
                            Logger.Error("[YAML] Error parsing notch intersecting obj id");
                            break;
                        }
                        else notchNode.IntersectingObject = intersectId;
                        break;
                    case "intersection_hint":
                        var intersectionHint = valStr.ToDouble();
                        if (double.IsNaN(intersectionHint))
                        {
                            Logger.Error("[YAML] Error parsing notch intersection hint");
                            break;
                        }
                        else notchNode.IntersectionHint = intersectionHint;
                        break;
                    case "is_normal":
                        if (!bool.TryParse(valStr, out bool isNormal))
                        {
                            Logger.Error("[YAML] Error parsing notch isNormal flag");
                            break;
                        }
                        else notchNode.IsNormal = isNormal;
                        break;
                    case "smooth_radius":
                        var smoothRadius = valStr.ToDouble();
                        if (double.IsNaN(smoothRadius))
                        {
                            Logger.Error("[YAML] Error parsing notch smooth radius");
                            break;
                        }
                        else notchNode.SmoothRadius = smoothRadius;
                        break;
                }
            }

            return snapshot;
        }
    }

    internal class PrintBoxYamlVisitor : PatternNodeYamlVisitor
    {
        public PrintBoxYamlVisitor(RhinoDoc doc) : base(doc)
        {
        }

        override protected DependantNode CreateNode(Guid oldId)
        {
            // This node's snapshot doesn't have upstream objects, so we need to look for them in the cache
            var cached = NodeRegistry.Get<PrintBoxNode>(m_doc, oldId);
            if (cached != null) return cached;

            return new PrintBoxNode(m_doc);
        }

        override protected Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {
            var printBoxNode = node as PrintBoxNode;
            if (printBoxNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found");
                return null;
            }

            Snapshot snapshot = Snapshot.Create(node);
            foreach (var entry in yamlMap.Children)
            {
                var yamlVal = entry.Value;
                var valStr = yamlVal.ToString();
                switch (entry.Key.ToString())
                {
                    // The scale must be a whole number for int.TryParse; a value such as 1.5 is
                    // logged and ignored.
                    case "scale":
                        if (!int.TryParse(valStr, out int scaleFactor))
                        {
                            Logger.Error("[YAML] Error reading print box scale");
                            break;
                        }
                        else printBoxNode.ScaleFactor = scaleFactor;
                        break;
                    case "anchor_point_param":
                        var anchorPointParam = valStr.ToDouble();
                        if (double.IsNaN(anchorPointParam))
                        {
                            Logger.Error("[YAML] Error reading print box anchor point param");
                            break;
                        }
                        else 
                        {
                            printBoxNode.AnchorPointParam = anchorPointParam;
                        }
                        break;
                    case "rotation":
                        var rotation = valStr.ToDouble();
                        if (double.IsNaN(rotation))
                        {
                            Logger.Error("[YAML] Error reading print box rotation");
                            break;
                        }
                        else 
                        {
                            printBoxNode.Rotation = rotation;
                        }
                        break;
                    case "distance":
                        // ReadPointCoords gives Unset when the value is not a sequence, which this
                        // check refuses. Otherwise the point's x and y become the distance vector,
                        // with z 0.
                        var pt = YamlImporter.ReadPointCoords(yamlVal);
                        if (pt == Point3d.Unset)
                        {
                            Logger.Error("[YAML] Error reading print box distance");
                            break;
                        }
                        else 
                        {
                            printBoxNode.Distance = new Vector3d(pt);
                        }
                        break;
                    // Each print option is its own flag key; a flag that does not parse leaves the
                    // current setting.
                    case "print_model_name":
                        if (!bool.TryParse(valStr, out bool printM))
                        {
                            Logger.Error("[YAML] Error reading print box model flag");
                            break;
                        }
                        else 
                        { 
                            printBoxNode.PrintModelName = printM;
                        }
                        break;
                    case "print_part_name":
                        if (!bool.TryParse(valStr, out bool printP))
                        {
                            Logger.Error("[YAML] Error reading print box part flag");
                            break;
                        }
                        else 
                        {
                            printBoxNode.PrintPartName = printP;
                        }
                        break;
                    case "print_size":
                        if (!bool.TryParse(valStr, out bool printS))
                        {
                            Logger.Error("[YAML] Error reading print box size flag");
                            break;
                        }
                        else 
                        {
                            printBoxNode.PrintSize = printS;
                        }
                        break;
                    case "print_area":
                        if (!bool.TryParse(valStr, out bool printA))
                        {
                            Logger.Error("[YAML] Error reading print box area flag");
                            break;
                        }
                        else 
                        { 
                            printBoxNode.PrintArea = printA;
                        }
                        break;
                    case "print_peripheral":
                        if (!bool.TryParse(valStr, out bool printPer))
                        {
                            Logger.Error("[YAML] Error reading print box peripheral flag");
                            break;
                        }
                        else 
                        {
                            printBoxNode.PrintPeripheral = printPer;
                        }
                        break;
                    case "print_date":
                        if (!bool.TryParse(valStr, out bool printD))
                        {
                            Logger.Error("[YAML] Error reading print box date flag");
                            break;
                        }
                        else 
                        {
                            printBoxNode.PrintDate = printD;
                        }
                        break;
                }
            }
            return snapshot;
        }
    }

    internal class SizeCodeYamlVisitor : PatternNodeYamlVisitor
    {
        public SizeCodeYamlVisitor(RhinoDoc doc) : base(doc)
        {
        }

        override protected DependantNode CreateNode(Guid oldId)
        {
            // This node's snapshot doesn't have upstream objects, so we need to look for them in the cache
            var cached = NodeRegistry.Get<SizeCodeNode>(m_doc, oldId);
            if (cached != null) return cached;

            return new SizeCodeNode(m_doc);
        }

        /// <summary>
        /// Reads distance, boundary id, flip, new height and width, mirror flag and scale. Height
        /// and width go into ThisNewHeight and ThisNewWidth, and is_mirrored into Mirror. Scale is
        /// read here as a double, unlike the whole-number print box scale.
        /// </summary>
        override protected Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {
            var sizeCodeNode = node as SizeCodeNode;
            if (sizeCodeNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found");
                return null;
            }

            Snapshot snapshot = Snapshot.Create(node);
            foreach (var entry in yamlMap)
            {
                var yamlVal = entry.Value;
                var valStr = yamlVal.ToString();
                switch (entry.Key.ToString())
                {
                    case "distance":
                        var distance = valStr.ToDouble();
                        if (double.IsNaN(distance))
                        {
                            Logger.Error("[YAML] Error reading size code distance");
                            break;
                        }
                        else 
                        {
                            sizeCodeNode.Distance = distance;
                        }
                        break;
                    case "boundary_base":
                        if (!Guid.TryParse(valStr, out Guid boundId))
                        {
                            Logger.Error("[YAML] Error reading size code boundary id");
                            break;
                        }
                        else 
                        {
                            sizeCodeNode.BoundaryId = boundId;
                        }
                        break;
                    case "flip":
                        if (!bool.TryParse(valStr, out bool flip))
                        {
                            Logger.Error("[YAML] Error reading size code flip");
                            break;
                        }
                        else 
                        {
                            sizeCodeNode.Flip = flip;
                        }
                        break;
                    case "height":
                        var thisNewHeight = valStr.ToDouble();
                        if (double.IsNaN(thisNewHeight))
                        {
                            Logger.Error("[YAML] Error reading size code height");
                            break;
                        }
                        else 
                        { 
                            sizeCodeNode.ThisNewHeight = thisNewHeight;
                        }
                        break;
                    case "width":
                        var thisNewWidth = valStr.ToDouble();
                        if (double.IsNaN(thisNewWidth))
                        {
                            Logger.Error("[YAML] Error reading size code width");
                            break;
                        }
                        else 
                        { 
                            sizeCodeNode.ThisNewWidth = thisNewWidth;
                        }
                        break;
                    case "is_mirrored":
                        if (!bool.TryParse(valStr, out bool mir))
                        {
                            Logger.Error("[YAML] Error reading size code mirror flag");
                            break;
                        }
                        else 
                        {
                            sizeCodeNode.Mirror = mir;
                        }
                        break;
                    case "scale":
                        var scaleFactor = valStr.ToDouble();
                        if (double.IsNaN(scaleFactor))
                        {
                            Logger.Error("[YAML] Error reading size code scale");
                            break;
                        }
                        else 
                        { 
                            sizeCodeNode.ScaleFactor = scaleFactor;
                        }
                        break;
                }
            }

            return snapshot;
        }
    }

    internal class SmoothYamlVisitor : PatternNodeYamlVisitor
    {
        public SmoothYamlVisitor(RhinoDoc doc) : base(doc)
        {
        }

        override protected DependantNode CreateNode(Guid oldId)
        {
            // This node's snapshot doesn't have upstream objects, so we need to look for them in the cache
            var cached = NodeRegistry.Get<SmoothCornerNode>(m_doc, oldId);
            if (cached != null) return cached;

            return new SmoothCornerNode(m_doc);
        }

        /// <summary>
        /// A smoothed corner refers to two curves, A and B, each with an id, a parameter and a
        /// distance, plus a smoothing type. Every field is set only when its value parses.
        /// </summary>
        override protected Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {
            var smoothNode = node as SmoothCornerNode;
            if (smoothNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found");
                return null;
            }

            Snapshot snapshot = Snapshot.Create(node);
            foreach (var entry in yamlMap)
            {
                var yamlVal = entry.Value;
                var valStr = yamlVal.ToString();
                switch (entry.Key.ToString())
                {
                    case "type":
                        if (!Enum.TryParse(valStr, out SmoothCornerNode.Sort type))
                        {
                            Logger.Error("[YAML] Error reading smooth smoothing type");
                            break;
                        }
                        else smoothNode.SmoothType = type;
                        break;
                    case "curve_A":
                        if (!Guid.TryParse(valStr, out Guid curveA))
                        {
                            Logger.Error("[YAML] Error reading smooth curve A id");
                            break;
                        }
                        else smoothNode.CurveAId = curveA;
                        break;
                    case "param_A":
                        var curveAParam = valStr.ToDouble();
                        if (double.IsNaN(curveAParam))
                        {
                            Logger.Error("[YAML] Error reading smooth curve A param");
                            break;
                        }
                        else smoothNode.CurveAParam = curveAParam;
                        break;
                    case "distance_A":
                        var curveADistance = valStr.ToDouble();
                        if (double.IsNaN(curveADistance))
                        {
                            Logger.Error("[YAML] Error reading smooth curve A distance");
                            break;
                        }
                        else smoothNode.CurveADistance = curveADistance;
                        break;
                    case "curve_B":
                        if (!Guid.TryParse(valStr, out Guid curveB))
                        {
                            Logger.Error("[YAML] Error reading smooth curve B id");
                            break;
                        }
                        else smoothNode.CurveBId = curveB;
                        break;
                    case "param_B":
                        var curveBParam = valStr.ToDouble();
                        if (double.IsNaN(curveBParam))
                        {
                            Logger.Error("[YAML] Error reading smooth curve B param");
                            break;
                        }
                        else smoothNode.CurveBParam = curveBParam;
                        break;
                    case "distance_B":
                        var curveBDistance = valStr.ToDouble();
                        if (double.IsNaN(curveBDistance))
                        {
                            Logger.Error("[YAML] Error reading smooth curve B distance");
                            break;
                        }
                        else smoothNode.CurveBDistance = curveBDistance;
                        break;
                }
            }

            return snapshot;
        }
    }

    /// <summary>
    /// Shared reader for MultiObjectNode kinds. Subclasses call this ReadNodeData first, which
    /// takes the snapshot and applies the common keys, then walk the same map again for their own
    /// keys.
    /// </summary>
    abstract class MultiObjectYamlVisitor : PatternNodeYamlVisitor
    {
        public MultiObjectYamlVisitor(RhinoDoc doc) : base(doc)
        {
        }

        /// <summary>
        /// Applies kind, spacing as DistanceBetweenObj, object count, distances from start and end,
        /// offset as OffsetValue, and flip. It also sets the intersection object as IntersectionId
        /// and use_half_start_end_distance as HalfStartEndDistance.
        /// </summary>
        override protected Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {
            var multiNode = node as MultiObjectNode;
            if (multiNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found");
                return null;
            }

            Snapshot snapshot = Snapshot.Create(node);
            foreach (var entry in yamlMap)
            {
                var yamlVal = entry.Value;
                var valStr = yamlVal.ToString();
                switch (entry.Key.ToString())
                {
                    case "kind":
                        if (!Enum.TryParse(valStr, out MultiObjectNode.Sort kind))
                        {
                            Logger.Error("[YAML] Error parsing multi node kind");
                            break;
                        }
                        else multiNode.Kind = kind;
                        break;
                    case "distance_between_objects":
                        var distanceBetweenObj = valStr.ToDouble();
                        if (double.IsNaN(distanceBetweenObj))
                        {
                            Logger.Error("[YAML] Error parsing multi node distance between objs");
                            break;
                        }
                        else multiNode.DistanceBetweenObj = distanceBetweenObj;
                        break;
                    // The object count must be a whole number for int.TryParse.
                    case "object_count":
                        if (!int.TryParse(valStr, out int objectCount))
                        {
                            Logger.Error("[YAML] Error parsing multi node object count");
                            break;
                        }
                        else multiNode.ObjectCount = objectCount;
                        break;
                    case "distance_from_start":
                        var distanceFromStart = valStr.ToDouble();
                        if (double.IsNaN(distanceFromStart))
                        {
                            Logger.Error("[YAML] Error parsing multi node distance from start");
                            break;
                        }
                        else multiNode.DistanceFromStart = distanceFromStart;
                        break;
                    case "distance_from_end":
                        var distanceFromEnd = valStr.ToDouble();
                        if (double.IsNaN(distanceFromEnd))
                        {
                            Logger.Error("[YAML] Error parsing multi node distance from end");
                            break;
                        }
                        else multiNode.DistanceFromEnd = distanceFromEnd;
                        break;
                    case "offset":
                        var offsetValue = valStr.ToDouble();
                        if (double.IsNaN(offsetValue))
                        {
                            Logger.Error("[YAML] Error parsing multi node offset");
                            break;
                        }
                        else multiNode.OffsetValue = offsetValue;
                        break;
                    case "flip":
                        if (!bool.TryParse(valStr, out bool flip))
                        {
                            Logger.Error("[YAML] Error parsing multi node flip");
                            break;
                        }
                        else multiNode.Flip = flip;
                        break;
                    case "intersection_object":
                        if (!Guid.TryParse(valStr, out Guid intersectId))
                        {
                            Logger.Error("[YAML] Error parsing multi node intersecting obj id");
                            break;
                        }
                        else multiNode.IntersectionId = intersectId;
                        break;
                    case "use_half_start_end_distance":
                        if (!bool.TryParse(valStr, out bool useHalf))
                        {
                            Logger.Error("[YAML] Error parsing multi node UseHalfStart flag");
                            break;
                        }
                        else multiNode.HalfStartEndDistance = useHalf;
                        break;
                }
            }

            return snapshot;
        }
    }

    class StabYamlVisitor : MultiObjectYamlVisitor
    {
        public StabYamlVisitor(RhinoDoc doc) : base(doc) { }

        /// <summary>
        /// The registered stab is reused when found; otherwise a new StabNode starts as
        /// MultiObjectNode.Sort.Distance until a kind key sets another.
        /// </summary>
        protected override DependantNode CreateNode(Guid oldId)
        {
            var n = NodeRegistry.Get<StabNode>(m_doc, oldId);
            return n != null ? n : new StabNode(m_doc, MultiObjectNode.Sort.Distance);
        }

        /// <summary>
        /// The snapshot comes from the base call, taken before any change, so it also covers the
        /// radius applied afterwards.
        /// </summary>
        protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {
            var stabNode = node as StabNode;
            if (stabNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found reading data");
                return null;
            }

            var snap = base.ReadNodeData(yamlMap, node);

            foreach (var item in yamlMap)
            {
                var strKey = item.Key.ToString();
                if (strKey == "radius")
                {
                    var val = item.Value.ToDouble(double.NaN);
                    if (Double.IsNaN(val))
                    {
                        Logger.Error("[YAML] Error parsing stab radius");
                        continue;
                    }
                    stabNode.Radius = val;
                }
            }

            return snap;
        }
    }

    class DecorationYamlVisitor : MultiObjectYamlVisitor
    {
        public DecorationYamlVisitor(RhinoDoc doc) : base(doc) { }

        protected override DependantNode CreateNode(Guid oldId)
        {
            var n = NodeRegistry.Get<DecorationNode>(m_doc, oldId);
            return n != null ? n : new DecorationNode(m_doc, MultiObjectNode.Sort.Distance);
        }

        /// <summary>
        /// Besides the common keys, reads scale_x, scale_y and a list of pattern ids; a bad scale
        /// skips to the next key.
        /// </summary>
        protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {
            var decNode = node as DecorationNode;
            if (decNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found reading data");
                return null;
            }

            var snap = base.ReadNodeData(yamlMap, node);

            foreach (var item in yamlMap)
            {
                var strKey = item.Key.ToString();
                var strVal = item.Value.ToString();
                double val;

                switch (strKey)
                {
                    case "scale_x":
                        val = strVal.ToDouble(double.NaN);
                        if (Double.IsNaN(val))
                        {
                            Logger.Error("[YAML] Error parsing decoration scale");
                            continue;
                        }
                        decNode.ScaleX = val;
                        break;

                    case "scale_y":
                        val = strVal.ToDouble(double.NaN);
                        if (Double.IsNaN(val))
                        {
                            Logger.Error("[YAML] Error parsing decoration scale");
                            continue;
                        }
                        decNode.ScaleY = val;
                        break;

                    // pattern_id holds a list. Unreadable ids are logged and left out, and the ids
                    // that parse are handed to SetPatternId together, so the list set may be
                    // shorter than the file's.
                    case "pattern_id":

                        var sequence = item.Value as YamlSequenceNode;
                        var patternIds = new List<Guid>();
                        foreach (var id in sequence)
                        {
                            if (!Guid.TryParse(id.ToString(), out Guid pid))
                            {
                                Logger.Error("[YAML] Error parsing decoration pattern ids");
                            }
                            else
                            {
                                patternIds.Add(pid);
                            }
                        }
                        decNode.SetPatternId(patternIds);
                        break;
                }
            }

            return snap;
        }
    }

    class MultiMirrorYamlVisitor : MultiObjectYamlVisitor
    {
        public MultiMirrorYamlVisitor(RhinoDoc doc) : base(doc) { }

        protected override DependantNode CreateNode(Guid oldId)
        {
            var n = NodeRegistry.Get<MultiObjectMirrorNode>(m_doc, oldId);
            return n != null ? n : new MultiObjectMirrorNode(m_doc);
        }

        protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {
            var mirrorNode = node as MultiObjectMirrorNode;
            if (mirrorNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found reading data");
                return null;
            }

            var snap = base.ReadNodeData(yamlMap, node);

            // mirror_line is looked up directly rather than in a loop. A missing key leaves
            // MirrorLine unchanged and an unreadable one is logged; the snapshot is returned
            // either way.
            if (yamlMap.Children.ContainsKey("mirror_line"))
            {
                if (!Guid.TryParse(yamlMap["mirror_line"].ToString(), out var mirrorLineId))
                {
                    Logger.Error("[YAML] Error parsing mirror multi mirror line id");
                    return snap;
                }
                mirrorNode.MirrorLine = mirrorLineId;
            }

            return snap;
        }
    }

    /// <summary>
    /// Unlike StabYamlVisitor, this derives straight from PatternNodeYamlVisitor, so none of the
    /// multi-object keys are read.
    /// </summary>
    class StabIntersectionYamlVisitor : PatternNodeYamlVisitor
    {
        public StabIntersectionYamlVisitor(RhinoDoc doc) : base(doc) { }

        protected override DependantNode CreateNode(Guid oldId)
        {
            var n = NodeRegistry.Get<StabIntersectionNode>(m_doc, oldId);
            return n != null ? n : new StabIntersectionNode(m_doc);
        }

        /// <summary>
        /// Reads the other object id, intersection index, radius, offset and offset direction. Each
        /// is applied only when it parses, and a failure skips to the next key.
        /// </summary>
        protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {

            var stabNode = node as StabIntersectionNode;
            if (stabNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found reading data");
                return null;
            }

            // The snapshot is taken here directly, since no base reader takes it for this visitor.
            var snap = Snapshot.Create(node);

            foreach (var item in yamlMap)
            {
                var strKey = item.Key.ToString();
                var strVal = item.Value.ToString();

                switch (strKey)
                {
                    case "intersection_object":
                        if (!Guid.TryParse(strVal, out var otherId))
                        {
                            Logger.Error("[YAML] Error parsing isect stab other object id");
                            continue;
                        }
                        stabNode.IntersectingObject = otherId;
                        break;

                    case "intersection_index":
                        if (!int.TryParse(strVal, out var isectId))
                        {
                            Logger.Error("[YAML] Error parsing isect stab isect index");
                            continue;
                        }
                        stabNode.IsectIndex = isectId;
                        break;

                    case "radius":
                        var val = strVal.ToDouble(double.NaN);
                        if (Double.IsNaN(val))
                        {
                            Logger.Error("[YAML] Error parsing isect stab radius");
                            continue;
                        }
                        stabNode.Radius = val;
                        break;

                    case "offset":
                        val = strVal.ToDouble(double.NaN);
                        if (Double.IsNaN(val))
                        {
                            Logger.Error("[YAML] Error parsing isect stab radius");
                            continue;
                        }
                        stabNode.Offset = val;
                        break;
                    case "offset_direction":
                        if (!Enum.TryParse(strVal, out StabIntersectionNode.OffsetDirection offsetDir))
                        {
                            Logger.Error("[YAML] Error parsing isect stab offset direction");
                            continue;
                        }
                        stabNode.OffsetDir = offsetDir;
                        break;
                }
            }

            return snap;
        }
    }

    class TransformYamlVisitor : PatternNodeYamlVisitor
    {
        public TransformYamlVisitor(RhinoDoc doc) : base(doc) { }

        protected override DependantNode CreateNode(Guid oldId)
        {
            var n = NodeRegistry.Get<TransformNode>(m_doc, oldId);
            return n != null ? n : new TransformNode(m_doc);
        }

        /// <summary>
        /// Reads translation, rotation angle and centre, selected parameter, and the rotation
        /// reference curve with its start flag. The locals val and dval are declared in one case
        /// and reused in later ones; the switch sections share one scope.
        /// </summary>
        protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {

            var transNode = node as TransformNode;
            if (transNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found reading data");
                return null;
            }

            var snap = Snapshot.Create(node);

            foreach (var item in yamlMap)
            {
                var strKey = item.Key.ToString();
                var strVal = item.Value.ToString();

                switch (strKey)
                {
                    case "translation_vector":

                        var val = YamlImporter.ReadPointCoords(item.Value);
                        // ReadPointCoords returns Unset, not Origin, on a bad shape.
                        if (!val.IsValid)
                        {
                            Logger.Error("[YAML] Error reading transform translation");
                            continue;
                        }
                        // The translation keeps only x and y; z is 0.
                        transNode.Translation = new Vector3d(val);
                        break;

                    case "rotation_angle":
                        var dval = strVal.ToDouble(double.NaN);
                        if (Double.IsNaN(dval))
                        {
                            Logger.Error("[YAML] Error reading transform angle");
                            continue;
                        }
                        transNode.Rotation = dval;
                        break;

                    case "rotation_center":
                        val = YamlImporter.ReadPointCoords(item.Value);
                        // An unset center is stored data (the node's default), so only
                        // coordinates that do not parse are refused.
                        if (double.IsNaN(val.X) || double.IsNaN(val.Y))
                        {
                            Logger.Error("[YAML] Error reading transform rotation center");
                            continue;
                        }
                        transNode.RotationCenter = val;
                        break;

                    case "selected_param":
                        dval = strVal.ToDouble(double.NaN);
                        if (Double.IsNaN(dval))
                        {
                            Logger.Error("[YAML] Error reading transform selected param");
                            continue;
                        }
                        transNode.SelectedParam = dval;
                        break;

                    case "rotation_reference_curve":
                        if (!Guid.TryParse(strVal, out var refId))
                        {
                            Logger.Error("[YAML] Error reading transform rotation reference");
                            continue;
                        }
                        transNode.RotationRefId = refId;
                        break;

                    case "rotation_use_reference_start":
                        if (!Boolean.TryParse(strVal, out var useStart))
                        {
                            Logger.Error("[YAML] Error reading transform use start flag");
                            continue;
                        }
                        transNode.RotationUseStart = useStart;
                        break;
                }
            }

            return snap;
        }
    }

    /// <summary>
    /// Reads a base curve entry directly, outside the visitor dictionary, and changes the document
    /// while reading. An existing object with the file's id is replaced in place; otherwise a new
    /// object is added. Either way BuildNodes knows the curve's current id before any dependant is
    /// built.
    /// </summary>
    class BaseCurveYamlVisitor
    {
        private RhinoDoc m_doc;

        public BaseCurveYamlVisitor(RhinoDoc doc)
        {
            m_doc = doc;
        }

        /// <summary>
        /// Returns a default YamlNodeData, with a null Node, when no geometry could be built.
        /// Recognized keys are id, geometry (a segment list), data (with a two-number domain for
        /// the joined curve), layer and parts.
        /// </summary>
        public YamlImporter.YamlNodeData Visit(YamlMappingNode yamlMap)
        {
            var layer = "";
            var partsList = new List<string>();
            Guid origId = Guid.Empty;
            Curve[] geometry = null;
            Interval domain = Interval.Unset;

            foreach (var item in yamlMap.Children)
            {
                switch (item.Key.ToString())
                {
                    case "id":
                        // The Guid constructor throws FormatException on text that is not a GUID;
                        // nothing in this method catches it.
                        origId = new Guid(item.Value.ToString());
                        break;

                    case "geometry":
                        if (!(item.Value is YamlSequenceNode segments))
                        {
                            Logger.Error("[YAML] Couldn't read base curve geometry");
                            break;
                        }
                        geometry = ReadCurveGeometry(segments);
                        break;

                    case "data":
                        if (!(item.Value is YamlMappingNode data) || !data.Children.ContainsKey("domain"))
                        {
                            Logger.Error("[YAML] Couldn't read base curve domain");
                            break;
                        }
                        var dom = YamlImporter.ReadDoubleSequence(data["domain"]);
                        if (dom.Count != 2)
                        {
                            Logger.Error("[YAML] Couldn't read base curve domain");
                            break;
                        }
                        // This domain is applied to the first joined curve after the loop; when
                        // absent it stays Interval.Unset.
                        domain = new Interval(dom[0], dom[1]);
                        break;

                    case "layer":
                        layer = item.Value.ToString();
                        break;

                    case "parts":
                        if (!(item.Value is YamlSequenceNode asSeq))
                        {
                            Logger.Error("[YAML] Error reading node parts list");
                            break;
                        }
                        foreach (var child in asSeq)
                        {
                            partsList.Add(child.ToString());
                        }
                        break;
                }
            }

            // Without geometry no document change is made and BuildNodes counts the entry as a
            // failure.
            if (geometry == null || geometry.Length < 1)
            {
                return new YamlImporter.YamlNodeData();
            }

            // Only the first joined curve becomes the node's object and gets the domain from the
            // data map.
            var curve = geometry[0];
            curve.Domain = domain;

            Snapshot undoSnap = null;
            BaseCurveNode node;

            // A document object under the file's id means the curve is updated in place. The
            // registered node is snapshotted before Replace so undo has the old geometry, and the
            // id is kept, which BuildNodes treats as a reused node. Otherwise the curve is added
            // under a new id and a node is acquired for it.
            if (m_doc.Objects.FindId(origId) != null)
            {
                node = NodeRegistry.Get<BaseCurveNode>(m_doc, origId);
                undoSnap = Snapshot.Create(node);
                m_doc.Objects.Replace(origId, curve);
            }
            else
            {
                var id = m_doc.Objects.Add(curve);
                var obj = m_doc.Objects.FindId(id);
                node = NodeRegistry.AcquireNode(m_doc, obj, false) as BaseCurveNode;
            }

            // Joined pieces after the first are added as plain document objects; no node is made
            // for them and they are not returned.
            for (int i = 1; i < geometry.Length; i++)
            {
                m_doc.Objects.Add(geometry[i]);
            }

            return new YamlImporter.YamlNodeData(origId, node, undoSnap, layer, partsList);
        }

        /// <summary>
        /// Builds each segment from its type and domain, then joins the segments with a tolerance
        /// of 0.01. A segment that cannot be built is logged and left out, so the join may give
        /// several curves; all are returned.
        /// </summary>
        private Curve[] ReadCurveGeometry(YamlSequenceNode asSequence)
        {
            var segments = new List<Curve>();
            foreach (var sgmnt in asSequence)
            {
                var seg = sgmnt as YamlMappingNode;
                Curve segCurve = null;
                var dom = new Interval();

                foreach (var item in seg.Children)
                {
                    switch (item.Key.ToString())
                    {
                        // The continue statements in the type cases move to the next key of this
                        // segment, not the next segment; segCurve is already null on those paths.
                        case "type":
                            switch (item.Value.ToString())
                            {
                                case "NURBS":
                                    segCurve = ReadNurbs(seg);
                                    if (segCurve == null)
                                    {
                                        Logger.Error("[YAML] Error reading NURBS section of base curve");
                                        continue;
                                    }
                                    break;
                                case "ARC":
                                    segCurve = ReadArc(seg);
                                    if (segCurve == null)
                                    {
                                        Logger.Error("[YAML] Error reading ARC section of base curve");
                                        continue;
                                    }
                                    break;
                                case "LINE":
                                    segCurve = ReadLine(seg);
                                    if (segCurve == null)
                                    {
                                        Logger.Error("[YAML] Error reading LINE section of base curve");
                                        continue;
                                    }
                                    break;
                                case "POLYLINE":
                                    // A polyline needs at least two points, read straight from the
                                    // segment's points key.
                                    var pts = YamlImporter.ReadPointSequence(seg["points"]);
                                    if (pts.Count < 2)
                                    {
                                        Logger.Error("[YAML] Error reading POLYLINE section of base curve");
                                        continue;
                                    }
                                    segCurve = new PolylineCurve(pts);
                                    break;
                            }
                            break;

                        // A segment's domain is applied after all its keys are read, so type and
                        // domain may come in either order. With no readable domain, the default
                        // Interval of 0 to 0 is applied.
                        case "domain":
                            var d = YamlImporter.ReadDoubleSequence(item.Value);
                            if (d.Count != 2)
                            {
                                Logger.Error("[YAML] Error reading curve segment domain");
                                continue;
                            }
                            dom = new Interval(d[0], d[1]);
                            break;
                    }
                }

                if (segCurve == null)
                {
                    Logger.Error("[YAML] Failed to build segment of base curve");
                }
                else
                {
                    segCurve.Domain = dom;
                    segments.Add(segCurve);
                }
            }

            var joined = GeometryUtility.JoinCurves(segments, 0.01, false);
            if (joined.Length == 0)
            {
                Logger.Error("[YAML] Failed to join segments of base curve");
                return null;
            }
            // Several results are logged but still all returned.
            if (joined.Length != 1)
            {
                Logger.Error("[YAML] Multiple results from joining segments of base curve");
            }
            return joined;
        }

        /// <summary>
        /// Builds an arc from start and end points, a centre and a saved sweep angle. The radius is
        /// the start's distance from the centre, and the arc runs on a circle around the centre,
        /// parallel to world XY, from the start angle to the end angle.
        /// </summary>
        private Curve ReadArc(YamlMappingNode segmentData)
        {
            double angle = 0.0;
            Point3d center = Point3d.Origin;
            Point3d start = Point3d.Origin;
            Point3d end = Point3d.Origin;
            foreach (var item in segmentData.Children)
            {
                switch (item.Key.ToString())
                {
                    case "points":
                        var pts = YamlImporter.ReadPointSequence(item.Value);
                        if (pts.Count != 2)
                        {
                            Logger.Error("[YAML] Wrong number of points in arc");
                            return null;
                        }
                        start = pts[0];
                        end = pts[1];
                        break;

                    case "angle":
                        // Only the first entry of the angle sequence is used; an unreadable one
                        // leaves the angle at 0.
                        var ang = ((item.Value as YamlSequenceNode)[0]).ToDouble(double.NaN);
                        if (Double.IsNaN(ang))
                            continue;
                        angle = ang;
                        break;

                    case "center":
                        center = YamlImporter.ReadPointCoords(item.Value);
                        break;
                }
            }

            // Atan2 gives angles in (-π, π]. When the raw difference does not match the saved
            // sweep within 0.01, the end is moved one full turn, e.g. start 3.0, end -3.0, sweep
            // 0.283: |−6.0| misses, so the end becomes 3.283.
            var startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
            var endAngle = Math.Atan2(end.Y - center.Y, end.X - center.X);
            if (!RhinoMath.EpsilonEquals(Math.Abs(endAngle - startAngle), angle, 0.01))
                endAngle += 2 * Math.PI;
            // The end point sets only the end angle; its distance from the centre is not used.
            var radius = start.DistanceTo(center);

            return new ArcCurve(new Arc(new Circle(center, radius), new Interval(startAngle, endAngle)));
        }

        /// <summary>
        /// The last points key read is used. Anything other than exactly two points gives null,
        /// which ReadCurveGeometry logs.
        /// </summary>
        private Curve ReadLine(YamlMappingNode segmentData)
        {
            var pts = new List<Point3d>();
            foreach (var item in segmentData.Children)
            {
                if (item.Key.ToString() == "points")
                {
                    pts = YamlImporter.ReadPointSequence(item.Value);
                }
            }

            if (pts.Count != 2)
            {
                Logger.Error("[YAML] Wrong number of points in line");
                return null;
            }

            return new LineCurve(pts[0], pts[1]);
        }

        /// <summary>
        /// Rebuilds a NURBS segment from control points given as x, y, z and weight, plus a knot
        /// list. A segment missing either list gives null, which the caller logs.
        /// </summary>
        private Curve ReadNurbs(YamlMappingNode segmentData)
        {
            var points = new List<ControlPoint>();
            var knots = new List<double>();
            foreach (var item in segmentData.Children)
            {
                switch (item.Key.ToString())
                {
                    case "points":
                        points = YamlImporter.ReadControlPointSequence(item.Value);
                        break;

                    case "knots":
                        knots = YamlImporter.ReadDoubleSequence(item.Value);
                        break;
                }
            }

            if (knots.Count == 0 || points.Count == 0)
            {
                return null;
            }

            // The first constructor argument is the degree, derived from Rhino's knot count rule
            // (point count plus degree minus one). E.g. 4 control points and 6 knots give degree 6
            // − 4 + 1 = 3.
            var nurbs = new NurbsCurve(knots.Count - points.Count + 1, points.Count);

            if (nurbs.Points.Count == 0 || nurbs.Knots.Count == 0)
            {
                Logger.Error("[YAML] Couldn't create nurbs");
                return null;
            }
            // Points and knots beyond the curve's own counts are ignored; z is set to 0 and each
            // point keeps its weight.
            for (var i = 0; i < points.Count; i++)
            {
                var pt = new Point3d(points[i].X, points[i].Y, 0.0);
                if (i >= nurbs.Points.Count) break;
                nurbs.Points.SetPoint(i, pt, points[i].Weight);
            }
            for (var i = 0; i < knots.Count; i++)
            {
                if (i >= nurbs.Knots.Count) break;
                nurbs.Knots[i] = knots[i];
            }
            return nurbs;
        }
    }
}
