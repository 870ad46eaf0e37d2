using JPattern.UI;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.IO;
using System.Linq;
using YamlDotNet.RepresentationModel;

namespace IxdeTo
{
    /// <summary>
    /// Applies a saved marker's settings from one YAML mapping onto a marker node that is either
    /// reused from the cache or newly made.
    /// </summary>
    internal class MarkerYamlVisitor : PatternNodeYamlVisitor
    {
        internal MarkerYamlVisitor(RhinoDoc doc) : base(doc)
        {

        }

        /// <summary>
        /// The old id is the node's id when it was saved. A cache hit returns that same node
        /// object, so any key missing from the YAML keeps the value the cached node already holds.
        /// </summary>
        override protected DependantNode CreateNode(Guid oldId)
        {
            // This node's snapshot doesn't have upstream objects, so we need to look for them in the cache
            var cached = NodeRegistry.Get<MarkerNode>(m_doc, oldId);
            if (cached != null) return cached;

            // Only reached on a cache miss. A fresh node starts with its constructor defaults, and
            // only the keys present in the YAML override them.
            return new MarkerNode(m_doc);
        }

        /// <summary>
        /// Returns null when the node is not a MarkerNode, so callers must handle a null snapshot.
        /// Otherwise it returns a snapshot created before any YAML value is assigned.
        /// </summary>
        override protected Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {
            var markerNode = node as MarkerNode;
            if (markerNode == null)
            {
                // The log is the only signal of a type mismatch besides the null return. No field
                // of the node is touched.
                Logger.Error("[YAML] Wrong type of PatternNode found");
                return null;
            }

            // Taken before the loop, so it is made while the node still holds its cached or
            // default values, not the values read below.
            Snapshot snapshot = Snapshot.Create(node);
            // Keys are matched exactly and case-sensitively. A key that no case names is skipped
            // without any log.
            foreach (var entry in yamlMap.Children)
            {
                var yamlVal = entry.Value;
                // Every value is read through its string form. A value that is a nested mapping or
                // sequence gives a string that fails every parse below, so it is logged.
                var valStr = yamlVal.ToString();
                switch (entry.Key.ToString())
                {
                    case "distance_from_start":
                        // A NaN result is taken as the parse failure. The node's current value is
                        // then left unchanged, not reset.
                        var double1 = valStr.ToDouble();
                        if (double.IsNaN(double1))
                        {
                            Logger.Error("[YAML] Error parsing marker distance from start");
                            break;
                        }
                        else markerNode.DistanceFromStart = double1;
                        break;
                    case "distance_from_end":
                        var double2 = valStr.ToDouble();
                        if (double.IsNaN(double2))
                        {
                            Logger.Error("[YAML] Error parsing marker distance from end");
                            break;
                        }
                        else markerNode.DistanceFromEnd = double2;
                        break;
                    case "height":
                        var double3 = valStr.ToDouble();
                        if (double.IsNaN(double3))
                        {
                            Logger.Error("[YAML] Error parsing marker height");
                            break;
                        }
                        else markerNode.MarkerHeight = double3;
                        break;
                    case "offset":
                        var double4 = valStr.ToDouble();
                        if (double.IsNaN(double4))
                        {
                            Logger.Error("[YAML] Error parsing marker offset");
                            break;
                        }
                        else markerNode.BaselineOffset = double4;
                        break;
                    case "cap_size":
                        var double5 = valStr.ToDouble();
                        if (double.IsNaN(double5))
                        {
                            Logger.Error("[YAML] Error parsing marker cap size");
                            break;
                        }
                        else markerNode.CapSize = double5;
                        break;
                    case "flip":
                        // bool.TryParse accepts only "true" or "false", in any letter case and
                        // with surrounding whitespace. YAML spellings such as "yes" or "1" fail
                        // here and are logged.
                        if (!bool.TryParse(valStr, out bool bool1))
                        {
                            Logger.Error("[YAML] Error parsing marker offset flip");
                            break;
                        }
                        else markerNode.OffsetFlip = bool1;
                        break;
                    case "cap_flip":
                        if (!bool.TryParse(valStr, out bool bool2))
                        {
                            Logger.Error("[YAML] Error parsing marker cap flip");
                            break;
                        }
                        else markerNode.CapFlip = bool2;
                        break;
                    case "shape":
                        // Enum.TryParse matches member names case-sensitively. It also accepts a
                        // numeric string, even one that matches no named member.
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

    /// <summary>
    /// Reads a mirror node's partial range and mirror line from YAML, using the same
    /// cache-or-create pattern as the marker visitor.
    /// </summary>
    internal class MirrorYamlVisitor : PatternNodeYamlVisitor
    {
        public MirrorYamlVisitor(RhinoDoc doc) : base(doc)
        {
        }

        /// <summary>
        /// A cached mirror node keeps any setting the YAML leaves out.
        /// </summary>
        override protected DependantNode CreateNode(Guid oldId)
        {
            // This node's snapshot doesn't have upstream objects, so we need to look for them in the cache
            var cached = NodeRegistry.Get<MirrorNode>(m_doc, oldId);
            if (cached != null) return cached;

            return new MirrorNode(m_doc);
        }

        /// <summary>
        /// Returns null for a non-MirrorNode. The snapshot is taken before the fields are assigned.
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
                        // The start and end percentages are stored exactly as read. This method
                        // neither orders them nor clamps them.
                        var double1 = valStr.ToDouble();
                        if (double.IsNaN(double1))
                        {
                            Logger.Error("[YAML] Error parsing mirror start");
                            break;
                        }
                        else mirrorNode.PercentPartialStart = double1;
                        break;
                    case "end_percentage":
                        var double2 = valStr.ToDouble();
                        if (double.IsNaN(double2))
                        {
                            Logger.Error("[YAML] Error parsing mirror end");
                            break;
                        }
                        else mirrorNode.PercentPartialEnd = double2;
                        break;
                    case "mirror_line":
                        // Only the id is restored here, not the curve itself. Guid.TryParse
                        // accepts the usual dashed, braced and plain 32-digit forms.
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

    /// <summary>
    /// Reads the notch settings: kind, shape, size, placement along the curve, and the optional
    /// intersecting object.
    /// </summary>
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

            // Distance is only the starting kind for a new node. A "kind" key in the YAML replaces
            // it, but a cached node keeps its own kind.
            return new NotchNode(m_doc, NotchNode.Sort.Distance);
        }

        /// <summary>
        /// Returns null for a non-NotchNode. A value that fails to parse leaves that one field as
        /// it was, and the remaining keys are still applied.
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
                        // The kind is assigned whenever it appears, whatever its position in the
                        // mapping. Because only plain values are set, the order of the other keys
                        // does not change the result.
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
                        var double1 = valStr.ToDouble();
                        if (double.IsNaN(double1))
                        {
                            Logger.Error("[YAML] Error parsing notch width");
                            break;
                        }
                        else notchNode.Width = double1;
                        break;
                    case "height":
                        var double2 = valStr.ToDouble();
                        if (double.IsNaN(double2))
                        {
                            Logger.Error("[YAML] Error parsing notch height");
                            break;
                        }
                        else notchNode.Height = double2;
                        break;
                    case "is_distance_from_start":
                        // This flag only records which end the distance is measured from. The
                        // distance itself comes from the "distance" key.
                        if (!bool.TryParse(valStr, out bool isDistFomStart))
                        {
                            Logger.Error("[YAML] Error parsing notch from start flag");
                            break;
                        }
                        else notchNode.DistanceFromStart = isDistFomStart;
                        break;
                    case "distance":
                        var double3 = valStr.ToDouble();
                        if (double.IsNaN(double3))
                        {
                            Logger.Error("[YAML] Error parsing notch distance");
                            break;
                        }
                        else notchNode.ActualDistance = double3;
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
                        // Stored as a plain number. No check is made here that it fits the
                        // intersecting object.
                        var double4 = valStr.ToDouble();
                        if (double.IsNaN(double4))
                        {
                            Logger.Error("[YAML] Error parsing notch intersection hint");
                            break;
                        }
                        else notchNode.IntersectionHint = double4;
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
                        var double5 = valStr.ToDouble();
                        if (double.IsNaN(double5))
                        {
                            Logger.Error("[YAML] Error parsing notch smooth radius");
                            break;
                        }
                        else notchNode.SmoothRadius = double5;
                        break;
                }
            }

            return snapshot;
        }
    }

