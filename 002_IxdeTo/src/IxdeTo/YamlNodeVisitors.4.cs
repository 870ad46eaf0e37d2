using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using YamlDotNet.RepresentationModel;
using System.Linq;

namespace IxdeTo
{
    /// <summary>
    /// Reads a stab node from YAML; the shared multi-object fields come from the base visitor and
    /// only the radius is read here.
    /// </summary>
    class StabYamlVisitor : MultiObjectYamlVisitor
    {
        public StabYamlVisitor(RhinoDoc doc) : base(doc) { }

        /// <summary>
        /// Reuses the node already registered under the saved id so a reload updates it in place;
        /// otherwise a new node sorted by distance is built.
        /// </summary>
        protected override DependantNode CreateNode(Guid oldId)
        {
            var n = NodeRegistry.Get<StabNode>(m_doc, oldId);
            return n != null ? n : new StabNode(m_doc, MultiObjectNode.Sort.Distance);
        }

        /// <summary>
        /// Returns null when the node is of the wrong type, so no snapshot exists for it; otherwise
        /// the base snapshot is returned even if the radius fails to parse.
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
                    // NaN marks a failed parse, so a malformed radius leaves the node's current
                    // radius unchanged.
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

    /// <summary>
    /// Reads a decoration node: X and Y scale plus the list of pattern ids it is linked to.
    /// </summary>
    class DecorationYamlVisitor : MultiObjectYamlVisitor
    {
        public DecorationYamlVisitor(RhinoDoc doc) : base(doc) { }

        protected override DependantNode CreateNode(Guid oldId)
        {
            var n = NodeRegistry.Get<DecorationNode>(m_doc, oldId);
            return n != null ? n : new DecorationNode(m_doc, MultiObjectNode.Sort.Distance);
        }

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
                            // Inside a switch, continue moves on to the next YAML key, so a bad
                            // scale is skipped and the existing value is kept.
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

                    case "pattern_id":

                        // The cast gives null when pattern_id is not a sequence, and enumerating
                        // that null throws.
                        var sequence = item.Value as YamlSequenceNode;
                        var patternIds = new List<Guid>();
                        // Ids that fail to parse are dropped one by one, so the list passed on can
                        // be shorter than the YAML list, or empty.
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

    /// <summary>
    /// Reads a multi-object mirror node; the mirror line is optional and is only set when present
    /// and parsable.
    /// </summary>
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
    /// Unlike the multi-object visitors, this does not call the base reader and builds its own
    /// snapshot from the node before any field is applied.
    /// </summary>
    class StabIntersectionYamlVisitor : PatternNodeYamlVisitor
    {
        public StabIntersectionYamlVisitor(RhinoDoc doc) : base(doc) { }

        protected override DependantNode CreateNode(Guid oldId)
        {
            var n = NodeRegistry.Get<StabIntersectionNode>(m_doc, oldId);
            return n != null ? n : new StabIntersectionNode(m_doc);
        }

