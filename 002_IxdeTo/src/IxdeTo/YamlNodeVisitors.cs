using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using YamlDotNet.RepresentationModel;


namespace IxdeTo
{
    internal abstract class PatternNodeYamlVisitor
    {
        protected RhinoDoc m_doc;
        public PatternNodeYamlVisitor(RhinoDoc doc)
        {
            m_doc = doc;
        }

        /// <summary>
        /// The "id" key is required; without it a default YamlNodeData with a null Node is
        /// returned, and that node is skipped. An id that does not parse still lets the node be
        /// created lazily, with Guid.Empty as OldId.
        /// </summary>
        public YamlImporter.YamlNodeData ReadNode(YamlMappingNode mapping)
        {
            DependantNode node = null;
            Snapshot state = null;

            Guid id = Guid.Empty;

            string layer = "";
            List<string> parts = new List<string>();
            // The log text says "layer", but this branch is taken when "id" is missing.
            if(!mapping.Children.ContainsKey((YamlNode)"id"))
            {
                Logger.Error("[YAML] Error reading node layer");
                return new YamlImporter.YamlNodeData();
            }
            if(!Guid.TryParse(mapping[(YamlNode)"id"].ToString(), out id))
            {
                Logger.Error("[YAML] Couldn't parse node id");
            } else
            {
                // An existing registered node with this id is reused and updated in place.
                // Otherwise CreateNode makes a new one.
                node = CreateNode(id);
            }
            foreach (var pair in mapping.Children)
            {
                switch (pair.Key.ToString())
                {
                    case "parent":
                        if(node==null)
                        {
                            // A node is created lazily here in case the id did not parse. Which
                            // key comes first in the map then decides when it is created.
                            node = CreateNode(Guid.Empty);
                        }
                        Guid parentId;
                        if(Guid.TryParse(pair.Value.ToString(), out parentId) && parentId!=Guid.Empty)
                        {
                            // The node is detached from any previous parent before relinking, so
                            // an updated node does not stay listed as a dependent of both.
                            var oldParent = NodeRegistry.Get(m_doc, node.ParentObjectId);
                            oldParent?.RemoveDependent(node);
                            PatternNode parent = NodeRegistry.Get(m_doc, parentId);
                            if (parent != null)
                            {
                                parent.AddChild(node);
                            } else
                            {
                                // A parent that is not registered yet is stored as a raw id for
                                // UpdateAncestors to remap during the build phase.
                                node.ParentObjectId = parentId;
                            }
                        }
                        break;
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
                    case "layer":
                        if (String.IsNullOrEmpty(pair.Value.ToString()))
                        {
                            Logger.Error("[YAML] Error reading node layer");
                            break;
                        }
                        layer = pair.Value.ToString();
                        break;
                    case "data":
                        if (node==null)
                        {
                            node = CreateNode(Guid.Empty);
                        }
                        // ReadNodeData snapshots the node before applying any fields, so the
                        // snapshot holds the state prior to import. A "data" value that is not a
                        // map is passed on as null.
                        state = ReadNodeData(pair.Value as YamlMappingNode, node);
                        break;
                }
            }
            return new YamlImporter.YamlNodeData(id, node, state, layer, parts);
        }

        /// <summary>
        /// oldId is used only to look up an existing node. New nodes receive their own Rhino id.
        /// </summary>
        protected abstract DependantNode CreateNode(Guid oldId);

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

        protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {
            var typedNode = node as AllowanceNode;
            if (typedNode == null)
            {
                Logger.Error("[YAML] Wrong type of PatternNode found");
                return null;
            }
            // The snapshot is taken before any field is assigned, so it captures the node's
            // current state.
            var snap = Snapshot.Create(node);
            double val;
            foreach (var pair in yamlMap.Children)
            {
                string valStr = pair.Value.ToString();
                switch (pair.Key.ToString())
                {
                    case "offset":
                        // A value that does not parse leaves the current offset unchanged and is
                        // only logged.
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
                        // ReadPointCoords returns Unset, not Origin, on a bad shape. So an Unset
                        // point gets through this check, while a real point at (0, 0) is rejected.
                        if (point==Point3d.Origin)
                        {
                            Logger.Error("[YAML] Error parsing annotation position");
                            break;
                        }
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
                    case "tween_percent":
                        double res;
                        if (!double.TryParse(valStr, out res))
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
}
