/*
 * Builds YAML text describing pattern nodes and their curve geometry, then writes it to disk.
 * ExportSelected writes one file from a given node set, while Export writes one file per size key
 * from the parts listed under that key, each built by WriteDocument. Both paths write a "model"
 * header, gather the nodes, sort them in place with PatternUtility.SortBreadthFirst and pass each
 * one to the public WriteNode. That overload filters out short curves, and the private WriteNode
 * looks up a type tag, writes the id, parent, converter data, part names and layer, then calls
 * WriteGeometry. Each document is built fully in a StringBuilder before any file is opened, and a
 * locked target is reported through RhinoApp before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

using IxdeTo.Parts;
using System.Windows.Forms;

namespace IxdeTo.PostProcess
{
    /// <summary>
    /// Exporter that offers no custom configurations and no nesting, so only the flat export paths
    /// produce files.
    /// </summary>
    public class YAMLExporter : IExporter
    {
        /// <summary>
        /// Width of one YAML indent level: node entries sit at one level (4 spaces) and their
        /// fields at two (8); geometry uses its own fixed 14-space padding.
        /// </summary>
        public const int IndentSpaceCount = 4;
        public bool AllowsCustomConfigs { get { return false; } }

        public string FileFilter { get { return "YAML document (*.yaml)|*.yaml"; } }
        public string FileExtension { get { return ".yaml"; } }
        public string Identifier { get { return "YAML.yaml"; } }
        /// <summary>
        /// Matches ExportNestedParts, which returns false without writing anything.
        /// </summary>
        public bool SupportsNesting => false;

        public bool ExportSelected(string filename, RhinoDoc doc, ExportConfig config, List<PatternNode> allNodesSet)
        {
            // Copying into a HashSet drops duplicate entries in the list before export.
            return ExportSelected(filename, doc, config, new HashSet<PatternNode>(allNodesSet));
        }

        /// <summary>
        /// Writes a single file with no size, so every node is written with an empty size string
        /// when its cached curve is read. Returns false only when the file is locked; nodes skipped
        /// as unknown or degenerate still give true.
        /// </summary>
        public bool ExportSelected(string filename, RhinoDoc doc, ExportConfig config, HashSet<PatternNode> allNodesSet)
        {
            // Checked before any text is built, so a locked file costs no work.
            if (Utility.IsFileLocked(filename))
            {
                RhinoApp.WriteLine(I18n.Tr("The file cannot be accessed for writing. Close the file if already open."));
                return false;
            }

            StringBuilder file = new StringBuilder();
            file.Append("model:\n");
            string indent = new string(' ', IndentSpaceCount);
            if (doc.Name != null)
            {
                file.Append(indent + "name: \"" + doc.Name + "\"\n");
            }
            else
            {
                file.Append(indent + @"name: ""Untitled.3dm""" + "\n");
            }
            file.Append("\n");

            // Concatenate all nodes and generating lines into a large dictionary of unique IDs and also contains dependant nodes
            HashSet<PatternNode> allnodes = allNodesSet;
            file.Append("zalmedex_data:\n");

            // List of unique IDs and link it to the breadth-first sorted beast
            // Sorting first to ensure refreshed references        
            List<PatternNode> allNodesList = new List<PatternNode>(allnodes);
            // Sorts the copied list in place, leaving the caller's set untouched, and the output
            // follows that order.
            PatternUtility.SortBreadthFirst<PatternNode>(allNodesList);

            // Write each UUID reference
            foreach (PatternNode node in allNodesList)
            {
                // Goes through the config overload so the degenerate-curve filter applies. No
                // part-name dictionary is passed, so each node gets a fresh one, and " (n)"
                // suffixes only separate names within that one node's parts list.
                WriteNode(file, doc, config, node, "");
            }
            // StreamWriter(string) overwrites any existing file at this path.
            using (StreamWriter sw = new StreamWriter(filename))
            {
                sw.Write(file.ToString());
            }
            return true;
        }

        /// <summary>
        /// Writes one file per size key beside the chosen file. For "shirt.yaml" and key "M" the
        /// name becomes "shirt_M.yaml". A null or empty key gives "shirt.yaml". Each name is
        /// sanitized before being combined with the directory.
        /// </summary>
        public bool Export(string filename, RhinoDoc doc, ExportConfig config, Dictionary<string, List<PatternPart>> listPartsbySize)
        {
            if (Utility.IsFileLocked(filename))
            {
                RhinoApp.WriteLine(I18n.Tr("The file cannot be accessed for writing. Close the file if already open."));
                return false;
            }

            string baseExportName = Path.GetFileNameWithoutExtension(filename);
            string exportDir = Path.GetDirectoryName(filename);
            // Progress runs from 0 to the number of sizes and advances by one per size.
            var progress = new RhinoCustomProgressReporter(0, listPartsbySize.Count, "Exporting YAML...", true, true);
            foreach (var sizePartPair in listPartsbySize)
            {
                string exportName = "";
                if (string.IsNullOrEmpty(sizePartPair.Key))
                {
                    exportName = baseExportName + ".yaml";
                }
                else
                {
                    exportName = baseExportName + "_" + sizePartPair.Key + ".yaml";
                }

                exportName = Utility.SanitizeFileName(exportName);

                string fullName = Path.Combine(exportDir, exportName);
                // Each generated name is checked separately; on a lock the progress display is
                // hidden and false is returned, while files written for earlier sizes stay on
                // disk.
                if (Utility.IsFileLocked(fullName))
                {
                    RhinoApp.WriteLine(I18n.Tr("The file cannot be accessed for writing. Close the file if already open."));
                    progress.HideReportProgress();
                    return false;
                }

                StringBuilder file = new StringBuilder();

                WriteDocument(file, doc, config, sizePartPair.Key, sizePartPair.Value);
                // Progress advances once the text is built, just before the file is written.
                progress.ReportProgress(1);

                using (StreamWriter sw = new StreamWriter(fullName))
                {
                    sw.Write(file.ToString());
                }
            }
            progress.HideReportProgress();
            return true;
        }

        /// <summary>
        /// Unlike ExportSelected, the header also carries a "size" field, and the node set is
        /// gathered here from the parts instead of being passed in.
        /// </summary>
        void WriteDocument(StringBuilder file, RhinoDoc doc, ExportConfig cfg, string size, List<PatternPart> parts)
        {
            // Write rhino document header
            file.Append("model:\n");
            string indent = new string(' ', IndentSpaceCount);
            if (doc.Name != null)
            {
                file.Append(indent + @"name: """ + doc.Name.ToString() + "\"\n");
            }
            else
            {
                file.Append(indent + @"name: ""Untitled.3dm""" + "\n");
            }

            // Write sample size
            file.Append(indent + @"size: """ + size + "\"\n");

            // Step 1: Concatenate all nodes and generating lines into a large dictionary of unique IDs and also contains dependant nodes
            file.Append("\n");
            file.Append("zalmedex_data:\n");
            // A set, so a node that belongs to several parts, or is both a generating line and a
            // part node, is written once.
            var allnodes = new HashSet<PatternNode>();
            foreach (PatternPart part in parts)
            {
                // Get the generating lines and all nodes in the part
                var generatingLines = part.GetGeneratingLines(false);
                var nodes = part.Nodes;

                // Iterate through all the nodes and insert any unique nodes
                allnodes.UnionWith(generatingLines);
                allnodes.UnionWith(nodes);
            }

            // List of unique IDs and link it to the breadth-first sorted beast
            // Sorting first to ensure refreshed references and to keep non-changing order
            List<PatternNode> allnodesList = new List<PatternNode>(allnodes);
            PatternUtility.SortBreadthFirst<PatternNode>(allnodesList);
            // Shared by every node in this document, so a given raw part name gets the same
            // trimmed label in every node's parts list.
            var trimmedPartNames = new Dictionary<string, string>();

            // Write each UID reference
            foreach (PatternNode node in allnodesList)
            {
                WriteNode(file, doc, cfg, node, size, trimmedPartNames);
            }
        }

        /// <summary>
        /// Writes one YAML list entry for a node. An unmapped node type is logged and skipped
        /// before anything is appended, so no partial entry is left.
        /// </summary>
        void WriteNode(StringBuilder file, RhinoDoc doc, PatternNode node, string size, Dictionary<string, string> trimmedPartNames = null)
        {
            string indent = new string(' ', IndentSpaceCount);
            string indent2 = new string(' ', IndentSpaceCount * 2);

            if (trimmedPartNames == null)
                trimmedPartNames = new Dictionary<string, string>();

            // Get node part names
            string[] nodePartNames = node.GetPartNames();

            // Find nodeType beginning, RHINO Document - check for runtime issues
            Type t = node.GetType();
            // Lookup is by exact runtime type, so a subclass of a listed type is only exported if
            // it has its own entry.
            if (!s_nodeTypeNames.ContainsKey(t))
            {
                Logger.Error("Cannot export current node of type " + t + " to YAML");
                return;
            }
            string nodeType = s_nodeTypeNames[t];
            
            // replace whitespaces with underscores to simplify parsing
            file.Append(indent + "- " + nodeType.Replace(' ', '_') + ":\n");
            file.Append(indent2 + "id: " + node.RhinoId.ToString() + "\n");

            // Add parent if dependant
            DependantNode dep = node as DependantNode;

            // Only nodes that are DependantNode instances get a parent line.
            if (dep != null)
            {
                file.Append(indent2 + "parent: ");
                file.Append(dep.ParentObjectId.ToString() + "\n");
            }

            // add node-dependent data
            YamlNodeConverter.WriteNodeData(file, node, size);

            file.Append(indent2 + "parts: [");
            for (int i = 0; i < nodePartNames.Length; i++)
            {
                // trim whitespaces
                string partName;
                // Raw names already seen reuse their stored label. Otherwise the name is trimmed
                // and numbered if that label is taken: " Front" gives "Front", then "Front " also
                // trims to "Front", which is taken, so it becomes "Front (1)"; a third clash gives
                // "Front (2)".
                if (trimmedPartNames.ContainsKey(nodePartNames[i]))
                {
                    partName = trimmedPartNames[nodePartNames[i]];
                }
                else
                {
                    partName = nodePartNames[i].Trim();
                    // insure unique part names in YAML
                    int index = 1;
                    // The counter restarts at 1 for each new raw name and rises until an unused
                    // label is found.
                    while (trimmedPartNames.ContainsValue(partName))
                        partName = nodePartNames[i].Trim() + " (" + index++ + ")";
                    trimmedPartNames.Add(nodePartNames[i], partName);
                }
                
                file.Append(partName);
                // Commas go between names only; an empty array writes "parts: []".
                if (i != nodePartNames.Length - 1)
                {
                    file.Append(", ");
                }
            }
            file.Append("]\n");

            // Find layer
            RhinoObject rhinoObj = Utility.FindObject(doc, node.RhinoId);
            // The layer comes from the Rhino object's layer index, and FullPath includes any
            // parent layer names.
            Layer lyr = doc.Layers[rhinoObj.Attributes.LayerIndex];
            file.Append(indent2 + "layer: \"" + lyr.FullPath + "\"\n");

            file.Append(indent2 + "geometry:\n");
            // Geometry is taken from the curve cached for this size, so each size file carries
            // that size's shape.
            WriteGeometry(file, node.GetCachedCurve(size));
        }

        /// <summary>
        /// A curve shorter than 0.01 (model units) counts as degenerate and is skipped with a
        /// logged message unless cfg.ExportDegenerate is set; otherwise the node goes to the
        /// private writer.
        /// </summary>
        public void WriteNode(StringBuilder file, RhinoDoc doc, ExportConfig cfg, PatternNode node, string size, Dictionary<string, string> trimmedPartNames = null)
        {
            if (node.GetCachedCurve(size).IsShort(0.01) && !cfg.ExportDegenerate) // Skip if flag to ignore degenerate is active for short curve
            {
                Logger.Error($"Skipped degenerate node [{node.RhinoId}]");
                return;
            }

            WriteNode(file, doc, node, size, trimmedPartNames);
        }

        /// <summary>
        /// Splits the curve into segments and writes each one as a list item holding a type,
        /// points, any type-specific fields and a domain.
        /// </summary>
        public void WriteGeometry(StringBuilder file, Curve nodeCurve)
        {
            string padding = new string(' ', 14);
            // Twelve spaces plus "- " puts the first key at column 14, the same column as the
            // later keys, which are indented with the full 14-space padding.
            string geomIndent = padding.Remove(padding.Length - 2) + "- ";
            // Split the curve into its segments
            GeometryUtility.SegmentIndex(nodeCurve, 0, out List<Curve> segments);

            // For each section, write
            for (int i = 0; i < segments.Count; i++)
            {
                var segment_ = segments[i]; // the curve segment

                void PadIndentation()
                {
                    file.Append(padding);
                }

                file.Append(geomIndent);
                // Polylines, lines and arcs are written in their own form; any other segment is
                // converted to NURBS.
                switch (segment_)
                {
                    case PolylineCurve p:
                        file.Append("type: \"POLYLINE\"\n");
                        PadIndentation();
                        file.Append("points: [");

                        for (int j = 0; j < p.PointCount; j++)
                        {
                            // Each point is wrapped in its own brackets, giving a list of point
                            // lists.
                            file.Append("[" + p.Point(j).ToString() + "]");
                            if (j < p.PointCount - 1)
                            {
                                file.Append(", ");
                            }
                        }
                        file.Append("]\n");
                        break;

                    case LineCurve l:
                        file.Append("type: \"LINE\"\n");
                        PadIndentation();
                        file.Append("points: [");
                        file.Append("[" + l.Line.From.ToString() + "], " + "[" + l.Line.To.ToString() + "]]\n");
                        break;
                    case ArcCurve a:
                        file.Append("type: \"ARC\"\n");
                        PadIndentation();
                        file.Append("points: [");
                        // Only the end points are written for an arc, so the sweep angle and the
                        // center are added below.
                        file.Append("[" + a.PointAtStart.ToString() + "], " + "[" + a.PointAtEnd.ToString() + "]]\n");
                        PadIndentation();
                        // RhinoCommon gives Arc.Angle in radians.
                        file.Append("angle: [" + a.Arc.Angle.ToInvariantString() + "]\n");
                        PadIndentation();
                        file.Append("center: [" + a.Arc.Center.ToString() + "]\n");
                        break;
                    default: // else, convert to nurbs
                        var n = segment_.ToNurbsCurve();
                        // ToNurbsCurve can return null; then the error is logged and no type or
                        // points are written for this segment.
                        if (n is null)
                        {
                            Logger.Error("Cannot convert curve to NURBS");
                            break;
                        }
                        file.Append("type: \"NURBS\"\n");
                        PadIndentation();
                        file.Append("points: [");
                        for (int j = 0; j < n.Points.Count; j++)
                        {
                            var pt = n.Points[j];
                            // Each control point is written as its location followed by its
                            // weight, so rational curves keep their shape.
                            file.Append("[" + pt.Location.ToString() + "," + pt.Weight.ToInvariantString() + "]");
                            if (j != n.Points.Count - 1)
                            {
                                file.Append(", ");
                            }
                        }
                        file.Append("]\n");
                        PadIndentation();
                        file.Append("knots: [");
                        // Knots are written in the order RhinoCommon stores them, one value per
                        // entry.
                        for (int j = 0; j < n.Knots.Count; j++)
                        {
                            file.Append(n.Knots[j].ToInvariantString());
                            if (j != n.Knots.Count - 1)
                            {
                                file.Append(", ");
                            }
                        }
                        file.Append("]\n");
                        break;
                }
                PadIndentation();
                // Written for every segment after its type-specific fields, giving the parameter
                // range of that segment.
                file.Append($"domain: [{segment_.Domain.T0.ToInvariantString()}, {segment_.Domain.T1.ToInvariantString()}]\n");
            }
        }

        /// <summary>
        /// Returns an empty list, in line with AllowsCustomConfigs being false.
        /// </summary>
        public List<ExportConfig> GetConfigurations() { return new List<ExportConfig>(); }

        /// <summary>
        /// Maps each supported node type to its YAML tag; a node whose type is missing here is not
        /// exported.
        /// </summary>
        static Dictionary<Type, string> s_nodeTypeNames = new Dictionary<Type, string>
        {
            {typeof(BaseCurveNode), "base_curve"},
            {typeof(AllowanceNode), "allowance"},
            {typeof(AnnotationNode), "annotation"},
            {typeof(AverageCurveNode), "average_curve"},
            {typeof(ChainCurveNode), "chain"},
            {typeof(BoundaryNode), "boundary"},
            {typeof(ConstrainedChainNode), "constrained_chain"},
            {typeof(ConstructionLineNode), "construction_line"},
            {typeof(GimpNode), "gimp_line"},
            {typeof(HatchNode), "hatch"},
            {typeof(MarginNode), "margin"},
            {typeof(MarkerNode), "marker"},
            {typeof(MirrorNode), "mirrored_line"},
            {typeof(MultiObjectMirrorNode), "mirrored_multi-object"},
            {typeof(NotchNode), "notch"},
            {typeof(PrintBoxNode), "printbox"},
            {typeof(SizeCodeNode), "size_code"},
            {typeof(StabNode), "stab_set"},
            {typeof(StabIntersectionNode), "stab"},
            {typeof(SmoothCornerNode), "smoothed_corner"},
            {typeof(DecorationNode), "decoration"},
            {typeof(TransformNode), "transformed_line"},
        };

        /// <summary>
        /// Returns false and writes nothing for any input.
        /// </summary>
        public bool ExportNestedParts(string filename, RhinoDoc doc, ExportConfig config, string size, Dictionary<PatternPart, Transform> partsDict, global::Eto.Drawing.Size sheet)
        {
            // Not implemented
            return false;
        }
    }
}