    /// <summary>
    /// Reads a print label box: its scale, its anchor on the curve, its rotation, its offset, and
    /// which text fields to print.
    /// </summary>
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

        /// <summary>
        /// Returns null for a non-PrintBoxNode. The snapshot is taken before the fields are set.
        /// </summary>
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
                    case "scale":
                        // Scale must be an integer string. A value such as "1.5" fails here and
                        // keeps the previous scale.
                        if (!int.TryParse(valStr, out int int1))
                        {
                            Logger.Error("[YAML] Error reading print box scale");
                            break;
                        }
                        else printBoxNode.ScaleFactor = int1;
                        break;
                    case "anchor_point_param":
                        var double1 = valStr.ToDouble();
                        if (double.IsNaN(double1))
                        {
                            Logger.Error("[YAML] Error reading print box anchor point param");
                            break;
                        }
                        else 
                        {
                            printBoxNode.AnchorPointParam = double1;
                        }
                        break;
                    case "rotation":
                        var double2 = valStr.ToDouble();
                        if (double.IsNaN(double2))
                        {
                            Logger.Error("[YAML] Error reading print box rotation");
                            break;
                        }
                        else 
                        {
                            printBoxNode.Rotation = double2;
                        }
                        break;
                    case "distance":
                        // Unlike the other keys, this one passes the YAML node itself rather than
                        // its string, because the point is made of several coordinates.
                        var pt = YamlImporter.ReadPointCoords(yamlVal);
                        // Point3d.Unset is the failure value, so the offset is left as it was.
                        if (pt == Point3d.Unset)
                        {
                            Logger.Error("[YAML] Error reading print box distance");
                            break;
                        }
                        else 
                        {
                            // The three coordinates are reused as a displacement vector, so (2, 3,
                            // 0) becomes a shift of 2 in x and 3 in y.
                            printBoxNode.Distance = new Vector3d(pt);
                        }
                        break;
                    case "print_model_name":
                        // Each print flag is read on its own. A bad value for one flag leaves only
                        // that flag unchanged.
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