        protected override Snapshot ReadNodeData(YamlMappingNode yamlMap, PatternNode node)
        {

            var stabNode = node as StabIntersectionNode;
            if (stabNode == null)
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

                    // The offset error message repeats the radius wording; only the log text is
                    // affected.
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
                        // Enum.TryParse also accepts numeric strings, so an integer in the file
                        // maps to an enum value even if no named member has it.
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

    /// <summary>
    /// Reads a transform node; every field is optional and keeps its current value when missing or
    /// unreadable.
    /// </summary>
    class TransformYamlVisitor : PatternNodeYamlVisitor
    {
        public TransformYamlVisitor(RhinoDoc doc) : base(doc) { }

        protected override DependantNode CreateNode(Guid oldId)
        {
            var n = NodeRegistry.Get<TransformNode>(m_doc, oldId);
            return n != null ? n : new TransformNode(m_doc);
        }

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
                        // The origin is treated as a read failure, so a translation of exactly
                        // (0,0,0) is never applied and the previous translation stays.
                        if (val == Point3d.Origin)
                        {
                            Logger.Error("[YAML] Error reading transform translation");
                            continue;
                        }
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
                        // Same origin sentinel: a rotation center saved at the world origin is
                        // ignored.
                        if (val == Point3d.Origin)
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
    /// Rebuilds a base curve from YAML and either replaces the document object with the saved id or
    /// adds a new one.
    /// </summary>
    class BaseCurveYamlVisitor
    {
        private RhinoDoc m_doc;

        public BaseCurveYamlVisitor(RhinoDoc doc)
        {
            m_doc = doc;
        }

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
                        // The Guid constructor throws on a malformed id, unlike the TryParse used
                        // elsewhere.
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

            // When no geometry could be built, an empty result is returned and the document is
            // left untouched.
            if (geometry == null || geometry.Length < 1)
            {
                return new YamlImporter.YamlNodeData();
            }

            var curve = geometry[0];
            // The saved whole-curve domain overrides the joined curve's domain; if "data" was
            // missing, the domain stays Interval.Unset.
            curve.Domain = domain;

            Snapshot undoSnap = null;
            BaseCurveNode node;

            // The existing object is replaced in place so its id stays valid for dependants; the
            // snapshot is taken before the replace so it holds the old state.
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

            // Extra pieces left over from joining are added as plain objects without a node, so
            // only the first piece becomes the base curve.
            for (int i = 1; i < geometry.Length; i++)
            {
                m_doc.Objects.Add(geometry[i]);
            }

            // origId is returned even when a new object with a different id was added, so callers
            // can map saved ids to the rebuilt nodes.
            return new YamlImporter.YamlNodeData(origId, node, undoSnap, layer, partsList);
        }

        /// <summary>
        /// Builds each segment, sets its saved domain and joins them with a 0.01 tolerance. A
        /// segment that fails is logged and left out, so the join may leave gaps.
        /// </summary>
        private Curve[] ReadCurveGeometry(YamlSequenceNode asSequence)
        {
            var segments = new List<Curve>();
            foreach (var sgmnt in asSequence)
            {
                // Each entry must be a mapping; anything else is null here and makes the loop
                // below throw.
                var seg = sgmnt as YamlMappingNode;
                Curve segCurve = null;
                // A segment with no "domain" key keeps a default Interval.
                var dom = new Interval();

                foreach (var item in seg.Children)
                {
                    switch (item.Key.ToString())
                    {
                        case "type":
                            switch (item.Value.ToString())
                            {
                                case "NURBS":
                                    segCurve = ReadNurbs(seg);
                                    if (segCurve == null)
                                    {
                                        Logger.Error("[YAML] Error reading NURBS section of base curve");
                                        // In this inner switch, continue goes to the next key of
                                        // the segment, not the next segment.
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
                                    // Indexing the mapping throws when a POLYLINE segment has no
                                    // "points" key.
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
            // Several results are logged but still returned; the caller uses the first piece as
            // the base curve.
            if (joined.Length != 1)
            {
                Logger.Error("[YAML] Multiple results from joining segments of base curve");
            }
            return joined;
        }

        /// <summary>
        /// Rebuilds an arc in the XY plane from its start and end points, center and sweep angle.
        /// Missing keys default to the origin and a zero angle.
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
                        // Only the first element of the angle sequence is read; a non-sequence
                        // value makes the cast null and throws.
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
            // sweep within 0.01, the start is moved one full turn, e.g. start 3.0, end -3.0, sweep
            // 0.283: |−6.0| misses, so the start becomes 9.283.
            var startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
            var endAngle = Math.Atan2(end.Y - center.Y, end.X - center.X);
            if (!RhinoMath.EpsilonEquals(Math.Abs(endAngle - startAngle), angle, 0.01))
                startAngle += 2 * Math.PI;
            // The radius comes from the start point only; the end point only sets the end angle.
            var radius = start.DistanceTo(center);

            return new ArcCurve(new Arc(new Circle(center, radius), new Interval(startAngle, endAngle)));
        }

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
        /// Rebuilds a planar NURBS curve; z is forced to zero and control point weights are kept.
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

            // Order is derived from knot count = point count + order − 1; for example 9 knots and
            // 6 points give order 4, that is degree 3.
            var nurbs = new NurbsCurve(knots.Count - points.Count + 1, points.Count);

            if (nurbs.Points.Count == 0 || nurbs.Knots.Count == 0)
            {
                Logger.Error("[YAML] Couldn't create nurbs");
                return null;
            }
            for (var i = 0; i < points.Count; i++)
            {
                var pt = new Point3d(points[i].X, points[i].Y, 0.0);
                // The loop bounds guard against counts that do not match what the constructor
                // allocated, so surplus points or knots are dropped silently.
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
