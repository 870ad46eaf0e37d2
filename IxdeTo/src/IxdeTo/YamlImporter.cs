/*
 * Imports a pattern from YAML into a Rhino document in two passes. Read loads the stream, prints
 * the first value of a "model" map to the command line, and hands the "zalmedex_data" sequence to
 * BuildNodes. BuildNodes first turns each entry into a YamlNodeData: base curves go through
 * BaseCurveYamlVisitor and every other kind through the PatternNodeYamlVisitor registered for its
 * key. It then drains a queue that remaps old ids to current Rhino ids, evaluates nodes, moves
 * them to layers and parts, and collects undo snapshots. The static Read*Sequence and Read*Coords
 * helpers parse numbers and points for the visitors.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
using IxdeTo.Parts;
using Rhino.FileIO;

namespace IxdeTo
{
    /// <summary>
    /// Holds no fields; each Read call builds its own visitors, id map and queue, so one instance
    /// can import several streams in turn.
    /// </summary>
    public class YamlImporter
    {
        /// <summary>
        /// Carries one parsed entry from the reading pass to the building pass. As a struct, its
        /// default value, returned for an unusable entry, has a null Node and null PartNames.
        /// BuildNodes drops entries with a null Node before PartNames is touched.
        /// </summary>
        internal struct YamlNodeData
        {
            /// <summary>
            /// Id the object had in the file. Other entries refer to this node by it, and the
            /// building pass maps it to the node's current RhinoId.
            /// </summary>
            public readonly System.Guid OldId;
            public readonly PatternNode Node;
            /// <summary>
            /// Snapshot taken before the entry's values were applied, or null. It reaches the undo
            /// list only when the node kept its old id.
            /// </summary>
            public readonly Snapshot PreviousState;
            public readonly string LayerFullPath;
            public readonly List<string> PartNames;
            /// <summary>
            /// Writable so the building pass can count how often this entry went back into the
            /// queue while its ancestors could not be remapped.
            /// </summary>
            public int UpdateTriesCount;
            public YamlNodeData(
                System.Guid id,
                PatternNode node, 
                Snapshot snap, 
                string layName, 
                List<string> partNames
            )
            {
                OldId = id;
                Node = node;
                PreviousState = snap;
                LayerFullPath = layName;
                PartNames = partNames;
                UpdateTriesCount = 0;
            }
        }

        /// <summary>
        /// Returns null when the stream holds no document, when the root is not a map, or when it
        /// has no "zalmedex_data" sequence. failures counts only base curves that were duplicated or
        /// unreadable.
        /// </summary>
        public List<Snapshot> Read(StreamReader reader, RhinoDoc doc, out int failures)
        {
            YamlStream yaml = new YamlStream();
            // Load parses every document in the stream; only the first is used below.
            yaml.Load(reader);
            failures = 0;
            if(yaml.Documents==null || yaml.Documents.Count<1)
            {
                Logger.Error("[YAML] No YAML document found in given file");
                return null;
            }
            YamlMappingNode node = yaml.Documents[0].RootNode as YamlMappingNode;
            if (node==null)
            {
                Logger.Error("[YAML] Root node isn't a map");
                return null;
            }
            
            List<Snapshot> result = null;
            
            // Root keys are compared by their text. A "model" or "zalmedex_data" key holding a
            // different node kind is skipped, as is every other key.
            foreach(var child in node.Children)
            {
                if(child.Value.NodeType==YamlNodeType.Mapping)
                {
                    if(child.Key.ToString()=="model")
                    {
                        // Writes the value of the first entry of the "model" map to the Rhino
                        // command line; nothing from it is imported.
                        RhinoApp.WriteLine(((child.Value as YamlMappingNode).Children[0].Value).ToString());
                        continue;
                    }
                }
                else if(child.Value.NodeType==YamlNodeType.Sequence)
                {
                    if(child.Key.ToString()=="zalmedex_data")
                    {
                        YamlSequenceNode nodeCollection = child.Value as YamlSequenceNode;
                        // BuildNodes writes failures itself, so the count returned is the one from
                        // this data sequence.
                        result = BuildNodes(doc, nodeCollection, out failures);
                    }
                }
            }
            return result;
        }
            
        /// <summary>
        /// Runs the two passes. Reading queues one YamlNodeData per entry and maps each base
        /// curve's old id to its new object id at once. Building then remaps dependants against
        /// that map, which grows as nodes are built, so a dependant listed before the node it
        /// refers to can still be built once that node has been.
        /// </summary>
        private static List<Snapshot> BuildNodes(RhinoDoc doc, YamlSequenceNode nodeCollection, out int failures)
        {
            //reading
            Dictionary<string, PatternNodeYamlVisitor> visitors = new Dictionary<string, PatternNodeYamlVisitor>
            {
                {"allowance", new AllowanceYamlVisitor(doc)},
                {"annotation", new AnnotationYamlVisitor(doc)},
                {"average_curve", new AverageYamlVisitor(doc)},
                {"chain", new ChainYamlVisitor(doc)},
                {"boundary", new BoundaryYamlVisitor(doc)},
                {"constrained_chain", new ConstrainedChainYamlVisitor(doc)},
                {"construction_line", new ConstructionYamlVisitor(doc)},
                {"gimp_line", new GimpYamlVisitor(doc)},
                {"hatch", new HatchYamlVisitor(doc)},
                {"margin", new MarginYamlVisitor(doc)},
                {"marker", new MarkerYamlVisitor(doc)},
                {"mirrored_line", new MirrorYamlVisitor(doc)},
                {"mirrored_multi-object", new MultiMirrorYamlVisitor(doc)},
                {"notch", new NotchYamlVisitor(doc)},
                {"printbox", new PrintBoxYamlVisitor(doc)},
                {"size_code", new SizeCodeYamlVisitor(doc)},
                {"stab_set", new StabYamlVisitor(doc)},
                {"stab", new StabIntersectionYamlVisitor(doc)},
                {"smoothed_corner", new SmoothYamlVisitor(doc)},
                {"decoration", new DecorationYamlVisitor(doc)},
                {"transformed_line", new TransformYamlVisitor(doc)}
            };

            // Maps an id from the file to the id of the object that now represents it. Base curves
            // enter during reading; every other node enters after it is built, which lets entries
            // that depend on it succeed on a later turn of the queue.
            var remappedIds = new Dictionary<System.Guid, System.Guid>();
            // FIFO order keeps file order on the first pass; entries that cannot be remapped yet
            // go to the back.
            var readNodes = new Queue<YamlNodeData>();

            failures = 0;
            foreach (var childNode in nodeCollection.Children)
            {
                YamlMappingNode currentNode = childNode as YamlMappingNode;
                // An entry should be a one-key map whose key names the node kind. Extra keys are
                // only logged, and the first key is used.
                if(currentNode.Children.Count!=1)
                {
                    Logger.Error("[YAML] YamlMappingNode representing a PatternNode should have only one child");
                }
                var node = currentNode.Children[0];
                
                // Base curves are read by their own visitor, which adds or replaces the geometry
                // in the document right away. Their new id is therefore known before any dependant
                // is built.
                if (node.Key.ToString()=="base_curve")
                {
                    BaseCurveYamlVisitor visitor = new BaseCurveYamlVisitor(doc);
                    var nodeData = visitor.Visit(node.Value as YamlMappingNode);
                    if (nodeData.Node!=null)
                    {
                        // The first curve with a given old id is kept; a repeat is counted as a
                        // failure and is not queued.
                        if (remappedIds.ContainsKey(nodeData.OldId))
                        {
                            RhinoApp.WriteLine(I18n.Tr("Duplicated ID found in YAML file, skipping one curve"));
                            failures++;
                        }
                        else
                        {
                            remappedIds.Add(nodeData.OldId, nodeData.Node.RhinoId);
                            readNodes.Enqueue(nodeData);
                        }
                    }
                    else
                    {
                        // A null Node means the visitor built no curve; that also counts as a
                        // failure.
                        failures++;
                    }
                } else
                {
                    string nodeName = node.Key.ToString();
                    // An unknown node kind is logged and skipped without counting toward failures.
                    if (!visitors.ContainsKey(nodeName))
                    {
                        Logger.Error("[YAML] Cannot find visitor for " + nodeName);
                        continue;
                    }
                    YamlNodeData readNode = visitors[nodeName].ReadNode(node.Value as YamlMappingNode);
                    // Entries without an id key come back as a default struct with a null Node and
                    // are dropped here, again without counting.
                    if(readNode.Node!=null)
                    {
                        readNodes.Enqueue(readNode);
                    }
                    continue;
                }
            }


            // building/binding
            var snapshots = new List<Snapshot>();
            var partManager = PartManager.AcquireFromDoc(doc);
            // These remember the tries count of the last requeued entry and the queue length just
            // after it was requeued. Together they detect a full turn of the queue without
            // progress.
            int latestTriesCount = 0;
            int latestQueueCount = readNodes.Count;

            while (readNodes.Count > 0) {
                var queueElem = readNodes.Dequeue();
                var currentNode = queueElem.Node;

                // A dependant whose UpdateAncestors call with the id map returns false goes back
                // into the queue to try again after other nodes are built.
                if (currentNode is DependantNode && !currentNode.UpdateAncestors(remappedIds))
                {
                    // An entry is given up when it returns with more tries than the last requeued
                    // one and the queue has not shrunk since then. E.g. A and B waiting on each
                    // other in a queue of two: A and B (0 tries) are both requeued, leaving
                    // latestQueueCount 1. A returns with 1 try and 1 left; since 1 >= 1 it is
                    // dropped. B returns with 0 left, is requeued once more, and is dropped on its
                    // next turn.
                    if (queueElem.UpdateTriesCount > latestTriesCount && 
                        readNodes.Count >= latestQueueCount)
                    {
                        Logger.Error("[YAML] Couldn't correctly remap all ancestors of " 
                            + currentNode.NodeName);
                        continue;
                    }
                    latestTriesCount = queueElem.UpdateTriesCount;
                    latestQueueCount = readNodes.Count;
                    // YamlNodeData is a struct, so the increment must be made on this copy before
                    // Enqueue stores it.
                    queueElem.UpdateTriesCount++;
                    readNodes.Enqueue(queueElem);
                    continue;
                }

                // A node whose EvaluateNode call fails is dropped here. A dependant dropped this
                // way never enters remappedIds, so entries that refer to it end in the retry check
                // above.
                if (!currentNode.EvaluateNode(""))
                {
                    Logger.Error("[YAML] Cannot evaluate read node");
                    continue;
                }

                // A snapshot is recorded only for nodes that evaluated successfully and were found
                // under their old id; a new node has no state to go back to (undo removes its
                // objects). PreviousState is null when the YAML entry had no data map, or when the
                // node type did not match.
                if (currentNode.RhinoId == queueElem.OldId)
                {
                    snapshots.Add(queueElem.PreviousState);
                }

                if (currentNode is DependantNode && currentNode.RhinoId != queueElem.OldId)
                {
                    // Only dependants that got a new object id are registered; a node reused under
                    // its old id is not registered again.
                    NodeRegistry.RegisterNode(currentNode, false);
                }

                if (!string.IsNullOrEmpty(queueElem.LayerFullPath))
                {
                    // With an empty layer path the objects stay on the layer they were added to.
                    MoveToLayer(doc, queueElem.LayerFullPath, currentNode);
                }

                foreach (var name in queueElem.PartNames)
                {
                    // Each part name listed for the entry gets the node through the document's
                    // PartManager; a name listed twice makes two AddNode calls.
                    partManager.Acquire(name).AddNode(currentNode);
                }
                
                // Base curves are already in the map from the reading pass; this adds every other
                // node so later queue entries can be remapped to it.
                if (!remappedIds.ContainsKey(queueElem.OldId))
                {
                    remappedIds.Add(queueElem.OldId, currentNode.RhinoId);
                }
            }

            // Only snapshots of nodes reused under their old id are returned. Nodes that failed or
            // were newly created add none.
            return snapshots;
        }


        /// <summary>
        /// Puts the node's objects on the layer whose full path is layerName, creating missing
        /// levels first. A MultiObjectNode moves every id in ObjectIdList; any other node moves the
        /// object at its RhinoId. Each change is committed at once.
        /// </summary>
        internal static void MoveToLayer(RhinoDoc doc, string layerName, PatternNode currentNode)
        {

            int layerIndex = Utility.FindLayerByFullPath(doc, layerName);
            if (layerIndex == -1)
            {
                // A layer path that is missing is added level by level under its parents, with
                // each new layer in black.
                var parentId = Guid.Empty;
                var path = "";
                // Walks the path from the top, e.g. parts A, B, C are checked as A, then A and B,
                // then A, B and C joined by Layer.PathSeparator. Existing levels are reused, and
                // each missing one is added in black under the id of the level before it. The top
                // level has Guid.Empty as parent.
                foreach (var part in layerName.Split(new[] { Layer.PathSeparator }, StringSplitOptions.None))
                {
                    path = path.Length == 0 ? part : path + Layer.PathSeparator + part;
                    layerIndex = Utility.FindLayerByFullPath(doc, path);
                    if (layerIndex == -1)
                    {
                        var layer = new Layer { Name = part, Color = System.Drawing.Color.Black, ParentLayerId = parentId };
                        layerIndex = doc.Layers.Add(layer);
                    }
                    // Stops at the first level that could not be added.
                    if (layerIndex < 0)
                    {
                        break;
                    }
                    // After the loop layerIndex is the deepest level's index, which the objects
                    // receive.
                    parentId = doc.Layers[layerIndex].Id;
                }
            }
            
            if(currentNode is MultiObjectNode multiNode)
            {
                foreach (var id in multiNode.ObjectIdList)
                {
                    var rhinoObj = doc.Objects.FindId(id);
                    rhinoObj.Attributes.LayerIndex = layerIndex;
                    rhinoObj.CommitChanges();
                }
            } else
            {
                var rhinoObj = doc.Objects.FindId(currentNode.RhinoId);
                rhinoObj.Attributes.LayerIndex = layerIndex;
                rhinoObj.CommitChanges();
            }
        }

        internal static List<double> ReadDoubleSequence(YamlNode yaml)
        {
            var result = new List<double>();
            var node = yaml as YamlSequenceNode;
            if (node==null)
            {
                return result;
            }
            foreach(var child in node)
            {
                double val = child.ToDouble(System.Double.NaN);
                if (!double.IsNaN(val))
                {
                    result.Add(val);
                }
            }
            return result;
        }


        /// <summary>
        /// One ControlPoint per entry in order, including the unset point ReadControlPointCoords
        /// returns for a malformed entry.
        /// </summary>
        internal static List<ControlPoint> ReadControlPointSequence(YamlNode yaml)
        {
            var result = new List<ControlPoint>();
            var node = yaml as YamlSequenceNode;
            if (node == null)
            {
                return result;
            }
            foreach (var child in node)
            {
                result.Add(ReadControlPointCoords(child));
            }
            return result;
        }

        /// <summary>
        /// Expects [x, y, z, w]. The third entry is skipped and z is set to 0, e.g. [1.5, 2, 7,
        /// 0.5] gives the point (1.5, 2, 0) with weight 0.5. Any other length gives an unset point,
        /// and an unreadable number is logged and kept as NaN.
        /// </summary>
        internal static ControlPoint ReadControlPointCoords(YamlNode yaml)
        {
            var node = yaml as YamlSequenceNode;
            if (node == null)
            {
                return new ControlPoint(Point3d.Unset);
            }
            if(node.Children.Count!=4)
            {
                return new ControlPoint(Point3d.Unset);
            }
            double x = node[0].ToDouble(System.Double.NaN);
            double y = node[1].ToDouble(System.Double.NaN);
            double w = node[3].ToDouble(System.Double.NaN);
            if (double.IsNaN(x))
            {
                Logger.Error("[YAML] Error reading x coordinate of point");
            }
            if (double.IsNaN(y))
            {
                Logger.Error("[YAML] Error reading y coordinate of point");
            }
            if (double.IsNaN(w))
            {
                Logger.Error("[YAML] Error reading weight of control point");
            }
            return new ControlPoint(x, y, 0d, w);
        }

        /// <summary>
        /// One point per entry in order; a non-sequence gives an empty list.
        /// </summary>
        internal static List<Point3d> ReadPointSequence(YamlNode yaml)
        {
            var result = new List<Point3d>();
            var node = yaml as YamlSequenceNode;
            if (node == null)
            {
                return result;
            }
            foreach (var child in node.Children)
            {
                result.Add(ReadPointCoords(child));
            }
            return result;
        }

        /// <summary>
        /// Reads the first two entries as x and y with z set to 0; any further entries are ignored.
        /// Only a non-sequence gives Point3d.Unset. An unreadable number is logged and comes back
        /// as NaN in that coordinate.
        /// </summary>
        internal static Point3d ReadPointCoords(YamlNode yaml)
        {
            var node = yaml as YamlSequenceNode;
            if (node == null)
            {
                return Point3d.Unset;
            }
            double x = node[0].ToDouble(System.Double.NaN);
            double y = node[1].ToDouble(System.Double.NaN);
            if (double.IsNaN(x))
            {
                Logger.Error("[YAML] Error reading x coordinate of point");
            }
            if (double.IsNaN(y))
            {
                Logger.Error("[YAML] Error reading y coordinate of point");
            }
            return new Point3d(x, y, 0d);
        }
    }
}