    /// <summary>
    /// Reads a size code node: where it sits on the boundary, its size, whether it is mirrored, and
    /// its scale.
    /// </summary>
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
        /// Returns null for a non-SizeCodeNode. The loop walks the mapping directly, which yields
        /// the same key/value pairs as Children.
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
                        var double1 = valStr.ToDouble();
                        if (double.IsNaN(double1))
                        {
                            Logger.Error("[YAML] Error reading size code distance");
                            break;
                        }
                        else 
                        {
                            sizeCodeNode.Distance = double1;
                        }
                        break;
                    case "boundary_base":
                        // Only the boundary id is stored here. It is not looked up in the
                        // document.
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
                        // The saved height and width go into ThisNewHeight and ThisNewWidth, which
                        // are separate from the scale factor read below.
                        var double2 = valStr.ToDouble();
                        if (double.IsNaN(double2))
                        {
                            Logger.Error("[YAML] Error reading size code height");
                            break;
                        }
                        else 
                        { 
                            sizeCodeNode.ThisNewHeight = double2;
                        }
                        break;
                    case "width":
                        var double3 = valStr.ToDouble();
                        if (double.IsNaN(double3))
                        {
                            Logger.Error("[YAML] Error reading size code width");
                            break;
                        }
                        else 
                        { 
                            sizeCodeNode.ThisNewWidth = double3;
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
                        // Here the scale is read as a double, while the print box scale above has
                        // to be an integer.
                        var double4 = valStr.ToDouble();
                        if (double.IsNaN(double4))
                        {
                            Logger.Error("[YAML] Error reading size code scale");
                            break;
                        }
                        else 
                        { 
                            sizeCodeNode.ScaleFactor = double4;
                        }
                        break;
                }
            }

            return snapshot;
        }
    }

    /// <summary>
    /// Reads a smoothed corner between two curves. Each side, A and B, has its own curve id,
    /// parameter and distance.
    /// </summary>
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
        /// Returns null for a non-SmoothCornerNode. Each side's fields are set independently, so a
        /// bad value on one side does not block the other.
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
                        // The YAML key is "type", but the value is parsed as
                        // SmoothCornerNode.Sort.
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
                        // The parameter and the distance are separate keys. A failure in one
                        // leaves the other to be read normally.
                        var double1 = valStr.ToDouble();
                        if (double.IsNaN(double1))
                        {
                            Logger.Error("[YAML] Error reading smooth curve A param");
                            break;
                        }
                        else smoothNode.CurveAParam = double1;
                        break;
                    case "distance_A":
                        var double2 = valStr.ToDouble();
                        if (double.IsNaN(double2))
                        {
                            Logger.Error("[YAML] Error reading smooth curve A distance");
                            break;
                        }
                        else smoothNode.CurveADistance = double2;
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
                        var double3 = valStr.ToDouble();
                        if (double.IsNaN(double3))
                        {
                            Logger.Error("[YAML] Error reading smooth curve B param");
                            break;
                        }
                        else smoothNode.CurveBParam = double3;
                        break;
                    case "distance_B":
                        var double4 = valStr.ToDouble();
                        if (double.IsNaN(double4))
                        {
                            Logger.Error("[YAML] Error reading smooth curve B distance");
                            break;
                        }
                        else smoothNode.CurveBDistance = double4;
                        break;
                }
            }

            return snapshot;
        }
    }

    /// <summary>
    /// Shared reader for nodes that repeat objects along a curve. It has no CreateNode, so each
    /// derived visitor decides how nodes are cached or created.
    /// </summary>
    abstract class MultiObjectYamlVisitor : PatternNodeYamlVisitor
    {
        public MultiObjectYamlVisitor(RhinoDoc doc) : base(doc)
        {
        }

        /// <summary>
        /// Returns null when the node is not a MultiObjectNode. Fields that are missing or fail to
        /// parse keep their current values.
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
                        var double1 = valStr.ToDouble();
                        if (double.IsNaN(double1))
                        {
                            Logger.Error("[YAML] Error parsing multi node distance between objs");
                            break;
                        }
                        else multiNode.DistanceBetweenObj = double1;
                        break;
                    case "object_count":
                        // Any integer string is accepted and stored as-is. A non-integer value is
                        // logged and the count is left unchanged.
                        if (!int.TryParse(valStr, out int int1))
                        {
                            Logger.Error("[YAML] Error parsing multi node object count");
                            break;
                        }
                        else multiNode.ObjectCount = int1;
                        break;
                    case "distance_from_start":
                        var double2 = valStr.ToDouble();
                        if (double.IsNaN(double2))
                        {
                            Logger.Error("[YAML] Error parsing multi node distance from start");
                            break;
                        }
                        else multiNode.DistanceFromStart = double2;
                        break;
                    case "distance_from_end":
                        var double3 = valStr.ToDouble();
                        if (double.IsNaN(double3))
                        {
                            Logger.Error("[YAML] Error parsing multi node distance from end");
                            break;
                        }
                        else multiNode.DistanceFromEnd = double3;
                        break;
                    case "offset":
                        var double4 = valStr.ToDouble();
                        if (double.IsNaN(double4))
                        {
                            Logger.Error("[YAML] Error parsing multi node offset");
                            break;
                        }
                        else multiNode.OffsetValue = double4;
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
                        // The id is stored as-is and is not checked against the document here.
                        if (!Guid.TryParse(valStr, out Guid intersectId))
                        {
                            Logger.Error("[YAML] Error parsing multi node intersecting obj id");
                            break;
                        }
                        else multiNode.IntersectionId = intersectId;
                        break;
                    case "use_half_start_end_distance":
                        // Only the flag is stored from this key. The distances themselves come
                        // from the distance_from_start and distance_from_end keys.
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
}
