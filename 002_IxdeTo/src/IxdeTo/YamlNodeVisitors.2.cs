using System;
using System.Collections.Generic;
using System.Linq;

using YamlDotNet.RepresentationModel;

namespace IxdeTo
{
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

      // With no match, a fresh node is built; its id is not oldId, and mapping old to new ids is
      // left to the caller.
      return new ChainCurveNode(m_doc);
    }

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
      // The snapshot must be taken before the cleanup below, or it would record the already
      // emptied links and up nodes.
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
      chain.Core.Links.Clear();
      chain.UpNodes.Clear();

      // Keys may come in any order and unknown keys are ignored. A key that appears twice is
      // processed twice, so links from a second "links" entry are appended to the first.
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
                // continue and break act the same here, because nothing in the loop body follows
                // the switch.
                continue;
              }

              // We need to restore the upList nodes with dependency tracking, so store
              // the guids of the up nodes and assign the nodes at the end
              foreach (var upNode in upListSeq)
              {
                Guid nodeId;
                var str = upNode.ToString();
                // Entries that fail to parse are logged and skipped, so the up node list can come
                // out shorter than the YAML sequence.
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
        chain.UpNodes.Add(new AncestorRef(id, chain));
      }

      return snapshot;
    }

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
        // A value that fails to parse is logged, and TryParse has already reset the out variable
        // to Guid.Empty or 0. That differs from the -1 default for an absent index.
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

      // A link with no usable own node id is dropped silently, after any parse error was logged
      // above.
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
    /// Reads the plain chain first, then the start and end constraints from the same map.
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

      // The base class repeats the type check and the link cleanup. Its snapshot is returned as
      // is, so it covers the state before both the chain data and the constraints were changed.
      var snapshot = base.ReadNodeData(yamlMap, node);
      // Constraints missing from the YAML are applied as Guid.Empty with parameter 0, so a restore
      // always overwrites the existing constraints.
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
              // A parameter that fails to parse stays NaN after logging and is passed on to the
              // Set calls below as NaN, not as 0.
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

      // Both constraints are applied only after the whole map has been read, so the order of the
      // keys does not matter.
      chain.SetStartConstraint(startId, startPar);
      chain.SetEndConstraint(endId, endPar);

      return snapshot;
    }
  }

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

    /// <summary>
    /// A boundary is a chain with extra cut start entries, read after the chain data.
    /// </summary>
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

      // At first, parse it to all parameters
      ReadCutData(yamlMap, boundary);
      foreach (var kvp in yamlMap.Children)
      {
        // Never used in this branch; only the sequence node is read.
        string value = kvp.Value.ToString();
        switch (kvp.Key.ToString())
        {
          case "cut_starts":
            {
              var cutDataSeq = kvp.Value as YamlSequenceNode;
              // A "cut_starts" value that is not a sequence is ignored without any log.
              if (cutDataSeq != null)
              {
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
    /// Appends one cut start to boundary. Entries already on the boundary are kept, so a repeated
    /// restore adds duplicates.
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

      // Both seam curves are required, otherwise nothing is added. The intersection index may
      // still be -1, or 0 after a failed parse.
      if (startId == Guid.Empty || endId == Guid.Empty)
      {
        return;
      }

      // The same values are passed for both halves of the constructor's arguments.
      var cutData = new BoundaryNode.CutStartData(startId, endId, isectIndex, startId, endId, isectIndex);
      boundary.CuttingStarts.Add(cutData);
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

      // New construction lines start as Sort.Distance, and a "kind" key below may override that.
      return new ConstructionLineNode(m_doc, ConstructionLineNode.Sort.Distance);
    }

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
      // Each field is set only when its value parses, so absent or bad keys keep the node's
      // current value. The snapshot is taken first to preserve it.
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
          case "smooth_corners":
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
              // Enum.TryParse accepts member names and also numeric strings, including numbers
              // that are not defined members.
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
      // The same rule applies as for construction lines: a field changes only if its key is
      // present and parses.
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

    protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
    {
      if (!(node is HatchNode))
      {
        // WTF
        Logger.Error("[YAML] Wrong type of PatternNode found");
        return null;
      }

      var snapshot = Snapshot.Create(node);
      // Only a "color" key is recognised, and it changes nothing, so a hatch restore only takes a
      // snapshot.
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

    protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
    {
      var margin = node as MarginNode;
      if (margin == null)
      {
        // WTF
        Logger.Error("[YAML] Wrong type of PatternNode found");
        return null;
      }

      // The existing OffsetPoints are not cleared, so the points read here are appended to any
      // already on the node.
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
              // continue skips only the assignment below, and the loop moves on to the next key.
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

            // A value that is not a sequence becomes null here, and the foreach would then throw.
            var offSeq = kvp.Value as YamlSequenceNode;
            foreach (var offNode in offSeq)
            {
              // A sequence item that is not a mapping is passed on as null.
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

    private static MarginNode.OffsetPoint ReadOffsetPoint(YamlMappingNode offPointMap)
    {
      // A missing or unparsable key leaves 0, so ReadOffsetPoint never returns null and the null
      // check in the caller never skips a point.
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
}
